/*
 * Builds and runs a mirror-flipping laser puzzle on a square grid. NewPuzzle retries Generate,
 * which walks a random non-crossing beam path from the left edge and records in solution the
 * mirror each turn needs. Generate then scrambles those mirrors and scatters decoy mirrors and
 * pillars off the path, and NewPuzzle copies the result into startGrid for ResetBoard. BuildTiles
 * turns grid into floor images, pillar images and mirror buttons, and Refresh redraws labels and
 * the beam from Trace. Each press flips one mirror, redraws, and wins once Trace reports the beam
 * leaving through the generated exit cell in the generated direction.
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
    /// Heist puzzle: flip mirrors to bounce the alarm laser back into its own sensor.
    /// </summary>
    public class ParisMirrorGame : PuzzleGame
    {
        /// <summary>
        /// Grid directions treat y as the row index growing downward, so N is (0,-1); CellPos flips
        /// y when converting to screen positions.
        /// </summary>
        static readonly Vector2Int E = new Vector2Int(1, 0), W = new Vector2Int(-1, 0);
        static readonly Vector2Int N = new Vector2Int(0, -1), S = new Vector2Int(0, 1);
        /// <summary>
        /// Slash and Backslash are the two orientations a mirror tile toggles between; Pillar stops
        /// the beam and Empty lets it pass straight.
        /// </summary>
        enum Cell : byte { Empty, Slash, Backslash, Pillar }

        int size = 6;
        /// <summary>
        /// grid is the live board, startGrid the scrambled layout ResetBoard restores, and solution
        /// holds the correct orientation only at path mirror cells.
        /// </summary>
        Cell[,] grid, startGrid, solution;
        /// <summary>
        /// Cells where the generated path turns, in beam order; FirstMirror and SolveForTest walk
        /// them in this order.
        /// </summary>
        readonly List<Vector2Int> pathMirrors = new List<Vector2Int>();
        int entryRow;
        /// <summary>
        /// Last in-bounds cell of the generated path and the direction the beam leaves it; Trace
        /// succeeds only on this exact exit.
        /// </summary>
        Vector2Int exitCell, exitDir;

        Button[,] tiles;
        RectTransform board, beamLayer;
        Image emitter, sensor;
        Text infoText;
        Button resetButton;
        float boardPx = 600f;

        public override string Title => "LASER CAGE BYPASS";

        public override string Instructions =>
            "Flip the mirrors (/ \\) to bounce the alarm laser into its own <color=#7CFF8A>sensor</color>. " +
            "Pillars block the beam.";

        protected override Color AccentColor => new Color(1f, 0.35f, 0.35f);
        protected override Vector2 PanelSize => new Vector2(980f, 900f);

        protected override void Build()
        {
            board = UIFactory.Place(UIFactory.Image("Board", panel, new Color(0.08f, 0.04f, 0.05f),
                    UIFactory.RoundSprite, true).rectTransform,
                new Vector2(0.5f, 0.5f), new Vector2(0, 0), new Vector2(boardPx + 20, boardPx + 20));

            infoText = UIFactory.Text("Info", panel, "", 24, TextAnchor.MiddleLeft,
                new Color(1f, 1f, 1f, 0.75f));
            UIFactory.Place(infoText.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(-170, -350),
                new Vector2(420, 40));
            resetButton = Btn("Reset", panel, new Vector2(250, -350), new Vector2(200, 56),
                new Color(0.45f, 0.22f, 0.22f), "RESET", ResetBoard, 24);

            // Build creates the board first, so this call generates the first puzzle.
            NewPuzzle();
        }

        /// <summary>
        /// With boardPx 600 and size 6 a cell is 100 pixels; size 7 gives about 85.7.
        /// </summary>
        float CellPx => boardPx / size;

        /// <summary>
        /// Centre of cell (x, y) relative to the board centre with y flipped: with 100-pixel cells,
        /// (0,0) maps to (-250, 250) and (5,5) to (250, -250).
        /// </summary>
        Vector2 CellPos(int x, int y) => new Vector2(
            -boardPx / 2 + CellPx * (x + 0.5f), boardPx / 2 - CellPx * (y + 0.5f));

        protected override void NewPuzzle()
        {
            // Configure can call this before Build has created the board; generation then waits
            // until Build calls it.
            if (!board) return;
            size = difficulty >= 2 ? 7 : 6;
            int minTurns = difficulty >= 2 ? 5 : 3;
            // Generate rejects many random walks (too few turns, self-crossing, westward exit,
            // already solved), so it is retried up to 400 times.
            for (int attempt = 0; attempt < 400; attempt++)
                if (Generate(minTurns)) break;
            BuildTiles();
            // Keeps the scrambled starting layout for ResetBoard; both arrays were allocated at
            // the same size in Generate.
            System.Array.Copy(grid, startGrid, grid.Length);
            Refresh();
        }

        /// <summary>
        /// Beam direction after hitting a mirror: with y down, an eastbound beam on '/' turns north
        /// (up the screen) and on '\' turns south; non-mirror cells keep the direction.
        /// </summary>
        static Vector2Int Reflect(Vector2Int d, Cell c)
        {
            if (c == Cell.Slash) return d == E ? N : d == N ? E : d == W ? S : W;
            if (c == Cell.Backslash) return d == E ? S : d == S ? E : d == W ? N : W;
            return d;
        }

        /// <summary>
        /// Picks the mirror that turns from into to; this relies on the two directions being
        /// perpendicular, which Generate ensures by only offering turns off the current axis.
        /// </summary>
        static Cell MirrorFor(Vector2Int from, Vector2Int to) =>
            Reflect(from, Cell.Slash) == to ? Cell.Slash : Cell.Backslash;

        /// <summary>
        /// Random walk that carves the solution path and builds the scrambled board; returning
        /// false makes NewPuzzle retry.
        /// </summary>
        bool Generate(int minTurns)
        {
            grid = new Cell[size, size];
            startGrid = new Cell[size, size];
            solution = new Cell[size, size];
            pathMirrors.Clear();
            var visited = new bool[size, size];

            entryRow = Random.Range(0, size);
            var pos = new Vector2Int(0, entryRow);
            var dir = E;
            int turns = 0, steps = 0;
            // first is true on the cell right after a turn and blocks a turn there, so consecutive
            // path mirrors are at least two cells apart.
            bool first = true;

            while (true)
            {
                if (pos.x < 0 || pos.y < 0 || pos.x >= size || pos.y >= size)
                {
                    // Leaving the grid ends the walk; a westward exit is refused because that is
                    // the emitter's side.
                    if (turns < minTurns || dir == W) return false;
                    exitCell = pos - dir;
                    exitDir = dir;
                    break;
                }
                // Straight moves do not look ahead, so entering an earlier path cell fails the
                // attempt; this keeps the path from crossing itself, where one cell would need to
                // act as two mirrors.
                if (visited[pos.x, pos.y]) return false;
                visited[pos.x, pos.y] = true;
                steps++;
                if (steps > size * size) return false;

                // 45% chance to turn, never on the entry cell (steps > 1) or right after a turn.
                if (!first && steps > 1 && Random.value < 0.45f)
                {
                    var options = new List<Vector2Int>();
                    foreach (var d in new[] { N, S, E, W })
                    {
                        if (d == dir || d == -dir) continue;
                        var next = pos + d;
                        if (next.x < 0 || next.y < 0 || next.x >= size || next.y >= size)
                        {
                            // Turning straight off the board is allowed only if this turn reaches
                            // minTurns and does not exit west, matching the exit rules above.
                            if (turns + 1 >= minTurns && d != W) options.Add(d);
                        }
                        else if (!visited[next.x, next.y]) options.Add(d);
                    }
                    if (options.Count > 0)
                    {
                        var newDir = options[Random.Range(0, options.Count)];
                        solution[pos.x, pos.y] = MirrorFor(dir, newDir);
                        pathMirrors.Add(pos);
                        dir = newDir;
                        turns++;
                        // The beam moves into the next cell at once, so no second turn is tried on
                        // the same cell.
                        first = true;
                        pos += dir;
                        continue;
                    }
                }
                first = false;
                pos += dir;
            }
            if (turns < minTurns) return false;

            foreach (var m in pathMirrors)
                grid[m.x, m.y] = Random.value < 0.5f ? Cell.Slash : Cell.Backslash;

            // good counts path mirrors that differ from solution; the loop below flips matching
            // ones until at least two differ, so a puzzle always needs at least two presses. With
            // three path mirrors all correct, the first two are flipped.
            int good = 0;
            foreach (var m in pathMirrors) if (grid[m.x, m.y] != solution[m.x, m.y]) good++;
            for (int i = 0; good < 2 && i < pathMirrors.Count; i++)
            {
                var m = pathMirrors[i];
                if (grid[m.x, m.y] == solution[m.x, m.y]) { grid[m.x, m.y] = Flip(grid[m.x, m.y]); good++; }
            }

            // slashes is the number of decoy mirrors of either orientation; decoys and pillars go
            // only on cells the path never visited, so they cannot block the solution beam.
            int slashes = difficulty >= 2 ? 5 : 1;
            int pillars = difficulty >= 2 ? 3 : 2;
            var empty = new List<Vector2Int>();
            for (int x = 0; x < size; x++)
                for (int y = 0; y < size; y++)
                    if (!visited[x, y]) empty.Add(new Vector2Int(x, y));
            for (int i = 0; i < slashes + pillars && empty.Count > 0; i++)
            {
                int idx = Random.Range(0, empty.Count);
                var p = empty[idx];
                empty.RemoveAt(idx);
                // The first slashes picks become decoy mirrors and the rest pillars; placement
                // stops early if free cells run out.
                grid[p.x, p.y] = i < slashes ? (Random.value < 0.5f ? Cell.Slash : Cell.Backslash) : Cell.Pillar;
            }

            // Rejects a layout whose scrambled state already routes the beam into the sensor.
            return !Trace(out _);
        }

        static Cell Flip(Cell c) => c switch
        {
            Cell.Slash => Cell.Backslash,
            Cell.Backslash => Cell.Slash,
            _ => c
        };

        /// <summary>
        /// Follows the beam over the current grid and collects its turning points in grid units (x
        /// across, y down) for drawing; returns true only if it leaves through exitCell heading
        /// exitDir.
        /// </summary>
        bool Trace(out List<Vector2> points)
        {
            // The first point is half a cell left of the entry cell, where the emitter sits.
            points = new List<Vector2> { new Vector2(-0.5f, entryRow) };
            var pos = new Vector2Int(0, entryRow);
            var dir = E;
            for (int guard = 0; guard < size * size * 4; guard++)
            {
                if (pos.x < 0 || pos.y < 0 || pos.x >= size || pos.y >= size)
                {
                    // The end point lies on the board edge, half a cell back from the first
                    // outside position.
                    points.Add(new Vector2(pos.x - dir.x * 0.5f, pos.y - dir.y * 0.5f));
                    return pos - dir == exitCell && dir == exitDir;
                }
                var c = grid[pos.x, pos.y];
                if (c == Cell.Pillar)
                {
                    // The beam is drawn stopping 0.35 cell short of the pillar centre, and the
                    // trace fails.
                    points.Add(new Vector2(pos.x - dir.x * 0.35f, pos.y - dir.y * 0.35f));
                    return false;
                }
                if (c == Cell.Slash || c == Cell.Backslash)
                {
                    points.Add(new Vector2(pos.x, pos.y));
                    dir = Reflect(dir, c);
                }
                pos += dir;
            }
            return false;
        }

        /// <summary>
        /// Destroying every board child also removes the previous beam layer, emitter and sensor,
        /// so all of them are recreated below.
        /// </summary>
        void BuildTiles()
        {
            if (tiles != null)
                foreach (var t in tiles)
                    if (t) Destroy(t.gameObject);
            foreach (Transform child in board) Destroy(child.gameObject);

            tiles = new Button[size, size];
            float cell = CellPx;
            // navigation grid: one extra row for the RESET button
            var nav = new Selectable[size, size + 1];

            for (int x = 0; x < size; x++)
                for (int y = 0; y < size; y++)
                {
                    UIFactory.Place(UIFactory.Image($"Floor{x}_{y}", board,
                            (x + y) % 2 == 0 ? new Color(0.16f, 0.12f, 0.12f) : new Color(0.2f, 0.15f, 0.14f)).rectTransform,
                        new Vector2(0.5f, 0.5f), CellPos(x, y), new Vector2(cell - 4, cell - 4));
                    var c = grid[x, y];
                    if (c == Cell.Pillar)
                    {
                        UIFactory.Place(UIFactory.Image("Pillar", board, new Color(0.85f, 0.82f, 0.75f),
                                UIFactory.CircleSprite).rectTransform,
                            new Vector2(0.5f, 0.5f), CellPos(x, y), new Vector2(cell * 0.6f, cell * 0.6f));
                    }
                    else if (c != Cell.Empty)
                    {
                        // Copies are captured because a C# for-loop variable is shared by every
                        // lambda created in the loop.
                        int xx = x, yy = y;
                        tiles[x, y] = Btn($"Mirror{x}_{y}", board, CellPos(x, y),
                            new Vector2(cell - 10, cell - 10), new Color(0.3f, 0.32f, 0.42f), "",
                            () => Press(xx, yy), (int)(cell * 0.7f));
                        // Only mirror buttons join navigation; empty cells and pillars stay null
                        // and GridNav skips them.
                        nav[x, y] = tiles[x, y];
                    }
                }

            // RESET sits alone in the extra row, under the rightmost column.
            nav[size - 1, size] = resetButton;
            GridNav(nav);

            // Created after floors and mirror buttons so beam segments draw over them, and before
            // emitter and sensor so those draw on top.
            beamLayer = UIFactory.Place(UIFactory.Rect("Beam", board),
                new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(boardPx, boardPx));

            emitter = UIFactory.Image("Emitter", board, new Color(1f, 0.2f, 0.2f), UIFactory.RoundSprite, true);
            UIFactory.Place(emitter.rectTransform, new Vector2(0.5f, 0.5f),
                CellPos(0, entryRow) + new Vector2(-cell * 0.62f, 0), new Vector2(24, cell * 0.5f));

            // The sensor sits just outside the exit cell in exitDir; y is negated because grid y
            // grows downward while UI y grows upward.
            var e = CellPos(exitCell.x, exitCell.y) + new Vector2(exitDir.x, -exitDir.y) * cell * 0.62f;
            sensor = UIFactory.Image("Sensor", board, new Color(0.3f, 0.5f, 0.3f), UIFactory.CircleSprite);
            UIFactory.Place(sensor.rectTransform, new Vector2(0.5f, 0.5f), e, new Vector2(34, 34));

            Select(FirstMirror());
        }

        /// <summary>
        /// Falls back to RESET when no path mirror has a button.
        /// </summary>
        Button FirstMirror()
        {
            foreach (var m in pathMirrors)
                if (tiles[m.x, m.y]) return tiles[m.x, m.y];
            return resetButton;
        }

        void Press(int x, int y)
        {
            if (grid[x, y] != Cell.Slash && grid[x, y] != Cell.Backslash) return;
            grid[x, y] = Flip(grid[x, y]);
            AudioManager.PlayUI("ui_rotate", 0.5f);
            Refresh();
            // Refresh already traced the beam for drawing; this second trace decides the win.
            if (Trace(out _)) Win("The beam is back in its sensor. The cage is blind - take the painting!");
        }

        void ResetBoard()
        {
            // Restores only mirror orientations; tiles are not rebuilt.
            System.Array.Copy(startGrid, grid, grid.Length);
            AudioManager.PlayUI("ui_back", 0.4f);
            Refresh();
        }

        void Refresh()
        {
            for (int x = 0; x < size; x++)
                for (int y = 0; y < size; y++)
                {
                    if (!tiles[x, y]) continue;
                    var t = Label(tiles[x, y]);
                    if (t)
                    {
                        t.text = grid[x, y] == Cell.Slash ? "/" : "\\";
                        t.color = new Color(0.8f, 0.95f, 1f);
                        t.fontStyle = FontStyle.Bold;
                    }
                }

            // Old segments are destroyed first so each refresh shows only the current beam.
            foreach (Transform child in beamLayer) Destroy(child.gameObject);
            bool ok = Trace(out var points);
            var color = ok ? new Color(0.4f, 1f, 0.45f) : new Color(1f, 0.15f, 0.15f);
            for (int i = 0; i + 1 < points.Count; i++)
            {
                // Converts grid units to board pixels from the centre of cell (0,0): with
                // 100-pixel cells the entry point (-0.5, 2) lands at (-300, 50), on the board's
                // left edge.
                var a = CellPos(0, 0) + new Vector2(points[i].x * CellPx, -points[i].y * CellPx);
                var b = CellPos(0, 0) + new Vector2(points[i + 1].x * CellPx, -points[i + 1].y * CellPx);
                var img = UIFactory.Image("Seg", beamLayer, color);
                // The beam layer lies above the mirror buttons, so segments must not catch their
                // clicks.
                img.raycastTarget = false;
                var seg = img.rectTransform;
                // Each segment is a 6-pixel bar centred between its endpoints and 6 pixels longer
                // than the gap, so neighbouring segments overlap at the corners.
                UIFactory.Place(seg, new Vector2(0.5f, 0.5f), (a + b) / 2, new Vector2(((b - a).magnitude + 6), 6));
                seg.localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(b.y - a.y, b.x - a.x) * Mathf.Rad2Deg);
            }

            sensor.color = ok ? new Color(0.4f, 1f, 0.45f) : new Color(0.3f, 0.5f, 0.3f);
            infoText.text = ok ? "Sensor: <color=#7CFF8A>BEAM OK</color>" : "Sensor: <color=#FF6666>NO SIGNAL</color>";
        }

        /// <summary>
        /// Restores the start layout, then presses each path mirror that differs from solution, one
        /// per frame; decoys are left alone, and the last needed press triggers Win through Press.
        /// </summary>
        public override IEnumerator SolveForTest()
        {
            ResetBoard();
            yield return null;
            foreach (var m in pathMirrors)
            {
                if (grid[m.x, m.y] != solution[m.x, m.y]) Press(m.x, m.y);
                yield return null;
            }
        }
    }
}
