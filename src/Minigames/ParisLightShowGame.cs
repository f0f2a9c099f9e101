/*
 * Runs a row-and-column flipping puzzle on a tower-shaped 7x8 grid. The game copies Design into
 * the green grid, then flips a random set of distinct rows and columns to scramble it, and the
 * player throws switches to restore the pattern. Build creates the UI once and then calls
 * NewPuzzle, which needs the board, switches and match text that Build creates. Each Throw flips a
 * line, counts a move, repaints through Refresh and tests Matches, which looks only at cells that
 * hold a bulb. The scrambled grid is saved in start so that ResetBoard can restore it, and the
 * recorded scramble lines let SolveForTest undo it.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using AlienGame.UI;
using AlienGame.Audio;
using AlienGame.Core;

namespace AlienGame.Minigames
{
    /// <summary>
    /// Eiffel Tower light show puzzle. Eight row switches and seven column switches each flip a
    /// whole row or column of bulbs. Match the bulb pattern on the program card.
    /// </summary>
    public class ParisLightShowGame : PuzzleGame
    {
        public override string Title => "TOUR EIFFEL - LIGHT SHOW";
        public override string Instructions => "Each switch flips a whole <b>row</b> or <b>column</b> of bulbs. Make the tower match the alien program card.";
        protected override Color AccentColor => new Color(1f, 0.82f, 0.35f);
        protected override Vector2 PanelSize => new Vector2(1180f, 900f);

        /// <summary>
        /// W is the column count, used as x and as the length of each Mask string; H is the row
        /// count, used as y and as the number of strings. All grids are indexed [x, y].
        /// </summary>
        public const int W = 7, H = 8;
        // Which grid cells of the tower hold a bulb.
        public static readonly string[] Mask = {
            "...#...",
            "..###..",
            "..###..",
            ".#####.",
            ".#####.",
            ".#####.",
            "#######",
            "#######"
        };
        // The alien's program design: which bulbs should be green.
        public static readonly string[] Design = {
            "...#...",
            "..#.#..",
            "...#...",
            ".#####.",
            ".#.#.#.",
            ".#####.",
            "..#.#..",
            "##...##"
        };
        static readonly Color Gold = new Color(1f, 0.78f, 0.3f), Green = new Color(0.35f, 1f, 0.4f), SwitchOff = new Color(0.22f, 0.24f, 0.32f);

        /// <summary>
        /// green holds the current lit state. start holds a copy of the board right after
        /// scrambling, and ResetBoard returns to it.
        /// </summary>
        private bool[,] green, start;
        private Image[,] bulbs, cardBulbs;
        private Button[] rowSwitches, colSwitches;
        /// <summary>
        /// Each entry is true after an odd number of throws of that switch, and Refresh colours the
        /// switch from it.
        /// </summary>
        private bool[] rowThrown, colThrown;
        private RectTransform board, card;
        private Button resetButton;
        private Text matchText;
        private int moves;
        /// <summary>
        /// These lists hold the distinct lines flipped when the puzzle was set up. SolveForTest
        /// replays them.
        /// </summary>
        private readonly List<int> scrambleRows = new List<int>();
        private readonly List<int> scrambleCols = new List<int>();

        const float Cell = 66f;

        public static bool HasBulb(int x, int y) => Mask[y][x] == '#';
        public static bool DesignGreen(int x, int y) => Design[y][x] == '#';

        protected override void Build()
        {
            board = UIFactory.Place(UIFactory.Image("Board", panel, new Color(0.04f, 0.05f, 0.12f), UIFactory.RoundSprite, true).rectTransform,
                new Vector2(0.5f, 0.5f), new Vector2(-150f, -10f), new Vector2(612f, 668f));
            card = UIFactory.Place(UIFactory.Image("ProgramCard", panel, new Color(0.12f, 0.1f, 0.06f), UIFactory.RoundSprite, true).rectTransform,
                new Vector2(0.5f, 0.5f), new Vector2(390f, 60f), new Vector2(300f, 420f));
            UIFactory.Place(UIFactory.Text("CardTitle", card, "SHOW PROGRAM\n<size=18>\"BONJOUR, TERRIENS\"</size>", 24, TextAnchor.UpperCenter, Gold).rectTransform,
                new Vector2(0.5f, 1f), new Vector2(0f, -14f), new Vector2(280f, 70f), new Vector2(0.5f, 1f));

            matchText = UIFactory.Text("Match", panel, "", 24, TextAnchor.MiddleCenter, new Color(1f, 1f, 1f, 0.8f));
            UIFactory.Place(matchText.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(390f, -200f), new Vector2(300f, 60f));
            resetButton = Btn("Reset", panel, new Vector2(390f, -280f), new Vector2(200f, 56f), new Color(0.45f, 0.3f, 0.2f), "RESET", ResetBoard, 24);

            // Tower girders, then bulbs in a 7x8 grid.
            var gridColor = new Color(0.3f, 0.26f, 0.2f, 0.9f);
            for (int y = 0; y < H; y++)
            {
                // These are the first and last bulb columns of row y. For row 6, which spans
                // columns 0 to 6, the girder is 6*66+30 = 426 wide and its centre is
                // BulbPos(0,y).x + 198 = -158 + 198 = 40, which is the x of column 3.
                int minX = Mask[y].IndexOf('#'), maxX = Mask[y].LastIndexOf('#');
                UIFactory.Place(UIFactory.Image("Girder" + y, board, gridColor, null, false).rectTransform,
                    new Vector2(0.5f, 0.5f), BulbPos(0, y) + new Vector2((minX + maxX) * Cell / 2f, 0f), new Vector2((maxX - minX) * Cell + 30f, 6f));
            }

            bulbs = new Image[W, H];
            cardBulbs = new Image[W, H];
            for (int y = 0; y < H; y++)
            {
                for (int x = 0; x < W; x++)
                {
                    // Cells with no bulb leave null entries in bulbs and cardBulbs. Refresh skips
                    // those entries.
                    if (!HasBulb(x, y)) continue;
                    bulbs[x, y] = UIFactory.Image($"Bulb{x}_{y}", board, Gold, UIFactory.CircleSprite, false);
                    UIFactory.Place(bulbs[x, y].rectTransform, new Vector2(0.5f, 0.5f), BulbPos(x, y), new Vector2(44f, 44f));
                    // The card preview is coloured once from Design, green where the design wants
                    // green and dimmed gold elsewhere, and it never changes afterwards.
                    cardBulbs[x, y] = UIFactory.Image($"Card{x}_{y}", card, DesignGreen(x, y) ? Green : Gold * 0.85f, UIFactory.CircleSprite, false);
                    UIFactory.Place(cardBulbs[x, y].rectTransform, new Vector2(0.5f, 0.5f),
                        new Vector2((x - 3f) * 34f, 110f - y * 36f), new Vector2(24f, 24f));
                }
            }

            // Switches: one left of each row (R1-R8) and one below each column (C1-C7).
            var nav = new Selectable[H + 1, H + 1];
            rowSwitches = new Button[H];
            colSwitches = new Button[W];
            for (int r = 0; r < H; r++)
            {
                // The loop index is copied into a local so that each lambda captures its own row.
                // The column loop below does the same.
                int row = r;
                var pos = BulbPos(0, r) + new Vector2(-76f, 0f);
                rowSwitches[r] = Btn("Row" + r, board, pos, new Vector2(64f, 50f), SwitchOff, "R" + (r + 1), () => Throw(true, row), 20);
                nav[0, r] = rowSwitches[r];
            }
            for (int c = 0; c < W; c++)
            {
                int col = c;
                var pos = BulbPos(c, H - 1) + new Vector2(0f, -72f);
                colSwitches[c] = Btn("Col" + c, board, pos, new Vector2(54f, 54f), SwitchOff, "C" + (c + 1), () => Throw(false, col), 20);
                nav[c + 1, H] = colSwitches[c];
            }
            nav[H, H] = resetButton;
            GridNav(nav);
            NewPuzzle();
        }

        /// <summary>
        /// Column 3 sits at x = 40, and cells are 66 apart. Row 0 is at y = 3.5*66 + 30 = 261 and
        /// row 7 is at 261 - 462 = -201.
        /// </summary>
        static Vector2 BulbPos(int x, int y) => new Vector2((x - 3f) * Cell + 40f, ((H - 1) * 0.5f) * Cell - y * Cell + 30f);

        protected override void NewPuzzle()
        {
            // Until Build has run there are no switches or text to update, so this does nothing.
            if (!board) return;
            green = new bool[W, H];
            start = new bool[W, H];
            rowThrown = new bool[H];
            colThrown = new bool[W];
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                    green[x, y] = DesignGreen(x, y);

            scrambleRows.Clear();
            scrambleCols.Clear();
            // Random.Range with int arguments excludes the upper bound. At difficulty 2 and above
            // the scramble uses 3 or 4 rows and 3 or 4 columns; below that it uses 1 or 2 rows and
            // exactly one column.
            int rows = difficulty >= 2 ? Random.Range(3, 5) : Random.Range(1, 3);
            int cols = difficulty >= 2 ? Random.Range(3, 5) : 1;
            while (scrambleRows.Count < rows) { int r = Random.Range(0, H); if (!scrambleRows.Contains(r)) scrambleRows.Add(r); }
            while (scrambleCols.Count < cols) { int c = Random.Range(0, W); if (!scrambleCols.Contains(c)) scrambleCols.Add(c); }
            foreach (var r in scrambleRows) FlipRow(r);
            foreach (var c in scrambleCols) FlipCol(c);
            // If the flips happen to leave every bulb matching the design, the method calls itself
            // to draw a new scramble.
            if (Matches()) { NewPuzzle(); return; }           // never start solved

            // Array.Copy treats the 2D arrays as flat, so it copies all W*H = 56 cells into the
            // snapshot.
            System.Array.Copy(green, start, green.Length);
            moves = 0;
            Refresh();
            Select(rowSwitches[0]);
        }

        /// <summary>
        /// Both flips also toggle cells that have no bulb. That does no harm, because every
        /// comparison skips those cells.
        /// </summary>
        void FlipRow(int y) { for (int x = 0; x < W; x++) green[x, y] = !green[x, y]; }
        void FlipCol(int x) { for (int y = 0; y < H; y++) green[x, y] = !green[x, y]; }

        bool Matches()
        {
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                    if (HasBulb(x, y) && green[x, y] != DesignGreen(x, y)) return false;
            return true;
        }

        /// <summary>
        /// total counts the bulb cells in Mask: 1+3+3+5+5+5+7+7 = 36.
        /// </summary>
        int MatchCount(out int total)
        {
            int match = 0; total = 0;
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                    if (HasBulb(x, y)) { total++; if (green[x, y] == DesignGreen(x, y)) match++; }
            return match;
        }

        void Throw(bool row, int i)
        {
            // Throwing the same switch twice cancels its effect, and the thrown flag toggles back
            // to match.
            if (row) { FlipRow(i); rowThrown[i] = !rowThrown[i]; }
            else { FlipCol(i); colThrown[i] = !colThrown[i]; }
            moves++;
            AudioManager.PlayUI("ui_tick", 0.5f);
            Rumble.Pulse(0.15f, 0.2f, 0.05f);
            Refresh();
            // The win check runs after Refresh, so the finished board is drawn first.
            if (Matches()) Win("The tower sparkles with the alien design! Paris is watching...");
        }

        void ResetBoard()
        {
            // Reset goes back to the scrambled start, not to the design. It also clears the switch
            // lights and the move count.
            System.Array.Copy(start, green, start.Length);
            for (int i = 0; i < H; i++) rowThrown[i] = false;
            for (int i = 0; i < W; i++) colThrown[i] = false;
            moves = 0;
            AudioManager.PlayUI("ui_back", 0.4f);
            Refresh();
        }

        void Refresh()
        {
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    var img = bulbs[x, y];
                    if (!img) continue;
                    // A bulb that does not match the design shrinks from 44 to 36, which gives the
                    // player a visual hint.
                    bool matched = green[x, y] == DesignGreen(x, y);
                    img.color = green[x, y] ? Green : Gold;
                    img.rectTransform.sizeDelta = matched ? new Vector2(44f, 44f) : new Vector2(36f, 36f);
                }
            for (int r = 0; r < H; r++) rowSwitches[r].GetComponent<Image>().color = rowThrown[r] ? new Color(0.3f, 0.6f, 0.35f) : SwitchOff;
            for (int c = 0; c < W; c++) colSwitches[c].GetComponent<Image>().color = colThrown[c] ? new Color(0.3f, 0.6f, 0.35f) : SwitchOff;

            int match = MatchCount(out int total);
            matchText.text = $"Bulbs on program: {match}/{total}\n<size=20>Switches thrown: {moves}</size>";
        }

        /// <summary>
        /// Every flip is its own inverse, and flips can be done in any order. So from the start
        /// position, throwing each scrambled row and column once restores the design, and the final
        /// Throw triggers Win. The coroutine yields one frame between throws.
        /// </summary>
        public override IEnumerator SolveForTest()
        {
            ResetBoard();
            yield return null;
            foreach (int r in scrambleRows) { Throw(true, r); yield return null; }
            foreach (int c in scrambleCols) { Throw(false, c); yield return null; }
        }
    }
}
