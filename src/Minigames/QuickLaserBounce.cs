/*
 * Runs a mirror-flipping laser puzzle on an n-by-n grid. Generate carves a random, non-revisiting
 * beam path from the left-edge emitter to a board exit, stores those mirror orientations as the
 * solution, adds decoy mirrors off the path, and scrambles path mirrors until the beam misses.
 * NewPuzzle rebuilds every board child from that state, Flip toggles one mirror per click, and
 * Refresh re-traces the beam with Trace and redraws it. A win comes when the beam leaves through
 * the exit cell in the exit direction.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.UI;

namespace AlienGame.Minigames
{
    /// <summary>Rotate the mirrors so the laser bounces into the receiver.</summary>
    public class QuickLaserBounce : PuzzleGame
    {
        public override string Title => "LASER RELAY";
        public override string Instructions => "Press the mirrors to flip them and bounce the laser into the receiver dish.";
        protected override Color AccentColor => new Color(1f, 0.35f, 0.35f);
        protected override Vector2 PanelSize => new Vector2(900, 860);

        /// <summary>
        /// Grid directions indexed 0 right, 1 +y, 2 left, 3 -y; grid y grows downward on screen, so
        /// 1 points down and 3 points up.
        /// </summary>
        static readonly Vector2Int[] Step =
        { new Vector2Int(1, 0), new Vector2Int(0, 1), new Vector2Int(-1, 0), new Vector2Int(0, -1) };
        static readonly Color BeamColor = new Color(1f, 0.25f, 0.25f, 0.9f);

        int n, startRow, exitDir, flips;
        Vector2Int exitCell;
        int[,] mirror;     // -1 none, 0 = '/', 1 = '\'
        /// <summary>
        /// Correct orientation for every mirror cell, including decoys, which keep whatever
        /// orientation they were given.
        /// </summary>
        int[,] solution;
        /// <summary>
        /// Cells the generated beam path visits, whether or not they hold a mirror.
        /// </summary>
        bool[,] onPath;
        /// <summary>
        /// Null where a cell has no mirror; code reading it must check for that.
        /// </summary>
        Button[,] buttons;
        RectTransform board, beamRoot, receiver;
        Image receiverImg;
        /// <summary>
        /// Cell pitch in board pixels: 500 / n, so 125 for a 4-grid and 100 for a 5-grid.
        /// </summary>
        float cell;
        /// <summary>
        /// Set on win so later clicks and SolveForTest stop touching the board.
        /// </summary>
        bool over;

        protected override void Build()
        {
            board = UIFactory.Place(UIFactory.Image("Board", panel, new Color(0.05f, 0.05f, 0.08f),
                UIFactory.RoundSprite, raycast: true).rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, -20), new Vector2(660, 600));
            // The board must exist before NewPuzzle runs, since NewPuzzle returns early without
            // it.
            NewPuzzle();
        }

        // Reflection of a beam traveling along Step[dir] off mirror m.
        static int Reflect(int dir, int m)
            => m == 0 ? 3 - dir : dir ^ 1;

        bool Inside(Vector2Int c) => c.x >= 0 && c.y >= 0 && c.x < n && c.y < n;

        protected override void NewPuzzle()
        {
            if (!board) return;
            // Clears every board child, including the previous beam and receiver, before the next
            // layout is built.
            foreach (Transform t in board) Object.Destroy(t.gameObject);
            // Difficulty 2 and up gets a 5x5 grid; lower levels get 4x4.
            n = difficulty >= 2 ? 5 : 4;
            cell = 500f / n;
            over = false;
            flips = 0;
            Generate();

            buttons = new Button[n, n];
            for (int x = 0; x < n; x++)
                for (int y = 0; y < n; y++)
                {
                    var c = new Vector2Int(x, y);
                    // Empty cells are plain non-interactive tiles; only mirror cells get buttons.
                    if (mirror[x, y] < 0)
                        UIFactory.Place(UIFactory.Image($"Cell{x}_{y}", board, new Color(0.1f, 0.11f, 0.16f),
                            UIFactory.RoundSprite, raycast: true).rectTransform, new Vector2(0.5f, 0.5f), Pos(c),
                            new Vector2(cell - 8, cell - 8));
                    else
                    {
                        // c is declared inside the loop body, so each click handler captures its
                        // own cell rather than the last one iterated.
                        var b = Btn($"Mirror{x}_{y}", board, Pos(c), new Vector2(cell - 8, cell - 8),
                            new Color(0.2f, 0.24f, 0.36f), "", () => Flip(c), 26);
                        // The thin glass bar is the only visible mirror; Refresh looks it up by
                        // the name Glass to rotate it.
                        var glass = UIFactory.Image("Glass", b.transform, new Color(0.75f, 0.95f, 1f), UIFactory.RoundSprite, raycast: true);
                        glass.pixelsPerUnitMultiplier = 4f;
                        UIFactory.Place(glass.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero,
                            new Vector2(cell * 0.95f, 12));
                        buttons[x, y] = b;
                    }
                }

            // Emitter at the left edge, receiver just past the exit cell.
            UIFactory.Place(UIFactory.Image("Emitter", board, new Color(0.6f, 0.15f, 0.15f),
                UIFactory.RoundSprite, raycast: true).rectTransform, new Vector2(0.5f, 0.5f),
                Pos(new Vector2Int(-1, startRow)) + new Vector2(cell * 0.35f, 0), new Vector2(40, 50));
            // The dish sits in the off-board cell beyond the exit and is pulled 0.35 cell back
            // toward the board, the same point where Trace ends a successful beam.
            receiver = UIFactory.Place(UIFactory.Rect("Receiver", board), new Vector2(0.5f, 0.5f),
                Pos(exitCell + Step[exitDir]) - (Vector2)ScreenDir(exitDir) * cell * 0.35f, new Vector2(56, 56));
            receiverImg = QuickKit.Circle(receiver, Vector2.zero, new Vector2(56, 56), new Color(0.3f, 0.3f, 0.35f), "Dish");
            QuickKit.Circle(receiver, Vector2.zero, new Vector2(22, 22), new Color(0.1f, 0.1f, 0.12f), "Core");

            // Created after the receiver so beam segments render on top of the dish.
            beamRoot = UIFactory.Place(UIFactory.Rect("Beam", board), new Vector2(0.5f, 0.5f),
                Vector2.zero, Vector2.zero);
            // Gives keyboard or gamepad players a starting focus on the top-left-most mirror.
            var first = FirstButton();
            if (first) Select(first);
            statusText.text = "";
            Refresh();
        }

        Button FirstButton()
        {
            // Scans row by row from the top row, left to right within each row.
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                    if (buttons[x, y]) return buttons[x, y];
            return null;
        }

        // y flipped: grid row 0 is the top of the board.
        Vector2 Pos(Vector2Int c) => new Vector2((c.x - (n - 1) / 2f) * cell, ((n - 1) / 2f - c.y) * cell);
        /// <summary>
        /// ScreenDir negates y because Pos draws grid row 0 at the top: for n = 4 and cell 125,
        /// Pos((0,0)) is (-187.5, 187.5), so Step[1] = (0,1), one row down, becomes (0,-1) on
        /// screen.
        /// </summary>
        static Vector2Int ScreenDir(int d) => new Vector2Int(Step[d].x, -Step[d].y);

        void Generate()
        {
            // Harder boards require at least three bounces on the generated path; easier ones
            // require two.
            int minBounces = difficulty >= 2 ? 3 : 2;
            // Each attempt starts from scratch; up to 500 random paths are tried before giving up.
            for (int attempt = 0; attempt < 500; attempt++)
            {
                mirror = new int[n, n];
                onPath = new bool[n, n];
                for (int x = 0; x < n; x++) for (int y = 0; y < n; y++) mirror[x, y] = -1;
                // The beam always enters at column 0 of a random row, heading right.
                startRow = Random.Range(0, n);
                var c = new Vector2Int(0, startRow);
                int dir = 0, bounces = 0, len = 0;
                bool exited = false;

                // Random bounce path: at each cell, 40% chance to bounce if the
                // bounced direction stays on the board and off visited cells.
                for (int step = 0; step < 40; step++)
                {
                    onPath[c.x, c.y] = true;
                    len++;
                    // The bounce is forced only when going straight would leave the board before
                    // enough bounces have happened.
                    bool boundOff = !Inside(c + Step[dir]);   // force a bounce at the wall until enough bounces
                    // && binds tighter than ||, so this is a 40% random bounce or a forced one at
                    // the wall.
                    if (Random.value < 0.4f || boundOff && bounces < minBounces)
                    {
                        var opts = new List<int>();
                        foreach (int m in new[] { 0, 1 })
                        {
                            int bd = Reflect(dir, m);
                            var bn = c + Step[bd];
                            // A mirror type is allowed only if its reflected step lands on the
                            // board on an unvisited cell; with no allowed type the beam just
                            // continues straight.
                            if (Inside(bn) && !onPath[bn.x, bn.y]) opts.Add(m);
                        }
                        if (opts.Count > 0)
                        {
                            int m = opts[Random.Range(0, opts.Count)];
                            mirror[c.x, c.y] = m;
                            dir = Reflect(dir, m);
                            bounces++;
                        }
                    }
                    var nd = c + Step[dir];
                    if (!Inside(nd)) { exitCell = c; exitDir = dir; exited = true; break; }
                    // Running into a visited cell ends the walk without an exit, so the attempt is
                    // rejected. Accepted paths therefore cross each cell at most once.
                    if (onPath[nd.x, nd.y]) break;
                    c = nd;
                }
                // Rejects walks that never left the board, bounced too few times, or covered fewer
                // than n + 1 cells.
                if (!exited || bounces < minBounces || len < n + 1) continue;
                // Exiting left out of the start cell would aim the beam back at the emitter.
                if (exitDir == 2 && exitCell.x == 0 && exitCell.y == startRow) continue;

                // The solution is captured before decoys and jumbling touch mirror.
                solution = (int[,])mirror.Clone();

                // Decoy mirrors on cells the path never visits.
                int decoysLeft = difficulty >= 2 ? 4 : 2;
                // Up to 100 random picks place 4 decoys on hard boards and 2 on easy ones; picks
                // that hit a path cell or an existing mirror are wasted. Decoys sit off the path,
                // so they never bend the solved beam, and solution matches them from the start.
                for (int tries = 0; decoysLeft > 0 && tries++ < 100; )
                {
                    int x = Random.Range(0, n), y = Random.Range(0, n);
                    if (!onPath[x, y] && mirror[x, y] < 0) { solution[x, y] = mirror[x, y] = Random.Range(0, 2); decoysLeft--; }
                }
                // Deck holds only mirrors on the solution path; these are the ones the player must
                // fix.
                var deck = new List<Vector2Int>();
                for (int x = 0; x < n; x++) for (int y = 0; y < n; y++)
                    if (onPath[x, y] && mirror[x, y] >= 0) deck.Add(new Vector2Int(x, y));
                // Each path mirror flips with 50% odds, so some, none or all may start wrong.
                foreach (var p in deck) if (Random.value < 0.5f) mirror[p.x, p.y] ^= 1;   // jumble a few
                // If the jumble left the beam on target, set shuffled path mirrors wrong until it misses.
                QuickKit.Shuffle(deck);
                int keep = 0;
                // If the beam still reaches the receiver, path mirrors are set wrong one at a time
                // in shuffled order, re-tracing after each, until it misses or the deck runs out.
                while (Trace(null) && keep < deck.Count) { var p = deck[keep++]; mirror[p.x, p.y] = solution[p.x, p.y] ^ 1; }
                // Returns with a board the beam does not solve; if every path mirror is wrong and
                // it still hits, the attempt is discarded.
                if (!Trace(null)) return;   // the board starts unsolved
            }
            Debug.LogError("[QuickLaserBounce] generation failed");
        }

        // Walks the beam; appends points when given. Returns true if it reaches the receiver.
        bool Trace(List<Vector2> points)
        {
            // Trace replays the same start as Generate: column 0 of startRow, heading right.
            var c = new Vector2Int(0, startRow);
            int dir = 0;
            // The first point is the emitter mouth, 0.35 cell in from the off-board column,
            // matching where NewPuzzle placed the emitter.
            points?.Add(Pos(new Vector2Int(-1, startRow)) + new Vector2(cell * 0.35f, 0));
            // Caps the walk at 100 cells so tracing always ends.
            for (int i = 0; i < 100; i++)
            {
                // Only mirror cells add points, so straight runs become single segments.
                if (mirror[c.x, c.y] >= 0)
                {
                    points?.Add(Pos(c));
                    // Reflect maps '/' (m = 0) to 3 - dir and '\' (m = 1) to dir ^ 1: a beam going
                    // right (0) off '/' turns to 3, up the screen, and off '\' turns to 1, down
                    // the screen.
                    dir = Reflect(dir, mirror[c.x, c.y]);
                }
                var nx = c + Step[dir];
                if (!Inside(nx))
                {
                    // Leaving the board counts as a hit only from the generated exit cell in the
                    // generated exit direction; any other exit is a miss.
                    bool hit = c == exitCell && dir == exitDir;
                    // A hit ends at the dish center, 0.35 cell in from the outside cell; a miss
                    // stops 0.1 cell in, just past the board edge.
                    points?.Add(Pos(nx) - (Vector2)ScreenDir(dir) * cell * (hit ? 0.35f : 0.1f));
                    return hit;
                }
                c = nx;
            }
            return false;
        }

        void Flip(Vector2Int c)
        {
            // Ignores clicks after a win and on cells without a mirror.
            if (over || mirror[c.x, c.y] < 0) return;
            mirror[c.x, c.y] ^= 1;
            flips++;
            AudioManager.PlayUI("ui_rotate", 0.5f);
            // Refresh both redraws and reports the hit, so the win check uses the freshly traced
            // beam.
            if (Refresh())
            {
                over = true;
                AudioManager.PlayUI("power_on", 0.6f);
                Rumble.Pulse(0.2f, 0.5f, 0.15f);
                Win("Beam locked on! The relay is ours.");
            }
        }

        bool Refresh()
        {
            // Mirror 0 ('/') tilts the glass bar +45 degrees and mirror 1 ('\') tilts it -45
            // degrees.
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                    if (buttons[x, y])
                        buttons[x, y].transform.Find("Glass").localRotation =
                            Quaternion.Euler(0, 0, mirror[x, y] == 0 ? 45f : -45f);

            // Old segments are destroyed and the whole beam is rebuilt on every refresh.
            foreach (Transform t in beamRoot) Object.Destroy(t.gameObject);
            var pts = new List<Vector2>();
            bool hit = Trace(pts);
            // Draws one 8 px segment between each pair of consecutive trace points.
            for (int i = 0; i + 1 < pts.Count; i++)
                QuickKit.Line(beamRoot, pts[i], pts[i + 1], 8f, BeamColor);
            receiverImg.color = hit ? QuickKit.Good : new Color(0.3f, 0.3f, 0.35f);
            // The flip count shows only while unsolved; a hit clears the status line.
            statusText.text = hit ? "" : $"Flips: {flips}";
            return hit;
        }

        /// <summary>
        /// Clicks each mirror that differs from solution, one per frame, through the same onClick
        /// path a player uses; decoys already match, so only scrambled path mirrors are flipped.
        /// </summary>
        public override IEnumerator SolveForTest()
        {
            // The !over checks stop the scan as soon as a flip produces the win.
            for (int x = 0; x < n && !over; x++)
                for (int y = 0; y < n && !over; y++)
                    if (mirror[x, y] >= 0 && mirror[x, y] != solution[x, y])
                    { buttons[x, y].onClick.Invoke(); yield return null; }
        }
    }
}
