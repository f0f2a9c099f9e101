/*
 * Runs an air-transfer puzzle among three tanks whose capacities come from a fixed table. Air
 * always starts entirely in the first tank, and each move pours from one tank into another until
 * the source empties or the destination fills. NewPuzzle picks a capacity set and runs a
 * breadth-first search over every reachable fill state. It then chooses a chamber target whose
 * shortest solution falls in a difficulty-dependent move range, and keeps that shortest move list
 * in route. BuildTanks rebuilds the tank widgets for the chosen capacities, Pick and Transfer
 * apply the player's two-click moves to level, and Refresh redraws everything from level,
 * selected, target and transfers.
 */
using System.Collections;
using System.Collections.Generic;
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.UI;
using UnityEngine;
using UnityEngine.UI;

namespace AlienGame.Minigames
{
    /// <summary>
    /// Mars: legzsilip. Harom tartaly (tartalek / kamra / puffer) kapacitasokkal — a
    /// KAMRA-ban kell pontosan a celnyomast elerni. Atfejteskor a levego addig aramlik,
    /// amig az egyik tartaly ki nem urul vagy meg nem telik. A celt BFS-sel valasztjuk
    /// ugy, hogy a legrovidebb megoldas [minMoves,maxMoves] lepes legyen.
    /// </summary>
    public class MarsAirlockGame : PuzzleGame
    {
        /// <summary>
        /// Indexes match cap, level and the tank widgets: 0 is the reserve, 1 is the chamber that
        /// the win check and target line use, and 2 is the buffer.
        /// </summary>
        static readonly string[] Names = { "RESERVE", "CHAMBER", "BUFFER" };
        // (cap RES, cap CHA, cap BUF)
        static readonly (int, int, int)[] Sets = {
            (8,5,3), (10,7,3), (12,7,5), (9,7,4), (10,6,4), (12,8,5), (11,6,4)
        };

        int[] cap = new int[3];
        int[] level = new int[3];
        /// <summary>
        /// The state ResetBoard restores: reserve full, chamber and buffer empty.
        /// </summary>
        int[] startLevel = new int[3];
        /// <summary>
        /// -1 means no source tank is chosen yet; otherwise it holds the index of the tank being
        /// vented from.
        /// </summary>
        int selected = -1;
        int target;
        int transfers;
        int bestMoves;
        /// <summary>
        /// Shortest move list from the start state to a state with the target chamber level, as
        /// (from, to) pairs; SolveForTest replays it and its length is shown as the best count.
        /// </summary>
        readonly List<(int from, int to)> route = new List<(int, int)>();

        RectTransform targetLine;
        Text infoText;
        Button resetButton;
        readonly Button[] tankButtons = new Button[3];
        readonly RectTransform[] fills = new RectTransform[3];
        readonly RectTransform[] tankBodies = new RectTransform[3];
        readonly Text[] levelTexts = new Text[3];
        RectTransform tankRow;
        /// <summary>
        /// Drawn height of the tank with the largest capacity; the other tanks are scaled down in
        /// proportion.
        /// </summary>
        const float TankH = 340f;

        public override string Title => "AIRLOCK CYCLE";
        public override string Instructions =>
            "Pick a tank to vent <b>from</b>, then one to vent <b>into</b>. Air flows until one is empty or full. Get the CHAMBER to exactly the target.";
        protected override Color AccentColor => new Color(1f, 0.55f, 0.3f);
        protected override Vector2 PanelSize => new Vector2(1000, 960);

        protected override void Build()
        {
            tankRow = UIFactory.Place(UIFactory.Rect("Tanks", panel), new Vector2(0.5f, 0.5f), new Vector2(0, 50), new Vector2(900, 520));
            infoText = UIFactory.Text("Info", panel, "", 24, TextAnchor.MiddleLeft, new Color(1, 1, 1, 0.8f));
            UIFactory.Place(infoText.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(-150, -335), new Vector2(560, 60));

            resetButton = Btn("Reset", panel, new Vector2(290, -335), new Vector2(200, 56), new Color(0.45f, 0.3f, 0.22f), "RESET", ResetBoard, 24);
            // Build creates tankRow first because NewPuzzle returns immediately while tankRow is
            // unset.
            NewPuzzle();
        }

        protected override void NewPuzzle()
        {
            // Guards calls made before Build, when there is no tankRow for BuildTanks to fill.
            if (!tankRow) return;
            // Difficulty below 2 asks for a shortest solution of 3 to 5 moves; 2 and above asks
            // for 6 to 10.
            int minMoves = difficulty >= 2 ? 6 : 3;
            int maxMoves = difficulty >= 2 ? 10 : 5;

            // Up to 50 random capacity sets are tried; a set is skipped when no chamber level
            // meets the rules below.
            for (int tries = 0; tries < 50; tries++)
            {
                var s = Sets[Random.Range(0, Sets.Length)];
                cap[0] = s.Item1; cap[1] = s.Item2; cap[2] = s.Item3;
                // The search starts from the same state the player gets: reserve full, the others
                // empty.
                var reach = Bfs(new[] { cap[0], 0, 0 }, out var parent);

                var cands = new List<int[]>();
                foreach (var kv in reach)
                {
                    var st = Decode(kv.Key);
                    if (kv.Value < minMoves || kv.Value > maxMoves) continue;
                    if (st[1] == 0 || st[1] == cap[1]) continue; // a cel ne legyen ures vagy teli kamra
                    // csak ha ez a kamraszint legrovidebb elerese
                    bool shortest = true;
                    foreach (var o in reach)
                        if (Decode(o.Key)[1] == st[1] && o.Value < kv.Value) { shortest = false; break; }
                    if (shortest) cands.Add(st);
                }
                if (cands.Count == 0) continue;
                var pick = cands[Random.Range(0, cands.Count)];
                target = pick[1];

                // Finds the nearest state with the chosen chamber level. By the filter above, its
                // distance equals the candidate's, though it may be a different state.
                int best = -1, bestD = int.MaxValue;
                foreach (var kv in reach)
                    if (Decode(kv.Key)[1] == target && kv.Value < bestD) { bestD = kv.Value; best = kv.Key; }
                route.Clear();
                // Walks parent links back toward the start, which has no parent entry and so ends
                // the loop; inserting at the front yields the moves in playing order.
                for (int cur = best; parent.ContainsKey(cur); cur = parent[cur].prev)
                    route.Insert(0, (parent[cur].from, parent[cur].to));
                bestMoves = route.Count;
                break;
            }

            startLevel[0] = cap[0]; startLevel[1] = 0; startLevel[2] = 0;
            System.Array.Copy(startLevel, level, 3);
            BuildTanks();
            selected = -1;
            transfers = 0;
            Refresh();
            // Gives the first tank button focus for keyboard or pad navigation.
            Select(tankButtons[0]);
        }

        /// <summary>
        /// Packs the three levels as digits in base 20 (400 = 20 * 20), so each level must stay
        /// below 20. Example: (8,3,2) encodes to 3200 + 60 + 2 = 3262, and Decode gives 3262/400 =
        /// 8, (3262/20)%20 = 3, and 3262%20 = 2.
        /// </summary>
        static int Encode(int[] s) => s[0] * 400 + s[1] * 20 + s[2];
        static int[] Decode(int k) => new[] { k / 400, (k / 20) % 20, k % 20 };

        // BFS: minden elerheto allapot lepesszama es szuloje
        Dictionary<int, int> Bfs(int[] start, out Dictionary<int, (int prev, int from, int to)> parent)
        {
            // Breadth-first order visits states by move count, so the first distance stored for a
            // key is its minimum. parent records the predecessor key and the pour that produced
            // the state; the start state gets a distance but no parent entry.
            var dist = new Dictionary<int, int>();
            parent = new Dictionary<int, (int, int, int)>();
            var q = new Queue<int[]>();
            dist[Encode(start)] = 0;
            q.Enqueue(start);
            while (q.Count > 0)
            {
                var s = q.Dequeue();
                int enc = Encode(s);
                for (int a = 0; a < 3; a++)
                    for (int b = 0; b < 3; b++)
                    {
                        // Skips pours that would change nothing: into itself, from an empty tank
                        // or into a full one.
                        if (a == b || s[a] == 0 || s[b] == cap[b]) continue;
                        var n = (int[])s.Clone();
                        // Pours the smaller of the source amount and the destination's free space.
                        // Example with caps (8,5,3): reserve 8 into an empty chamber moves 5,
                        // giving (3,5,0).
                        int mv = Mathf.Min(n[a], cap[b] - n[b]);
                        n[a] -= mv;
                        n[b] += mv;
                        int k = Encode(n);
                        // Already reached in no more moves, so this path is not recorded.
                        if (dist.ContainsKey(k)) continue;
                        dist[k] = dist[enc] + 1;
                        parent[k] = (enc, a, b);
                        q.Enqueue(n);
                    }
            }
            return dist;
        }

        void BuildTanks()
        {
            // Clears the previous puzzle's tanks so that repeated NewPuzzle calls do not stack
            // widgets.
            foreach (Transform ch in tankRow) Destroy(ch.gameObject);
            int maxCap = Mathf.Max(cap[0], Mathf.Max(cap[1], cap[2]));
            var navGrid = new Selectable[3, 2];
            for (int i = 0; i < 3; i++)
            {
                int ii = i;
                float x = (i - 1) * 290f;
                // Scales by capacity. For (8,5,3) the heights are 340, 212.5 and 127.5.
                float barH = TankH * cap[i] / maxCap;

                var tank = UIFactory.Rect("Tank" + i, tankRow);
                UIFactory.Place(tank, new Vector2(0.5f, 0.5f), new Vector2(x, 0), new Vector2(240, 520));
                var nm = UIFactory.Text("Name", tank, Names[i] + $"\n<size=20>capacity {cap[i]} bar</size>", 28, TextAnchor.UpperCenter,
                    i == 1 ? AccentColor : Color.white);
                UIFactory.Place(nm.rectTransform, new Vector2(0.5f, 1), new Vector2(0, 0), new Vector2(240, 70), new Vector2(0.5f, 1));

                var body = UIFactory.Image("Body", tank, new Color(0.1f, 0.12f, 0.16f), UIFactory.RoundSprite, true).rectTransform;
                UIFactory.Place(body, new Vector2(0.5f, 0), new Vector2(0, 20), new Vector2(130, barH), new Vector2(0.5f, 0));
                tankBodies[i] = body;
                var fill = UIFactory.Image("Fill", body, i == 1 ? new Color(1f, 0.6f, 0.3f) : new Color(0.45f, 0.75f, 1f)).rectTransform;
                fill.anchorMin = new Vector2(0, 0);
                fill.anchorMax = new Vector2(1, 0);
                fill.pivot = new Vector2(0.5f, 0);
                // The fill is inset 8 px at the sides and 6 px from the bottom, which is why the
                // fill, ticks and target line use barH - 12 as their usable height.
                fill.offsetMin = new Vector2(8, 6);
                fill.offsetMax = new Vector2(-8, 6);
                fills[i] = fill;
                // skala-jelek minden 1 barral
                for (int t = 1; t < cap[i]; t++)
                {
                    var tick = UIFactory.Image("Tick", body, new Color(1, 1, 1, 0.25f));
                    // Tick t sits exactly where Refresh draws the fill top for a level of t bar.
                    UIFactory.Place(tick.rectTransform, new Vector2(0.5f, 0), new Vector2(0, 6 + (barH - 12) * t / cap[i]), new Vector2(120, 2));
                    tick.raycastTarget = false;
                }

                levelTexts[i] = UIFactory.Text("Level", tank, "", 40, TextAnchor.MiddleCenter, Color.white);
                levelTexts[i].fontStyle = FontStyle.Bold;
                UIFactory.Place(levelTexts[i].rectTransform, new Vector2(0.5f, 0), new Vector2(0, 20 + barH + 34), new Vector2(200, 50));

                if (i == 1)
                {
                    targetLine = UIFactory.Image("Target", body, new Color(0.45f, 1f, 0.5f, 0.9f)).rectTransform;
                    // Uses the same height formula as the fill, so the fill touches this line
                    // exactly when the chamber equals target.
                    UIFactory.Place(targetLine, new Vector2(0.5f, 0), new Vector2(0, 6 + (barH - 12) * target / cap[i]), new Vector2(170, 5));
                    var tl = UIFactory.Text("TargetLabel", body, "TARGET", 18, TextAnchor.MiddleLeft, UIFactory.AlienGreen);
                    UIFactory.Place(tl.rectTransform, new Vector2(1, 0), new Vector2(60, 6 + (barH - 12) * target / cap[i]), new Vector2(100, 24));
                }

                // ii is a per-iteration copy, so each button's lambda keeps its own tank index
                // rather than the final loop value.
                tankButtons[i] = Btn("Pick" + i, tank, new Vector2(0, -250), new Vector2(200, 56), new Color(0.25f, 0.3f, 0.4f), "SELECT", () => Pick(ii), 22);
                UIFactory.Place(tankButtons[i].GetComponent<RectTransform>(), new Vector2(0.5f, 0), new Vector2(0, -50), new Vector2(200, 56));
                // 0. sor: tank gombok, 1. sor: reset
                navGrid[i, 0] = tankButtons[i];
            }
            // Row 1 holds only the reset button, placed under the third tank; the other two cells
            // stay null.
            navGrid[2, 1] = resetButton;
            GridNav(navGrid);
        }

        void Pick(int i)
        {
            // First click picks a non-empty source, a second click on the same tank cancels, and a
            // click on another tank vents into it.
            if (selected < 0)
            {
                if (level[i] == 0)
                {
                    AudioManager.PlayUI("ui_deny", 0.5f);
                    statusText.text = "<color=#FFAA44>That tank is empty.</color>";
                    return;
                }
                else { selected = i; AudioManager.PlayUI("ui_click", 0.5f); statusText.text = "Venting from " + Names[i] + "... into which tank?"; }
            }
            else if (selected == i) { selected = -1; AudioManager.PlayUI("ui_back", 0.4f); statusText.text = ""; }
            else { Transfer(selected, i); selected = -1; }
            // Runs after every branch, so the button colors and labels always match the new
            // selection.
            Refresh();
        }

        void Transfer(int from, int to)
        {
            // The source was non-empty when chosen, so mv can only be zero when the destination is
            // full.
            int mv = Mathf.Min(level[from], cap[to] - level[to]);
            if (mv <= 0) { AudioManager.PlayUI("ui_deny", 0.5f); statusText.text = "<color=#FFAA44>" + Names[to] + " is already full.</color>"; return; }
            level[from] -= mv;
            level[to] += mv;
            transfers++;
            AudioManager.PlayUI("cloak_on", 0.35f);
            Rumble.Pulse(0.2f, 0.3f, 0.12f);
            statusText.text = $"Hsssss... {mv} bar from {Names[from]} into {Names[to]}.";
            // Only the chamber level decides the win; the reserve and buffer can hold anything.
            if (level[1] == target)
            {
                // Refreshes before Win so the display shows the winning level; Pick refreshes
                // again after Transfer returns.
                Refresh();
                Win($"CHAMBER at {target} bar. Pressure equalized - the inner door unlocks!");
            }
        }

        void ResetBoard()
        {
            // Keeps capacities, target and route; only levels, selection and the transfer count go
            // back to the start.
            System.Array.Copy(startLevel, level, 3);
            selected = -1;
            transfers = 0;
            AudioManager.PlayUI("ui_back", 0.4f);
            statusText.text = "";
            Refresh();
        }

        void Refresh()
        {
            int maxCap = Mathf.Max(cap[0], Mathf.Max(cap[1], cap[2]));
            for (int i = 0; i < 3; i++)
            {
                float barH = TankH * cap[i] / maxCap;
                // Example: chamber cap 5, barH 212.5, level 2 gives 200.5 * 2 / 5 = 80.2 px of
                // fill.
                fills[i].sizeDelta = new Vector2(fills[i].sizeDelta.x, (barH - 12) * level[i] / cap[i]);
                levelTexts[i].text = level[i] + " bar";
                levelTexts[i].color = (i == 1 && level[i] == target) ? UIFactory.AlienGreen : Color.white;
                tankButtons[i].GetComponent<Image>().color = selected == i ? new Color(0.9f, 0.55f, 0.2f) : new Color(0.25f, 0.3f, 0.4f);
                var lbl = Label(tankButtons[i]);
                // Labels read VENT FROM with no selection, and CANCEL or VENT INTO once a source
                // is chosen.
                if (lbl) lbl.text = selected < 0 ? "VENT FROM" : (selected == i ? "CANCEL" : "VENT INTO");
            }
            infoText.text = $"Target: CHAMBER = <color=#7CFF8A>{target} bar</color>\n<size=20>Transfers: {transfers}   (best: {bestMoves})</size>";
        }

        public override IEnumerator SolveForTest()
        {
            // route begins at the start state, so the board is reset first. Each pair is one
            // select click and one vent click; every source is non-empty because the search never
            // pours from an empty tank.
            ResetBoard();
            yield return null;
            foreach (var (from, to) in route)
            {
                Pick(from);
                yield return null;
                Pick(to);
                yield return null;
            }
        }
    }
}
