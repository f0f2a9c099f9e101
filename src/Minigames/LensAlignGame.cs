/*
 * Runs a ring-rotation puzzle. Build places the dial and a top marker, and NewPuzzle builds the
 * rings with a pair of turn buttons each, then scrambles them with random moves and records those
 * moves. Every turn goes through Apply, which steps the chosen ring and the next smaller one by
 * one of eight 45° steps. Refresh shows the rotations, and the puzzle is solved when every step
 * count is zero. SolveForTest replays the recorded scramble inverted.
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
    // Concentric rings each rotated in 45° steps; turning a ring also rotates the one inside it.
    public class LensAlignGame : PuzzleGame
    {
        public override string Title { get { return "LENS ALIGNMENT"; } }
        public override string Instructions { get { return "Rotate the rings so every gold marker points straight UP. Turning a ring also turns the ring inside it!"; } }
        protected override Color AccentColor { get { return new Color(.6f, .75f, 1f); } }

        /// <summary>
        /// Each entry of rot holds a ring's step count from 0 to 7; 0 means its marker points up.
        /// </summary>
        private const int Steps = 8;
        private int rings = 3;
        private int[] rot;
        private RectTransform[] ringRT;
        private RectTransform dial;
        private readonly List<(int ring, int dir)> scramble = new List<(int ring, int dir)>();
        private readonly List<GameObject> built = new List<GameObject>();

        protected override void Build()
        {
            dial = UIFactory.Rect("Dial", panel);
            dial.anchorMin = dial.anchorMax = new Vector2(.5f, .5f); dial.anchoredPosition = new Vector2(-140f, -20f);
            // Up-marker at 12 o'clock of the dial.
            UIFactory.Place(UIFactory.Image("TopMark", panel, new Color(1, .9f, .3f, .5f)).rectTransform,
                new Vector2(.5f, .5f), new Vector2(-140f, 230f), new Vector2(6f, 40f));
            NewPuzzle();
        }

        protected override void NewPuzzle()
        {
            // Regeneration first destroys the previous rings and buttons; the check skips objects
            // Unity has already destroyed.
            foreach (var g in built) if (g) Destroy(g);
            built.Clear();

            // cols has four entries, so the ring count must stay at four or fewer.
            rings = difficulty >= 2 ? 4 : 3;
            rot = new int[rings];
            ringRT = new RectTransform[rings];
            Color[] cols = { new Color(.35f, .5f, .9f), new Color(.5f, .35f, .85f), new Color(.3f, .7f, .8f), new Color(.75f, .4f, .7f) };
            var grid = new Selectable[2, rings];
            for (int i = 0; i < rings; i++)
            {
                // Each ring is 80 units smaller than the last (400, 320, 240, 160), so a higher
                // index is an inner ring.
                float size = 400f - i * 80f;
                var img = UIFactory.Image("Ring" + i, dial, cols[i], UIFactory.RingSprite);
                UIFactory.Place((RectTransform)img.rectTransform, new Vector2(.5f, .5f), Vector2.zero, new Vector2(size, size));
                var mark = UIFactory.Image("Marker", img.transform, new Color(1f, .85f, .25f), UIFactory.CircleSprite);
                UIFactory.Place((RectTransform)mark.rectTransform, new Vector2(.5f, .5f), new Vector2(0, size / 2 - 18), new Vector2(26f, 26f));
                ringRT[i] = (RectTransform)img.rectTransform; built.Add(img.gameObject);

                // Copying i into ring gives each button callback its own index; the for variable
                // is shared across iterations and would read as rings in every callback.
                int ring = i;
                float y = 150f - i * 90f;
                var l = Btn("Left" + i, panel, new Vector2(200f, y), new Vector2(110f, 64f), cols[i], "< " + (i + 1), () => Turn(ring, -1), 24);
                var r2 = Btn("Right" + i, panel, new Vector2(330f, y), new Vector2(110f, 64f), cols[i], (i + 1) + " >", () => Turn(ring, 1), 24);
                grid[0, i] = l; grid[1, i] = r2;
                built.Add(l.gameObject); built.Add(r2.gameObject);
            }
            GridNav(grid);

            // Scramble.
            scramble.Clear();
            var rnd = new System.Random();
            int moves = difficulty >= 2 ? 9 : 6;
            for (int i = 0; i < moves; i++)
            {
                int ring = rnd.Next(rings); int dir = rnd.Next(2) == 0 ? -1 : 1;
                Apply(ring, dir); scramble.Add((ring, dir));
            }
            // Random moves can cancel out, so an already aligned result is thrown away and
            // regenerated.
            if (Aligned()) { NewPuzzle(); return; }
            Refresh();
            Select(grid[0, 0]);
        }

        private void Apply(int ring, int dir)
        {
            // Adding Steps before the modulo keeps the result non-negative: turning a ring at 0 by
            // -1 gives (0 - 1 + 8) % 8 = 7. The innermost ring has no ring inside it, so it turns
            // alone.
            rot[ring] = (rot[ring] + dir + Steps) % Steps;
            if (ring + 1 < rings) rot[ring + 1] = (rot[ring + 1] + dir + Steps) % Steps;   // ripple
        }

        private void Turn(int ring, int dir, bool sound = true)
        {
            Apply(ring, dir);
            if (sound) AudioManager.PlayUI("ui_click", 0.5f);
            Refresh();
            if (Aligned()) Win("Lens aligned - the clamp pops open!");
        }

        private bool Aligned()
        {
            foreach (int v in rot) if (v != 0) return false;
            return true;
        }

        private void Refresh()
        {
            // Each step is 45°, negated so that a positive count turns the ring clockwise,
            // matching the > buttons.
            for (int i = 0; i < rings; i++) ringRT[i].localRotation = Quaternion.Euler(0, 0, -rot[i] * 360f / Steps);
        }

        public override IEnumerator SolveForTest()
        {
            // Undo the scramble by applying the inverse of each move in reverse order.
            for (int i = scramble.Count - 1; i >= 0 && !Aligned(); i--)
            {
                // Sound is off during the replay, one inverse move is applied per frame, and the
                // loop stops early once aligned. It only undoes the scramble moves, so it starts
                // from the freshly scrambled state.
                Turn(scramble[i].ring, -scramble[i].dir, false);
                yield return null;
            }
        }
    }
}
