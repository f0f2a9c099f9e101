/*
 * Runs a ball-sort puzzle in which each colour has four orbs and there are two extra empty tubes,
 * and the player moves top orbs one at a time until every non-empty tube holds four of one colour.
 * NewPuzzle builds a solved state and scrambles it with random moves whose inverses are also
 * legal, recording those inverses. It then creates one button per tube, each holding four orb
 * images. Pick gathers a source and a destination, Move applies the rules through CanMove and
 * checks Sorted for a win, and Refresh redraws orbs and highlights from the tubes list.
 * SolveForTest replays the recorded inverses.
 */
using System.Collections;
using System.Collections.Generic;
using AlienGame.UI;
using AlienGame.Audio;
using UnityEngine;
using UnityEngine.UI;

namespace AlienGame.Minigames
{
    public class ColorSortGame : PuzzleGame
    {
        public override string Title => "MIND SORT";
        public override string Instructions => "Pick a tube, then another to move its top orb. Orbs only stack on the same colour or an empty tube. Sort every tube!";
        protected override Color AccentColor => new Color(1f, 0.45f, 0.90f);
        protected override Vector2 PanelSize => new Vector2(1000f, 780f);

        /// <summary>
        /// Tube capacity, which is also the number of orbs of each colour.
        /// </summary>
        private const int Cap = 4;
        /// <summary>
        /// Palette indexed by the colour ids stored in tubes; the five entries cover the five
        /// colours used on hard.
        /// </summary>
        private static readonly Color[] Orb =
        {
            new Color(1f, 0.30f, 0.35f), new Color(0.30f, 0.60f, 1f), new Color(1f, 0.85f, 0.25f),
            new Color(0.40f, 1f, 0.50f), new Color(0.85f, 0.45f, 1f),
        };

        private readonly List<Button> tubeButtons = new List<Button>();
        private readonly List<Image[]> orbImages = new List<Image[]>();
        /// <summary>
        /// Inverse of each scramble move, in the order the moves were made.
        /// </summary>
        private readonly List<(int from, int to)> reverse = new List<(int, int)>();
        /// <summary>
        /// Each tube lists colour ids from bottom to top, so the last element is the top orb.
        /// </summary>
        private List<List<int>> tubes;
        /// <summary>
        /// Index of the tube chosen as source, or -1 when none is chosen.
        /// </summary>
        private int picked = -1;
        private int moves;
        private Text info;

        protected override void Build()
        {
            info = UIFactory.Text("Info", panel, "", 24, TextAnchor.MiddleCenter, new Color(1f, 1f, 1f, 0.75f));
            UIFactory.Place(info.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, -290f), new Vector2(600f, 30f));
            NewPuzzle();
        }

        protected override void NewPuzzle()
        {
            // Orb images are children of the buttons, so destroying the buttons removes them as
            // well.
            foreach (var b in tubeButtons) if (b) Destroy(b.gameObject);
            tubeButtons.Clear();
            orbImages.Clear();

            int colors = difficulty >= 2 ? 5 : 4;
            // Two spare tubes beyond one per colour give room to move: 6 tubes on normal, 7 on
            // hard.
            int tubeCount = colors + 2;
            tubes = new List<List<int>>();
            for (int i = 0; i < colors; i++) tubes.Add(new List<int> { i, i, i, i });
            tubes.Add(new List<int>());
            tubes.Add(new List<int>());

            reverse.Clear();
            var rng = new System.Random();
            // Up to 260 random attempts; many are skipped by the checks below.
            for (int m = 0; m < 260; m++)
            {
                int from = rng.Next(tubeCount);
                int to = rng.Next(tubeCount);
                if (from == to || tubes[from].Count == 0 || tubes[to].Count >= Cap) continue;
                int color = tubes[from][tubes[from].Count - 1];
                // A top orb moves only if it is alone or rests on its own colour, so moving it
                // back, onto that same colour or into the now empty tube, is always legal.
                if (tubes[from].Count != 1 && tubes[from][tubes[from].Count - 2] != color) continue;
                tubes[from].RemoveAt(tubes[from].Count - 1);
                tubes[to].Add(color);
                reverse.Add((to, from));
            }
            // A scramble that ends solved is thrown away and regenerated.
            if (Sorted()) { NewPuzzle(); return; }

            const float gap = 96f;
            // Tubes are spread over 900 units centred on zero; with 6 tubes the step is 150, so x
            // runs from -375 to 375.
            float step = 900f / tubeCount;
            Selectable[,] nav = new Selectable[tubeCount, 1];
            for (int t = 0; t < tubeCount; t++)
            {
                // Copied so each button's callback passes its own index rather than the final loop
                // value.
                int idx = t;
                var btn = Btn("Tube" + t, panel, new Vector2((t - (tubeCount - 1) / 2f) * step, -10f), new Vector2(gap, 400f),
                    new Color(0.75f, 0.85f, 1f, 0.25f), "", () => Pick(idx), 18);
                var orbs = new Image[Cap];
                for (int o = 0; o < Cap; o++)
                {
                    orbs[o] = UIFactory.Image("Orb", btn.transform, Color.white, UIFactory.CircleSprite);
                    // Orb 0 sits at the bottom, 52 units up, with 92 units between orbs.
                    UIFactory.Place(orbs[o].rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, 52f + o * 92f), new Vector2(78f, 78f));
                    // Orbs ignore raycasts so clicks reach the tube button.
                    orbs[o].raycastTarget = false;
                }
                tubeButtons.Add(btn);
                orbImages.Add(orbs);
                nav[t, 0] = btn;
            }
            GridNav(nav);
            picked = -1;
            moves = 0;
            Refresh();
            Select(tubeButtons[0]);
        }

        private void Pick(int t)
        {
            // First pick: an empty tube cannot be a source.
            if (picked < 0)
            {
                if (tubes[t].Count == 0) return;
                picked = t;
                AudioManager.PlayUI("ui_click", 0.4f);
            }
            else
            {
                // Second pick: choosing the same tube again just cancels, and an illegal move
                // plays the deny sound; the selection is cleared either way.
                if (t != picked && !Move(picked, t))
                    AudioManager.PlayUI("ui_deny", 0.4f);
                picked = -1;
            }
            Refresh();
        }

        private bool CanMove(int from, int to)
        {
            // Rejects a move to the same tube, from an empty tube or into a full one; otherwise
            // the orb may only land in an empty tube or on a matching top.
            if (from == to || tubes[from].Count == 0 || tubes[to].Count >= Cap) return false;
            int color = tubes[from][tubes[from].Count - 1];
            return tubes[to].Count == 0 || tubes[to][tubes[to].Count - 1] == color;
        }

        private bool Move(int from, int to)
        {
            if (!CanMove(from, to)) return false;
            int color = tubes[from][tubes[from].Count - 1];
            tubes[from].RemoveAt(tubes[from].Count - 1);
            tubes[to].Add(color);
            moves++;
            AudioManager.PlayUI("pickup", 0.4f);
            // Redraws before checking for a win.
            Refresh();
            if (Sorted())
                Win("Minds sorted! The leaders read our surrender speech word for word.");
            return true;
        }

        private bool Sorted()
        {
            foreach (var tube in tubes)
            {
                // Empty tubes count as sorted; any other tube must be full and a single colour.
                if (tube.Count == 0) continue;
                if (tube.Count != Cap) return false;
                foreach (var o in tube) if (o != tube[0]) return false;
            }
            return true;
        }

        private void Refresh()
        {
            for (int t = 0; t < tubes.Count; t++)
            {
                // Hides slots above the tube's count and colours the rest from the palette.
                for (int o = 0; o < Cap; o++)
                {
                    bool filled = o < tubes[t].Count;
                    orbImages[t][o].enabled = filled;
                    if (filled) orbImages[t][o].color = Orb[tubes[t][o]];
                }
                // Lift the top orb of the picked tube slightly.
                if (t == picked && tubes[t].Count > 0)
                    orbImages[t][tubes[t].Count - 1].rectTransform.anchoredPosition = new Vector2(0f, 52f + (tubes[t].Count - 1) * 92f + 40f);
                else
                    for (int o = 0; o < Cap; o++)
                        orbImages[t][o].rectTransform.anchoredPosition = new Vector2(0f, 52f + o * 92f);
                // Highlights the picked tube's button and resets the others.
                tubeButtons[t].GetComponent<Image>().color = t == picked ? new Color(1f, 0.9f, 0.5f, 0.45f) : new Color(0.75f, 0.85f, 1f, 0.25f);
            }
            info.text = $"Moves: {moves}";
        }

        public override IEnumerator SolveForTest()
        {
            // Reverse the shuffle: every move was legal, and the inverse is legal too.
            for (int i = reverse.Count - 1; i >= 0 && !Sorted(); i--)
            {
                // Move rejects any inverse that no longer fits the current tubes and returns
                // false, which is ignored; the loop ends as soon as the tubes are sorted.
                Move(reverse[i].from, reverse[i].to);
                yield return null;
            }
        }
    }
}
