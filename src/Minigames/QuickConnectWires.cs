/*
 * Runs a colour-matching patch puzzle. NewPuzzle deals 4 or 5 distinct colours to a column of
 * plugs and the same colours in another order to a column of sockets, then builds the buttons and
 * grid navigation. Clicking a plug or a socket records it in selLeft or selRight, and once both
 * sides are chosen TryPatch compares their colour indices. A match draws a cable; a miss adds a
 * strike and starts a flash that Tick fades out. Refresh repaints the jack dots from the done
 * flags and the current selection. Patching every pair wins, and three strikes end the game as a
 * loss.
 */
using System.Collections.Generic;
using System.Collections;
using AlienGame.Audio;
using AlienGame.Core;
using UnityEngine;
using UnityEngine.UI;

namespace AlienGame.Minigames
{
    /// <summary>Connect the left plugs to the right sockets by colour.</summary>
    public class QuickConnectWires : PuzzleGame
    {
        /// <summary>
        /// Names and Colors are parallel: a colour index from leftColor or rightColor picks both
        /// the socket label and the tint.
        /// </summary>
        private static readonly string[] Names = { "RED", "BLUE", "YELLOW", "GREEN", "PURPLE", "ORANGE" };
        private static readonly Color[] Colors = { new Color(1f,0.25f,0.25f), new Color(0.3f,0.55f,1f), new Color(1f,0.9f,0.2f), new Color(0.35f,0.95f,0.4f), new Color(0.75f,0.4f,1f), new Color(1f,0.6f,0.15f) };
        private const int MaxStrikes = 3;
        /// <summary>
        /// Horizontal centres of the plug and socket columns on the board.
        /// </summary>
        private const float LeftX = -260f, RightX = 260f;

        public override string Title => "PATCH BAY";
        public override string Instructions => "Pick a plug, then the socket of the same colour. Patch every cable!";
        protected override Color AccentColor => new Color(1f, 0.85f, 0.3f);
        protected override Vector2 PanelSize => new Vector2(900, 860);

        private int count, strikes, done;
        /// <summary>
        /// Per-row colour indices into Colors; leftDone and rightDone flag rows already patched.
        /// </summary>
        private int[] leftColor, rightColor;
        private bool[] leftDone, rightDone;
        /// <summary>
        /// -1 means nothing is picked on that side; TryPatch runs only when both sides are set.
        /// </summary>
        private int selLeft = -1, selRight = -1;
        private RectTransform board;
        /// <summary>
        /// These start as empty arrays so the first NewPuzzle can run its destroy loops before any
        /// buttons exist.
        /// </summary>
        private Button[] lefts = new Button[0], rights = new Button[0];
        private readonly List<Image> wires = new List<Image>();
        private Image[] pips;
        /// <summary>
        /// Seconds left on the miss flash; TryPatch sets it to 0.4 and Tick counts it down.
        /// </summary>
        private float sparkTimer;
        private bool over;

        protected override void Build()
        {
            board = UI.UIFactory.Place(UI.UIFactory.Image("Bay", panel, new Color(0.07f,0.08f,0.1f), UI.UIFactory.RoundSprite).rectTransform,
                new Vector2(0.5f,0.5f), new Vector2(0,-25), new Vector2(760,560));
            NewPuzzle();
        }

        protected override void NewPuzzle()
        {
            // Skips the call until Build has created the board.
            if (!board) return;
            // Clears the previous round's plugs, sockets and cables so a restart rebuilds from
            // nothing.
            foreach (var b in lefts) if (b) Destroy(b.gameObject);
            foreach (var b in rights) if (b) Destroy(b.gameObject);
            foreach (var w in wires) if (w) Destroy(w.gameObject);
            wires.Clear();
            count = difficulty >= 2 ? 5 : 4;
            strikes = 0; done = 0; selLeft = selRight = -1; over = false;
            // Left colours: a random subset; right colours: same set, shuffled differently.
            var pool = new List<int> { 0, 1, 2, 3, 4, 5 };
            QuickKit.Shuffle(pool);
            // Taking the first count entries of the shuffled 0 to 5 pool gives distinct colours,
            // so each colour sits on exactly one plug and one socket; SolveForTest's IndexOf
            // lookup relies on that.
            leftColor = pool.GetRange(0, count).ToArray();
            var rightList = new List<int>(leftColor);
            // Reshuffles until the socket order differs from the plug order in at least one row,
            // so the columns never all line up straight across.
            do { QuickKit.Shuffle(rightList); } while (Same(rightList));
            rightColor = rightList.ToArray();
            leftDone = new bool[count]; rightDone = new bool[count];
            lefts = new Button[count]; rights = new Button[count];
            var grid = new Selectable[2, count];
            // Rows share 520 units of height. With 4 pairs rowH is 130 and y runs 195, 65, -65,
            // -195; with 5 pairs it is 104 and y runs from 208 down to -208.
            float rowH = 520f / count;
            for (int i = 0; i < count; i++)
            {
                // Copy of i so each button's callback keeps its own row.
                int idx = i;
                float y = ((count - 1) / 2f - i) * rowH;
                lefts[i] = Btn("Plug" + i, board, new Vector2(LeftX, y), new Vector2(170, rowH - 22),
                    Colors[leftColor[i]] * new Color(0.8f, 0.8f, 0.8f, 1), "", () => PickLeft(idx), 24);
                // jack
                QuickKit.Circle(lefts[i].transform, new Vector2(70, 0), new Vector2(26, 26), new Color(0.1f, 0.1f, 0.12f), "Jack").rectTransform.anchoredPosition = new Vector2(70, 0);
                // Hard mode: labels are coloured TEXT (unreliable), colours are subtle.
                if (difficulty >= 2)
                {
                    // Picks an ink colour from all six that is never the colour the label names.
                    int wrong; do { wrong = Random.Range(0, Colors.Length); } while (wrong == rightColor[i]);
                    rights[i] = Btn("Socket" + i, board, new Vector2(RightX, y), new Vector2(170, rowH - 22),
                        new Color(0.16f, 0.16f, 0.2f), Names[rightColor[i]], () => PickRight(idx), 26);
                    PuzzleGame.Label(rights[i]).color = Colors[wrong];
                    // Moves the label's left edge inward to clear the jack drawn at x -70.
                    PuzzleGame.Label(rights[i]).rectTransform.offsetMin = new Vector2(36, 8);
                }
                else
                {
                    rights[i] = Btn("Socket" + i, board, new Vector2(RightX, y), new Vector2(170, rowH - 22),
                        Colors[rightColor[i]] * new Color(0.8f, 0.8f, 0.8f, 1), "", () => PickRight(idx), 24);
                }
                QuickKit.Circle(rights[i].transform, new Vector2(-70, 0), new Vector2(26, 26), new Color(0.1f, 0.1f, 0.12f), "Jack");
                QuickKit.SolidWhenDisabled(lefts[i]);
                QuickKit.SolidWhenDisabled(rights[i]);
                // Column 0 holds plugs and column 1 holds sockets, matched row for row, for
                // GridNav.
                grid[0, i] = lefts[i]; grid[1, i] = rights[i];
            }
            GridNav(grid);
            pips = QuickKit.Pips(panel, 3, new Vector2(0, 276), pips);
            QuickKit.SetInstructions(panel, difficulty >= 2
                ? "Pick a plug, then the socket that NAMES its colour. Don't trust the ink!" : Instructions);
            Select(lefts[0]);
            statusText.text = "";
            Refresh();
        }

        /// <summary>
        /// True only when the shuffled socket order matches leftColor in every position.
        /// </summary>
        private bool Same(List<int> r)
        {
            for (int i = 0; i < r.Count; i++) if (r[i] != leftColor[i]) return false;
            return true;
        }

        private void PickLeft(int i)
        {
            // Ignores clicks after the game ends and on plugs already patched.
            if (over || leftDone[i]) return;
            selLeft = i; AudioManager.PlayUI("ui_tick", 0.5f);
            if (selRight >= 0) TryPatch();
            else { for (int k = 0; k < count; k++) { int j = (i + k) % count; if (!rightDone[j]) { Select(rights[j]); break; } } }
            Refresh();
        }

        private void PickRight(int i)
        {
            if (over || rightDone[i]) return;
            selRight = i; AudioManager.PlayUI("ui_tick", 0.5f);
            if (selLeft >= 0) TryPatch();
            else { for (int k = 0; k < count; k++) { int j = (i + k) % count; if (!leftDone[j]) { Select(lefts[j]); break; } } }
            Refresh();
        }

        private void TryPatch()
        {
            int l = selLeft, r = selRight;
            // Selections are cleared before judging, so after either outcome the next pick starts
            // a fresh pair.
            selLeft = selRight = -1;
            if (leftColor[l] == rightColor[r])
            {
                leftDone[l] = rightDone[r] = true;
                done++;
                // Draw the patched cable.
                var a = (lefts[l].transform as RectTransform).anchoredPosition + new Vector2(70, 0);
                var b = (rights[r].transform as RectTransform).anchoredPosition + new Vector2(-70, 0);
                var wire = QuickKit.Line(board, a, b, 12f, Colors[leftColor[l]]);
                wires.Add(wire);
                // Disabling both ends stops them being clicked again; leftDone and rightDone
                // already block the Pick handlers.
                lefts[l].interactable = rights[r].interactable = false;
                AudioManager.PlayUI("zap", 0.45f);
                Rumble.Pulse(0.15f, 0.3f, 0.08f);
                if (done >= count) { over = true; Refresh(); Win("All patched! Power rerouted to the tractor beam."); }
                else
                {
                    statusText.text = $"<color=#7CFF8A>Connected! {count - done} to go.</color>";
                    // Focuses the first plug still unpatched.
                    for (int i = 0; i < count; i++) if (!leftDone[i]) { Select(lefts[i]); break; }
                }
            }
            else
            {
                strikes++;
                QuickKit.SetPips(pips, strikes);
                sparkTimer = 0.4f;
                AudioManager.PlayUI("zap_hit", 0.6f);
                Rumble.Pulse(0.7f, 0.3f, 0.2f);
                // The third strike ends the game; earlier misses return focus to the plug just
                // tried.
                if (strikes >= MaxStrikes)
                {
                    over = true; statusText.text = "<color=#FF6666>KZZT! The patch bay shorted out.</color>";
                    Finish(false, false);
                }
                else
                {
                    statusText.text = "<color=#FFAA44>Sparks! Wrong socket.</color>";
                    Select(lefts[l]);
                }
            }
        }

        private void Refresh()
        {
            for (int i = 0; i < count; i++)
            {
                // Looks up the child named Jack that NewPuzzle creates on every plug and socket.
                Image l = lefts[i].transform.Find("Jack").GetComponent<Image>();
                // Patched jacks take the cable colour, the selected one turns white, and the rest
                // stay dark.
                l.color = leftDone[i] ? Colors[leftColor[i]] : (i == selLeft ? Color.white : new Color(0.1f, 0.1f, 0.12f));
                Image r = rights[i].transform.Find("Jack").GetComponent<Image>();
                r.color = rightDone[i] ? Colors[rightColor[i]] : (i == selRight ? Color.white : new Color(0.1f, 0.1f, 0.12f));
            }
        }

        protected override void Tick(float dt)
        {
            // Fades the board from rust back to its base colour as sparkTimer falls from 0.4 to 0;
            // at 0.2 the lerp factor is 0.5.
            if (sparkTimer > 0) { sparkTimer -= dt; board.GetComponent<Image>().color = Color.Lerp(new Color(0.07f,0.08f,0.1f), new Color(0.5f,0.2f,0.1f), Mathf.Max(0, sparkTimer) / 0.4f); }
        }

        public override IEnumerator SolveForTest()
        {
            // For each unpatched plug, clicks it and then the socket holding the same colour
            // index, waiting a frame after each click.
            for (int i = 0; i < count && !over; i++)
            {
                if (leftDone[i]) continue;
                int r = System.Array.IndexOf(rightColor, leftColor[i]);
                lefts[i].onClick.Invoke(); yield return null;
                rights[r].onClick.Invoke(); yield return null;
            }
        }
    }
}
