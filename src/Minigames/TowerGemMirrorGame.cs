/*
 * Runs a timed mirror puzzle on a UI grid. Build makes the board once, and NewPuzzle sizes the
 * grid by difficulty, takes a layout from Generate, scrambles the gems and builds the cells. Trace
 * walks the beam from the emitter, both deciding a win and supplying the points that Refresh
 * draws. Turn flips one gem, redraws and checks for a win; the cells, slash, solution and onPath
 * arrays are shared by all of these.
 */
using System.Collections.Generic;
using AlienGame.UI;
using AlienGame.Audio;
using UnityEngine;
using UnityEngine.UI;

namespace AlienGame.Minigames
{
    /// <summary>
    /// 2D binary ray routing. Gems are diagonal mirrors
    /// (/ or \). The security laser leaves the left side and must be bent INTO the
    /// lock's sensor port. Gold mounts block the light. Randomly generated: we carve
    /// the beam path first so a solution always exists, then decorate the rest.
    /// </summary>
    public class TowerGemMirrorGame : PuzzleGame
    {
        private enum Cell { Empty, Mirror, Block }

        int cols = 7, rows = 5;
        float cell = 92;
        Cell[,] cells;
        bool[,] slash;          // true = "/" orientation
        bool[,] solution;       // target orientation for every gem on the beam path
        /// <summary>
        /// True only where Generate placed a bend mirror; straight cells of the route stay false.
        /// </summary>
        bool[,] onPath;
        Vector2Int emitter, sensor;
        Vector2Int emitDir;
        Button[,] gems;
        RectTransform board, beamRoot;
        /// <summary>
        /// Segment images reused across redraws; Refresh shows as many as it needs and hides the
        /// rest.
        /// </summary>
        readonly List<Image> beamPool = new List<Image>();
        Image sensorImg;
        bool won;
        static readonly Color GemColor = new Color(0.35f, 0.55f, 1f);
        static readonly Color BlockColor = new Color(0.85f, 0.65f, 0.2f);

        public override string Title => "THE JEWEL CASE LOCK";
        public override string Instructions =>
            "Tap a gem to turn it. Bend the <color=#FF5A5A>security laser</color> into the lock's <color=#7CFF8A>sensor</color>. Gold mounts block the light.";
        protected override Color AccentColor => new Color(0.75f, 0.55f, 1f);
        protected override Vector2 PanelSize => new Vector2(1060, 880);

        protected override void Build()
        {
            board = UIFactory.Place(UIFactory.Image("Case", panel, new Color(0.06f, 0.04f, 0.12f),
                UIFactory.RoundSprite).rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, -20), new Vector2(880, 620));
            NewPuzzle();
        }

        /// <summary>
        /// Centres the grid with row 0 at the top, since UI y grows upward. With 7 columns, 5 rows
        /// and cell 112, cell (0,0) lands at (-336, 224), and the emitter at x = -1 lands at x =
        /// -448.
        /// </summary>
        Vector2 Pos(Vector2Int c) => new Vector2((c.x - (cols - 1) / 2f) * cell, ((rows - 1) / 2f - c.y) * cell);

        bool Inside(Vector2Int c) => c.x >= 0 && c.y >= 0 && c.x < cols && c.y < rows;

        protected override void NewPuzzle()
        {
            if (!board) return;
            cols = difficulty >= 2 ? 8 : 7;
            rows = difficulty >= 2 ? 6 : 5;
            // This is the largest square cell that fits 820 by 560. Easy 7x5 gives min(117.1, 112)
            // = 112, and hard 8x6 gives min(102.5, 93.3) = 93.3.
            cell = Mathf.Min(820f / cols, 560f / rows);
            timeLimit = difficulty >= 2 ? 70 : 150;
            timeLeft = timeLimit;
            won = false;

            foreach (Transform c in board) Destroy(c.gameObject);
            // The pooled images lived under the old board children, so the list goes with them.
            beamPool.Clear();

            // Generate is tried up to 400 times, and each try reallocates the arrays, so the last
            // try's layout is kept. All gems are then randomised. While the beam still reaches the
            // sensor, for up to 20 passes, the topmost route gem in each column is flipped.
            for (int tries = 0; tries < 400; tries++) if (Generate()) break;

            // give every gem a random orientation
            for (int x = 0; x < cols; x++) for (int y = 0; y < rows; y++)
                    if (cells[x, y] == Cell.Mirror) slash[x, y] = Random.value < 0.5f;

            // make sure nothing is solved out of the box
            for (int tries = 0; tries < 20 && Trace(null); tries++)
                for (int x = 0; x < cols; x++) for (int y = 0; y < rows; y++)
                        if (onPath[x, y]) { slash[x, y] = !slash[x, y]; break; }

            // build the grid
            for (int x = 0; x < cols; x++) for (int y = 0; y < rows; y++)
                {
                    UIFactory.Place(UIFactory.Image("Cell", board, new Color(0.12f, 0.1f, 0.2f),
                        UIFactory.RoundSprite).rectTransform, new Vector2(0.5f, 0.5f), Pos(new Vector2Int(x, y)),
                        new Vector2(cell - 6, cell - 6));
                }

            // Added after the tiles and before the gems and mounts, so the beam draws between
            // them.
            beamRoot = UIFactory.Rect("Beam", board);
            UIFactory.Stretch(beamRoot);

            gems = new Button[cols, rows];
            for (int x = 0; x < cols; x++) for (int y = 0; y < rows; y++)
                {
                    var v = new Vector2Int(x, y);
                    if (cells[x, y] == Cell.Block)
                    {
                        var b = UIFactory.Image("Mount", board, BlockColor, UIFactory.RoundSprite);
                        UIFactory.Place(b.rectTransform, new Vector2(0.5f, 0.5f), Pos(v), new Vector2(cell * 0.62f, cell * 0.62f));
                        UIFactory.Stretch(UIFactory.Text("Crown", b.transform, "W", 30, TextAnchor.MiddleCenter, new Color(0.45f, 0.3f, 0.05f)).rectTransform);
                    }
                    else if (cells[x, y] == Cell.Mirror)
                    {
                        // These are per-cell copies, so each button's lambda turns its own cell
                        // rather than the loop's final indices.
                        int xx = x, yy = y;
                        var btn = Btn($"Gem{x}_{y}", board, Pos(v), new Vector2(cell * 0.8f, cell * 0.8f),
                            new Color(0.18f, 0.2f, 0.35f), "", () => Turn(xx, yy));
                        var gem = UIFactory.Image("Facet", btn.transform, GemColor, UIFactory.RoundSprite);
                        UIFactory.Place(gem.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(cell * 0.92f, 12));
                        gem.raycastTarget = false;
                        gems[x, y] = btn;
                    }
                }

            // emitter
            var em = UIFactory.Image("Emitter", board, new Color(0.9f, 0.15f, 0.15f), UIFactory.RoundSprite);
            // The emitter sits one cell outside the grid, so it is nudged 0.3 cell inward along
            // the beam direction. The y value is negated because grid rows grow downward.
            UIFactory.Place(em.rectTransform, new Vector2(0.5f, 0.5f), Pos(emitter) +
                new Vector2(emitDir.x, -emitDir.y) * cell * 0.3f, new Vector2(cell * 0.5f, cell * 0.5f));
            UIFactory.Stretch(UIFactory.Text("L", em.transform, "LASER", 14, TextAnchor.MiddleCenter, Color.white).rectTransform);

            // sensor
            sensorImg = UIFactory.Image("Sensor", board, new Color(0.2f, 0.45f, 0.25f), UIFactory.CircleSprite, false);
            var inward = SensorInward();
            UIFactory.Place(sensorImg.rectTransform, new Vector2(0.5f, 0.5f), Pos(sensor) +
                new Vector2(inward.x, -inward.y) * cell * 0.3f, new Vector2(cell * 0.52f, cell * 0.52f));
            UIFactory.Stretch(UIFactory.Text("S", sensorImg.transform, "LOCK", 14, TextAnchor.MiddleCenter, Color.white).rectTransform);

            Refresh();
            // Hands the first gem found, scanning column by column, to Select; setting x to cols
            // ends the outer loop too.
            for (int x = 0; x < cols; x++) { for (int y = 0; y < rows; y++) if (gems[x, y]) { Select(gems[x, y]); x = cols; break; } }
            if (statusText) statusText.text = "";
        }

        /// <summary>
        /// Generate stores a sensor only outside the grid, so the last case is the bottom edge, y =
        /// rows, pointing up.
        /// </summary>
        Vector2Int SensorInward()
        {
            if (sensor.x < 0) return new Vector2Int(1, 0);
            if (sensor.x >= cols) return new Vector2Int(-1, 0);
            if (sensor.y < 0) return new Vector2Int(0, 1);
            return new Vector2Int(0, -1);
        }

        /// <summary>
        /// Walks a beam in from the left at a random row and never bends in the first cell or in
        /// two cells in a row. Each bend becomes a mirror whose stored solution produces that turn.
        /// The attempt fails if the walk revisits a cell, or exits with fewer than 3 bends, fewer
        /// than 7 cells, or through the emitter's own slot.
        /// </summary>
        bool Generate()
        {
            cells = new Cell[cols, rows];
            slash = new bool[cols, rows];
            solution = new bool[cols, rows];
            onPath = new bool[cols, rows];

            int startRow = Random.Range(0, rows);
            emitter = new Vector2Int(-1, startRow);
            emitDir = new Vector2Int(1, 0);

            Vector2Int p = new Vector2Int(0, startRow), d = emitDir;
            var visited = new HashSet<Vector2Int>();
            int bends = 0, straight = 0, steps = 0;
            // Integer Random.Range excludes its max, so hard asks for 3 to 5 bends and easy asks
            // for 2 or 3.
            int wantBends = difficulty >= 2 ? Random.Range(3, 6) : Random.Range(2, 4);

            while (true)
            {
                if (!Inside(p))
                {
                    // must not leave back out next to the emitter
                    if (bends < 3 || steps < 7 || (p.x < 0 && p.y == startRow)) return false;
                    sensor = p;
                    break;
                }
                if (visited.Contains(p)) return false;
                visited.Add(p);
                steps++;

                if (bends < wantBends && straight >= 1 && Random.value < 0.45f)
                {
                    // bend here
                    Vector2Int to = Random.value < 0.5f ? new Vector2Int(d.y, d.x) : new Vector2Int(-d.y, -d.x);
                    // Both choices are perpendicular to d. Moving right, (1,0), a slash gives
                    // (0,-1), so picking (0,-1) records true.
                    bool s = (Reflect(d, true) == to);
                    cells[p.x, p.y] = Cell.Mirror;
                    solution[p.x, p.y] = s;
                    onPath[p.x, p.y] = true;
                    d = to;
                    bends++;
                    straight = 0;
                }
                else straight++;
                p += d;
                if (steps > cols * rows) return false;
            }
            if (bends < 3) return false;

            // scatter decoys + random mirror cells + blocks on empty cells
            var empties = new List<Vector2Int>();
            for (int x = 0; x < cols; x++) for (int y = 0; y < rows; y++)
                    if (!visited.Contains(new Vector2Int(x, y))) empties.Add(new Vector2Int(x, y));
            // A Fisher-Yates shuffle, so blocks and decoy mirrors land on random free cells.
            for (int i = empties.Count - 1; i > 0; i--) { int j = Random.Range(0, i + 1); (empties[i], empties[j]) = (empties[j], empties[i]); }
            int blocks = difficulty >= 2 ? 5 : 2;
            int randMirrors = difficulty >= 2 ? 6 : 2;
            // Decoys only go on cells the route never entered, straight cells included, so a beam
            // following the solved route never meets them.
            for (int i = 0; i < empties.Count; i++)
            {
                if (i < blocks) cells[empties[i].x, empties[i].y] = Cell.Block;
                else if (i < blocks + randMirrors) cells[empties[i].x, empties[i].y] = Cell.Mirror;
            }
            return true;
        }

        /// <summary>
        /// Grid y grows downward, so a slash turns a rightward beam (1,0) to (0,-1), up the screen,
        /// and a backslash turns it to (0,1), down.
        /// </summary>
        static Vector2Int Reflect(Vector2Int d, bool isSlash)
        {
            // "/" swaps and negates; "\" just swaps x/y
            return isSlash ? new Vector2Int(-d.y, -d.x) : new Vector2Int(d.y, d.x);
        }

        /// <summary>Trace the beam from emitter; returns true if it hits the sensor. If points != null, fills them.</summary>
        bool Trace(List<Vector2> points)
        {
            // The beam starts outside the grid, so the first step enters column 0 of the emitter's
            // row.
            Vector2Int p = emitter, d = emitDir;
            points?.Add(Pos(emitter));
            // The cap ends a beam circling between mirrors, which counts as a miss.
            for (int step = 0; step < 200; step++)
            {
                p += d;
                if (!Inside(p))
                {
                    // The beam ends on the grid edge, half a cell back from the outside cell, and
                    // it wins only if that cell is the sensor.
                    points?.Add(Pos(p) - new Vector2(d.x, -d.y) * cell * 0.5f);
                    return p == sensor;
                }
                var c = cells[p.x, p.y];
                // The beam stops 0.32 cell short of the block's centre, just past the mount's
                // 0.31-cell half width.
                if (c == Cell.Block) { points?.Add(Pos(p) - new Vector2(d.x, -d.y) * cell * 0.32f); return false; }
                if (c == Cell.Mirror)
                {
                    points?.Add(Pos(p));
                    d = Reflect(d, slash[p.x, p.y]);
                }
            }
            return false;
        }

        void Turn(int x, int y)
        {
            if (won || cells[x, y] != Cell.Mirror) return;
            slash[x, y] = !slash[x, y];
            AudioManager.PlayUI("ui_rotate", 0.5f);
            Refresh();
            if (Trace(null))
            {
                won = true;
                Core.Rumble.Pulse(0.3f, 0.4f, 0.15f);
                Win("Click! The light key fits - the glass hood rises.");
            }
        }

        /// <summary>
        /// Rotates each facet bar to +45 degrees for a slash and -45 for a backslash. It then joins
        /// each pair of trace points with one image centred between them, 8 units longer so the
        /// joints overlap, and angled to match. The beam and the sensor turn green when lit.
        /// </summary>
        void Refresh()
        {
            for (int x = 0; x < cols; x++) for (int y = 0; y < rows; y++)
                {
                    var g = gems[x, y];
                    if (!g) continue;
                    var facet = g.transform.Find("Facet");
                    if (facet) facet.localRotation = Quaternion.Euler(0, 0, slash[x, y] ? 45f : -45f);
                }
            var pts = new List<Vector2>();
            bool lit = Trace(pts);
            int seg = 0;
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                if (seg >= beamPool.Count)
                {
                    var b = UIFactory.Image("Ray", beamRoot, Color.red, UIFactory.RoundSprite);
                    b.raycastTarget = false;
                    beamPool.Add(b);
                }
                var img = beamPool[seg++];
                img.gameObject.SetActive(true);
                var a = pts[i]; var c = pts[i + 1];
                Vector2 mid = (a + c) / 2f, delta = c - a;
                UIFactory.Place(img.rectTransform, new Vector2(0.5f, 0.5f), mid, new Vector2(delta.magnitude + 8, 9));
                img.rectTransform.localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg);
                img.color = lit ? new Color(0.45f, 1f, 0.5f, 0.95f) : new Color(1f, 0.25f, 0.2f, 0.9f);
            }
            for (int i = seg; i < beamPool.Count; i++) beamPool[i].gameObject.SetActive(false);
            if (sensorImg) sensorImg.color = lit ? UIFactory.AlienGreen : new Color(0.2f, 0.45f, 0.25f);
        }

        protected override void Tick(float dt)
        {
            if (beamRoot == null || won) return;
            // pulse the beam for life
            float a = 0.75f + Mathf.Sin(Time.unscaledTime * 10f) * 0.2f;
            // Alpha swings from 0.55 to 0.95 on unscaled time, so it ignores the time scale.
            foreach (var img in beamPool) if (img && img.gameObject.activeSelf) { var col = img.color; col.a = a; img.color = col; }
        }

        protected override void OnTimeout()
        {
            statusText.text = "<color=#FF6666>The guard's back! The case alarm trips.</color>";
            Finish(false, false);
        }

        /// <summary>
        /// Flips, one per frame, each route gem that differs from its solution, and stops once Turn
        /// reports a win. The last line covers a beam that needed no flip.
        /// </summary>
        public override System.Collections.IEnumerator SolveForTest()
        {
            for (int x = 0; x < cols && !won; x++) for (int y = 0; y < rows && !won; y++)
                    if (onPath[x, y] && slash[x, y] != solution[x, y])
                    {
                        Turn(x, y);
                        yield return null;
                    }
            if (!won && Trace(null)) { won = true; Win("Click!"); }
        }
    }
}
