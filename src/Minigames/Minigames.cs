/*
 * Holds two minigames and two hub props. WifiHackGame builds a square UI board over a PipeGrid,
 * turns each click into a grid rotation, recolors the tiles from the grid's powered map, and
 * finishes with success once the grid reports it is solved. WireDefuseGame deals random rows of
 * 4–5 wires for each junction box, checks each cut against the manual's rules in Answer, and fails
 * after two wrong cuts across the whole run. CrewLook dresses a child Visual model with cosmetics
 * and an optional hat on Start. GlobeConsole opens a GlobeMap through the player's interaction
 * interface.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.UI;

namespace AlienGame.Minigames
{
    /// <summary>Wi-Fi Hack — BTD6-style pipe routing: rotate tiles to connect the probe to the router.</summary>
    public class WifiHackGame : MinigameBase
    {
        public override string Title => "WI-FI HACK";
        public override string Instructions => InputHints.UsingGamepad
            ? "D-pad / stick to pick a tile, (A) to rotate it. Route the power from your probe (left) to the router (right)!"
            : "Click tiles to rotate them. Route the power from your probe (left) to the router (right)!";

        /// <summary>
        /// The puzzle state is recreated by every Rebuild; the per-cell arrays below are all sized
        /// to the current size and indexed [x, y] the same way as grid.mask.
        /// </summary>
        PipeGrid grid;
        /// <summary>
        /// Pitch of one tile in board units; tiles are drawn 8 units smaller, which leaves a gap
        /// between them.
        /// </summary>
        const float Cell = 104f;
        Image[,] cellBg;
        RectTransform[,] cellRoot;
        Image[,,] arms;      // arm images, layout x y dir
        Image[,] hub;
        Outline[,] cellOutline;
        Image source, goal;
        /// <summary>
        /// Remaining visual rotation in degrees per tile: it is set to 90 on a click and eased back
        /// to 0 in Tick.
        /// </summary>
        float[,] spin;
        /// <summary>
        /// Latches once the grid is solved, so later clicks cannot rotate tiles after Finish.
        /// </summary>
        bool won;
        int size = 5;

        /// <summary>Higher difficulty: bigger grid, more time.</summary>
        public void Configure(int difficulty)
        {
            // Difficulty 1 or lower gives a 5x5 grid and 50 s, 2 gives 6x6 and 60 s, and anything
            // higher gives 7x7 and 70 s. Rebuild must follow, because every per-cell array depends
            // on size.
            size = difficulty <= 1 ? 5 : difficulty == 2 ? 6 : 7;
            timeLimit = difficulty <= 1 ? 50f : difficulty == 2 ? 60f : 70f;
            timeLeft = timeLimit;
            Rebuild();
        }

        protected override void Build() { Rebuild(); }

        void Rebuild()
        {
            // Removes the previous board so that a Configure call after Build does not leave two
            // boards stacked in the panel.
            var existing = panel.transform.Find("Board");
            if (existing) Destroy(existing.gameObject);

            // A random seed gives each rebuild a fresh layout.
            grid = new PipeGrid(size, size, UnityEngine.Random.Range(0, int.MaxValue));
            var board = UIFactory.Place(UIFactory.Rect("Board", panel), new Vector2(0.5f, 0.5f), new Vector2(0, -20), new Vector2(size * Cell, size * Cell));

            cellBg = new Image[size, size];
            cellRoot = new RectTransform[size, size];
            arms = new Image[size, size, 4];
            hub = new Image[size, size];
            cellOutline = new Outline[size, size];
            spin = new float[size, size];

            for (int x = 0; x < size; x++)
                for (int y = 0; y < size; y++)
                {
                    // The loop variables are copied so that each button's listener keeps its own
                    // coordinates rather than the final loop values.
                    int cx = x, cy = y;
                    var bg = UIFactory.Image($"Cell_{x}_{y}", board, new Color(0.1f, 0.13f, 0.2f, 1f), UIFactory.RoundSprite);
                    // Anchored at the top-left with y growing downward. With Cell 104, tile (2,1)
                    // is centred at (260, -156) and is 96 units wide.
                    UIFactory.Place(bg.rectTransform, new Vector2(0, 1), new Vector2(x * Cell + Cell/2f, -y * Cell - Cell/2f), new Vector2(Cell - 8f, Cell - 8f), new Vector2(0.5f, 0.5f));
                    bg.raycastTarget = true;
                    var btn = bg.gameObject.AddComponent<Button>();
                    btn.transition = Selectable.Transition.None;   // we drive our own gamepad highlight
                    btn.onClick.AddListener(() => Click(cx, cy));
                    cellBg[x, y] = bg;

                    // gamepad highlight: border lights up wherever the stick cursor is
                    var ol = bg.gameObject.AddComponent<Outline>();
                    ol.effectColor = new Color(1f, 0.9f, 0.3f, 1f);
                    ol.effectDistance = new Vector2(6f, -6f);
                    ol.enabled = false;
                    cellOutline[x, y] = ol;

                    var root = UIFactory.Rect("Rot", bg.transform);
                    UIFactory.Stretch(root);
                    cellRoot[x, y] = root;

                    for (int dir = 0; dir < 4; dir++)
                    {
                        var a = UIFactory.Image("Arm" + dir, root, Color.gray, UIFactory.RoundSprite);
                        // Direction index matches the mask bit order: 0 up, 1 right, 2 down, 3
                        // left.
                        Vector2 d = dir == 0 ? Vector2.up : dir == 1 ? Vector2.right : dir == 2 ? Vector2.down : Vector2.left;
                        UIFactory.Place(a.rectTransform, new Vector2(0.5f, 0.5f), d * 26f, dir % 2 == 0 ? new Vector2(18, 58) : new Vector2(58, 18));
                        arms[x, y, dir] = a;
                    }
                    hub[x, y] = UIFactory.Image("Hub", root, Color.gray, UIFactory.CircleSprite, raycast: false);
                    UIFactory.Place(hub[x, y].rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(30, 30));
                }

            source = UIFactory.Image("Source", board, UIFactory.AlienGreen, UIFactory.CircleSprite, raycast: false);
            // The probe sits 40 units left of the board, vertically centred on the grid's source
            // row; the goal mirrors this on the right at goalRow.
            UIFactory.Place(source.rectTransform, new Vector2(0, 1), new Vector2(-40, -grid.sourceRow * Cell - Cell/2f), new Vector2(54, 54), new Vector2(0.5f, 0.5f));
            UIFactory.Stretch(UIFactory.Text("SrcLbl", source.transform, "IN", 24).rectTransform);

            goal = UIFactory.Image("Goal", board, new Color(0.9f, 0.4f, 0.3f), UIFactory.CircleSprite, raycast: false);
            UIFactory.Place(goal.rectTransform, new Vector2(1, 1), new Vector2(40, -grid.goalRow * Cell - Cell/2f), new Vector2(54, 54), new Vector2(0.5f, 0.5f));
            UIFactory.Stretch(UIFactory.Text("GoalLbl", goal.transform, "WiFi", 20).rectTransform);

            Refresh();
            // Gamepad selection starts on the leftmost tile of the source row, next to the probe.
            EventSystem.current?.SetSelectedGameObject(cellBg[0, grid.sourceRow].gameObject);  // start on the probe tile
        }

        void Click(int x, int y)
        {
            if (won) return;
            grid.Rotate(x, y);
            // The mask is already rotated, so the tile is drawn 90 degrees back and Tick swings it
            // into its new orientation.
            spin[x, y] = 90f;
            AudioManager.PlayUI("ui_rotate", 0.5f);
            Refresh();
            if (grid.IsSolved()) { won = true; Finish(true); }
        }

        void Refresh()
        {
            var powered = grid.Powered();
            for (int x = 0; x < size; x++)
                for (int y = 0; y < size; y++)
                {
                    int m = grid.mask[x, y];
                    Color flow = powered[x, y] ? new Color(0.45f, 1f, 0.55f) : new Color(0.45f, 0.5f, 0.6f);
                    for (int dir = 0; dir < 4; dir++)
                    {
                        // An arm is shown only when its direction bit is set. For example, mask 5
                        // (bits 0 and 2) shows the up and down arms, which makes a straight
                        // vertical pipe.
                        arms[x, y, dir].enabled = (m & (1 << dir)) != 0;
                        arms[x, y, dir].color = flow;
                    }
                    hub[x, y].color = flow;
                    cellBg[x, y].color = powered[x, y] ? new Color(0.08f, 0.22f, 0.14f) : new Color(0.1f, 0.13f, 0.2f);
                }
            bool solved = grid.IsSolved();
            goal.color = solved ? UIFactory.AlienGreen : new Color(0.9f, 0.4f, 0.3f);
        }

        protected override void Tick(float dt)
        {
            for (int x = 0; x < size; x++)
                for (int y = 0; y < size; y++)
                    if (spin[x, y] > 0f)
                    {
                        // At 900 degrees per second, the 90-degree swing lasts 0.1 s, about 6
                        // frames at 60 fps.
                        spin[x, y] = Mathf.MoveTowards(spin[x, y], 0f, dt * 900f);
                        cellRoot[x, y].localRotation = Quaternion.Euler(0, 0, spin[x, y]);
                    }
            // Unscaled time keeps the probe pulsing between 0.92 and 1.08 scale even when
            // Time.timeScale is changed.
            source.rectTransform.localScale = Vector3.one * (1f + Mathf.Sin(Time.unscaledTime * 6f) * 0.08f);

            // gamepad: outline + grow the tile the stick cursor sits on; scale back down when it moves off.
            var cur = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
            for (int x = 0; x < size; x++)
                for (int y = 0; y < size; y++)
                {
                    // The highlight applies only to the selected tile and only while gamepad input
                    // is active, so mouse users see no outline or growth.
                    bool gp = cur == cellBg[x, y].gameObject && InputHints.UsingGamepad;
                    cellBg[x, y].rectTransform.localScale = Vector3.one * (gp ? 1.08f + Mathf.Sin(Time.unscaledTime * 8f) * 0.02f : 1f);
                    if (cellOutline[x, y]) cellOutline[x, y].enabled = gp;
                }
        }
    }

    /// <summary>Field-manual wire defusal over a few junction boxes.</summary>
    public class WireDefuseGame : PuzzleGame
    {
        enum W { Red, Blue, Yellow, White, Black }
        static readonly Color[] WireColor = {
            new Color(0.95f, 0.2f, 0.2f), new Color(0.25f, 0.45f, 1f), new Color(1f, 0.85f, 0.2f),
            new Color(0.95f, 0.95f, 0.95f), new Color(0.15f, 0.15f, 0.18f) };

        const string Manual =
            "<b>FIELD MANUAL</b>\n\n" +
            "1. No <color=#FF5555>red</color> wires?  Cut the <b>second</b> wire.\n\n" +
            "2. Last wire is <b>white</b>?  Cut the <b>last</b> wire.\n\n" +
            "3. More than one <color=#6688FF>blue</color> wire?  Cut the <b>last blue</b> wire.\n\n" +
            "4. Exactly one <color=#FFD840>yellow</color> wire?  Cut the <b>first</b> wire.\n\n" +
            "5. Otherwise, cut the <b>third</b> wire.";

        public override string Title => "RADAR SABOTAGE";
        public override string Instructions => "Follow the FIELD MANUAL: check the rules top to bottom and cut the wire the FIRST matching rule says.";
        protected override Color AccentColor => new Color(1f, 0.55f, 0.25f);
        protected override Vector2 PanelSize => new Vector2(1100f, 800f);

        W[] wires;
        /// <summary>
        /// boxes is reset in NewPuzzle from difficulty; mistakes is reset only there, so wrong cuts
        /// add up across all boxes of one puzzle.
        /// </summary>
        int boxes = 3, box, mistakes;
        readonly List<Button> wireButtons = new List<Button>();
        Text boxText;
        RectTransform rack;

        protected override void Build()
        {
            var man = UIFactory.Image("Manual", panel, new Color(0.93f, 0.9f, 0.78f), UIFactory.RoundSprite);
            UIFactory.Place(man.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(290, -30), new Vector2(460, 540));
            UIFactory.Stretch(UIFactory.Text("ManualText", man.transform, Manual, 22, TextAnchor.UpperLeft, new Color(0.15f, 0.12f, 0.1f)).rectTransform, 22f);

            var box = UIFactory.Image("Box", panel, new Color(0.22f, 0.24f, 0.2f), UIFactory.RoundSprite);
            rack = UIFactory.Place(box.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(-250, -30), new Vector2(480, 540));
            boxText = UIFactory.Text("BoxText", panel, "", 26, color: AccentColor);
            UIFactory.Place(boxText.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(-250, 270), new Vector2(480, 34));
            NewPuzzle();
        }

        /// <summary>
        /// Difficulty 2 or higher needs three boxes; lower difficulties need two.
        /// </summary>
        protected override void NewPuzzle() { box = 0; mistakes = 0; boxes = difficulty >= 2 ? 3 : 2; NextBox(); }

        void NextBox()
        {
            foreach (var b in wireButtons) if (b) Destroy(b.gameObject);
            wireButtons.Clear();

            // The upper bound of the integer Random.Range is exclusive, so each box has 4 or 5
            // wires, which guarantees that the third wire named by rule 5 exists.
            int count = UnityEngine.Random.Range(4, 6);   // 4-5 wires
            wires = new W[count];
            for (int i = 0; i < count; i++) wires[i] = (W)UnityEngine.Random.Range(0, 5);

            var grid = new Selectable[1, count];
            for (int i = 0; i < count; i++)
            {
                int idx = i;
                // The first wire always sits at 190 and the last at -230. With 4 wires the step is
                // 140 (190, 50, -90, -230); with 5 it is 105.
                float y = 190 - i * (420f / (count - 1));  // spread evenly down the rack
                var b = Btn("Wire" + i, rack, new Vector2(0, y), new Vector2(400, 34), WireColor[(int)wires[i]],
                    (i + 1).ToString(), () => Cut(idx), 20);
                // Black text goes on the light white and yellow wires, and white text on the
                // others, for contrast.
                Label(b).color = (wires[i] == W.White || wires[i] == W.Yellow) ? Color.black : Color.white;
                b.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, y);
                wireButtons.Add(b);
                // A single column of wires, so GridNav can link them for up and down gamepad
                // navigation.
                grid[0, i] = b;
            }
            PuzzleGame.GridNav(grid);
            Select(wireButtons[0]);
            boxText.text = $"JUNCTION BOX {box + 1} / {boxes}";
        }

        // The manual's rules, resolved in order.
        int Answer()
        {
            // Answer returns a 0-based wire index, so "second wire" is 1 and "last" is count - 1.
            int Count(W c) { int n = 0; foreach (var x in wires) if (x == c) n++; return n; }
            int count = wires.Length;
            // Rules are checked top to bottom and the first match wins. For Red, Blue, Yellow,
            // Blue, Black: red exists, the last wire is not white, and there are two blues, so the
            // answer is index 3, the last blue.
            if (Count(W.Red) == 0) return 1;                       // no red -> 2nd
            if (wires[count - 1] == W.White) return count - 1;     // last is white -> last
            // Reaching here with more than one blue means the loop always finds one, so control
            // never falls through to the yellow rule.
            if (Count(W.Blue) > 1)                                 // multiple blue -> last blue
            {
                for (int i = count - 1; i >= 0; i--) if (wires[i] == W.Blue) return i;
            }
            if (Count(W.Yellow) == 1) return 0;                    // single yellow -> first
            return 2;                                              // otherwise -> 3rd
        }

        void Cut(int i)
        {
            if (i == Answer())
            {
                AudioManager.PlayUI("zap", 0.6f);
                box++;
                if (box >= boxes) Win("Radar offline! The base is blind to UFOs.");
                else { statusText.text = "<color=#7CFF8A>Snip! Next box...</color>"; NextBox(); }
            }
            else
            {
                mistakes++;
                AudioManager.PlayUI("impact_metal", 0.8f);
                Rumble.Pulse(0.8f, 0.3f, 0.25f);
                // The wrong wire is disabled so it cannot be cut again; the new box built by
                // NextBox brings fresh buttons.
                wireButtons[i].interactable = false;
                // The second wrong cut in the same puzzle fails it, even if the first one was made
                // in an earlier box.
                if (mistakes >= 2) { statusText.text = "<color=#FF6666>ZAP! The alarm tripped.</color>"; Finish(false); }
                else statusText.text = "<color=#FFAA44>Wrong wire - sparks! One more mistake trips the alarm.</color>";
            }
        }

        public override IEnumerator SolveForTest()
        {
            // Cuts the correct wire once per frame until every box is cleared, which ends in Win.
            while (box < boxes) { Cut(Answer()); yield return null; }
        }
    }
}

namespace AlienGame.Hub
{
    /// <summary>Retro alien crewmate: the low-poly mesh with a face dressed by the cosmetic system. Attach to a pad marker.</summary>
    public class CrewLook : MonoBehaviour
    {
        public Color skin = new Color(0.45f, 0.9f, 0.35f);
        public string outfit = "", face = "", hat = "";

        void Start()
        {
            // Without a child named Visual nothing is dressed and no hat is attached.
            Transform visual = transform.Find("Visual");
            if (!visual) return;
            Net.CosmeticDresser.Dress(visual, skin, outfit, face, 9);
            if (!string.IsNullOrEmpty(hat))
            {
                // The anchor may be nested at any depth in the model hierarchy, so a recursive
                // search is used.
                Transform anchor = FindDeep(visual, "HatAnchor");
                var h = Net.Cosmetics.Attach("Hat_" + hat, anchor);
                if (h) Core.Layers.SetLayerRecursive(h, 9);
                var ant = FindDeep(visual, "Antennae");
                // The antennae are hidden under any attached hat except the propeller cap; if the
                // attach fails, they stay visible.
                if (h && ant && hat != "propeller_cap") ant.gameObject.SetActive(false);
            }
        }
        static Transform FindDeep(Transform t, string n)
        {
            // Depth-first, pre-order search: the first match wins, and a name with a dotted suffix
            // also matches, so "HatAnchor.001" counts as "HatAnchor".
            if (t.name == n || t.name.StartsWith(n + ".")) return t;
            foreach (Transform c in t) { var f = FindDeep(c, n); if (f) return f; }
            return null;
        }
    }

    /// <summary>Globe console in the hub — interact to open the interactive invasion map.</summary>
    public class GlobeConsole : MonoBehaviour, Player.IInteractable
    {
        public GlobeMap map;
        public string GetPrompt(Player.PlayerInteractor who) => "Open Invasion Map";
        /// <summary>
        /// Requires an assigned map that is not already open, so repeated interaction cannot reopen
        /// it.
        /// </summary>
        public bool CanInteract(Player.PlayerInteractor who) => map && !map.IsOpen;
        public void Interact(Player.PlayerInteractor who)
        {
            // Opening the map marks the tutorial as seen in the save data before the map opens
            // with the interacting player's camera.
            GameManager.Instance.Save.seenTutorial = true;
            map.Open(who.cam);
        }
    }
}
