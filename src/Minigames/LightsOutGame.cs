/*
 * Runs a Lights Out puzzle drawn as slot reels: each cell is lit, showing 7, or dark, showing BAR,
 * and pressing a cell toggles it and its orthogonal neighbours. NewPuzzle starts from an all-lit
 * board, presses a set of distinct random cells to scramble it, keeps a copy for the reset button
 * and lays out the tile buttons. Press, ResetBoard and SolveForTest change the board and then call
 * Refresh to redraw it. Press reports the win when every cell is lit again.
 */
using System.Collections;
using System.Collections.Generic;
using AlienGame.Audio;
using AlienGame.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlienGame.Minigames
{
    // Lights Out reskinned as a slot-machine reel rigger: make all reels show 7. Pressing flips
    // the reel and its neighbours. Classic Lights Out solvable boards scrambled from solved.
    public class LightsOutGame : PuzzleGame
    {
        public override string Title { get { return "REEL RIGGER"; } }
        public override string Instructions { get { return "Tap a reel to flip it <b>and its 4 neighbours</b>. Turn every reel into a lucky <color=#FFD040>7</color>."; } }
        protected override Color AccentColor { get { return new Color(1f, .8f, .25f); } }
        protected override Vector2 PanelSize { get { return new Vector2(900f, 900f); } }

        private static readonly Color OnColor = new Color(.95f, .72f, .15f);       // lit 7 = gold
        private static readonly Color OffColor = new Color(.32f, .08f, .14f);
        private int size = 4;
        /// <summary>
        /// on is the live board; start is the scrambled board that ResetBoard restores.
        /// </summary>
        private bool[,] on, start;
        private UnityEngine.UI.Button[,] tiles;
        private RectTransform board;
        private readonly List<Vector2Int> scramble = new List<Vector2Int>();
        private Button resetButton;
        private Text movesText;
        private int moves;

        protected override void Build()
        {
            board = UIFactory.Place(UIFactory.Image("Board", panel, new Color(.08f, .05f, .1f), UIFactory.RoundSprite, true).rectTransform,
                new Vector2(.5f, .5f), new Vector2(0, 10f), new Vector2(560f, 560f));
            movesText = UIFactory.Text("Moves", panel, "", 24, TextAnchor.MiddleLeft, new Color(1, 1, 1, .75f));
            UIFactory.Place(movesText.rectTransform, new Vector2(.5f, .5f), new Vector2(-180f, -310f), new Vector2(240f, 40f));
            resetButton = Btn("Reset", panel, new Vector2(170f, -310f), new Vector2(200f, 56f), new Color(.45f, .25f, .3f), "RESET", ResetBoard);
            NewPuzzle();
        }

        protected override void NewPuzzle()
        {
            // Does nothing until Build has created the board, since the tiles are parented to it.
            if (!board) return;
            size = difficulty >= 2 ? 5 : 4;
            if (tiles != null) foreach (var t in tiles) if (t) Destroy(t.gameObject);
            on = new bool[size, size]; start = new bool[size, size];
            tiles = new UnityEngine.UI.Button[size, size];
            for (int x = 0; x < size; x++) for (int y = 0; y < size; y++) on[x, y] = true;

            scramble.Clear();
            // Random.Range with int arguments excludes the upper bound, so this gives 8 to 10
            // presses on the 5×5 board and 5 to 7 on 4×4.
            int n = difficulty >= 2 ? Random.Range(8, 11) : Random.Range(5, 8);
            while (scramble.Count < n)
            {
                var p = new Vector2Int(Random.Range(0, size), Random.Range(0, size));
                // Cells are kept distinct because pressing the same cell twice cancels out.
                if (scramble.Contains(p)) continue;
                scramble.Add(p);
                Flip(p.x, p.y);
            }
            // A scramble that happens to leave every cell lit is discarded and regenerated.
            if (AllOn()) { NewPuzzle(); return; }
            System.Array.Copy(on, start, on.Length);

            // Tiles fill a 520-unit square centred on the board, with rows going downward as y
            // grows. On 4×4 each cell is 130 units, so tile (0,0) sits at (-195, 195) with a
            // 10-unit gap.
            float cell = 520f / size;
            // The extra row holds only the reset button, placed under the last column so grid
            // navigation can reach it; the other cells of that row stay empty.
            var grid = new Selectable[size, size + 1];
            for (int x = 0; x < size; x++)
                for (int y = 0; y < size; y++)
                {
                    int xx = x, yy = y;
                    var pos = new Vector2(-260f + cell * (x + .5f), 260f - cell * (y + .5f));
                    tiles[x, y] = Btn("Reel" + x + "_" + y, board, pos, new Vector2(cell - 10f, cell - 10f), OffColor, "",
                        () => Press(xx, yy), size >= 5 ? 40 : 52);
                    grid[x, y] = tiles[x, y];
                }
            grid[size - 1, size] = resetButton;
            GridNav(grid);
            moves = 0; Refresh();
            Select(tiles[0, 0]);
        }

        private void Flip(int x, int y)
        {
            // Cells outside the board are skipped, so an edge press toggles four cells and a
            // corner press three.
            void T(int a, int b) { if (a >= 0 && b >= 0 && a < size && b < size) on[a, b] = !on[a, b]; }
            T(x, y); T(x - 1, y); T(x + 1, y); T(x, y - 1); T(x, y + 1);
        }

        private bool AllOn()
        {
            foreach (var v in on) if (!v) return false;
            return true;
        }

        private void Press(int x, int y)
        {
            Flip(x, y); moves++;
            AudioManager.PlayUI("ui_tick", .5f);
            Refresh();
            if (AllOn()) Win("JACKPOT! Every reel reads 7 - the slot bank is rigged.");
        }

        private void ResetBoard()
        {
            // Restores the scrambled start and clears the move count; it does not make a new
            // puzzle.
            System.Array.Copy(start, on, start.Length);
            moves = 0; AudioManager.PlayUI("ui_back", .4f); Refresh();
        }

        private void Refresh()
        {
            for (int x = 0; x < size; x++)
                for (int y = 0; y < size; y++)
                {
                    var t = tiles[x, y];
                    if (!t) continue;
                    var img = t.GetComponent<Image>();
                    img.color = on[x, y] ? OnColor : OffColor;
                    var lbl = Label(t);
                    if (lbl) { lbl.text = on[x, y] ? "7" : "<size=55%>BAR</size>"; lbl.color = on[x, y] ? new Color(.55f, .05f, .08f) : new Color(1f, .35f, .45f); lbl.fontStyle = FontStyle.Bold; }
                }
            int lit = 0;
            foreach (var v in on) if (v) lit++;
            movesText.text = $"Moves: {moves}   Sevens: {lit}/{size * size}";
        }

        public override IEnumerator SolveForTest()
        {
            // Each press is its own inverse, so from the reset board pressing every scramble cell
            // once returns each cell to lit, and the last press triggers Win through Press.
            ResetBoard();
            yield return null;
            // Lights Out presses commute, so replaying the scramble sequence unscrambles it.
            foreach (var p in scramble) { Press(p.x, p.y); yield return null; }
        }
    }
}
