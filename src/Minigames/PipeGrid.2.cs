using System;
using System.Collections.Generic;

namespace AlienGame.Minigames
{
    /// <summary>
    /// The pure logic behind the Plumber's Puzzle: a grid of pipe pieces you rotate until power flows
    /// from the source (left edge) to the goal (right edge). Each cell is a 4-bit mask of
    /// open directions: 1=up 2=right 4=down 8=left.
    /// Kept free of Unity types: the grid, not the rendering, is the puzzle.
    /// </summary>
    public class PipeGrid
    {
        public const int Up = 1, Right = 2, Down = 4, Left = 8;

        public readonly int width;
        public readonly int height;
        public readonly int sourceRow; // source is at the left edge of this row...
        public readonly int goalRow;   // ...and the goal at the right edge of this row
        public readonly int[,] mask;       // [x,y]
        public readonly bool[,] onPath;    // cells of the solution route (for generation/debug)

        public PipeGrid(int width, int height, int seed)
        {
            this.width = width;
            this.height = height;
            mask = new int[width, height];
            onPath = new bool[width, height];

            var rng = new System.Random(seed);
            sourceRow = rng.Next(height);
            goalRow = rng.Next(height);

            CarvePath(rng);
            FillRest(rng);
            Scramble(rng);

            int guard = 0;
            while (IsSolved() && guard++ < 10) Scramble(rng); // never hand out a solved board
        }

        /// <summary>A pipe mask rotated 90° clockwise (Up→Right→Down→Left).</summary>
        public static int RotateMask(int m) => ((m << 1) | (m >> 3)) & 15;

        public void Rotate(int x, int y) => mask[x, y] = RotateMask(mask[x, y]);

        // --- generation ---------------------------------------------------------------------

        /// <summary>Randomized depth-first walk from the source edge to the goal edge; the cells
        /// the walk keeps form the solution route.</summary>
        private void CarvePath(System.Random rng)
        {
            var visited = new bool[width, height];
            var path = new List<(int x, int y)>();
            bool Dfs(int x, int y)
            {
                visited[x, y] = true;
                path.Add((x, y));
                if (x == width - 1 && y == goalRow) return true;

                // Try moves in a goal-biased order (right first half the time), then whatever's left.
                var moves = new List<(int dx, int dy)> { (1, 0), (0, 1), (0, -1), (-1, 0) };
                for (int i = moves.Count - 1; i > 0; i--) { int j = rng.Next(i + 1); (moves[i], moves[j]) = (moves[j], moves[i]); }
                // Shuffle first and then, 55% of the time, move the rightward step to the front:
                // the route heads toward the goal more often but can still wander.
                if (rng.NextDouble() < 0.55) { moves.Remove((1, 0)); moves.Insert(0, (1, 0)); }

                foreach (var (dx, dy) in moves)
                {
                    int nx = x + dx, ny = y + dy;
                    if (nx < 0 || ny < 0 || nx >= width || ny >= height || visited[nx, ny]) continue;
                    if (Dfs(nx, ny)) return true;
                }
                // Backtracking removes dead ends, so path holds only the cells from source to goal
                // when the walk succeeds.
                path.RemoveAt(path.Count - 1);
                return false;
            }
            Dfs(0, sourceRow);

            for (int i = 0; i < path.Count; i++)
            {
                var (x, y) = path[i];
                onPath[x, y] = true;
                int m = 0;
                // The first cell opens Left toward the source and the last cell opens Right toward
                // the goal; every other cell opens toward its two neighbours on the route.
                if (i == 0) m |= Left; else m |= DirTo(path[i], path[i - 1]);
                if (i == path.Count - 1) m |= Right; else m |= DirTo(path[i], path[i + 1]);
                mask[x, y] = m;
            }
        }

        private static int DirTo(( int x, int y ) a, ( int x, int y ) b)
        {
            if (b.x > a.x) return Right;
            if (b.x < a.x) return Left;
            // Y grows downward, so a larger y is Down.
            return b.y > a.y ? Down : Up;
        }

        /// <summary>Random pipe pieces for the cells off the route.</summary>
        private void FillRest(System.Random rng)
        {
            // Masks: 5 = Up|Down, 3 = Up|Right, 7 = Up|Right|Down, 15 = all four, 1 = Up only.
            int[] junk = { 5, 3, 7, 15, 1 }; // straight, elbow, tee, cross, closed cap
            for (int x = 0; x < width; x++)
                for (int y = 0; y < height; y++)
                    if (!onPath[x, y]) mask[x, y] = junk[rng.Next(junk.Length)];
        }

        private void Scramble(System.Random rng)
        {
            for (int x = 0; x < width; x++)
                for (int y = 0; y < height; y++)
                    for (int turns = rng.Next(4), i = 0; i < turns; i++) Rotate(x, y);
        }

        // --- logic ----------------------------------------------------------------------------

        /// <summary>Flood fill from the source along mutually-open connections.</summary>
        public bool[,] Powered()
        {
            var powered = new bool[width, height];
            // Power enters from the left side of the source cell, so without a Left opening
            // nothing is powered at all.
            if ((mask[0, sourceRow] & Left) == 0) return powered; // source elbow doesn't accept water
            var stack = new Stack<(int, int)>();
            stack.Push((0, sourceRow)); powered[0, sourceRow] = true;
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

        private void TryGo(int x, int y, int m, int dir, int dx, int dy, int opposite, bool[,] p, Stack<(int, int)> stack)
        {
            if ((m & dir) == 0) return;
            int nx = x + dx, ny = y + dy;
            if (nx < 0 || ny < 0 || nx >= width || ny >= height || p[nx, ny]) return;
            // A link needs openings on both sides: this cell's side in dir and the neighbour's
            // opposite side.
            if ((mask[nx, ny] & opposite) == 0) return;
            p[nx, ny] = true;
            stack.Push((nx, ny));
        }

        /// <summary>Solved = the goal elbow is powered AND opens at its right edge.</summary>
        public bool IsSolved() => Powered()[width - 1, goalRow] && (mask[width - 1, goalRow] & Right) != 0;

        /// <summary>Is the board winnable at all? True as long as no cell of the original route has
        /// been emptied (rotation never empties a cell, so this is a cheap sanity check).</summary>
        public static bool CanBeSolvedByRotation(PipeGrid g)
        {
            for (int x = 0; x < g.width; x++)
                for (int y = 0; y < g.height; y++)
                    if (g.onPath[x, y] && g.mask[x, y] == 0) return false; // route was damaged (shouldn't happen)
            return true;
        }
    }
}
