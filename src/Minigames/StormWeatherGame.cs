/*
 * Runs a sliding puzzle on a 4x4 grid of weather kinds. NewPuzzle deals a shuffled forecast
 * holding four cells of each kind, copies it into the sky, scrambles the sky with random row and
 * column slides and records the result in start. Shift is the only method that moves sky cells,
 * rotating one whole row or column by one place with wrap-around. Player slides are counted,
 * redraw through Refresh and win once Matches finds the sky equal to the forecast. Build creates
 * both grids, the sixteen slide buttons and their wrapped navigation once. ResetBoard copies start
 * back, and SolveForTest replays inverse slides in reverse.
 */
using System.Collections;
using System.Collections.Generic;
using AlienGame.Audio;
using AlienGame.UI;
using UnityEngine;
using UnityEngine.UI;
using static AlienGame.UI.UIFactory;

namespace AlienGame.Minigames
{
    /// <summary>
    /// WEATHER CONTROL. A 4x4 sky of weather cells must match the FORECAST.
    /// Each row / column has buttons that slide the whole row/column one cell
    /// (like a shift register - the cells wrap around). Slide until every cell
    /// matches. The sky is scrambled from the forecast by a few slides, so every
    /// run is solvable.
    /// </summary>
    public class StormWeatherGame : PuzzleGame
    {
        public override string Title => "WEATHER CONTROL";
        public override string Instructions =>
            "Slide the storm fronts: arrows move a whole <b>row</b> or <b>column</b> (cells wrap around). Make the sky match the <color=#9FE8FF>FORECAST</color>.";

        protected override Color AccentColor => new Color(0.6f, 0.85f, 1f);
        protected override Vector2 PanelSize => new Vector2(1100, 900);

        // kinds: 0 SUN, 1 CLOUD, 2 RAIN, 3 ZAP
        static readonly string[] Names = { "SUN", "CLOUD", "RAIN", "ZAP" };
        /// <summary>
        /// Indexed by the same kind number as Names. Kinds only come from k % 4 in NewPuzzle, so
        /// they stay in 0..3.
        /// </summary>
        static readonly Color[] Colors =
        {
            new Color(1f, 0.82f, 0.25f), new Color(0.82f, 0.84f, 0.95f),
            new Color(0.3f, 0.55f, 1f), new Color(0.65f, 0.35f, 1f)
        };

        const int N = 4;
        /// <summary>
        /// Indexed [x, y], with x the column from the left and y the row from the top, matching
        /// CellPos.
        /// </summary>
        int[,] sky = new int[4, 4];
        int[,] forecast = new int[4, 4];
        /// <summary>
        /// Snapshot of sky right after scrambling, copied back by ResetBoard.
        /// </summary>
        int[,] start = new int[4, 4];
        /// <summary>
        /// Slides applied by NewPuzzle, in order. SolveForTest needs that order, because a row
        /// slide and a column slide that cross change each other's result.
        /// </summary>
        readonly List<(bool row, int i, int dir)> scramble = new List<(bool, int, int)>();

        Image[,] cells;                 // [x, y] player sky
        Image[,] target;                // [x, y] forecast
        Text[,] cellText;               // letter inside each sky cell
        Button[] rowL, rowR, colU, colD;
        Button resetButton;
        RectTransform grid;             // both grids share the layout
        RectTransform fore;

        Text info;
        int moves;
        bool done;

        /// <summary>
        /// Cell pitch in sky units; each tile is 8 smaller, leaving a gap between tiles.
        /// </summary>
        const float Cell = 104f;
        protected override void Build()
        {
            grid = UIFactory.Image("Sky", panel, new Color(0.05f, 0.06f, 0.14f), RoundSprite, true).rectTransform;
            // 4 * 104 + 24 = 440 units square, centred at (-170, 0).
            Place(grid, new Vector2(0.5f, 0.5f), new Vector2(-170, 0), new Vector2(N * Cell + 24, N * Cell + 24));
            fore = UIFactory.Image("Forecast", panel, new Color(0.05f, 0.08f, 0.16f), RoundSprite, true).rectTransform;
            Place(fore, new Vector2(0.5f, 0.5f), new Vector2(330, 40), new Vector2(N * 52f + 20, N * 52f + 20));
            // The label sits at y = 40 + 104 + 30 = 174, just above the forecast panel's top edge
            // at 40 + 114 = 154.
            Place(UIFactory.Text("ForecastLabel", panel, "FORECAST", 24, TextAnchor.MiddleCenter, new Color(0.62f, 0.9f, 1f)).rectTransform,
                  new Vector2(0.5f, 0.5f), new Vector2(330, 40 + 52f * N / 2 + 30), new Vector2(260, 30));

            info = UIFactory.Text("Info", panel, "", 22, TextAnchor.MiddleCenter, new Color(1f, 1f, 1f, 0.75f));
            Place(info.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(330, -120), new Vector2(300, 60));
            resetButton = Btn("Reset", panel, new Vector2(330, -200), new Vector2(200, 56), new Color(0.25f, 0.3f, 0.5f), "RESET", ResetBoard, 24);

            // Created once here; NewPuzzle treats a null cells array as "not built yet".
            cells = new Image[N, N]; cellText = new Text[N, N]; target = new Image[N, N];
            for (int x = 0; x < N; x++) for (int y = 0; y < N; y++)
            {
                cells[x, y] = UIFactory.Image($"Cell{x}_{y}", grid, Color.white, RoundSprite, true);
                Place(cells[x, y].rectTransform, new Vector2(0.5f, 0.5f), CellPos(x, y, Cell), new Vector2(Cell - 8, Cell - 8));
                cellText[x, y] = UIFactory.Text("T", cells[x, y].transform, "", 20, TextAnchor.MiddleCenter, new Color(0.05f, 0.05f, 0.12f));
                Stretch(cellText[x, y].rectTransform);
                cellText[x, y].fontStyle = FontStyle.Bold;

                target[x, y] = UIFactory.Image($"F{x}_{y}", fore, Color.white, RoundSprite, true);
                Place(target[x, y].rectTransform, new Vector2(0.5f, 0.5f), CellPos(x, y, 52), new Vector2(46, 46));
            }

            rowL = new Button[N]; rowR = new Button[N]; colU = new Button[N]; colD = new Button[N];
            // Laid out [x, y] around a 6x6 border: column 0 holds row "<" buttons, column 5 row
            // ">", row 0 column "^", row 5 column "v"; corners and the inner 4x4 stay empty.
            var controls = new Selectable[N + 2, N + 2];           // 6x6 ring
            Color col = new Color(0.22f, 0.3f, 0.5f);
            for (int i = 0; i < N; i++)
            {
                int ii = i;
                Vector2 rowAt = grid.anchoredPosition + new Vector2(0, CellPos(0, i, Cell).y);
                Vector2 colAt = grid.anchoredPosition + new Vector2(CellPos(i, 0, Cell).x, 0);
                // half = 4 * 104 / 2 + 52 = 260, so each arrow sits just outside the 220-unit
                // half-width of the sky panel.
                float half = N * Cell / 2f + 52;
                // "<" uses dir -1, moving every cell of the row toward x = 0.
                rowL[i] = Btn("RowL" + i, panel, rowAt + new Vector2(-half, 0), new Vector2(64, Cell - 14), col, "<", () => Shift(true, ii, -1, true), 34);
                rowR[i] = Btn("RowR" + i, panel, rowAt + new Vector2(+half, 0), new Vector2(64, Cell - 14), col, ">", () => Shift(true, ii, +1, true), 34);
                // Rows grow downward, so "^" uses dir -1 and "v" uses +1.
                colU[i] = Btn("ColU" + i, panel, colAt + new Vector2(0, +half), new Vector2(Cell - 14, 64), col, "^", () => Shift(false, ii, -1, true), 34);
                colD[i] = Btn("ColD" + i, panel, colAt + new Vector2(0, -half), new Vector2(Cell - 14, 64), col, "v", () => Shift(false, ii, +1, true), 34);
                controls[0, i + 1] = rowL[i]; controls[5, i + 1] = rowR[i];
                controls[i + 1, 0] = colU[i]; controls[i + 1, 5] = colD[i];
            }
            GridNav(controls);
            // connect the ring so navigation wraps rather than dead-ends
            for (int i = 0; i < N; i++)
            {
                // Reads back what GridNav set and patches only the corner and cross links. Moving
                // off a border edge then continues onto the adjacent edge, and "^" and "v" jump
                // straight across the empty grid to each other.
                var n = rowL[i].navigation; if (i == 0) n.selectOnUp = colU[0]; if (i == N - 1) n.selectOnDown = colD[0]; rowL[i].navigation = n;
                var m = rowR[i].navigation; if (i == 0) m.selectOnUp = colU[N - 1]; if (i == N - 1) m.selectOnDown = colD[N - 1]; m.selectOnRight = resetButton; rowR[i].navigation = m;
                var u = colU[i].navigation; if (i == 0) u.selectOnLeft = rowL[0]; if (i == N - 1) u.selectOnRight = rowR[0]; u.selectOnDown = colD[i]; colU[i].navigation = u;
                var d = colD[i].navigation; if (i == 0) d.selectOnLeft = rowL[N - 1]; if (i == N - 1) d.selectOnRight = rowR[N - 1]; d.selectOnUp = colU[i]; colD[i].navigation = d;
            }
            // Explicit links from the reset button back to the right-hand column of row buttons.
            resetButton.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnLeft = rowR[N - 1], selectOnUp = rowR[0] };

            NewPuzzle();
        }

        /// <summary>
        /// Centres the 4x4 layout on the parent. With size 104, x = 0 gives -156 and x = 3 gives
        /// +156, and y = 0 is the top row.
        /// </summary>
        static Vector2 CellPos(int x, int y, float size) => new Vector2((x - 1.5f) * size, (1.5f - y) * size);

        protected override void NewPuzzle()
        {
            // Build must run first to create the cell images.
            if (cells == null) return;
            // forecast: a shuffled assignment; the sky starts as the forecast
            var kinds = new List<int>();
            // Sixteen values, four of each kind.
            for (int k = 0; k < N * N; k++) kinds.Add(k % 4);
            // Fisher-Yates shuffle: each position swaps with a random index at or below it, so
            // every ordering is equally likely.
            for (int i = kinds.Count - 1; i > 0; i--) { int j = Random.Range(0, i + 1), t = kinds[i]; kinds[i] = kinds[j]; kinds[j] = t; }
            // The flat list is read row by row: index y * 4 + x.
            for (int x = 0; x < N; x++) for (int y = 0; y < N; y++) forecast[x, y] = sky[x, y] = kinds[y * N + x];

            scramble.Clear();
            int n = difficulty >= 2 ? 5 : 2;
            // Index -1 can never equal a real line, so the first random slide is always accepted.
            var prev = (row: false, i: -1, dir: 0);
            while (scramble.Count < n)
            {
                var mv = (row: Random.value < 0.5f, i: Random.Range(0, N), dir: Random.value < 0.5f ? +1 : -1);
                if (mv.row == prev.row && mv.i == prev.i) continue;   // sliding the same line twice in a row could undo itself
                scramble.Add(mv); prev = mv;
                Shift(mv.row, mv.i, mv.dir, false);
            }
            // With repeated kinds, slides can still leave every cell matching, such as a row whose
            // four cells are one kind.
            bool solvedAlready = Matches();
            // NewPuzzle builds no objects, so retrying just deals a fresh forecast and scramble.
            if (solvedAlready) { NewPuzzle(); return; }
            // Array.Copy walks both 2D arrays as flat sequences of sky.Length = 16 cells.
            System.Array.Copy(sky, start, sky.Length);
            moves = 0; done = false;
            Refresh();
            Select(rowL[0]);
        }

        void Shift(bool row, int index, int dir, bool byPlayer)
        {
            if (done && byPlayer) return;
            // A row/column holds its identity: shifting moves each cell one place along it.
            var line = new int[N];
            // The line is copied out first because writing in place would overwrite values not yet
            // moved.
            for (int i = 0; i < N; i++) line[i] = row ? sky[i, index] : sky[index, i];
            for (int i = 0; i < N; i++)
            {
                // Cell i moves to i + dir with wrap: for row [A, B, C, D] and dir +1, D goes to 0,
                // giving [D, A, B, C]. With dir -1, cell 0 goes to (0 - 1 + 4) % 4 = 3.
                int pos = (i + dir + N) % N;
                if (row) sky[pos, index] = line[i]; else sky[index, pos] = line[i];
            }
            // Scramble slides stop here, before counting, sound, redraw or the win check.
            if (!byPlayer) return;

            moves++;
            AudioManager.PlayUI("ui_rotate", 0.5f);
            Refresh();
            if (Matches())
            {
                done = true;
                Win("Forecast locked in: a perfectly calm EYE right over the spire. The gusts die down...");
            }
        }

        bool Matches()
        {
            // Returns false at the first cell that differs from the forecast.
            for (int x = 0; x < N; x++) for (int y = 0; y < N; y++)
                if (sky[x, y] != forecast[x, y]) return false;
            return true;
        }

        void ResetBoard()
        {
            // Ignored once the puzzle is won.
            if (done) return;
            System.Array.Copy(start, sky, sky.Length);
            moves = 0;
            AudioManager.PlayUI("ui_back", 0.4f);
            Refresh();
        }

        void Refresh()
        {
            int right = 0;
            for (int x = 0; x < N; x++) for (int y = 0; y < N; y++)
            {
                cells[x, y].color = Colors[sky[x, y]];
                bool ok = sky[x, y] == forecast[x, y];
                if (ok) right++;
                // Matching cells show their kind name in dark green; others show it plainly.
                cellText[x, y].text = ok ? "<color=#0A3A10>" + Names[sky[x, y]] + "</color>" : Names[sky[x, y]];
                // The forecast grid never changes during a puzzle but is redrawn here with the
                // sky.
                target[x, y].color = Colors[forecast[x, y]];
            }
            info.text = $"Slides: {moves}\nCells matching: {right}/{N * N}";
        }

        // -----------------------------------------------------------------
        // WIN = sky matches forecast, reached through Shift as the player would; the puzzle never starts already won.
        // -----------------------------------------------------------------
        public override IEnumerator SolveForTest()
        {
            ResetBoard();
            yield return null;
            // Undoing slides last to first restores the forecast exactly. With repeated kinds the
            // sky can match earlier, so the loop stops once done is set.
            for (int i = scramble.Count - 1; i >= 0 && !done; i--)
            {
                var s = scramble[i];
                Shift(s.row, s.i, -s.dir, true);   // undo = the inverse slide
                yield return null;
            }
        }
    }
}
