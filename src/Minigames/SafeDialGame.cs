/*
 * Runs a safe-cracking minigame on a 40-number dial, where the player finds each number of a
 * hidden combination by ear. Build creates the dial, pointer, meter, tumbler LEDs and buttons
 * once, then calls NewPuzzle, which picks the combination and resets all state. Every one-number
 * turn goes through Step, from a button or from Tick's held-input repeat, which plays the
 * proximity click and calls Refresh to redraw the readouts. Confirm input goes through Tick's
 * lockout to SetNumber, which advances a stage or counts a strike and ends the game with Win or
 * Finish.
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
    /// <summary>Listen to the safe dial: it clicks ever more loudly as you get
    /// within ~20 numbers of a tumbler's number. Set each number in order.</summary>
    public class SafeDialGame : PuzzleGame
    {
        /// <summary>
        /// Together with the 20 in Closeness, 40 numbers means no target is ever more than 20
        /// numbers away around the circle.
        /// </summary>
        const int Numbers = 40;
        /// <summary>
        /// SetNumber fails only when strikes goes past this, so the fourth wrong SET ends the game.
        /// </summary>
        const int MaxStrikes = 3;
        const float DegPerNumber = 360f / Numbers; // 9 deg
        const float TurnRate = 22f;                // numbers per second while held
        /// <summary>
        /// Seconds a direction must be held before auto-repeat starts; a shorter hold turns the
        /// dial exactly one number.
        /// </summary>
        const float RepeatDelay = 0.28f;

        /// <summary>
        /// The target numbers, in the order they must be set; stage indexes the one being searched
        /// for, and stage == combo.Count means every tumbler is set.
        /// </summary>
        readonly List<int> combo = new List<int>();
        /// <summary>
        /// The number currently under the pointer, always kept in 0..39.
        /// </summary>
        int dial;
        int stage, strikes;
        /// <summary>
        /// visualAngle eases the face toward the dial; holdTime and accum drive auto-repeat;
        /// lockout throttles confirm; flash is the remaining green glow after a clunk, in seconds.
        /// </summary>
        float visualAngle, holdTime, accum, lockout, flash;
        /// <summary>
        /// Last direction read from TurnInput (-1, 0 or 1); Tick compares against it to detect a
        /// fresh press.
        /// </summary>
        int heldDir;

        RectTransform dialFace, meterFill;
        Image pointerLed;
        Image[] leds;
        Text numberText, strikesText;
        Button leftBtn, rightBtn, setBtn;
        RectTransform ledRow;

        public override string Title => "VAULT DIAL";
        public override string Instructions =>
            "Turn the dial and <b>listen</b>: louder clicks = closer. It <color=#7CFF8A>clunks</color> on the right number - then SET it.";
        protected override Color AccentColor => new Color(0.75f, 0.85f, 0.95f);
        protected override Vector2 PanelSize => new Vector2(1000f, 900f);

        protected override void Build()
        {
            var rim = UIFactory.Image("Rim", panel, new Color(0.45f, 0.48f, 0.52f), UIFactory.CircleSprite, false);
            UIFactory.Place(rim.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(-150f, -10f), new Vector2(500, 500));
            dialFace = UIFactory.Image("Face", rim.transform, new Color(0.12f, 0.13f, 0.16f), UIFactory.CircleSprite, false).rectTransform;
            UIFactory.Place(dialFace, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(470, 470));
            UIFactory.Stretch(UIFactory.Image("Ring", dialFace, new Color(0.75f, 0.78f, 0.82f, 0.6f), UIFactory.RingSprite, false).rectTransform, 18f);
            for (int i = 0; i < Numbers; i++)
            {
                // Numbers run clockwise from 12 o'clock, so number i sits at 90 - 9i degrees; for
                // example 10 sits at 0 degrees, on the right.
                float ang = (90f - i * DegPerNumber) * Mathf.Deg2Rad;
                Vector2 dir = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
                bool major = i % 5 == 0;
                var tick = UIFactory.Image("Tick" + i, dialFace, Color.white * (major ? 1f : 0.6f));
                UIFactory.Place(tick.rectTransform, new Vector2(0.5f, 0.5f), dir * 212f,
                    new Vector2(major ? 5 : 3, major ? 22 : 12));
                // Rotating each tick by the same angle keeps it pointing toward the centre.
                tick.rectTransform.localRotation = Quaternion.Euler(0f, 0f, -i * DegPerNumber);
                if (major)
                {
                    var numTxt = UIFactory.Text("Num" + i, dialFace, i.ToString(), 28, TextAnchor.MiddleCenter, Color.white);
                    UIFactory.Place(numTxt.rectTransform, new Vector2(0.5f, 0.5f), dir * 172f, new Vector2(60, 40));
                    numTxt.rectTransform.localRotation = Quaternion.Euler(0f, 0f, -i * DegPerNumber);
                }
            }
            // knob
            var knob = UIFactory.Image("Knob", dialFace, new Color(0.3f, 0.32f, 0.36f), UIFactory.CircleSprite, false);
            UIFactory.Place(knob.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(170, 170));
            var grip = UIFactory.Image("Grip", knob.transform, new Color(0.55f, 0.58f, 0.62f), UIFactory.RoundSprite, true);
            UIFactory.Place(grip.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(30, 150));
            // fixed pointer at 12 o'clock on the outer panel
            UIFactory.Place(UIFactory.Image("Pointer", panel, UIFactory.Danger, UIFactory.RoundSprite, true).rectTransform,
                new Vector2(0.5f, 0.5f), new Vector2(-150f, 262f), new Vector2(14, 46));
            // Lit green by Tick while flash is positive, after Step lands on the current target.
            pointerLed = UIFactory.Image("PointerLed", panel, new Color(0.2f, 0.3f, 0.2f), UIFactory.CircleSprite, false);
            UIFactory.Place(pointerLed.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(-150f, 300f), new Vector2(26, 26));

            numberText = UIFactory.Text("Number", panel, "", 64, TextAnchor.MiddleCenter, Color.white);
            numberText.fontStyle = FontStyle.Bold;
            UIFactory.Place(numberText.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(280, 200), new Vector2(260, 80));
            UIFactory.Place(UIFactory.Text("MeterLabel", panel, "LISTENING", 22, TextAnchor.MiddleCenter,
                new Color(1f, 1f, 1f, 0.6f)).rectTransform, new Vector2(0.5f, 0.5f), new Vector2(280, 130), new Vector2(260, 30));
            var track = UIFactory.Image("Meter", panel, new Color(0.1f, 0.12f, 0.16f), UIFactory.RoundSprite, true).rectTransform;
            UIFactory.Place(track, new Vector2(0.5f, 0.5f), new Vector2(280, 95), new Vector2(260, 30));
            meterFill = UIFactory.Image("Fill", track, UIFactory.AlienGreen, UIFactory.RoundSprite, true).rectTransform;
            // The fill is anchored at the track's left edge and has zero offsets, so its width is
            // set by anchorMax.x alone; Refresh writes the closeness there.
            meterFill.anchorMin = Vector2.zero;
            meterFill.anchorMax = new Vector2(0f, 1f);
            meterFill.pivot = new Vector2(0f, 0.5f);
            meterFill.offsetMin = meterFill.offsetMax = Vector2.zero;
            ledRow = UIFactory.Rect("Tumblers", panel);
            UIFactory.Place(ledRow, new Vector2(0.5f, 0.5f), new Vector2(280, 30), new Vector2(260, 40));
            strikesText = UIFactory.Text("Strikes", panel, "", 22, TextAnchor.MiddleCenter, new Color(1f, 1f, 1f, 0.7f));
            UIFactory.Place(strikesText.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(280, -20), new Vector2(300, 30));

            // A click that arrives in the same frame as a confirm press is ignored, so that press
            // is handled only once, by the confirm path in Tick.
            leftBtn = Btn("Left", panel, new Vector2(170f, -140f), new Vector2(90, 80), new Color(0.25f, 0.3f, 0.4f), "<", () => { if (!ConfirmPressed()) Step(-1); }, 40);
            setBtn = Btn("Set", panel, new Vector2(280f, -140f), new Vector2(110, 80), new Color(0.25f, 0.55f, 0.3f), "SET", () => { if (!ConfirmPressed()) SetNumber(); }, 28);
            rightBtn = Btn("Right", panel, new Vector2(390f, -140f), new Vector2(90, 80), new Color(0.25f, 0.3f, 0.4f), ">", () => { if (!ConfirmPressed()) Step(1); }, 40);
            // Navigation is turned off because the same stick and arrow keys turn the dial.
            foreach (var b in new[] { leftBtn, setBtn, rightBtn })
                b.navigation = new Navigation { mode = Navigation.Mode.None };

            UIFactory.Place(UIFactory.Text("Keys", panel, $"Turn: {InputHints.Label(HintAction.Move)}    Set: {InputHints.Glyph(HintAction.Confirm)}", 22,
                TextAnchor.MiddleCenter, new Color(1f, 1f, 1f, 0.6f)).rectTransform,
                new Vector2(0.5f, 0.5f), new Vector2(280, -215), new Vector2(380, 30));
            NewPuzzle();
        }

        protected override void NewPuzzle()
        {
            // Returns until Build has created the dial, because the reset below needs ledRow and
            // Refresh needs the text and meter.
            if (!dialFace) return;
            combo.Clear();
            // Difficulty 2 and above uses four tumblers; lower difficulties use three.
            int count = difficulty >= 2 ? 4 : 3;
            int prev = 0;
            while (combo.Count < count)
            {
                int n = Random.Range(0, Numbers);
                // Each number must be at least 8 away from the one before it, and the first from
                // the starting 0. This way the dial never starts near a target, and two targets in
                // a row are never neighbours.
                if (CircDist(n, prev) < 8) continue;
                combo.Add(n);
                prev = n;
            }
            dial = 0; stage = 0; strikes = 0; visualAngle = 0f;
            holdTime = accum = 0f; heldDir = 0; flash = 0f;
            // Clears the previous round's LEDs before making one per tumbler.
            foreach (Transform t in ledRow) Destroy(t.gameObject);
            leds = new Image[count];
            for (int i = 0; i < count; i++)
            {
                leds[i] = UIFactory.Image("Led" + i, ledRow, new Color(0.25f, 0.25f, 0.3f), UIFactory.CircleSprite, false);
                UIFactory.Place(leds[i].rectTransform, new Vector2(0.5f, 0.5f),
                    new Vector2((i - (count - 1) / 2f) * 52f, 0f), new Vector2(34, 34));
            }
            Refresh();
        }

        static int CircDist(int a, int b)
        {
            // Shortest distance around the dial; for 3 and 38, |3-38| = 35, and min(35, 40-35)
            // gives 5.
            int d = Mathf.Abs(a - b) % Numbers;
            return Mathf.Min(d, Numbers - d);
        }

        /// <summary>
        /// Falls linearly from 1 on the target to 0 at 20 numbers away, the farthest any number can
        /// be. It is held at 1 once every tumbler is set.
        /// </summary>
        float Closeness => stage >= combo.Count ? 1f : 1f - CircDist(dial, combo[stage]) / 20f;

        void Step(int dir)
        {
            // Adding Numbers before the modulo keeps the result non-negative, so stepping -1 from
            // 0 gives 39.
            dial = (dial + dir + Numbers) % Numbers;
            float c = Closeness;
            if (stage < combo.Count && dial == combo[stage])
            {
                AudioManager.PlayUI("impact_metal", 0.55f);
                flash = 0.6f;
                Rumble.Pulse(0.15f, 0.35f, 0.08f);
            }
            else
            {
                // Volume and pitch both grow with closeness. Squaring makes volume rise mostly
                // near the target: c = 0.5 gives volume 0.3 and pitch 1.15, and c = 0.95 gives
                // about 0.69 and 1.56.
                var src = AudioManager.Play2DLocal("ui_tick", 0.15f + 0.6f * c * c);
                if (src != null) src.pitch = 0.7f + c * 0.9f;
            }
            Refresh();
        }

        void SetNumber()
        {
            // Ignores further SETs once the combination is complete.
            if (stage >= combo.Count) return;
            if (dial == combo[stage])
            {
                leds[stage].color = UIFactory.AlienGreen;
                stage++;
                AudioManager.PlayUI("zap", 0.5f);
                if (stage >= combo.Count)
                {
                    Win("The tumblers fall... the vault door is unlocked!");
                    return;
                }
                // stage has just been incremented, so it equals the 1-based number of the tumbler
                // just set.
                statusText.text = $"<color=#7CFF8A>Tumbler {stage} set! Find the next number...</color>";
            }
            else
            {
                strikes++;
                AudioManager.PlayUI("ui_deny", 0.7f);
                Rumble.Pulse(0.7f, 0.25f, 0.25f);
                // The remaining count shown by Refresh is MaxStrikes - strikes, so the game ends
                // on the wrong SET made while it shows 0.
                if (strikes > MaxStrikes)
                {
                    statusText.text = "<color=#FF6666>The lock jams - ALARM!</color>";
                    Finish(false);
                    return;
                }
                statusText.text = "<color=#FFAA44>Nothing... wrong number.</color>";
            }
            Refresh();
        }

        void Refresh()
        {
            numberText.text = dial.ToString("00");
            float c = Closeness;
            // The meter width uses the squared closeness, matching the click volume; at 10 numbers
            // away, c = 0.5 fills a quarter of the track.
            meterFill.anchorMax = new Vector2(Mathf.Clamp01(c * c), 1f);
            meterFill.GetComponent<Image>().color = Color.Lerp(new Color(0.3f, 0.45f, 0.8f), UIFactory.AlienGreen, c);
            strikesText.text = $"Mistakes allowed: {Mathf.Max(0, MaxStrikes - strikes)}";
        }

        /// <summary>Returns the held turn input, clamped to -1..1.</summary>
        static float TurnInput()
        {
            float v = 0f;
            var kb = Keyboard.current;
            if (kb != null)
            {
                if (kb.aKey.isPressed || kb.leftArrowKey.isPressed) v -= 1f;
                if (kb.dKey.isPressed || kb.rightArrowKey.isPressed) v += 1f;
            }
            var gp = Gamepad.current;
            if (gp != null)
            {
                float x = gp.leftStick.x.ReadValue();
                // Stick values within 0.3 of centre are ignored; sources add up and are clamped,
                // so opposite directions held together cancel out.
                if (Mathf.Abs(x) > 0.3f) v += x;
                if (gp.dpad.left.isPressed) v -= 1f;
                if (gp.dpad.right.isPressed) v += 1f;
            }
            return Mathf.Clamp(v, -1f, 1f);
        }

        static bool ConfirmPressed()
        {
            // Uses wasPressedThisFrame so a held key counts only once.
            return Keyboard.current != null && (Keyboard.current.spaceKey.wasPressedThisFrame || Keyboard.current.enterKey.wasPressedThisFrame)
                || (Gamepad.current != null && Gamepad.current.buttonSouth.wasPressedThisFrame);
        }

        protected override void Tick(float dt)
        {
            var es = UnityEngine.EventSystems.EventSystem.current;
            // Deselects the dial buttons whenever one gets selected, for example after a mouse
            // click. Otherwise a confirm press would also submit the selected button as well as
            // reaching SetNumber.
            if (es && es.currentSelectedGameObject &&
                (es.currentSelectedGameObject == leftBtn.gameObject ||
                 es.currentSelectedGameObject == setBtn.gameObject ||
                 es.currentSelectedGameObject == rightBtn.gameObject))
                es.SetSelectedGameObject(null);

            float input = TurnInput();
            int dir = input > 0.05f ? 1 : input < -0.05f ? -1 : 0;
            // A new direction, or a release, resets the repeat timers, and a new direction steps
            // once at once.
            if (dir != heldDir)
            {
                heldDir = dir; holdTime = 0f; accum = 0f;
                if (dir != 0) Step(dir);
            }
            else if (dir != 0)
            {
                holdTime += dt;
                if (holdTime > RepeatDelay)
                {
                    // After the delay, accum gains 22 numbers per second at full input. At 60 fps
                    // that is about 0.37 per frame, so about one step every three frames; the
                    // while loop catches up when a frame runs long.
                    accum += TurnRate * Mathf.Abs(input) * dt;
                    while (accum >= 1f) { accum -= 1f; Step(dir); }
                }
            }

            lockout -= dt;
            // After a SET, any further confirm within 0.25 seconds is ignored.
            if (lockout <= 0f && ConfirmPressed()) { lockout = 0.25f; SetNumber(); }

            // Number dial starts at 90 - 9*dial degrees, so rotating the face by +9*dial brings it
            // to the top pointer. LerpAngle eases the face across the 39-to-0 wrap by the short
            // way.
            visualAngle = Mathf.LerpAngle(visualAngle, dial * DegPerNumber, dt * 18f);
            dialFace.localRotation = Quaternion.Euler(0f, 0f, visualAngle);
            flash = Mathf.Max(0f, flash - dt);
            // The LED fades from green back to dim over the 0.6 seconds of flash.
            pointerLed.color = flash > 0f
                ? Color.Lerp(new Color(0.2f, 0.3f, 0.2f), UIFactory.AlienGreen, flash / 0.6f)
                : new Color(0.2f, 0.3f, 0.2f);
        }

        public override IEnumerator SolveForTest()
        {
            while (stage < combo.Count)
            {
                int target = combo[stage];
                // Clockwise distance from dial to target in 0..39; for example dial 35 and target
                // 5 give 10, so the loop turns +1.
                int cw = ((target - dial) % Numbers + Numbers) % Numbers;
                int dir = cw <= 20 ? 1 : -1;
                int steps = 0;
                while (dial != target)
                {
                    Step(dir);
                    // Yields every third step so the turning shows across frames instead of
                    // jumping.
                    if (++steps % 3 == 0) yield return null;
                }
                yield return null;
                SetNumber();
                yield return null;
            }
        }
    }
}
