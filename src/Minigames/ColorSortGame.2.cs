/*
 * Runs a colour-sorting puzzle in which orbs move one at a time between tubes that each hold four.
 * NewPuzzle starts from a solved layout and scrambles it with random moves that are each the
 * reverse of a legal move. It records those reverses so SolveForTest can replay them backwards.
 * Pick turns two clicks into a Move attempt, and Move checks the rule through CanMove and then
 * tests for a win. Refresh redraws orb colours, the lifted orb and the tube tints from the shared
 * tubes list and picked index.
 */
using System.Collections;
using System.Collections.Generic;
using AlienGame.Audio;
using AlienGame.UI;
using UnityEngine;
using UnityEngine.UI;

namespace AlienGame.Minigames
{
    public class ColorSortGame : PuzzleGame
    {
        /// <summary>
        /// Orbs per tube; also the number of image slots per tube, and the size every non-empty
        /// tube must reach in Sorted.
        /// </summary>
        private const int Cap = 4;
        /// <summary>
        /// Orb colours, indexed by the int stored in each tube; five entries cover the highest
        /// colour count NewPuzzle uses.
        /// </summary>
        private static readonly Color[] Orb = {
            new Color(1f, 0.3f, 0.35f), new Color(0.3f, 0.6f, 1f), new Color(1f, 0.85f, 0.25f),
            new Color(0.4f, 1f, 0.5f), new Color(0.85f, 0.45f, 1f)
        };

        /// <summary>
        /// One list per tube, bottom orb first, so the last element is the top orb.
        /// </summary>
        private List<List<int>> tubes;
        private readonly List<Button> tubeButtons = new List<Button>();
        private readonly List<Image[]> orbImages = new List<Image[]>();
        /// <summary>
        /// Each scramble step, stored as the move that undoes it, in scramble order; SolveForTest
        /// walks it from the end.
        /// </summary>
        private readonly List<(int from, int to)> reverse = new List<(int, int)>();
        /// <summary>
        /// Index of the tube chosen by the first click, or -1 when no tube is held.
        /// </summary>
        private int picked = -1;
        private int moves;
        private Text info;

        public override string Title => "MIND SORT";
        public override string Instructions => "Pick a tube, then another to move its top orb. Orbs only stack on the same colour or an empty tube. Sort every tube!";
        protected override Color AccentColor => new Color(1f, 0.45f, 0.9f);
        protected override Vector2 PanelSize => new Vector2(1000, 780);

        protected override void Build()
        {
            info = UIFactory.Text("Info", panel, "", 24, TextAnchor.MiddleCenter, new Color(1, 1, 1, 0.75f));
            UIFactory.Place(info.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, -290), new Vector2(600, 30));
            NewPuzzle();
        }

        protected override void NewPuzzle()
        {
            // Old tube buttons, with their orb images as children, are destroyed so a repeated
            // call does not stack a second row of tubes.
            foreach (var b in tubeButtons)
            {
                if (b) Destroy(b.gameObject);
            }

            tubeButtons.Clear();
            orbImages.Clear();

            // Difficulty 2 or more adds a fifth colour, and two extra empty tubes give room to
            // move, so 4 colours make 6 tubes.
            int colors = difficulty >= 2 ? 5 : 4;
            int count = colors + 2;

            tubes = new List<List<int>>();
            for (int c = 0; c < colors; c++) tubes.Add(new List<int> { c, c, c, c });
            tubes.Add(new List<int>());
            tubes.Add(new List<int>());

            reverse.Clear();
            var rng = new System.Random();
            // A step is accepted only when a's top orb sat alone or on the same colour, so moving
            // it back from b is always legal; that is why replaying the list in reverse solves the
            // puzzle. Attempts with equal tubes, an empty source or a full target are skipped, so
            // fewer than 260 steps may land.
            for (int i = 0; i < 260; i++)
            {
                int a = rng.Next(count), b = rng.Next(count);
                if (a == b || tubes[a].Count == 0 || tubes[b].Count >= Cap) continue;
                int top = tubes[a][tubes[a].Count - 1];
                if (tubes[a].Count == 1 || tubes[a][tubes[a].Count - 2] == top)
                {
                    tubes[a].RemoveAt(tubes[a].Count - 1);
                    tubes[b].Add(top);
                    reverse.Add((b, a));
                }
            }

            // If the random steps left everything sorted, the whole puzzle is generated again.
            if (Sorted()) { NewPuzzle(); return; }

            // Tubes are spread evenly around the panel centre: with 6 tubes the spacing is 150,
            // tube 0 sits at (0 - 2.5) * 150 = -375 and tube 5 at +375.
            float spacing = 900f / count;
            var grid = new Selectable[count, 1];
            for (int t = 0; t < count; t++)
            {
                // Copied on each iteration so each click callback keeps its own tube index.
                int idx = t;
                var btn = Btn("Tube" + t, panel, new Vector2((t - (count - 1) / 2f) * spacing, -10), new Vector2(96, 400), new Color(0.75f, 0.85f, 1f, 0.25f), "", () => Pick(idx), 18);
                var imgs = new Image[Cap];
                for (int s = 0; s < Cap; s++)
                {
                    imgs[s] = UIFactory.Image("Orb", btn.transform, Color.white, UIFactory.CircleSprite);
                    // Slots stack up from the tube bottom in 92 px steps: slot 0 at 52 and slot 3
                    // at 328, inside the 400 px button.
                    UIFactory.Place(imgs[s].rectTransform, new Vector2(0.5f, 0), new Vector2(0, 52 + s * 92), new Vector2(78, 78));
                    // Orb images ignore raycasts so clicks reach the tube button beneath them.
                    imgs[s].raycastTarget = false;
                }
                tubeButtons.Add(btn);
                orbImages.Add(imgs);
                grid[t, 0] = btn;
            }
            GridNav(grid);
            picked = -1;
            moves = 0;
            Refresh();
            Select(tubeButtons[0]);
        }

        private void Pick(int t)
        {
            // The first click holds a non-empty tube and the second attempts the move; clicking
            // the held tube again just releases it, with no deny sound.
            if (picked < 0)
            {
                if (tubes[t].Count == 0) return;
                picked = t;
                AudioManager.PlayUI("ui_click", 0.4f);
            }
            else
            {
                if (t != picked && !Move(picked, t)) AudioManager.PlayUI("ui_deny", 0.4f);
                picked = -1;
            }
            // This runs after picked is reset, so it clears the highlight and lifted orb that
            // Move's own Refresh still drew.
            Refresh();
        }

        private bool CanMove(int from, int to)
        {
            // A move is legal only between different tubes, out of a non-empty one, into a tube
            // with a free slot whose top orb matches or which is empty.
            if (from == to || tubes[from].Count == 0 || tubes[to].Count >= Cap) return false;
            int top = tubes[from][tubes[from].Count - 1];
            return tubes[to].Count == 0 || tubes[to][tubes[to].Count - 1] == top;
        }

        private bool Move(int from, int to)
        {
            if (!CanMove(from, to)) return false;
            int top = tubes[from][tubes[from].Count - 1];
            tubes[from].RemoveAt(tubes[from].Count - 1);
            tubes[to].Add(top);
            moves++;
            AudioManager.PlayUI("pickup", 0.4f);
            Refresh();
            if (Sorted()) Win("Minds sorted! The leaders read our surrender speech word for word.");
            return true;
        }

        private bool Sorted()
        {
            // Empty tubes are allowed, but every other tube must be full and a single colour, so
            // each colour ends up in one tube.
            foreach (var t in tubes)
            {
                if (t.Count == 0) continue;
                if (t.Count != Cap) return false;
                foreach (var c in t)
                {
                    if (c != t[0]) return false;
                }
            }
            return true;
        }

        private void Refresh()
        {
            for (int t = 0; t < tubes.Count; t++)
            {
                for (int s = 0; s < Cap; s++)
                {
                    bool has = s < tubes[t].Count;
                    orbImages[t][s].enabled = has;
                    if (has) orbImages[t][s].color = Orb[tubes[t][s]];
                }

                // Lift the held orb.
                if (t == picked && tubes[t].Count > 0)
                    orbImages[t][tubes[t].Count - 1].rectTransform.anchoredPosition = new Vector2(0, 52 + (tubes[t].Count - 1) * 92 + 40);
                else
                    for (int s = 0; s < Cap; s++) orbImages[t][s].rectTransform.anchoredPosition = new Vector2(0, 52 + s * 92);

                // The held tube gets a warm tint; the others go back to the default tint the
                // button was built with.
                tubeButtons[t].GetComponent<Image>().color = t == picked ? new Color(1, 0.9f, 0.5f, 0.45f) : new Color(0.75f, 0.85f, 1f, 0.25f);
            }

            info.text = $"Moves: {moves}";
        }

        public override IEnumerator SolveForTest()
        {
            // Replays the recorded reverses newest first, one per frame, and stops early once the
            // tubes are sorted.
            for (int i = reverse.Count - 1; i >= 0 && !Sorted(); i--)
            {
                Move(reverse[i].from, reverse[i].to);
                yield return null;
            }
        }
    }
}
