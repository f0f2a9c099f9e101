/*
 * Runs a valve-balancing puzzle. NewPuzzle draws target temperatures and scrambles a copy of them
 * with presses that Apply accepts. It then builds, for each chamber, a tube, a target mark, a
 * readout and a HEAT/COOL button pair. Each button calls Press, which runs Apply on the live level
 * array and then Refresh to redraw fills, readouts, mark colours and the move counter. The
 * scrambled state is kept in start for ResetBoard, and the accepted presses are kept so
 * SolveForTest can undo them in reverse. NewPuzzle does nothing until Build has created the board,
 * so Build must run first.
 */
using System;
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
    /// A row of chambers, each with a heat and a cool valve. Pressing HEAT on chamber i
    /// raises it by 2 and lowers its neighbours by 1; COOL does the opposite. A press that
    /// would push any chamber outside 0–<see cref="MaxLevel"/> is refused. The puzzle is a
    /// scrambled copy of the targets; bring every chamber back onto its target mark.
    /// </summary>
    public class EuropaThermalGame : PuzzleGame
    {
        public override string Title => "THERMAL REGULATOR";
        public override string Instructions =>
            "<b>HEAT</b> warms a chamber by 2 and cools its neighbours by 1. <b>COOL</b> does the opposite.\n" +
            "Bring every chamber to its <color=#7CFF8A>target mark</color>.";
        protected override Color AccentColor => new Color(0.45f, 0.85f, 1f);
        protected override Vector2 PanelSize => new Vector2(1120f, 900f);

        /// <summary>
        /// Upper bound of the range 0..MaxLevel that Apply enforces, and the divisor that turns a
        /// level into a share of the bar height.
        /// </summary>
        public const int MaxLevel = 10;
        const float BarH = 360f;               // bar height in pixels for a full MaxLevel

        /// <summary>
        /// Number of chambers. NewPuzzle sets it to 5, or to 6 when difficulty is 2 or more, and
        /// every per-chamber array and list is sized to it.
        /// </summary>
        int n = 5;
        int[] level;                            // current temperatures
        /// <summary>
        /// Goal temperature per chamber, each drawn from 3 to 7 inclusive because the integer form
        /// of Random.Range excludes its upper bound.
        /// </summary>
        int[] target;
        int[] start;                            // scrambled board snapshot for Reset
        /// <summary>
        /// Holds only the presses that Apply accepted while scrambling, as chamber index and
        /// direction, in the order they were applied.
        /// </summary>
        readonly List<(int i, int dir)> scramble = new List<(int, int)>();   // undo order

        /// <summary>
        /// Per-chamber UI lists, index-aligned with level. NewPuzzle clears and refills all of them
        /// together.
        /// </summary>
        readonly List<Image> fills = new List<Image>();
        readonly List<Text> readouts = new List<Text>();
        readonly List<RectTransform> marks = new List<RectTransform>();
        readonly List<Button> heatBtns = new List<Button>(), coolBtns = new List<Button>();
        RectTransform board;
        Button resetBtn;
        Text movesText;
        /// <summary>
        /// Counts accepted presses since the puzzle was made or last reset; refused presses are
        /// never counted.
        /// </summary>
        int moves;

        // ------------------------------------------------------------- puzzle rules

        public int[] Levels => level;
        /// <summary>
        /// Both properties return the live arrays that the game mutates, not copies, so callers see
        /// every later press.
        /// </summary>
        public int[] Targets => target;

        /// Applies one press to a state. dir = +1 heat / -1 cool. False if a valve
        /// would push any chamber off-scale (the press is then refused).
        public bool Apply(int[] s, int i, int dir)
        {
            // All three new values are computed before any is written, so a refused press leaves s
            // unchanged. A missing neighbour at either end is given 0, which always passes the
            // range check. Example: s = [5,5,5], i = 1, dir = +1 gives [4,7,4]. With s[1] = 9, the
            // same press would make it 11 and is refused. An interior press keeps the total the
            // same, while an end press shifts it by one.
            int len = s.Length;
            int self = s[i] + 2 * dir;
            int left = i > 0 ? s[i - 1] - dir : 0;
            int right = i < len - 1 ? s[i + 1] - dir : 0;
            if (self < 0 || self > MaxLevel || left < 0 || left > MaxLevel || right < 0 || right > MaxLevel) return false;
            s[i] = self;
            if (i > 0) s[i - 1] = left;
            if (i < len - 1) s[i + 1] = right;
            return true;
        }

        // ------------------------------------------------------------- build

        protected override void Build()
        {
            // The board, the move counter and the reset button are made once here. NewPuzzle later
            // rebuilds only the board's children each round.
            board = UIFactory.Place(UIFactory.Rect("Board", panel), new Vector2(.5f, .5f), new Vector2(0, 30), new Vector2(1040, 600));
            movesText = UIFactory.Text("Moves", panel, "", 24, TextAnchor.MiddleLeft, new Color(1, 1, 1, .75f));
            UIFactory.Place(movesText.rectTransform, new Vector2(.5f, .5f), new Vector2(-260, -330), new Vector2(BarH, 40), null);
            resetBtn = Btn("Reset", panel, new Vector2(230, -330), new Vector2(200, 56), new Color(.3f, .32f, .45f), "RESET", ResetBoard, 24);
            NewPuzzle();
        }

        protected override void NewPuzzle()
        {
            // Ignores any call made before Build has created the board.
            if (!board) return;
            n = difficulty >= 2 ? 6 : 5;
            // Tears down the previous round's columns and empties the lists that referred to them.
            foreach (Transform child in board) Destroy(child.gameObject);
            fills.Clear(); readouts.Clear(); marks.Clear(); heatBtns.Clear(); coolBtns.Clear();

            target = new int[n];
            for (int i = 0; i < n; i++)
            {
                target[i] = UnityEngine.Random.Range(3, 8);
            }
            // The puzzle starts as an exact copy of the targets and is scrambled away from them,
            // so undoing the scramble always solves it.
            level = (int[])target.Clone();
            scramble.Clear();
            int k = difficulty >= 2 ? 6 : 3;
            // Keeps drawing random presses until k have been accepted or 400 attempts are used up.
            // A refused press adds nothing to the scramble.
            for (int tries = 0; scramble.Count < k && tries++ < 400; )
            {
                int i = UnityEngine.Random.Range(0, n);
                int dir = UnityEngine.Random.value < .5f ? 1 : -1;
                // Skips a press that would cancel the one just made, for example COOL on chamber 2
                // straight after HEAT on chamber 2.
                if (scramble.Count > 0 && scramble[scramble.Count - 1].i == i && scramble[scramble.Count - 1].dir == -dir) continue;
                if (Apply(level, i, dir)) scramble.Add((i, dir));
            }
            // A scramble that lands back on the targets, or one where every attempt was refused,
            // is thrown away and the whole puzzle is redrawn by recursion.
            if (Solved(level) || scramble.Count == 0) { NewPuzzle(); return; }
            start = (int[])level.Clone();

            // Splits the 1040-pixel board into equal columns centred on 0. With n = 5, w = 208 and
            // chamber 0 sits at x = -416.
            float w = 1040f / n;
            Selectable[,] grid = new Selectable[n, 3];
            for (int i = 0; i < n; i++)
            {
                float x = -520f + w * (i + .5f);
                // Tube with one tick line per level step
                Image tube = UIFactory.Image("Tube" + i, board, new Color(.08f, .12f, .18f), UIFactory.RoundSprite, true);
                UIFactory.Place(tube.rectTransform, new Vector2(.5f, .5f), new Vector2(x, 70), new Vector2(84, BarH + 20));
                Image fill = UIFactory.Image("Fill", tube.rectTransform, Color.white, UIFactory.RoundSprite, true);
                fill.rectTransform.anchorMin = new Vector2(0, 0); fill.rectTransform.anchorMax = new Vector2(1, 0);
                fill.rectTransform.pivot = new Vector2(.5f, 0); fill.rectTransform.offsetMin = new Vector2(10, 10); fill.rectTransform.offsetMax = new Vector2(-10, 10);
                fills.Add(fill);
                // Ticks sit at 10 + 360·t/10 pixels, on the same scale as the fill, so t = 1 lands
                // at 46.
                for (int t = 1; t < MaxLevel; t++)
                    UIFactory.Place(UIFactory.Image("Tick", tube.rectTransform, new Color(1, 1, 1, .12f)).rectTransform, new Vector2(.5f, 0), new Vector2(0, 10 + BarH * t / MaxLevel), new Vector2(64, 2));
                // Target mark with arrow head
                RectTransform mark = UIFactory.Image("Target", tube.rectTransform, UIFactory.AlienGreen).rectTransform;
                // Uses the same formula as the fill top in Refresh, so a chamber on target has its
                // fill edge level with the mark. A target of 5 puts both at 190.
                UIFactory.Place(mark, new Vector2(.5f, 0), new Vector2(0, 10 + BarH * target[i] / MaxLevel), new Vector2(104, 6));
                Text arrow = UIFactory.Text("Arrow", mark, "<", 30, TextAnchor.MiddleLeft, UIFactory.AlienGreen);
                arrow.fontStyle = FontStyle.Bold;
                UIFactory.Place(arrow.rectTransform, new Vector2(1, .5f), new Vector2(6, 0), new Vector2(30, 40), new Vector2(0, .5f));   // right edge of mark
                marks.Add(mark);
                UIFactory.Place(UIFactory.Text("Name" + i, board, "C" + (i + 1), 24, TextAnchor.MiddleCenter, new Color(1, 1, 1, .65f)).rectTransform, new Vector2(.5f, .5f), new Vector2(x, 278), new Vector2(w, 30));
                Text read = UIFactory.Text("Read" + i, board, "", 26, TextAnchor.MiddleCenter, Color.white); read.fontStyle = FontStyle.Bold;
                UIFactory.Place(read.rectTransform, new Vector2(.5f, .5f), new Vector2(x, -132), new Vector2(w, 34));
                readouts.Add(read);
                // Copied on each iteration so that each button's lambda captures its own chamber
                // index.
                int ii = i;
                Button heat = Btn("Heat" + i, board, new Vector2(x, -186), new Vector2(Mathf.Min(150, w - 14), 52), new Color(.7f, .3f, .18f), "HEAT", () => Press(ii, +1), 22);
                Button cool = Btn("Cool" + i, board, new Vector2(x, -246), new Vector2(Mathf.Min(150, w - 14), 52), new Color(.2f, .4f, .75f), "COOL", () => Press(ii, -1), 22);
                grid[i, 0] = heat; grid[i, 1] = cool;
                heatBtns.Add(heat); coolBtns.Add(cool);
            }
            // Only the last column has an entry in the third slot, the reset button; the third
            // slot of every other column stays null.
            grid[n - 1, 2] = resetBtn;
            GridNav(grid);
            moves = 0; Refresh();
            Select(heatBtns[0]);
        }

        bool Solved(int[] s)
        {
            for (int i = 0; i < s.Length; i++) if (s[i] != target[i]) return false;
            return true;
        }

        // ------------------------------------------------------------- play

        /// <summary>True once every chamber is on its target.</summary>
        public bool IsSolved => level != null && Solved(level);

        void Press(int i, int dir)
        {
            // Once the puzzle is solved, further presses are ignored.
            if (IsSolved) return;
            // A refused press plays a deny sound and shows a warning, but it changes nothing and
            // is not counted as a move.
            if (!Apply(level, i, dir))
            {
                AudioManager.PlayUI("ui_deny", .6f);
                statusText.text = dir > 0 ? "<color=#FFAA44>Valve blocked: a chamber would BOIL.</color>" : "<color=#FFAA44>Valve blocked: a chamber would FREEZE SOLID.</color>";
                return;
            }
            moves++;
            AudioManager.PlayUI(dir > 0 ? "ui_tick" : "zap", .35f);
            statusText.text = "";
            Refresh();
            if (IsSolved) Win("Coolant balanced. The cryo vault hisses open...");
        }

        void ResetBoard()
        {
            if (IsSolved) return;
            // Restores the scrambled snapshot, not the targets, and sets the move count back to
            // zero.
            Array.Copy(start, level, n);
            moves = 0;
            AudioManager.PlayUI("ui_back", .4f);
            statusText.text = "";
            Refresh();
        }

        void Refresh()
        {
            int locked = 0;
            for (int i = 0; i < n; i++)
            {
                float h = level[i] / (float)MaxLevel;
                // The fill is anchored to the tube bottom with its bottom offset at 10, so setting
                // the top offset to 10 + 360·h gives a bar 360·h tall. Level 5 makes it 180.
                fills[i].rectTransform.offsetMax = new Vector2(-10, 10 + BarH * h);
                // The colour runs from blue at level 0 to orange-red at MaxLevel.
                fills[i].color = Color.Lerp(new Color(.25f, .55f, 1f), new Color(1f, .35f, .2f), h);
                bool at = level[i] == target[i];
                if (at) locked++;
                readouts[i].text = at ? $"<color=#7CFF8A>{level[i]}</color>" : level[i].ToString();
                marks[i].GetComponent<Image>().color = at ? UIFactory.AlienGreen : new Color(.75f, 1f, .75f, .55f);
            }
            movesText.text = $"Moves: {moves}    On target: {locked}/{n}";
        }

        public override IEnumerator SolveForTest()
        {
            // Returning to start first makes the stored scramble valid to replay from.
            ResetBoard();
            yield return null;
            // Undo the scramble in reverse order with opposite dirs.
            for (int k = scramble.Count - 1; k >= 0; k--)
            {
                // Each reversed press returns the board to a state the scramble already passed
                // through, and all of those were in range. So Apply accepts every one, and the
                // board ends on the targets.
                Press(scramble[k].i, -scramble[k].dir);
                yield return null;
            }
        }
    }
}
