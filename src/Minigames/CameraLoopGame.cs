/*
 * Runs a Lights Out–style camera puzzle on an n×n grid, with n set to 4 or 5 by difficulty. Toggle
 * flips a feed and its in-grid orthogonal neighbours through Flip. NewPuzzle scrambles an all-dark
 * board by pressing a random set of distinct feeds and keeps that set as the solution. Press
 * applies a player's toggle, redraws through Refresh, and wins once no feed is live. ResetBoard
 * restores the scrambled starting state saved in start.
 */
using System.Collections.Generic;
using AlienGame.Audio;
using AlienGame.UI;
using UnityEngine;
using UnityEngine.UI;

namespace AlienGame.Minigames
{
    /// <summary>
    /// Lights Out for security cameras: a feed is LIVE (red REC) or LOOPING (green). Looping a feed
    /// flips it AND the four neighbors. Loop every feed to black out the footage.
    /// </summary>
    public class CameraLoopGame : PuzzleGame
    {
        int n = 4;
        bool[] live;
        Button[] cells;
        /// <summary>
        /// Feeds pressed during the scramble. Because every toggle undoes itself and order does not
        /// matter, pressing them again from start clears the board.
        /// </summary>
        readonly List<int> solution = new List<int>();
        Text info;

        public override string Title => "CAMERA LOOP";
        public override string Instructions => "Looping a feed also flips the feeds beside it. Turn EVERY screen dark to loop all the cameras.";
        protected override Color AccentColor => new Color(0.35f, 0.75f, 1f);

        RectTransform gridRoot;
        /// <summary>
        /// Copy of the scrambled board taken right after scrambling, so RESET and SolveForTest
        /// always return to the same puzzle.
        /// </summary>
        bool[] start;

        protected override void Build()
        {
            gridRoot = UIFactory.Rect("Grid", panel);
            gridRoot.anchorMin = gridRoot.anchorMax = new Vector2(0.5f, 0.5f);
            gridRoot.anchoredPosition = new Vector2(0, -30);
            info = UIFactory.Text("Info", panel, "", 24, TextAnchor.MiddleCenter, new Color(1, 1, 1, 0.75f));
            UIFactory.Place(info.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, -300), new Vector2(600, 30));
            Btn("Reset", panel, new Vector2(330f, -300f), new Vector2(150f, 50f), new Color(0.4f, 0.3f, 0.5f), "RESET", ResetBoard, 22);
            NewPuzzle();
        }

        protected override void NewPuzzle()
        {
            n = difficulty >= 2 ? 5 : 4;
            if (cells != null) foreach (var b in cells) if (b) Destroy(b.gameObject);
            cells = new Button[n * n];
            live = new bool[n * n];
            // Cell pitch: 116 for 4×4 and 96 for 5×5, so both grids span roughly the same width.
            float s = n == 5 ? 96f : 116f;
            var grid = new Selectable[n, n];
            for (int i = 0; i < n * n; i++)
            {
                int idx = i;
                // Column i % n is centred horizontally. Row i / n is negated so row 0 sits at the
                // top. For example, with n = 4 and s = 116, cell 0 sits at (-174, 174).
                var p = new Vector2((i % n - (n - 1) / 2f) * s, -(i / n - (n - 1) / 2f) * s);
                cells[i] = Btn("Feed" + i, gridRoot, p, new Vector2(s - 10, s - 12), Color.white, "",
                    () => Press(idx, true), 20);
                grid[i % n, i / n] = cells[i];
            }
            GridNav(grid);
            solution.Clear();
            // Scramble from the solved board by pressing a random set of distinct feeds; that set solves it.
            var rng = new System.Random();
            // Five distinct presses on lower difficulty and seven from difficulty 2 up.
            int presses = difficulty >= 2 ? 7 : 5;
            var set = new HashSet<int>();
            while (set.Count < presses) set.Add(rng.Next(n * n));
            foreach (int i in set) { Toggle(i); solution.Add(i); }
            // Some press sets cancel each other out. If the board ends up all dark, the method
            // rebuilds the grid and scrambles again, clearing the solution first.
            if (!System.Array.Exists(live, l => l)) { NewPuzzle(); return; } // presses cancelled out, scramble again
            start = (bool[])live.Clone();
            Refresh();
            Select(cells[0]);
        }

        void Toggle(int i)
        {
            int x = i % n, y = i / n;
            // Flip ignores coordinates outside the grid, so a corner press changes 3 feeds, an
            // edge press 4, and an interior press 5.
            Flip(x, y); Flip(x - 1, y); Flip(x + 1, y); Flip(x, y - 1); Flip(x, y + 1);
        }

        void Flip(int x, int y)
        {
            if (x < 0 || y < 0 || x >= n || y >= n) return;
            // Feeds are stored row-major, so (x, y) maps to index y * n + x.
            live[y * n + x] = !live[y * n + x];
        }

        void Press(int i, bool sound)
        {
            Toggle(i);
            if (sound) AudioManager.PlayUI("ui_click", 0.5f);
            Refresh();
            bool any = false;
            // The win check runs after every press, including presses replayed by SolveForTest.
            foreach (var l in live) any |= l;
            if (!any) Win("All cameras looped! Security is watching yesterday's footage.");
        }

        void ResetBoard()
        {
            live = (bool[])start.Clone();
            Refresh();
        }

        void Refresh()
        {
            int cnt = 0;
            for (int i = 0; i < n * n; i++)
            {
                if (live[i]) cnt++;
                cells[i].GetComponent<Image>().color = live[i] ? new Color(0.55f, 0.9f, 1f) : new Color(0.08f, 0.10f, 0.16f);
                var t = Label(cells[i]);
                t.text = live[i] ? "REC" : "LOOP";
                t.color = live[i] ? new Color(0.9f, 0.1f, 0.15f) : new Color(0.4f, 1f, 0.5f, 0.7f);
            }
            info.text = $"Live feeds: {cnt}";
        }

        /// <summary>
        /// Resets to the start board, then replays the scramble presses silently, one per frame.
        /// The last press clears the board and triggers the win.
        /// </summary>
        public override System.Collections.IEnumerator SolveForTest()
        {
            ResetBoard();
            foreach (int i in solution) { Press(i, false); yield return null; }
        }
    }
}
