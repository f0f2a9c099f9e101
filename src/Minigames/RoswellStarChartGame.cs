/*
 * Runs a sliding-saucer puzzle on a 9 by 7 grid of asteroids, where each push moves the saucer
 * until the edge or a rock stops it and costs one fuel cell. Build lays out the chart, fuel row,
 * legend and D-pad, then NewPuzzle keeps generating random charts until a breadth-first search
 * over push moves finds a shortest solution in the difficulty's range. The fuel budget is that
 * shortest count plus a reserve. Buttons, keyboard, gamepad D-pad and stick all go through Push,
 * which starts a slide animation that Tick advances each frame. The puzzle ends as a win on
 * landing home, or as a loss when fuel reaches zero.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using AlienGame.UI;
using AlienGame.Audio;

namespace AlienGame.Minigames
{
    /// <summary>
    /// Sliding star chart puzzle. A flat star chart with asteroids and the home world marked on it.
    /// The saucer slides on any N/S/E/W push until it hits an asteroid (or the edge).
    /// One fuel cell per push; the chart always has a solution, and the fuel tank holds the
    /// minimum plus a reserve (smaller on higher difficulty). Out of fuel = the puzzle is lost.
    /// </summary>
    public class RoswellStarChartGame : PuzzleGame
    {
        /// <summary>
        /// Width and height of one grid cell in UI units; layout, cell size and saucer size all
        /// scale from it.
        /// </summary>
        private const float Cell = 66f;
        /// <summary>
        /// Grid size in cells, set back to 9 by 7 at the start of every NewPuzzle.
        /// </summary>
        private int W = 9, H = 7;
        /// <summary>
        /// Asteroid map indexed [x, y]; a true entry stops a slide one cell short of it.
        /// </summary>
        private bool[,] rock;
        private Vector2Int start, pos, home;
        /// <summary>
        /// optimal is the shortest push count found by Bfs for the current chart; maxFuel is
        /// optimal plus the reserve.
        /// </summary>
        private int fuel, maxFuel, optimal;
        private RectTransform board, saucer;
        /// <summary>
        /// Cells the saucer pushed off from, one entry per fuel-spending push; cleared on reset.
        /// </summary>
        private readonly List<Vector2Int> trail = new List<Vector2Int>();
        /// <summary>
        /// Every object drawn on the board except the saucer, including trail dots, so DrawChart
        /// can destroy them all before redrawing.
        /// </summary>
        private readonly List<GameObject> cellObjs = new List<GameObject>();
        private Image[] fuelCells;
        private RectTransform fuelRow;
        private Text movesText;
        private Button resetBtn, upBtn, downBtn, leftBtn, rightBtn;
        private static readonly Vector2Int[] Dirs = { Vector2Int.up, Vector2Int.down, Vector2Int.left, Vector2Int.right };
        private Vector2 saucerFrom, saucerTo;
        /// <summary>
        /// slideT runs from 0 to 1 across a slide; a value of 1 means the saucer is idle and can
        /// take a new push.
        /// </summary>
        private float slideT = 1f; private float slideDur = 0.2f;
        /// <summary>
        /// Set on win or loss; blocks further pushes and the R reset until ResetChart clears it.
        /// </summary>
        private bool done;

        public override string Title => "SAUCER NAV-COMPUTER";
        public override string Instructions => "Push the saucer: it drifts until it <b>hits an asteroid</b>. " +
            "Stop it ON the <color=#9CFF9C>home world</color> before the fuel runs out.";
        protected override Color AccentColor => new Color(0.5f, 1f, 0.6f);
        protected override Vector2 PanelSize => new Vector2(1000f, 920f);

        // ------------------------------ build ------------------------------

        protected override void Build()
        {
            // Board is sized to the grid plus a 12-unit margin per side: 9 by 66 plus 24 gives 618
            // wide, and 7 by 66 plus 24 gives 486 high.
            board = UIFactory.Place(UIFactory.Image("Chart", panel, new Color(0.02f, 0.03f, 0.08f), UIFactory.RoundSprite).rectTransform,
                new Vector2(0.5f, 0.5f), new Vector2(-110f, -10f), new Vector2(W * Cell + 24f, H * Cell + 24f));
            fuelRow = UIFactory.Rect("Fuel", panel);
            UIFactory.Place(fuelRow, new Vector2(0.5f, 0.5f), new Vector2(-110f, -290f), new Vector2(W * Cell + 6f, 36f));
            movesText = UIFactory.Text("Moves", panel, "", 22, TextAnchor.MiddleCenter, new Color(1f, 1f, 1f, 0.7f));
            UIFactory.Place(movesText.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(-110f, 262f), new Vector2(W * Cell + 6f, 30f));

            // Legend
            var leg = UIFactory.Text("Legend", panel,
                "<color=#9CFF9C>GREEN</color> = HOME WORLD\n" +
                "<color=#B0B0C0>GREY</color> = ASTEROID\n" +
                "<color=#FFD040>SAUCER</color> = US\n\n" +
                "MUSEUM LABEL ON\nTHIS PANEL:\n<i>\"MARTIAN TOASTER\nSETTINGS???\"</i>\n\nR = refuel",
                22, TextAnchor.UpperLeft, new Color(0.85f, 0.9f, 1f));
            UIFactory.Place(leg.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(330f, 150f), new Vector2(230f, 260f));

            // D-pad
            Color padC = new Color(0.2f, 0.3f, 0.35f);
            upBtn = Btn("Up", panel, new Vector2(345f, -70f), new Vector2(80f, 70f), padC, "^", () => Click(Vector2Int.up), 34);
            leftBtn = Btn("Left", panel, new Vector2(260f, -150f), new Vector2(80f, 70f), padC, "<", () => Click(Vector2Int.left), 34);
            rightBtn = Btn("Right", panel, new Vector2(430f, -150f), new Vector2(80f, 70f), padC, ">", () => Click(Vector2Int.right), 34);
            downBtn = Btn("Down", panel, new Vector2(345f, -230f), new Vector2(80f, 70f), padC, "v", () => Click(Vector2Int.down), 34);
            resetBtn = Btn("Reset", panel, new Vector2(345f, -310f), new Vector2(170f, 54f), new Color(0.45f, 0.25f, 0.3f), "REFUEL (RESET)", ResetChart, 20);
            // Turning off UI navigation means arrow keys and the D-pad do not move selection
            // between these buttons; KeyDir and Tick read them as pushes instead.
            foreach (var b in new[] { upBtn, leftBtn, rightBtn, downBtn, resetBtn }) b.navigation = new Navigation { mode = Navigation.Mode.None };

            NewPuzzle();
        }

        protected override void NewPuzzle()
        {
            // Does nothing until Build has created the board, since DrawChart and ResetChart need
            // the UI objects.
            if (board == null) return;
            W = 9; H = 7;
            // Target range for the shortest solution is 3 to 5 pushes below difficulty 2, and 6 to
            // 9 pushes from difficulty 2 up.
            int tgtMin = difficulty >= 2 ? 6 : 3;
            int tgtMax = difficulty >= 2 ? 9 : 5;
            // Generate until the shortest solution falls in the target push range.
            for (int attempt = 0; attempt < 400; attempt++)
            {
                rock = new bool[W, H];
                // Random.Range on ints excludes the upper bound, so 11 to 15 rocks are placed; two
                // can land on the same cell, leaving fewer distinct asteroids.
                int reefs = Random.Range(11, 16);
                for (int i = 0; i < reefs; i++) rock[Random.Range(0, W), Random.Range(0, H)] = true;
                start = RandomFree();
                home = RandomFree();
                if (home == start) continue;
                // Only the push count is needed here; the plan is rebuilt later by SolveForTest.
                int m = Bfs(start, out _);
                if (m >= tgtMin && m <= tgtMax) { optimal = m; break; }
                // A chart outside the range is still recorded, so after 400 misses the last
                // solvable chart is kept even if it is too easy or too hard.
                optimal = m;
            }
            // Reached only when the recorded count is -1, meaning the last chart had no route
            // home.
            if (optimal < 0)
            {
                // Fallback: clear board, home across.
                rock = new bool[W, H];
                start = new Vector2Int(0, 0);
                home = new Vector2Int(W - 1, H - 1);
                // On the empty 9 by 7 grid, right then up reaches (8,6) from (0,0), so optimal is
                // 2, below either target range.
                optimal = Bfs(start, out _);
            }
            // Reserve is 2 fuel from difficulty 2 up, otherwise 7; with optimal 5 on easy that
            // gives 12 cells.
            maxFuel = optimal + (difficulty >= 2 ? 2 : 7);

            DrawChart();
            ResetChart();
        }

        private Vector2Int RandomFree()
        {
            // Tries up to 100 random cells for one without a rock, then returns (0,0) without
            // checking it.
            for (int t = 0; t < 100; t++)
            {
                var c = new Vector2Int(Random.Range(0, W), Random.Range(0, H));
                if (!rock[c.x, c.y]) return c;
            }
            return Vector2Int.zero;
        }

        /// <summary> Slide from p in d until the edge or an asteroid; home does not stop sliding. </summary>
        private Vector2Int Slide(Vector2Int p, Vector2Int d)
        {
            while (true)
            {
                var n = p + d;
                // Leaving the grid and entering a rock cell both stop the slide, so p is always
                // the last legal cell; the home cell is passed over like any empty cell.
                if (n.x < 0 || n.y < 0 || n.x >= W || n.y >= H || rock[n.x, n.y]) break;
                p = n;
            }
            return p;
        }

        /// <summary> BFS over push moves; returns move count or -1, plan = push directions. </summary>
        private int Bfs(Vector2Int a, out List<Vector2Int> plan)
        {
            plan = null;
            // Maps each reached cell to the cell and direction it was first reached from; it also
            // serves as the visited set, with the start mapped to itself.
            var prev = new Dictionary<Vector2Int, (Vector2Int from, Vector2Int dir)>();
            var q = new Queue<Vector2Int>();
            q.Enqueue(a); prev[a] = (a, Vector2Int.zero);
            while (q.Count > 0)
            {
                var c = q.Dequeue();
                // Breadth-first order means the first time home is dequeued it has the fewest
                // pushes from a.
                if (c == home)
                {
                    plan = new List<Vector2Int>();
                    var cur = c;
                    // Walks the back links from home to a, inserting at the front so the plan
                    // reads in push order; its length is the move count.
                    while (cur != a) { var pr = prev[cur]; plan.Insert(0, pr.dir); cur = pr.from; }
                    return plan.Count;
                }
                foreach (var d in Dirs)
                {
                    var n = Slide(c, d);
                    // A push that does not move the saucer is skipped, as is any cell already
                    // reached by a path no longer than this one.
                    if (n == c || prev.ContainsKey(n)) continue;
                    prev[n] = (c, d);
                    q.Enqueue(n);
                }
            }
            return -1;
        }

        /// <summary>
        /// Centres the grid on the board origin: with W 9, x 0 maps to (0 - 4) times 66 = -264 and
        /// x 8 to +264; with H 7, y 0 maps to -198.
        /// </summary>
        private Vector2 CellPos(Vector2Int c) => new Vector2((c.x - (W - 1) / 2f) * Cell, (c.y - (H - 1) / 2f) * Cell);

        private void DrawChart()
        {
            // Clears the previous chart's objects, trail dots included, so repeated puzzles do not
            // stack drawings.
            foreach (var g in cellObjs) if (g) Destroy(g);
            cellObjs.Clear();
            for (int x = 0; x < W; x++)
            for (int y = 0; y < H; y++)
            {
                var cell = UIFactory.Image("Cell", board, new Color(0.15f, 0.3f, 0.25f, 0.25f), UIFactory.RoundSprite);
                UIFactory.Place(cell.rectTransform, new Vector2(0.5f, 0.5f), CellPos(new Vector2Int(x, y)), new Vector2(Cell - 6f, Cell - 6f));
                cellObjs.Add(cell.gameObject);
                // About a third of the cells get a decorative star at a random offset; the star
                // has no effect on play.
                if (Random.value < 0.35f)
                {
                    var star = UIFactory.Image("Star", board, new Color(1f, 1f, 1f, Random.Range(0.3f, 0.8f)), UIFactory.CircleSprite, false);
                    UIFactory.Place(star.rectTransform, new Vector2(0.5f, 0.5f), CellPos(new Vector2Int(x, y)) + Random.insideUnitCircle * 24f, Vector2.one * Random.Range(3f, 6f));
                    cellObjs.Add(star.gameObject);
                }
                if (rock[x, y])
                {
                    var r = UIFactory.Image("Asteroid", board, new Color(0.55f, 0.52f, 0.5f), UIFactory.CircleSprite, false);
                    UIFactory.Place(r.rectTransform, new Vector2(0.5f, 0.5f), CellPos(new Vector2Int(x, y)) + Random.insideUnitCircle * 4f, new Vector2(Cell * 0.78f, Cell * 0.7f));
                    r.rectTransform.localRotation = Quaternion.Euler(0, 0, Random.Range(0f, 360f));
                    for (int c = 0; c < 2; c++)
                    {
                        var cr = UIFactory.Image("Crater", r.rectTransform, new Color(0.38f, 0.36f, 0.36f), UIFactory.CircleSprite, false);
                        UIFactory.Place(cr.rectTransform, new Vector2(0.5f, 0.5f), Random.insideUnitCircle * 12f, Vector2.one * Random.Range(8f, 14f));
                    }
                    cellObjs.Add(r.gameObject);
                }
            }
            // Home world
            var h = UIFactory.Image("HomeWorld", board, new Color(0.35f, 0.9f, 0.4f), UIFactory.CircleSprite, false);
            UIFactory.Place(h.rectTransform, new Vector2(0.5f, 0.5f), CellPos(home), new Vector2(Cell * 0.8f, Cell * 0.8f));
            var ring = UIFactory.Image("Ring", h.rectTransform, new Color(0.7f, 1f, 0.7f, 0.8f), UIFactory.RingSprite, false);
            UIFactory.Place(ring.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(Cell * 1.05f, Cell * 0.45f));
            UIFactory.Stretch(UIFactory.Text("HomeLbl", h.rectTransform, "HOME", 15, TextAnchor.MiddleCenter, new Color(0.05f, 0.25f, 0.05f)).rectTransform, 0f);
            cellObjs.Add(h.gameObject);

            // Saucer
            if (saucer) Destroy(saucer.gameObject);
            saucer = UIFactory.Place(UIFactory.Rect("Saucer", board), new Vector2(0.5f, 0.5f), CellPos(start), new Vector2(Cell * 0.8f, Cell * 0.5f));
            var dome = UIFactory.Image("Dome", saucer, new Color(0.6f, 0.95f, 1f, 0.9f), UIFactory.CircleSprite, false);
            UIFactory.Place(dome.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, 7f), new Vector2(Cell * 0.35f, Cell * 0.3f));
            var hull = UIFactory.Image("Hull", saucer, new Color(0.8f, 0.82f, 0.88f), UIFactory.RoundSprite);
            UIFactory.Place(hull.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, -4f), new Vector2(Cell * 0.8f, Cell * 0.22f));
            var lights = UIFactory.Image("Lights", hull.rectTransform, new Color(1f, 0.85f, 0.25f), UIFactory.RoundSprite);
            UIFactory.Place(lights.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(Cell * 0.6f, 4f));
        }

        /// <summary>
        /// Restores the start position and full tank on the same chart without regenerating it;
        /// Build, NewPuzzle, the REFUEL button, the R key and SolveForTest all call it.
        /// </summary>
        private void ResetChart()
        {
            pos = start;
            fuel = maxFuel;
            trail.Clear();
            done = false;
            // Setting slideT to 1 cancels any slide in progress, so the saucer snaps to the start
            // cell instead of finishing the old animation.
            slideT = 1f;
            saucer.anchoredPosition = CellPos(pos);
            RebuildFuel();
            Refresh("Plot a course home.");
        }

        private void RebuildFuel()
        {
            // Fuel cells are rebuilt because maxFuel changes from puzzle to puzzle.
            foreach (Transform child in fuelRow) Destroy(child.gameObject);
            fuelCells = new Image[maxFuel];
            for (int i = 0; i < maxFuel; i++)
            {
                fuelCells[i] = UIFactory.Image("Cell" + i, fuelRow, UIFactory.AlienGreen, UIFactory.RoundSprite);
                // Cells are 46 units apart and centred on the row: with maxFuel 9, cell 0 sits at
                // (0 - 4) times 46 = -184.
                UIFactory.Place(fuelCells[i].rectTransform, new Vector2(0.5f, 0.5f),
                    new Vector2((i - (maxFuel - 1) / 2f) * 46f, 0f), new Vector2(38f, 30f));
            }
        }

        private void Refresh(string status)
        {
            // Cells with index below the remaining fuel stay green and the rest are greyed, so the
            // row empties from the right.
            for (int i = 0; i < fuelCells.Length; i++)
                fuelCells[i].color = i < fuel ? UIFactory.AlienGreen : new Color(0.2f, 0.22f, 0.25f);
            movesText.text = "FUEL: " + fuel + "/" + maxFuel + "     (best possible: " + optimal + " pushes)";
            // A null status keeps whatever status text is already shown.
            if (status != null) statusText.text = status;
        }

        // ------------------------------ input ------------------------------

        private void Click(Vector2Int d) { if (!KeyDir(out _)) Push(d); }

        public bool Push(Vector2Int d)
        {
            // Pushes are refused after the game ends and while a slide is still animating.
            if (done || slideT < 1f) return false;
            var dest = Slide(pos, d);
            // A blocked push costs no fuel and returns false.
            if (dest == pos)
            {
                AudioManager.PlayUI("ui_deny", 0.4f);
                Refresh("<color=#FFAA44>Bonk. Something's in the way.</color>");
                return false;
            }
            fuel--;
            trail.Add(pos);
            // fading trail dot
            var dot = UIFactory.Image("Trail", board, new Color(1f, 0.85f, 0.3f, 0.35f), UIFactory.CircleSprite, false);
            UIFactory.Place(dot.rectTransform, new Vector2(0.5f, 0.5f), CellPos(pos), new Vector2(14f, 14f));
            cellObjs.Add(dot.gameObject);
            saucer.SetAsLastSibling();
            saucerFrom = CellPos(pos); saucerTo = CellPos(dest);
            // Slide time grows with distance: a 4-cell slide lasts 0.07 times 4 = 0.28 seconds,
            // and the one-cell minimum keeps short slides from being too fast.
            slideDur = 0.07f * Mathf.Max(1, (dest - pos).magnitude);
            slideT = 0f;
            // The logical position jumps to the destination at once; only the drawn saucer trails
            // behind during the animation.
            pos = dest;
            AudioManager.PlayUI("ui_tick", 0.5f);
            // Home is checked before fuel, so landing home on the last fuel cell is a win, not a
            // loss.
            if (pos == home)
            {
                done = true;
                Refresh(null);
                Win("Course locked in! The saucer's systems hum back to life...");
            }
            else if (fuel <= 0)
            {
                done = true;
                Refresh("<color=#FF6666>Out of fuel! The saucer coughs smoke - and the museum alarm goes off.</color>");
                Finish(false, false);
            }
            else Refresh("Drifting... " + (fuel <= 2 ? "<color=#FFAA44>fuel low!</color>" : ""));
            return true;
        }

        /// <summary>
        /// Keyboard arrows or WASD take priority over the gamepad D-pad, and within each device up
        /// beats down, left and right when several are pressed in one frame.
        /// </summary>
        private static bool KeyDir(out Vector2Int d)
        {
            d = Vector2Int.zero;
            var kb = Keyboard.current;
            if (kb != null)
            {
                if (kb.upArrowKey.wasPressedThisFrame || kb.wKey.wasPressedThisFrame) d = Vector2Int.up;
                else if (kb.downArrowKey.wasPressedThisFrame || kb.sKey.wasPressedThisFrame) d = Vector2Int.down;
                else if (kb.leftArrowKey.wasPressedThisFrame || kb.aKey.wasPressedThisFrame) d = Vector2Int.left;
                else if (kb.rightArrowKey.wasPressedThisFrame || kb.dKey.wasPressedThisFrame) d = Vector2Int.right;
            }
            var gp = Gamepad.current;
            if (d == Vector2Int.zero && gp != null)
            {
                if (gp.dpad.up.wasPressedThisFrame) d = Vector2Int.up;
                else if (gp.dpad.down.wasPressedThisFrame) d = Vector2Int.down;
                else if (gp.dpad.left.wasPressedThisFrame) d = Vector2Int.left;
                else if (gp.dpad.right.wasPressedThisFrame) d = Vector2Int.right;
            }
            return d != Vector2Int.zero;
        }

        private Vector2Int lastStick;

        protected override void Tick(float dt)
        {
            var es = EventSystem.current;
            // Any UI object under this panel that becomes selected is deselected every frame.
            if (es && es.currentSelectedGameObject && es.currentSelectedGameObject.transform.IsChildOf(panel))
                es.SetSelectedGameObject(null);
            // Smooth slide animation
            if (slideT < 1f)
            {
                slideT = Mathf.Min(1f, slideT + dt / slideDur);
                // Ease-out curve: halfway through, slideT 0.5 gives 1 minus 0.25 = 0.75 of the
                // distance covered.
                saucer.anchoredPosition = Vector2.Lerp(saucerFrom, saucerTo, 1f - (1f - slideT) * (1f - slideT));
            }
            if (KeyDir(out var d)) Push(d);
            var gp = Gamepad.current;
            Vector2Int dir = Vector2Int.zero;
            if (gp != null)
            {
                Vector2 v = gp.leftStick.ReadValue();
                // The stick counts only past 0.6 of full tilt and snaps to its larger axis; an
                // exact diagonal resolves to vertical.
                if (v.magnitude > 0.6f) dir = Mathf.Abs(v.x) > Mathf.Abs(v.y) ? new Vector2Int(v.x > 0 ? 1 : -1, 0) : new Vector2Int(0, v.y > 0 ? 1 : -1);
            }
            // A push fires only when the snapped stick direction changes, so holding the stick
            // gives one push and the stick must return to centre or turn to push again.
            if (dir != Vector2Int.zero && dir != lastStick) Push(dir);
            lastStick = dir;
            var kb = Keyboard.current;
            // R resets only while the puzzle is still in progress.
            if (kb != null && kb.rKey.wasPressedThisFrame && !done) ResetChart();
        }

        public override IEnumerator SolveForTest()
        {
            ResetChart();
            yield return null;
            // Plans from the freshly reset start position, one frame after the reset.
            Bfs(pos, out var plan);
            if (plan == null) yield break;
            foreach (var d in plan)
            {
                while (slideT < 1f) yield return null;
                Push(d);
                yield return null;
            }
        }
    }
}
