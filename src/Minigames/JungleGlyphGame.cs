using System.Collections;
using System.Collections.Generic;
using AlienGame.Audio;
using AlienGame.UI;
using UnityEngine;
using UnityEngine.UI;

namespace AlienGame.Minigames
{
    /// <summary>
    /// Jungle temple door — a lock of concentric stone rings, each with 8 carved glyphs under a
    /// shared notch. Turning a ring also turns the next ring OUTWARD by one glyph (the gear
    /// train), so solving is a puzzle.
    /// </summary>
    public class JungleGlyphGame : PuzzleGame
    {
        private const int Slots = 8;
        private int rings = 3;
        private int moves;
        private readonly List<RectTransform> spinners = new List<RectTransform>();
        private readonly List<Image> keyFrames = new List<Image>();
        private readonly List<Button> buttons = new List<Button>();
        private int[] offset;
        private int[][] glyphs;
        private int[] key;

        public override string Title => "GLYPH DOOR";

        public override string Instructions =>
            "Turn the stone rings until the glyphs under the notch match the <b>KEY</b>, inner ring first.\n" +
            "The rings are geared: turning one also turns the next ring <b>out</b>.";

        private RectTransform dial, keyCol, btnCol;
        private float[] shown;

        protected override Color AccentColor => new Color(0.55f, 1f, 0.6f);
        protected override Vector2 PanelSize => new Vector2(1180, 900);

        /// <summary>True when every ring shows its key glyph under the notch.</summary>
        public bool IsSolved
        {
            get
            {
                // There is nothing to match before the first puzzle.
                if (key == null) return false;
                for (int r = 0; r < rings; r++)
                    if (glyphs[r][offset[r]] != key[r]) return false;
                return true;
            }
        }

        protected override void Build()
        {
            dial = UIFactory.Place(UIFactory.Rect("Dial", panel), new Vector2(0.5f, 0.5f), new Vector2(-60, -30), new Vector2(640, 640));
            keyCol = UIFactory.Place(UIFactory.Rect("Key", panel), new Vector2(0.5f, 0.5f), new Vector2(-480, -30), new Vector2(140, 600));
            btnCol = UIFactory.Place(UIFactory.Rect("Buttons", panel), new Vector2(0.5f, 0.5f), new Vector2(410, -30), new Vector2(300, 600));
            NewPuzzle();
        }

        protected override void NewPuzzle()
        {
            // Does nothing until Build has created the containers.
            if (!dial) return;
            rings = difficulty >= 2 ? 4 : 3;
            foreach (Transform t in dial) Destroy(t.gameObject);
            foreach (Transform t in keyCol) Destroy(t.gameObject);
            foreach (Transform t in btnCol) Destroy(t.gameObject);
            spinners.Clear(); keyFrames.Clear(); buttons.Clear();

            glyphs = new int[rings][];
            offset = new int[rings];
            key = new int[rings];
            shown = new float[rings];
            for (int r = 0; r < rings; r++)
            {
                // Each ring: the 8 glyphs in a shuffled order.
                var order = new List<int>();
                for (int i = 0; i < Slots; i++) order.Add(i);
                // Fisher–Yates shuffle. Random.Range with ints excludes the max, so j runs from 0
                // to i.
                for (int i = order.Count - 1; i > 0; i--) { int j = Random.Range(0, i + 1); (order[i], order[j]) = (order[j], order[i]); }
                glyphs[r] = order.ToArray();

                // The key: what this ring should show under the notch.
                key[r] = Random.Range(0, Slots);

                // Start somewhere snapped to a slot (never mid-position).
                offset[r] = Random.Range(0, Slots);
            }
            // Make sure we actually start unsolved.
            if (IsSolved) offset[rings - 1] = (offset[rings - 1] + 3) % Slots;

            // ----- The dial: concentric rings, outermost first so they stack naturally -----
            var stone = UIFactory.Image("Stone", dial, new Color(0.17f, 0.20f, 0.15f), UIFactory.CircleSprite);
            UIFactory.Stretch(stone.rectTransform);
            float maxD = 620f;
            // Narrower bands with 4 rings leave room for the core, which is 150 across then and
            // 180 with 3 rings.
            float step = rings >= 4 ? 120f : 150f;
            // Outer ring first, because later siblings draw on top and each smaller ring must
            // cover the middle of the bigger one.
            for (int r = rings - 1; r >= 0; r--)
            {
                // Diameters step down inward. With 3 rings and step 150 they are 620, 470 and 320.
                // With 4 rings and step 120 they are 620, 500, 380 and 260.
                float d = maxD - (rings - 1 - r) * step;
                var ring = UIFactory.Image($"Ring{r}", dial, r % 2 == 0 ? new Color(0.30f, 0.33f, 0.26f) : new Color(0.26f, 0.30f, 0.23f), UIFactory.CircleSprite);
                UIFactory.Place(ring.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(d, d));
                // A groove so you can tell where one ring ends and the next begins.
                var groove = UIFactory.Image("Groove", ring.rectTransform, new Color(0.08f, 0.10f, 0.07f, 0.8f), UIFactory.RingSprite);
                UIFactory.Stretch(groove.rectTransform, -2f);

                // The spinner: this ring plus its glyphs, rotated as a whole.
                var spin = UIFactory.Place(UIFactory.Rect($"Spinner{r}", dial), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(d, d));
                // Keeps glyphs inside their band. For the outer ring of 3, this gives 310 - 40.5 =
                // 269.5.
                float gr = d * 0.5f - step * 0.27f;   // glyph radius
                for (int s = 0; s < Slots; s++)
                {
                    // Slot s sits at this many degrees around the ring; slot 0 is at the top.
                    float a = (90f - s * 360f / Slots) * Mathf.Deg2Rad;
                    var slot = UIFactory.Place(UIFactory.Rect($"Slot{s}", spin), new Vector2(0.5f, 0.5f),
                        new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * gr, new Vector2(52, 52));
                    // Rotate the glyph the right way up as we go around.
                    slot.localRotation = Quaternion.Euler(0, 0, -s * 360f / Slots);
                    DrawGlyph(slot, glyphs[r][s], new Color(0.75f, 1f, 0.65f), 52f);
                }
                // Spinners are collected outer-first here, so index rings - 1 - r holds ring r
                // until the Reverse below.
                spinners.Add(null); // placeholder, filled below
                spinners[spinners.Count - 1] = spin;
            }
            // Refresh and Tick index spinners by ring number, so index r must be ring r.
            spinners.Reverse(); // back to inner-first order
            // The core the rings sit around.
            UIFactory.Place(UIFactory.Image("Core", dial, new Color(0.12f, 0.14f, 0.1f), UIFactory.CircleSprite).rectTransform,
                new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(maxD - rings * step + 10, maxD - rings * step + 10));

            // ----- The shared notch that reads the glyphs -----
            var notch = UIFactory.Image("Notch", dial, new Color(1f, 0.85f, 0.3f, 0.25f), UIFactory.RoundSprite, true);
            // The notch spans from just above the centre (y 6) to the outer edge (y 312), covering
            // the top slot of every ring.
            UIFactory.Place(notch.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, maxD * 0.25f + 4), new Vector2(70, maxD * 0.5f - 4));
            var arrow = UIFactory.Text("Arrow", dial, "V", 40, TextAnchor.MiddleCenter, new Color(1f, 0.85f, 0.3f));
            arrow.fontStyle = FontStyle.Bold;
            // The arrow sits just outside the outermost ring's edge at 310.
            UIFactory.Place(arrow.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, maxD * 0.5f + 22), new Vector2(60, 44));

            // ----- The key -----
            UIFactory.Place(UIFactory.Text("KeyTitle", keyCol, "KEY", 28, TextAnchor.MiddleCenter, new Color(1f, 0.85f, 0.3f)).rectTransform,
                new Vector2(0.5f, 1f), new Vector2(0, -20), new Vector2(140, 40));
            for (int r = 0; r < rings; r++)
            {
                // Key rows run bottom to top starting from the inner ring, at y = -260, -150 and
                // -40, plus 70 for a fourth ring.
                float y = -260f + r * 110f;
                var frame = UIFactory.Image($"KeyFrame{r}", keyCol, new Color(0.15f, 0.18f, 0.13f), UIFactory.RoundSprite, true);
                UIFactory.Place(frame.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, y), new Vector2(96, 96));
                DrawGlyph(frame.rectTransform, key[r], new Color(1f, 0.9f, 0.55f), 60f);
                keyFrames.Add(frame);
                UIFactory.Place(UIFactory.Text("KeyLbl", keyCol, r == 0 ? "inner" : (r == rings - 1 ? "outer" : ""), 18, TextAnchor.MiddleCenter, new Color(1, 1, 1, 0.5f)).rectTransform,
                    new Vector2(0.5f, 0.5f), new Vector2(0, y - 60), new Vector2(120, 24));
            }

            // ----- Spin buttons, one pair per ring, inner first -----
            var bnav = new Selectable[2, rings];
            for (int r = 0; r < rings; r++)
            {
                // Copy for the lambdas. Capturing r would make every button see its final value,
                // rings.
                int rr = r;
                // The outer ring's buttons sit at the top (y 230), and each ring inward sits 120
                // lower, matching the dial.
                float y = 230f - (rings - 1 - r) * 120f;
                string name = r == 0 ? "INNER RING" : (r == rings - 1 ? "OUTER RING" : $"RING {r + 1}");
                UIFactory.Place(UIFactory.Text("RingName" + r, btnCol, name, 22, TextAnchor.MiddleCenter, new Color(1, 1, 1, 0.75f)).rectTransform,
                    new Vector2(0.5f, 0.5f), new Vector2(0, y + 38), new Vector2(280, 30));
                var left = Btn("Left" + r, btnCol, new Vector2(-70, y), new Vector2(120, 60), new Color(0.25f, 0.4f, 0.28f), "<", () => Turn(rr, -1), 34);
                var right = Btn("Right" + r, btnCol, new Vector2(70, y), new Vector2(120, 60), new Color(0.25f, 0.4f, 0.28f), ">", () => Turn(rr, +1), 34);
                buttons.Add(left); buttons.Add(right);
                // The second index counts from the outer ring, following the buttons'
                // top-to-bottom order on screen.
                bnav[0, rings - 1 - r] = left;
                bnav[1, rings - 1 - r] = right;
            }
            GridNav(bnav);

            moves = 0;
            // Starts the glide from the new angles, so Tick doesn't animate from the previous
            // puzzle's values.
            for (int r = 0; r < rings; r++) shown[r] = offset[r] * 360f / Slots;
            Refresh(snap: true);
            // Index rings - 1 is the inner ring's right button, matching "inner ring first".
            Select(bnav[1, rings - 1]);
        }

        /// <summary>Draw one glyph into a rect. The 8 are distinct shapes so they read as different.</summary>
        private static void DrawGlyph(RectTransform parent, int id, Color c, float size)
        {
            // For example, a 60px key glyph scales by 60 / 52 ≈ 1.15.
            float k = size / 52f;   // everything is designed at 52px
            // Ids run 0..7, so default draws id 7.
            switch (id)
            {
                case 0: // ring on a stem
                    Ring(parent, c, 0, 4, 26, k); Bar(parent, 0, -16, 6, 16, c, 0f, k);
                    break;
                case 1: // T over a dot
                    Bar(parent, 0, 0, 6, 40, c, 0f, k); Bar(parent, 0, 10, 30, 6, c, 0f, k);
                    Dot(parent, c, 0, -18, 10, k);
                    break;
                case 2: // two leaning strokes and a crossbar
                    Bar(parent, -9, 0, 6, 38, c, -20f, k); Bar(parent, 9, 0, 6, 38, c, 20f, k);
                    Bar(parent, 0, -6, 22, 5, c, 0f, k);
                    break;
                case 3: // ringed dot
                    Ring(parent, c, 0, 0, 36, k); Dot(parent, c, 0, 0, 12, k);
                    break;
                case 4: // stacked bars
                    Bar(parent, 0, 14, 34, 6, c, 0f, k); Bar(parent, 0, 0, 24, 6, c, 0f, k); Bar(parent, 0, -14, 14, 6, c, 0f, k);
                    break;
                case 5: // two dots over a tilted bar
                    Dot(parent, c, -12, 12, 12, k); Dot(parent, c, 12, 12, 12, k);
                    Bar(parent, 0, -8, 30, 6, c, 15f, k);
                    break;
                case 6: // X through a ring
                    Bar(parent, 0, 0, 6, 40, c, 45f, k); Bar(parent, 0, 0, 6, 40, c, -45f, k);
                    Ring(parent, c, 0, 0, 18, k);
                    break;
                default: // two posts with a ring and a dot between
                    Bar(parent, -12, 0, 6, 34, c, 0f, k); Bar(parent, 12, 0, 6, 34, c, 0f, k);
                    Ring(parent, c, 0, 10, 18, k); Dot(parent, c, 0, -12, 9, k);
                    break;
            }
        }

        /// <summary>A round-capped bar (rect with a rounded sprite).</summary>
        private static void Bar(RectTransform parent, float x, float y, float w, float h, Color c, float rot = 0f, float k = 1f)
        {
            var im = UIFactory.Image("Stroke", parent, c, UIFactory.RoundSprite, true);
            UIFactory.Place(im.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(x, y) * k, new Vector2(w, h) * k);
            im.rectTransform.localRotation = Quaternion.Euler(0, 0, rot);
            // Strokes take no raycasts, so they never block clicks on the buttons.
            im.raycastTarget = false;
        }

        private static void Ring(RectTransform parent, Color c, float x, float y, float d, float k = 1f)
        {
            var im = UIFactory.Image("Ring", parent, c, UIFactory.RingSprite);
            UIFactory.Place(im.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(x, y) * k, new Vector2(d, d) * k);
            im.raycastTarget = false;
        }

        private static void Dot(RectTransform parent, Color c, float x, float y, float d, float k = 1f)
        {
            var im = UIFactory.Image("Dot", parent, c, UIFactory.CircleSprite);
            UIFactory.Place(im.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(x, y) * k, new Vector2(d, d) * k);
            im.raycastTarget = false;
        }

        /// <summary>Rotate one ring. Turning ring r also turns ring r+1 one glyph OUTWARD.
        /// That's the whole puzzle: you can't set a ring in isolation.</summary>
        private void Turn(int r, int dir)
        {
            // Once solved, further clicks are ignored, so Win runs only once per puzzle.
            if (IsSolved) return;
            // dir +1 lowers the offset, so the spinner angle drops and the ring turns clockwise.
            // Adding Slots before % keeps the result in 0..7, because C# % keeps the sign. For
            // example, offset 0 with dir +1 gives (0 - 1 + 8) % 8 = 7.
            offset[r] = ((offset[r] - dir) + Slots) % Slots;
            // Only the next ring out is dragged along, so the outermost ring turns on its own.
            // Setting rings from inner to outer therefore never undoes a ring already set.
            if (r + 1 < rings)
                offset[r + 1] = ((offset[r + 1] - dir) + Slots) % Slots;
            moves++;
            AudioManager.PlayUI("ui_rotate", 0.5f);
            Refresh(snap: false);
            if (IsSolved) Win("The glyphs align. Stone grinds on stone... the temple door opens!");
            else statusText.text = $"Turns: {moves}";
        }

        private void Refresh(bool snap)
        {
            for (int r = 0; r < rings; r++)
            {
                bool match = glyphs[r][offset[r]] == key[r];
                keyFrames[r].color = match ? new Color(0.22f, 0.45f, 0.22f) : new Color(0.15f, 0.18f, 0.13f);
                // After a rotation of offset × 45°, slot offset[r] sits at the top under the
                // notch. That is why IsSolved and this highlight both read glyphs[r][offset[r]].
                if (snap) spinners[r].localRotation = Quaternion.Euler(0, 0, offset[r] * 360f / Slots);
            }
        }

        /// <summary>Glide the spinners toward their snapped angles.</summary>
        protected override void Tick(float dt)
        {
            // There is no puzzle yet before the first NewPuzzle.
            if (offset == null) return;
            for (int r = 0; r < rings && r < spinners.Count; r++)
            {
                float target = offset[r] * 360f / Slots;
                // LerpAngle takes the short way round, so wrapping from offset 7 to 0 moves from
                // 315° to 360° rather than back through 0. Each frame closes dt × 14 of the gap,
                // about 23% at 60 fps.
                shown[r] = Mathf.LerpAngle(shown[r], target, dt * 14f);
                spinners[r].localRotation = Quaternion.Euler(0, 0, shown[r]);
            }
        }

        public override IEnumerator SolveForTest()
        {
            for (int r = 0; r < rings; r++)
            {
                int guard = 0;
                // glyphs[r] holds each of the 8 ids once, so the key glyph reaches the notch
                // within 8 turns, and the guard caps the loop there. Inner rings go first because
                // a turn disturbs only the ring outside it.
                while (glyphs[r][offset[r]] != key[r] && guard++ < Slots)
                { Turn(r, +1); yield return null; }
            }
            yield return null;
        }
    }
}
