/*
 * Runs a path-tracing minigame in which a plough cursor must pass a chain of points in order while
 * staying near the line between them. NewPuzzle builds the point list pts, with matching guide
 * bars and ring markers. Tick turns stick, WASD or mouse input into movement of pos, and Step
 * applies it, advancing the next index when a marker is reached and counting strikes when the
 * plough strays. Reaching the last point wins, three strikes end the game as a loss, and
 * SolveForTest drives pos through Step directly.
 */
using System.Collections;
using System.Collections.Generic;
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace AlienGame.Minigames
{
    /// <summary>
    /// Walk the plough through the standing wheat along a glowing outline, passing the markers in order.
    /// </summary>
    public class CropCircleGame : PuzzleGame
    {
        /// <summary>
        /// Side of the square field in UI units; Step keeps the plough within a radius of Field / 2
        /// - 10 = 250.
        /// </summary>
        private const float Field = 520f;
        private const int MaxStrikes = 3;

        private RectTransform field;
        private RectTransform cursor;
        /// <summary>
        /// Path points in field-centre coordinates, walked in list order.
        /// </summary>
        private readonly List<Vector2> pts = new List<Vector2>();
        /// <summary>
        /// Holds the guide bars first, pts.Count - 1 of them, and then one ring per point; MarkerAt
        /// relies on that layout.
        /// </summary>
        private readonly List<Image> markers = new List<Image>();
        private Vector2 pos;
        /// <summary>
        /// Index of the point to reach next; pts[next - 1] is the last one passed.
        /// </summary>
        private int next = 1;
        private int strikes;
        /// <summary>
        /// Seconds the plough has spent without a break more than 42 units from the current
        /// segment.
        /// </summary>
        private float offTime;
        private float strikeCooldown;
        private Image[] strikePips;

        public override string Title => "CROP CIRCLE";

        public override string Instructions =>
            InputHints.UsingGamepad
                ? "Steer with the left stick through the markers in order. Stay on the glowing line!"
                : "Move the mouse (or WASD) through the markers in order. Stay on the glowing line!";

        protected override Color AccentColor => new Color(1f, 0.85f, 0.3f);
        protected override Vector2 PanelSize => new Vector2(900, 820);

        protected override void Build()
        {
            var wheat = UIFactory.Image("Wheat", panel, new Color(0.75f, 0.6f, 0.25f), UIFactory.RoundSprite, raycast: true);
            field = UIFactory.Place(wheat.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, -20), new Vector2(Field, Field));

            // Standing crops: horizontal rows so the plough has to weave.
            for (int i = 0; i < 26; i++)
            {
                var row = UIFactory.Image("Row", field, new Color(0.62f, 0.48f, 0.18f, 0.6f));
                UIFactory.Place(row.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, -250 + i * 20), new Vector2(Field - 20, 3));
            }

            cursor = UIFactory.Image("Plough", field, new Color(0.4f, 1f, 0.5f), UIFactory.CircleSprite).rectTransform;
            cursor.sizeDelta = new Vector2(30f, 30f);

            strikePips = new Image[MaxStrikes];
            for (int i = 0; i < MaxStrikes; i++)
            {
                strikePips[i] = UIFactory.Image("Strike" + i, panel, new Color(1, 0.3f, 0.3f, 0.2f), UIFactory.CircleSprite);
                // Pips line up from the right edge in 40-unit steps, at -60, -100 and -140.
                UIFactory.Place(strikePips[i].rectTransform, new Vector2(1f, 0.5f), new Vector2(-60 - i * 40, -330), new Vector2(28f, 28f));
            }

            NewPuzzle();
        }

        protected override void NewPuzzle()
        {
            // Does nothing until Build has created the field.
            if (!field) return;

            foreach (var m in markers)
            {
                if (m) Destroy(m.gameObject);
            }

            markers.Clear();
            pts.Clear();

            // A ring, then a vertical pass into a smaller ring.
            int ring = difficulty >= 2 ? 14 : 12;
            // Big ring of radius 200, starting at the top and going anticlockwise; the loop
            // includes i == ring so the ring closes on its first point, e.g. 12 segments give 13
            // points at 30 degree steps.
            for (int i = 0; i <= ring; i++)
            {
                float a = Mathf.PI * 0.5f + i * Mathf.PI * 2f / ring;
                pts.Add(new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 200f);
            }
            // Runs down the middle to (0, 30), which is also where the small ring's first point
            // lands, 60 above its centre at (0, -30).
            pts.Add(new Vector2(0, 110));
            pts.Add(new Vector2(0, 30));
            for (int i = 0; i <= 8; i++)
            {
                float a = Mathf.PI * 0.5f + i * Mathf.PI * 2f / 8f;
                pts.Add(new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 60f + new Vector2(0, -30));
            }
            // Harder levels add a tail leaving the small ring, for 15 + 2 + 9 + 2 = 28 points in
            // all, against 24 on easier levels.
            if (difficulty >= 2)
            {
                pts.Add(new Vector2(60, -120));
                pts.Add(new Vector2(140, -150));
            }

            // Each guide is a bar 10 units thick and as long as its segment, centred on the
            // midpoint and rotated to the segment's angle.
            for (int i = 0; i < pts.Count - 1; i++)
            {
                var a = pts[i];
                var b = pts[i + 1];
                var guide = UIFactory.Image("Guide", field, new Color(1, 1, 0.6f, 0.35f));
                var r = guide.rectTransform;
                r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
                var d = b - a;
                r.sizeDelta = new Vector2(d.magnitude, 10f);
                r.anchoredPosition = (a + b) / 2f;
                r.localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
                markers.Add(guide);
            }

            for (int i = 0; i < pts.Count; i++)
            {
                var m = UIFactory.Image("Marker" + i, field, new Color(1, 0.95f, 0.4f, 0.8f), UIFactory.RingSprite);
                UIFactory.Place(m.rectTransform, new Vector2(0.5f, 0.5f), pts[i], new Vector2(26f, 26f));
                markers.Add(m);
            }

            // Moved to last so the plough draws over the guides and markers created after it.
            cursor.SetAsLastSibling();
            pos = pts[0];
            next = 1;
            strikes = 0;
            foreach (var p in strikePips) p.color = new Color(1, 0.3f, 0.3f, 0.2f);
        }

        /// <summary>
        /// Skips the guide bars stored ahead of the ring markers.
        /// </summary>
        private Image MarkerAt(int i) => markers[pts.Count - 1 + i];

        protected override void Tick(float dt)
        {
            var move = Vector2.zero;

            var pad = Gamepad.current;
            if (pad != null) move += pad.leftStick.ReadValue();

            var kb = Keyboard.current;
            if (kb != null) move += new Vector2((kb.dKey.isPressed ? 1 : 0) - (kb.aKey.isPressed ? 1 : 0), (kb.wKey.isPressed ? 1 : 0) - (kb.sKey.isPressed ? 1 : 0));

            // The threshold is a 0.2 stick deadzone; stick and keys are summed, then clamped to
            // length 1 so diagonals are no faster, and move at 260 units per second. Mouse delta
            // is used only when there is no such input, and it is applied per frame, not scaled by
            // dt.
            if (move.sqrMagnitude > 0.04f)
            {
                pos += Vector2.ClampMagnitude(move, 1f) * 260f * dt;
            }
            else if (Mouse.current != null)
            {
                pos += Mouse.current.delta.ReadValue() * 0.9f;
            }

            Step(dt);
        }

        private void Step(float dt)
        {
            // Stay inside the field circle.
            pos = Vector2.ClampMagnitude(pos, Field / 2f - 10f);
            cursor.anchoredPosition = pos;

            for (int i = 0; i < pts.Count; i++)
            {
                // Passed markers are green, the next one pulses between white and gold on unscaled
                // time (one cycle every 2/3 s), and later ones stay dim.
                MarkerAt(i).color = i < next
                    ? new Color(0.4f, 1f, 0.5f)
                    : i == next ? Color.Lerp(Color.white, new Color(1f, 0.9f, 0.3f), Mathf.PingPong(Time.unscaledTime * 3f, 1f)) : new Color(1, 0.95f, 0.4f, 0.6f);
            }

            // A marker counts once the plough is within 24 units of it.
            if ((pos - pts[next]).magnitude < 24f)
            {
                next++;
                AudioManager.PlayUI("pickup", 0.4f);
                // Mark the flattened crop.
                var done = UIFactory.Image("Flat", field, new Color(0.9f, 0.82f, 0.5f), UIFactory.CircleSprite);
                UIFactory.Place(done.rectTransform, new Vector2(0.5f, 0.5f), pts[next - 1], new Vector2(30f, 30f));
                // Sibling index 1 places the flattened disc among the first crop rows, behind the
                // guides, markers and plough.
                done.transform.SetSiblingIndex(1);

                // Returning here keeps the segment code below from reading pts[next] past the end
                // of the list.
                if (next >= pts.Count)
                {
                    Win("A perfect crop circle! The farmers will talk for years.");
                    return;
                }
            }

            // Distance to the path, measured to the segment being drawn.
            var a = pts[next - 1];
            var b = pts[next];
            // Projects pos onto segment a-b, clamped to its ends, and takes the distance to that
            // closest point. Example: a (0,110), b (0,30) and pos (50,70) give t = 3200 / 6400 =
            // 0.5, closest point (0,70) and d = 50, which counts as off the line.
            float t = Mathf.Clamp01(Vector2.Dot(pos - a, b - a) / (b - a).sqrMagnitude);
            float d = (pos - (a + (b - a) * t)).magnitude;

            strikeCooldown -= dt;
            // Any frame back within 42 units resets the off-line timer.
            offTime = d > 42f ? offTime + dt : 0f;

            // A strike needs a quarter second off the line and at least one second since the
            // previous strike.
            if (offTime > 0.25f && strikeCooldown <= 0f)
            {
                strikeCooldown = 1f;
                offTime = 0f;
                strikePips[strikes].color = new Color(1, 0.3f, 0.3f, 1f);
                strikes++;
                AudioManager.PlayUI("impact_soft", 0.8f);
                Rumble.Pulse(0.6f, 0.2f, 0.2f);
                // Snap back to the last marker.
                pos = pts[next - 1];

                // The third strike ends the game as a loss before the warning text is shown.
                if (strikes >= MaxStrikes)
                {
                    statusText.text = "<color=#FF6666>You trampled the whole field! The farmer heard that.</color>";
                    Finish(false, false);
                    return;
                }
                statusText.text = "<color=#FFAA44>Trampled! Back to the last marker.</color>";
            }
        }

        public override IEnumerator SolveForTest()
        {
            // Moves pos at most 12 units per frame straight toward the next point, well inside the
            // 24-unit capture radius, so the markers are reached in order while pos stays on each
            // segment.
            while (next < pts.Count)
            {
                pos = Vector2.MoveTowards(pos, pts[next], 12f);
                Step(0.02f);
                yield return null;
            }
        }
    }
}
