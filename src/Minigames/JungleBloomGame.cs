/*
 * Runs a flood-fill colour puzzle on a square grid of colour indices. NewPuzzle fills the grid at
 * random and sets the pick budget by running the greedy solver on a copy. It then builds one pod
 * image per cell and one button per colour. Each button calls Pick, which uses Paint to recolour
 * the region connected to the top-left cell and then calls Refresh to highlight that region and
 * update the counter. Bloom is the single flood routine shared by painting, the greedy solver, the
 * solved check and the display.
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
    /// Jungle sample lock: the top-left pod starts a bloom that swallows every touching
    /// pod of its colour each time you pick a spore colour. Paint the whole lock one
    /// strain within the spore budget (a greedy algorithm always fits it).
    /// </summary>
    public class JungleBloomGame : PuzzleGame
    {
        public override string Title => "BIO-LOCK";
        public override string Instructions =>
            "Pick a spore colour: the bloom (top-left) turns that colour and swallows touching pods of it.\n" +
            "Fill the whole lock with <b>one colour</b> before the spores run out.";
        protected override Color AccentColor => new Color(.75f, .45f, 1f);
        protected override Vector2 PanelSize => new Vector2(1000f, 940f);

        // Variety-named palette so colour can anchor to the name as well as the swatch.
        static readonly Color[] Palette = { new Color(.95f, .3f, .45f), new Color(1f, .8f, .2f), new Color(.35f, .9f, .4f), new Color(.3f, .6f, 1f), new Color(.8f, .4f, 1f), new Color(1f, .55f, .2f) };
        /// <summary>
        /// Index-aligned with Palette. A cell value or a button index selects the matching entry
        /// from both arrays.
        /// </summary>
        static readonly string[] Names = { "ROSE", "SUN", "MOSS", "SKY", "VIOLET", "EMBER" };

        /// <summary>
        /// Grid side and number of colours in play. NewPuzzle overwrites both, to 7 and 4, or to 8
        /// and 6 at difficulty 2 or more, so easier rounds use only the first four Palette entries.
        /// </summary>
        int size = 7, colors = 5;
        /// <summary>
        /// budget is the pick limit for the round and used counts accepted picks; the spores left
        /// shown to the player is their difference.
        /// </summary>
        int budget, used;
        /// <summary>
        /// cell holds a Palette index for each pod and is indexed [r, c] in the same way as pods.
        /// </summary>
        int[,] cell; Image[,] pods; bool[,] inBloom;       // inBloom always = flood of [0,0]
        readonly List<Button> buttons = new List<Button>();
        RectTransform grid, btnRow;
        Text budgetText;

        protected override void Build()
        {
            grid = UIFactory.Place(UIFactory.Image("Grid", panel, new Color(.07f, .05f, .1f), UIFactory.RoundSprite).rectTransform, new Vector2(.5f, .5f), new Vector2(0, 50), new Vector2(560, 560));
            btnRow = UIFactory.Place(UIFactory.Rect("Colours", panel), new Vector2(.5f, .5f), new Vector2(0, -300), new Vector2(900, 90));
            budgetText = UIFactory.Text("Budget", panel, "", 26, TextAnchor.MiddleCenter, Color.white);
            UIFactory.Place(budgetText.rectTransform, new Vector2(.5f, .5f), new Vector2(0, -232), new Vector2(600, 36));
            NewPuzzle();
        }

        protected override void NewPuzzle()
        {
            // Does nothing until Build has created the grid and the button row.
            if (!grid) return;
            size = difficulty >= 2 ? 8 : 7;
            colors = difficulty >= 2 ? 6 : 4;
            foreach (Transform child in grid) Destroy(child.gameObject);
            foreach (Transform child in btnRow) Destroy(child.gameObject);
            buttons.Clear();

            cell = new int[size, size];
            for (int r = 0; r < size; r++)
                for (int c = 0; c < size; c++) cell[r, c] = UnityEngine.Random.Range(0, colors);

            // The budget is the greedy solution's move count plus some slack,
            // so the greedy run always fits.
            budget = GreedyMoves((int[,])cell.Clone()) + (difficulty >= 2 ? 1 : 6);
            // The budget set just above is the greedy count plus slack. A greedy run of 9 picks
            // gives a budget of 10 at difficulty 2 or more, and 15 otherwise.
            used = 0;

            pods = new Image[size, size];
            // w = 540/size, about 77 pixels for size 7.
            float w = 540f / size;
            for (int r = 0; r < size; r++)
                for (int c = 0; c < size; c++)
                {
                    Image pod = UIFactory.Image($"Pod{r}_{c}", grid, Color.white, UIFactory.CircleSprite);
                    // The first index r sets x and the second index c sets y, counting down from
                    // the top. So cell [0,0] is the top-left pod, where the bloom starts.
                    UIFactory.Place(pod.rectTransform, new Vector2(.5f, .5f), new Vector2(-270 + w * (r + .5f), 270 - w * (c + .5f)), new Vector2(w - 6, w - 6));
                    pod.raycastTarget = false;
                    pods[r, c] = pod;
                }

            Selectable[,] flat = new Selectable[colors, 1];
            // Buttons split the 900-pixel row evenly. With 4 colours each slot is 225 wide and
            // button 0 is centred at x = -337.5.
            float bw = 900f / colors;
            for (int i = 0; i < colors; i++)
            {
                // Copied on each iteration so that each button's lambda captures its own colour
                // index.
                int col = i;
                Button b = Btn("Spore" + i, btnRow, new Vector2(-450 + bw * (i + .5f), 0), new Vector2(bw - 16, 80), Palette[i], Names[i], () => Pick(col), 22);
                Text t = Label(b); if (t) { t.color = new Color(.08f, .05f, .1f); t.fontStyle = FontStyle.Bold; }
                buttons.Add(b); flat[i, 0] = b;
            }
            GridNav(flat);
            Refresh();
            Select(buttons[0]);
        }

        // ------------------------------------------------------------- rules

        static bool[,] Bloom(int[,] g)
        {
            // An iterative depth-first flood from [0,0] over the four orthogonal neighbours that
            // hold the same colour as [0,0]. vis marks a cell when it is pushed, so no cell is
            // pushed twice. It uses the first dimension for both bounds, so the grid must be
            // square.
            int n = g.GetLength(0);
            bool[,] vis = new bool[n, n];
            int c = g[0, 0];
            Stack<Vector2Int> st = new Stack<Vector2Int>();
            st.Push(Vector2Int.zero); vis[0, 0] = true;
            while (st.Count > 0)
            {
                Vector2Int p = st.Pop();
                foreach (Vector2Int d in new[] { Vector2Int.right, Vector2Int.left, Vector2Int.up, Vector2Int.down })
                {
                    Vector2Int q = p + d;
                    if (q.x >= 0 && q.y >= 0 && q.x < n && q.y < n && !vis[q.x, q.y] && g[q.x, q.y] == c)
                    {
                        vis[q.x, q.y] = true;
                        st.Push(q);
                    }
                }
            }
            return vis;
        }

        static int Count(bool[,] b)
        {
            int n = 0;
            foreach (bool v in b) if (v) n++;
            return n;
        }

        static void Paint(int[,] g, int col)
        {
            // Recolours only the current bloom. Cells of the new colour that touch it join the
            // bloom on the next Bloom call, not here.
            bool[,] bl = Bloom(g);
            int n = g.GetLength(0);
            for (int r = 0; r < n; r++) for (int c = 0; c < n; c++) if (bl[r, c]) g[r, c] = col;
        }

        int GreedyPick(int[,] g)
        {
            // Tries every colour except the bloom's current one on a copy and keeps the one that
            // gives the largest bloom. The strict > keeps the lowest index on ties. It returns -1
            // only when no other colour exists, which 4 or 6 colours rule out.
            int best = -1, bestGain = -1, start = g[0, 0];
            for (int col = 0; col < colors; col++)
            {
                if (col == start) continue;
                int[,] t = (int[,])g.Clone();
                Paint(t, col);
                int gain = Count(Bloom(t));
                if (gain > bestGain) { bestGain = gain; best = col; }
            }
            return best;
        }

        int GreedyMoves(int[,] g)
        {
            // Mutates g, which is why NewPuzzle passes a clone. The loop stops when the bloom
            // covers every cell or after 100 picks.
            int moves = 0, all = g.Length;
            while (Count(Bloom(g)) < all && moves < 100)
            {
                Paint(g, GreedyPick(g));
                moves++;
            }
            return moves;
        }

        /// <summary>True once the bloom covers the whole lock.</summary>
        public bool IsSolved => cell != null && Count(Bloom(cell)) == cell.Length;

        // ------------------------------------------------------------- play

        void Pick(int c)
        {
            if (IsSolved || used >= budget || c == cell[0, 0]) return;   // can't re-pick the bloom's colour
            // Passing the checks above means the pick is accepted; a refused pick spends no spore
            // and plays no sound.
            Paint(cell, c);
            used++;
            AudioManager.PlayUI("ui_tick", .45f);
            Refresh();
            // The solved check comes before the budget check, so a final spore that completes the
            // lock still wins.
            if (IsSolved) Win("One strain! The bio-lock purrs and the case unlocks.");
            else if (used >= budget) { statusText.text = "<color=#FF6666>Out of spores! The case shrieks its alarm.</color>"; Finish(false, false); }
        }

        void Refresh()
        {
            inBloom = Bloom(cell);
            for (int r = 0; r < size; r++)
                for (int c = 0; c < size; c++)
                {
                    Color col = Palette[cell[r, c]];
                    // Pods in the bloom are lightened 25% toward white and shown at full size.
                    // Other pods are multiplied by 0.8, which in Unity also scales alpha to 0.8,
                    // and shrunk to 0.86.
                    pods[r, c].color = inBloom[r, c] ? Color.Lerp(col, Color.white, .25f) : col * .8f;
                    pods[r, c].rectTransform.localScale = Vector3.one * (inBloom[r, c] ? 1f : .86f);
                }
            budgetText.text = $"Spores left: {budget - used}    Bloom: {Count(inBloom)}/{cell.Length}";
        }

        public override IEnumerator SolveForTest()
        {
            // Plays greedy picks from the current state. GreedyPick depends only on the grid, so
            // from an untouched board this repeats the exact run that set the budget and finishes
            // within it. guard caps the loop at 100 picks.
            int guard = 0;
            while (!IsSolved && used < budget && guard++ < 100)
            {
                Pick(GreedyPick(cell));
                yield return null;
            }
        }
    }
}
