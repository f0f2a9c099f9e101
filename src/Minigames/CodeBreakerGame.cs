/*
 * Runs a timing lock-picking puzzle on a circular dial. Concentric rings each carry a pin spinning
 * at its own speed, and the player must confirm while the active ring's pin is within a tolerance
 * of the marker at the top. NewPuzzle tears down and rebuilds the rings, target marker and miss
 * pips based on the difficulty. Tick advances unlocked rings, reads input and redraws through
 * Layout, while Press judges each confirm, locking the ring or spending a miss. Rings are solved
 * in list order, outermost first, tracked by the active index, and SolveForTest drives Press
 * automatically at good moments.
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
    public class CodeBreakerGame : PuzzleGame
    {
        public override string Title => "KEYPAD CRACKER";
        public override string Instructions => "Stop each spinning ring when its glowing pin reaches the <color=#7CFF8A>target</color> at the top. Outer ring first.";
        protected override Color AccentColor => new Color(0.40f, 0.60f, 1f);
        protected override Vector2 PanelSize => new Vector2(900f, 860f);

        /// <summary>
        /// Ordered outermost to innermost; the list index is what active refers to.
        /// </summary>
        private readonly List<Ring> rings = new List<Ring>();
        private Image[] missPips = new Image[0];
        private RectTransform dial;
        /// <summary>
        /// Index of the ring the next press is judged against; it equals rings.Count once every
        /// ring is locked, which stops both Tick and Press.
        /// </summary>
        private int active;
        private int misses;
        private int missesAllowed;
        /// <summary>
        /// Largest distance in degrees between a pin and the top target for a press to count as a
        /// hit.
        /// </summary>
        private float tolerance;
        /// <summary>
        /// Seconds left before confirm input is accepted again; counts down in Tick and can go
        /// below zero.
        /// </summary>
        private float lockout;
        /// <summary>
        /// Seconds left of the red miss flash on the active ring.
        /// </summary>
        private float flash;

        private static readonly Color RingIdle = new Color(0.25f, 0.32f, 0.50f, 0.6f);
        private static readonly Color RingLocked = new Color(0.40f, 1f, 0.50f, 1f);
        private static readonly Color PinColor = new Color(1f, 0.85f, 0.3f);

        /// <summary>
        /// The outline image and the spinner are separate children of the dial, so the pin rotates
        /// with the spinner while the outline stays still; angle is in degrees clockwise from the
        /// top.
        /// </summary>
        private class Ring
        {
            public Image ring;
            public Image pin;
            public RectTransform spinner;
            public float angle;
            public float speed;
            public bool locked;
        }

        protected override void Build()
        {
            // The face is created first, so it becomes the dial's child at index 0, which
            // NewPuzzle relies on when it slots the target bar in.
            dial = UIFactory.Place(UIFactory.Rect("Dial", panel), new Vector2(0.5f, 0.5f), new Vector2(0f, -20f), new Vector2(560f, 560f));
            UIFactory.Stretch(UIFactory.Image("Face", dial, new Color(0.03f, 0.06f, 0.1f), UIFactory.CircleSprite).rectTransform, 0f);
            NewPuzzle();
        }

        protected override void NewPuzzle()
        {
            // Does nothing until Build has created the dial.
            if (!dial) return;
            // Outline and spinner are separate objects, so both must be destroyed; the pin goes
            // with its spinner as a child.
            foreach (var r in rings)
            {
                if (r.ring) Destroy(r.ring.gameObject);
                if (r.spinner) Destroy(r.spinner.gameObject);
            }
            rings.Clear();
            foreach (var p in missPips) if (p) Destroy(p.gameObject);
            // Unity defers Destroy until the end of the frame, so removing children while
            // iterating the dial's transform does not disturb the loop.
            foreach (Transform child in dial)
                if (child.name == "Target" || child.name == "TargetBar") Destroy(child.gameObject);

            // Difficulty 2 or higher gives four rings, an 8 degree window and two allowed misses;
            // lower gives three rings, 11 degrees and three misses.
            int count = difficulty >= 2 ? 4 : 3;
            tolerance = difficulty >= 2 ? 8f : 11f;
            missesAllowed = difficulty >= 2 ? 2 : 3;
            active = 0;
            misses = 0;
            // Confirm input is ignored for the first 0.3 s of a new puzzle.
            lockout = 0.3f;
            flash = 0f;

            for (int i = 0; i < count; i++)
            {
                // Rings shrink inward from a 540 unit diameter: 540, 400, 260 on normal, or 540,
                // 430, 320, 210 on hard.
                float size = 540f - i * (difficulty >= 2 ? 110f : 140f);
                var ring = new Ring();
                ring.ring = UIFactory.Image("Ring" + i, dial, RingIdle, UIFactory.RingSprite);
                UIFactory.Place(ring.ring.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(size, size));
                ring.spinner = UIFactory.Place(UIFactory.Rect("Spinner" + i, dial), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(size, size));
                ring.pin = UIFactory.Image("Pin", ring.spinner, PinColor, UIFactory.CircleSprite);
                // The pin sits at the spinner's top edge, 12 units inside the ring's radius, so
                // rotating the spinner carries it around the ring.
                UIFactory.Place(ring.pin.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, size * 0.5f - 12f), new Vector2(30f, 30f));
                // Inner rings spin faster and neighbouring rings spin opposite ways; ring 1 on
                // normal runs about 102 degrees per second (70 + 32, plus up to 8 either way) with
                // a negative sign, and hard scales that by 1.2 to about 122.
                ring.speed = (70f + i * 32f + UnityEngine.Random.Range(-8f, 8f)) * (difficulty >= 2 ? 1.2f : 1f) * (i % 2 == 0 ? 1f : -1f);
                // Starting between 60 and 300 degrees keeps every pin well outside the target
                // window when the round begins.
                ring.angle = UnityEngine.Random.Range(60f, 300f);
                rings.Add(ring);
            }

            // target marker at top with a tolerance window
            var targetBar = UIFactory.Image("TargetBar", dial, new Color(0.45f, 1f, 0.5f, 0.18f), UIFactory.RoundSprite, true);
            // Width of the tolerance cone at radius 270, the outer ring's radius, across both
            // sides: tan(11°) × 540 ≈ 105 units on normal and tan(8°) × 540 ≈ 76 on hard, never
            // narrower than 36.
            float barWidth = Mathf.Tan(tolerance * Mathf.Deg2Rad) * 270f * 2f;
            // A 290 tall bar centred 145 above the dial centre spans from the centre up to the
            // top.
            UIFactory.Place(targetBar.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, 145f), new Vector2(Mathf.Max(36f, barWidth), 290f));
            // Index 1 puts the bar right after the face, so it draws over the face but under the
            // rings that follow it among the dial's children.
            targetBar.transform.SetSiblingIndex(1);
            var target = UIFactory.Image("Target", dial, new Color(0.45f, 1f, 0.5f), UIFactory.RoundSprite);
            UIFactory.Place(target.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, 292f), new Vector2(30f, 30f));
            // A square turned 45 degrees shows as a diamond.
            target.rectTransform.localRotation = Quaternion.Euler(0f, 0f, 45f);

            // miss pips
            missPips = new Image[missesAllowed];
            for (int i = 0; i < missesAllowed; i++)
            {
                missPips[i] = UIFactory.Image("Miss" + i, panel, new Color(1f, 0.3f, 0.3f, 0.2f), UIFactory.CircleSprite);
                // Pips sit near the panel's right edge, each 40 units further left.
                UIFactory.Place(missPips[i].rectTransform, new Vector2(1f, 0.5f), new Vector2(-60f - i * 40f, -330f), new Vector2(26f, 26f));
            }

            if (statusText) statusText.text = $"Ring 1 / {count}";
            // Applies initial rotations and colours before the first Tick.
            Layout();
        }

        /// <summary>
        /// True on the frame Space, Enter, the gamepad south button or the left mouse button goes
        /// down; a device that is not connected is skipped.
        /// </summary>
        private static bool ConfirmPressed()
        {
            var k = UnityEngine.InputSystem.Keyboard.current;
            if (k != null && (k.spaceKey.wasPressedThisFrame || k.enterKey.wasPressedThisFrame)) return true;
            var g = UnityEngine.InputSystem.Gamepad.current;
            if (g != null && g.buttonSouth.wasPressedThisFrame) return true;
            var m = UnityEngine.InputSystem.Mouse.current;
            return m != null && m.leftButton.wasPressedThisFrame;
        }

        /// <summary>
        /// Signed shortest angle from the pin to the top, between -180 and 180; an angle of 355
        /// gives 5 and 10 gives -10, so both fall within an 11 degree window.
        /// </summary>
        private static float Offset(Ring r)
        {
            return Mathf.DeltaAngle(r.angle, 0f);
        }

        protected override void Tick(float dt)
        {
            // Once every ring is locked the dial freezes and input is no longer read.
            if (active >= rings.Count) return;
            foreach (var r in rings)
                if (!r.locked) r.angle = Mathf.Repeat(r.angle + r.speed * dt, 360f);
            flash = Mathf.Max(0f, flash - dt);
            Layout();

            lockout -= dt;
            // Lockout must have run out before a confirm is judged.
            if (lockout <= 0f && ConfirmPressed()) Press();
        }

        private void Layout()
        {
            // Swings between 0.5 and 1 on unscaled time, so the pulse continues even when the time
            // scale is zero.
            float pulse = 0.75f + Mathf.Sin(Time.unscaledTime * 8f) * 0.25f;
            for (int i = 0; i < rings.Count; i++)
            {
                var r = rings[i];
                // Negated because a positive Z rotation turns UI counter-clockwise, so a rising
                // angle moves the pin clockwise.
                r.spinner.localRotation = Quaternion.Euler(0f, 0f, -r.angle);
                if (r.locked)
                {
                    // This branch does not reset the pin size, so a locked pin keeps the size it
                    // had while active.
                    r.ring.color = RingLocked;
                    r.pin.color = Color.white;
                }
                else if (i == active)
                {
                    // The active ring shows red during a miss flash, otherwise the accent colour
                    // with the pulse as alpha.
                    r.ring.color = flash > 0f ? new Color(1f, 0.3f, 0.3f, 1f) : new Color(AccentColor.r, AccentColor.g, AccentColor.b, pulse);
                    r.pin.color = PinColor * new Color(1.2f, 1.2f, 1.2f, 1f);
                    // The active pin grows and shrinks between 34 and 38 units with the pulse.
                    r.pin.rectTransform.sizeDelta = Vector2.one * (30f + pulse * 8f);
                }
                else
                {
                    r.ring.color = RingIdle;
                    r.pin.color = PinColor * new Color(0.6f, 0.6f, 0.6f, 0.7f);
                    r.pin.rectTransform.sizeDelta = Vector2.one * 26f;
                }
            }
        }

        private void Press()
        {
            if (active >= rings.Count) return;
            // Every judged press, hit or miss, blocks input for another 0.25 s.
            lockout = 0.25f;
            var r = rings[active];
            // A hit is any pin within tolerance on either side of the top.
            if (Mathf.Abs(Offset(r)) <= tolerance)
            {
                r.locked = true;
                // Snaps the pin exactly onto the target.
                r.angle = 0f;
                active++;
                AudioManager.PlayUI("ui_click", 0.8f);
                Rumble.Pulse(0.2f, 0.4f, 0.1f);
                Layout();
                if (active >= rings.Count)
                {
                    Win("ACCESS GRANTED. The lock clicks open.");
                }
                else
                {
                    statusText.text = $"<color=#7CFF8A>Click!</color> Ring {active + 1} / {rings.Count}";
                }
            }
            else
            {
                // Lights the pip at the miss count before it is incremented, so pips fill from the
                // right edge leftward.
                missPips[misses].color = new Color(1f, 0.3f, 0.3f, 1f);
                misses++;
                flash = 0.3f;
                // Each miss makes the current ring 12 percent faster, compounding: 102 becomes
                // about 114, then about 128.
                r.speed *= 1.12f;
                AudioManager.PlayUI("alarm_beep", 0.5f);
                Rumble.Pulse(0.6f, 0.2f, 0.2f);
                if (misses >= missesAllowed)
                {
                    statusText.text = "<color=#FF6666>LOCKOUT! The alarm tripped.</color>";
                    Finish(false, false);
                }
                else
                {
                    statusText.text = $"<color=#FFAA44>Missed! {missesAllowed - misses} more and the alarm trips.</color>";
                }
            }
        }

        public override IEnumerator SolveForTest()
        {
            // Waits until the pin is within half the tolerance and lockout has expired, then calls
            // Press directly, bypassing ConfirmPressed.
            while (active < rings.Count)
            {
                var r = rings[active];
                float waited = 0f;
                while (Mathf.Abs(Offset(r)) > tolerance * 0.5f || lockout > 0f)
                {
                    waited += Time.unscaledDeltaTime;
                    // Gives up after 30 s of unscaled time on one ring.
                    if (waited > 30f) yield break;
                    yield return null;
                }
                int before = active;
                Press();
                yield return null;
                // Stops when a press failed to advance and the misses have run out.
                if (active == before && misses >= missesAllowed) yield break;
            }
        }
    }
}
