/*
 * Models a pipe-rotation puzzle as a grid of 4-bit opening masks. The seeded constructor carves a
 * source-to-goal route with a randomized depth-first search and fills every other cell from a
 * fixed pool of shapes. It then turns every cell a random number of quarter turns, rescrambling up
 * to ten more times while the grid is already solved. Players call Rotate, and Powered floods
 * connected openings from the left-edge source cell so IsSolved can check that the goal cell on
 * the right edge is reached and open to the right.
 */
using System;
using System.Collections.Generic;

namespace AlienGame.Minigames
{
    /// <summary>
    /// Pipe-rotation puzzle model: a grid of rotatable pipe pieces.
    /// Generation first carves a valid source-to-exit path, then fills the rest.
    /// </summary>
    public class PipeGrid
    {
        /// <summary>
        /// Openings in clockwise order, so a quarter turn is a one-bit left shift.
        /// </summary>
        public const int Up = 1, Right = 2, Down = 4, Left = 8;

        public readonly int width, height;
        public readonly int sourceRow, goalRow;
        public readonly int[,] mask;
        /// <summary>
        /// Marks the carved route; it is set once and not updated as cells rotate.
        /// </summary>
        public readonly bool[,] onPath;

        public PipeGrid(int width, int height, int seed)
        {
            this.width = width;
            this.height = height;
            mask = new int[width, height];
            onPath = new bool[width, height];
            // Seeded System.Random, so the same width, height and seed build the same grid.
            var rng = new Random(seed);
            sourceRow = rng.Next(height);
            goalRow = rng.Next(height);
            CarvePath(rng);
            FillRest(rng);
            Scramble(rng);
            int guard = 0;
            while (IsSolved() && guard++ < 10) Scramble(rng);
        }

        /// <summary>
        /// Clockwise quarter turn: Up|Right (3) becomes Right|Down (6), and Left (8) wraps to Up
        /// (1); the number of openings never changes.
        /// </summary>
        public static int RotateMask(int m) => ((m << 1) | (m >> 3)) & 15;

        public void Rotate(int x, int y) => mask[x, y] = RotateMask(mask[x, y]);

        void CarvePath(Random rng)
        {
            var visited = new bool[width, height];
            var path = new List<(int x, int y)>();
            // path holds the current route and drops a cell once all its neighbours fail; visited
            // stays set after backtracking, so no cell is tried twice.
            bool Dfs(int x, int y)
            {
                visited[x, y] = true;
                path.Add((x, y));
                if (x == width - 1 && y == goalRow) return true;
                var dirs = new List<(int dx, int dy)> { (1, 0), (0, 1), (0, -1), (-1, 0) };
                // Shuffle, but head right more often (backtracks if blocked).
                for (int i = dirs.Count - 1; i > 0; i--)
                {
                    int j = rng.Next(i + 1);
                    (dirs[i], dirs[j]) = (dirs[j], dirs[i]);
                }
                // 55% of the time right is moved to the front after the shuffle.
                if (rng.NextDouble() < 0.55) { dirs.Remove((1, 0)); dirs.Insert(0, (1, 0)); }
                foreach (var (dx, dy) in dirs)
                {
                    int nx = x + dx, ny = y + dy;
                    if (nx >= 0 && ny >= 0 && nx < width && ny < height && !visited[nx, ny] && Dfs(nx, ny))
                        return true;
                }
                path.RemoveAt(path.Count - 1);
                return false;
            }

            // On a connected rectangle this search reaches the goal, so path runs from (0,
            // sourceRow) to (width-1, goalRow).
            Dfs(0, sourceRow);

            for (int i = 0; i < path.Count; i++)
            {
                var (x, y) = path[i];
                onPath[x, y] = true;
                int m = 0;
                // The first cell opens Left to the source side and the last opens Right to the
                // exit; each cell also opens toward its path neighbours, so a cell entered from
                // the left and left downward gets Left|Down (12).
                if (i == 0) m |= Left; else m |= DirTo(path[i], path[i - 1]);
                if (i == path.Count - 1) m |= Right; else m |= DirTo(path[i], path[i + 1]);
                mask[x, y] = m;
            }
        }

        /// <summary>
        /// Direction from a to an adjacent b, with y growing downward.
        /// </summary>
        static int DirTo((int x, int y) a, (int x, int y) b)
        {
            if (b.x > a.x) return Right;
            if (b.x < a.x) return Left;
            if (b.y > a.y) return Down;
            return Up;
        }

        void FillRest(Random rng)
        {
            // Straight, elbow, tee, cross and a single-opening cap; Scramble later gives them any
            // rotation.
            int[] pool = { Up | Down, Up | Right, Up | Right | Down, Up | Down | Left | Right, Up };
            for (int x = 0; x < width; x++)
                for (int y = 0; y < height; y++)
                    if (!onPath[x, y]) mask[x, y] = pool[rng.Next(pool.Length)];
        }

        void Scramble(Random rng)
        {
            for (int x = 0; x < width; x++)
                for (int y = 0; y < height; y++)
                    for (int r = rng.Next(4), i = 0; i < r; i++) Rotate(x, y);
        }

        /// <summary>Cells reachable from the source through connecting pipes.</summary>
        public bool[,] Powered()
        {
            var powered = new bool[width, height];
            // Nothing is powered unless the source cell opens toward the left edge.
            if ((mask[0, sourceRow] & Left) == 0) return powered;
            var stack = new Stack<(int, int)>();
            stack.Push((0, sourceRow));
            // Cells are marked when pushed, so each is pushed at most once.
            powered[0, sourceRow] = true;
            while (stack.Count > 0)
            {
                var (x, y) = stack.Pop();
                int m = mask[x, y];
                TryGo(x, y, m, Up, 0, -1, Down, powered, stack);
                TryGo(x, y, m, Right, 1, 0, Left, powered, stack);
                TryGo(x, y, m, Down, 0, 1, Up, powered, stack);
                TryGo(x, y, m, Left, -1, 0, Right, powered, stack);
            }
            return powered;
        }

        void TryGo(int x, int y, int m, int dir, int dx, int dy, int opposite, bool[,] p, Stack<(int, int)> stack)
        {
            if ((m & dir) == 0) return;
            int nx = x + dx, ny = y + dy;
            if (nx < 0 || ny < 0 || nx >= width || ny >= height || p[nx, ny]) return;
            // A link needs matching openings on both sides.
            if ((mask[nx, ny] & opposite) == 0) return;
            p[nx, ny] = true;
            stack.Push((nx, ny));
        }

        public bool IsSolved()
        {
            var p = Powered();
            // The goal must also open to the right edge, matching the Left requirement at the
            // source.
            return p[width - 1, goalRow] && (mask[width - 1, goalRow] & Right) != 0;
        }

        /// <summary>Sanity check: every path piece has at least one connector.</summary>
        public static bool CanBeSolvedByRotation(PipeGrid g)
        {
            for (int x = 0; x < g.width; x++)
                for (int y = 0; y < g.height; y++)
                    if (g.onPath[x, y] && g.mask[x, y] == 0) return false;
            return true;
        }
    }
}
