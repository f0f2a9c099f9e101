/*
 * Builds a lights-out grid of feed buttons where each press flips the pressed cell and its
 * orthogonal neighbours, and the game is won when no cell is lit. NewPuzzle rebuilds the grid for
 * the difficulty and scrambles an all-dark board by applying a set of distinct random presses. It
 * records those presses as the solution and snapshots the result in start. ResetBoard restores
 * that snapshot, and SolveForTest replays the recorded presses from it.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using AlienGame.Audio;
using AlienGame.UI;

namespace AlienGame.Minigames
{
    /// <summary>
    /// Lights out: each feed toggles itself and its neighbours. Loop every feed.
    /// The solution comes from pressing random cells, so every puzzle is solvable.
    /// </summary>
    public class CameraLoopGame : PuzzleGame
    {
        int n = 4;
        bool[] live;
        Button[] cells;
        Text info;
        /// <summary>
        /// Every press is its own inverse and presses commute, so pressing these same cells again,
        /// in any order, returns the board to all dark.
        /// </summary>
        readonly List<int> solution = new List<int>();
        RectTransform gridRoot;
        bool[] start;

        public override string Title => "CAMERA LOOP";
        public override string Instructions => "Looping a feed also flips the feeds beside it. Turn EVERY screen dark to loop all the cameras.";
        protected override Color AccentColor => new Color(0.35f, 0.75f, 1f);

        protected override void Build()
        {
            gridRoot = UIFactory.Rect("Grid", panel);
            gridRoot.anchorMin = gridRoot.anchorMax = new Vector2(0.5f, 0.5f);
            gridRoot.anchoredPosition = new Vector2(0f, -30f);
            info = UIFactory.Text("Info", panel, "", 24, TextAnchor.MiddleCenter, new Color(1, 1, 1, 0.75f));
            UIFactory.Place(info.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, -300f), new Vector2(600f, 30f));
            Btn("Reset", panel, new Vector2(330f, -300f), new Vector2(150f, 50f), new Color(0.4f, 0.3f, 0.5f), "RESET", ResetBoard, 22);
            NewPuzzle();
        }

        protected override void NewPuzzle()
        {
            // Difficulty 2 or higher uses a 5-by-5 grid with 96-pixel spacing; otherwise the grid
            // is 4-by-4 with 116-pixel spacing.
            n = difficulty >= 2 ? 5 : 4;
            if (cells != null) foreach (var c in cells) if (c) Destroy(c.gameObject);
            cells = new Button[n * n];
            live = new bool[n * n];
            float spacing = n == 5 ? 96f : 116f;
            var grid = new Selectable[n, n];
            for (int i = 0; i < n * n; i++)
            {
                int idx = i;
                // Centres the grid on gridRoot with row 0 at the top; for n = 4, i = 5 is column
                // 1, row 1, giving (-58, 58).
                Vector2 pos = new Vector2((i % n - (n - 1) / 2f) * spacing, -(i / n - (n - 1) / 2f) * spacing);
                cells[i] = Btn("Feed" + i, gridRoot, pos, new Vector2(spacing - 10, spacing - 12), Color.white, "", () => Press(idx, true), 20);
                grid[i % n, i / n] = cells[i];
            }
            GridNav(grid);

            // Generate a guaranteed-solvable board by applying random presses.
            solution.Clear();
            var rng = new System.Random();
            int presses = difficulty >= 2 ? 7 : 5;
            // A set keeps the presses distinct, since pressing a cell twice would cancel out.
            var used = new HashSet<int>();
            while (used.Count < presses) used.Add(rng.Next(n * n));
            foreach (int i in used) { Toggle(i); solution.Add(i); }
            // If the presses flipped every cell an even number of times, the board is already
            // dark, so generation starts over and rebuilds the grid.
            if (!System.Array.Exists(live, l => l)) { NewPuzzle(); return; } // rare all-cancelled case
            start = (bool[])live.Clone();
            Refresh();
            Select(cells[0]);
        }

        /// <summary>
        /// Flips the cell and its four neighbours. Flip discards off-grid coordinates, so an edge
        /// cell affects four cells and a corner cell three.
        /// </summary>
        void Toggle(int i)
        {
            int x = i % n, y = i / n;
            Flip(x, y); Flip(x - 1, y); Flip(x + 1, y); Flip(x, y - 1); Flip(x, y + 1);
        }

        void Flip(int x, int y)
        {
            if (x < 0 || y < 0 || x >= n || y >= n) return;
            live[y * n + x] = !live[y * n + x];
        }

        void Press(int i, bool sound)
        {
            Toggle(i);
            if (sound) AudioManager.PlayUI("ui_click", 0.5f);
            Refresh();
            bool anyLive = false;
            foreach (bool l in live) anyLive |= l;
            if (!anyLive) Win("All cameras looped! Security is watching yesterday's footage.");
        }

        void ResetBoard()
        {
            // Copies the snapshot so later presses leave start unchanged; SolveForTest also resets
            // to it.
            live = (bool[])start.Clone();
            Refresh();
        }

        void Refresh()
        {
            int lit = 0;
            for (int i = 0; i < n * n; i++)
            {
                if (live[i]) lit++;
                cells[i].GetComponent<Image>().color = live[i] ? new Color(0.55f, 0.9f, 1f) : new Color(0.08f, 0.10f, 0.16f);
                var t = Label(cells[i]);
                t.text = live[i] ? "REC" : "LOOP";
                t.color = live[i] ? new Color(0.9f, 0.1f, 0.15f) : new Color(0.4f, 1f, 0.5f, 0.7f);
            }
            info.text = $"Live feeds: {lit}";
        }

        public override IEnumerator SolveForTest()
        {
            ResetBoard();
            // Replays the scramble presses silently, one per frame; the final press triggers Win
            // through Press.
            foreach (int i in solution) { Press(i, false); yield return null; }
        }
    }
}
