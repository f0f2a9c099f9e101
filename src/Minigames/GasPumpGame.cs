/*
 * Runs a hold-and-release filling puzzle: while input is held the flow rate ramps up to a capped,
 * slightly wobbling maximum, and after release it ramps down linearly, so the level keeps rising
 * after the player lets go. Build lays out the cactus, tank, flow gauge and pump button once, then
 * NewPuzzle sets the per-difficulty arm count and flow cap and NextArm places a random target
 * band. Each Tick adds flow into the level and redraws the tank. It then records a spill when the
 * level passes the band top, or completes the arm once the level has rested inside the band.
 * SolveForTest steers the same Tick through the testHold flag.
 */
using AlienGame.Core;
using AlienGame.UI;
using System.Collections;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace AlienGame.Minigames
{
    /// <summary>
    /// Cactus pump. Hold to fill (or hold down the on-screen button),
    /// release at the green zone. The gas keeps flowing a beat after you let go,
    /// like a real pump nozzle. Overfill three times and the plant is ruined.
    /// </summary>
    public class GasPumpGame : PuzzleGame
    {
        public override string Title => "CACTUS FILL-UP";
        /// <summary>
        /// Chosen each time it is read, so the hint follows whichever input kind InputHints reports
        /// at that moment.
        /// </summary>
        public override string Instructions =>
            InputHints.UsingGamepad
            ? "Hold <b>A</b> to pump. The gas keeps flowing after you let go: release early and coast into the green band!"
            : "Hold <b>SPACE</b> (or hold the PUMP button) to pump. The gas keeps flowing after you let go: release early and coast into the green band!";
        protected override Color AccentColor => new Color(1f, 0.75f, 0.2f);

        /// <summary>
        /// Overwritten by NewPuzzle, which runs from Build, so this initial value is replaced
        /// before play starts.
        /// </summary>
        float maxFlow = .34f;   // rate scales with difficulty
        float accel = .65f;     // how fast flow builds while held
        /// <summary>
        /// Released at the low-difficulty cap of .32 per second, flow falls to zero in about .32 /
        /// .75 = .43 s.
        /// </summary>
        float decel = .75f;     // nozzle coast after you let go (smooth, half-second)

        /// <summary>
        /// level is also the fill height as a fraction of the tank, because Tick writes it into the
        /// fill's anchorMax.y.
        /// </summary>
        float level, flow;      // fill level (0..1) and current flow rate
        float bandLo, bandHi;   // green zone bounds
        /// <summary>
        /// Seconds spent at rest inside the band; cleared whenever input is held.
        /// </summary>
        float settleTimer;
        /// <summary>
        /// arm counts arms already completed; arms is the target, set again by NewPuzzle.
        /// </summary>
        int arm, arms = 3;
        /// <summary>
        /// Spills are kept across arms and only cleared by NewPuzzle, so three spills anywhere in
        /// one puzzle end it.
        /// </summary>
        int strikes;
        const int MaxStrikes = 3;

        /// <summary>
        /// testHold is the bot's virtual button; wasHeld is the previous frame's held state, used
        /// to detect the moment a hold begins.
        /// </summary>
        bool held, testHold, wasHeld;
        float sputterPhase;

        Image fill, band, flowNeedleFill;
        RectTransform tank;
        RectTransform pumpRect;
        Text armText, strikeText, faceText, gaugeText;
        Button pumpBtn;

        const float TankH = 420f;

        protected override void Build()
        {
            Image cactus = UIFactory.Image("Cactus", panel, new Color(.2f, .45f, .22f),
                UIFactory.RoundSprite, true);
            UIFactory.Place(cactus.rectTransform, new Vector2(.5f, .5f), new Vector2(-170, 0), new Vector2(190, 450));
            // two arms
            foreach (int s in new[] { -1, 1 })
            {
                Image arm = UIFactory.Image("Arm", panel, new Color(.2f, .45f, .22f), UIFactory.RoundSprite, true);
                UIFactory.Place(arm.rectTransform, new Vector2(.5f, .5f), new Vector2(-170 + s * 120, 40 + s * 30),
                    new Vector2(60, 170));
                // Moving each arm to the first sibling makes it draw behind the cactus body and
                // every other panel child.
                arm.transform.SetAsFirstSibling();
            }

            tank = UIFactory.Rect("Tank", cactus.rectTransform);
            tank.anchorMin = tank.anchorMax = new Vector2(.5f, .5f);
            tank.sizeDelta = new Vector2(130, TankH);
            UIFactory.Stretch(UIFactory.Image("TankBg", tank, new Color(.06f, .15f, .07f), null, false).rectTransform, 0);
            // Band and fill are both anchored to the tank's bottom edge: NextArm sizes the band
            // with pixel offsets, while Tick sizes the fill by raising anchorMax.y.
            band = UIFactory.Image("Band", tank, new Color(.3f, 1f, .4f, .35f), null, false);
            band.rectTransform.anchorMin = new Vector2(0, 0);
            band.rectTransform.anchorMax = new Vector2(1, 0);
            fill = UIFactory.Image("Fill", tank, new Color(1f, .75f, .2f, .9f), null, false);
            fill.rectTransform.anchorMin = Vector2.zero;
            fill.rectTransform.anchorMax = new Vector2(1, 0);
            fill.rectTransform.offsetMax = fill.rectTransform.offsetMin = Vector2.zero;

            faceText = UIFactory.Text("Face", cactus.rectTransform, "", 54, TextAnchor.MiddleCenter, Color.white);
            UIFactory.Place(faceText.rectTransform, new Vector2(.5f, 1f), new Vector2(0, -60), new Vector2(180, 70));

            armText = UIFactory.Text("Arm", panel, "", 30, TextAnchor.MiddleCenter, AccentColor);
            UIFactory.Place(armText.rectTransform, new Vector2(.5f, .5f), new Vector2(170, 190), new Vector2(380, 40));
            strikeText = UIFactory.Text("Strikes", panel, "", 26, TextAnchor.MiddleCenter, Color.white);
            UIFactory.Place(strikeText.rectTransform, new Vector2(.5f, .5f), new Vector2(170, 145), new Vector2(380, 34));

            Image gaugeBg = UIFactory.Image("GaugeBg", panel, new Color(.15f, .15f, .2f), UIFactory.RoundSprite, true);
            UIFactory.Place(gaugeBg.rectTransform, new Vector2(.5f, .5f), new Vector2(170, 80), new Vector2(320, 26));
            // Anchored to the left edge with zero offsets, so Tick grows the gauge rightward by
            // setting anchorMax.x.
            flowNeedleFill = UIFactory.Image("Flow", gaugeBg.transform, new Color(1f, .55f, .15f), null, false);
            flowNeedleFill.rectTransform.anchorMin = Vector2.zero;
            flowNeedleFill.rectTransform.anchorMax = new Vector2(0, 1);
            flowNeedleFill.rectTransform.offsetMax = flowNeedleFill.rectTransform.offsetMin = Vector2.zero;
            gaugeText = UIFactory.Text("GaugeLabel", panel, "FLOW", 20, TextAnchor.MiddleCenter,
                new Color(1, 1, 1, .6f));
            UIFactory.Place(gaugeText.rectTransform, new Vector2(.5f, .5f), new Vector2(170, 108), new Vector2(320, 26));

            // PUMP button: press or drag onto it to fill, let go to stop
            pumpBtn = Btn("Pump", panel, new Vector2(170, -60), new Vector2(260, 160),
                new Color(.85f, .2f, .2f), "HOLD\nTO PUMP", () => { }, 34);
            // The click callback does nothing; pumping is detected in InputHeld by testing the
            // held mouse pointer against this rect every frame, so dragging onto the button also
            // pumps.
            pumpRect = pumpBtn.GetComponent<RectTransform>();
            PuzzleGame.Select(pumpBtn);

            timeLimit = 90f;
            // NewPuzzle runs last because NextArm writes to band, armText and strikeText, which
            // must already exist.
            NewPuzzle();
        }

        protected override void NewPuzzle()
        {
            // Difficulty 2 and up asks for three arms at a faster .40 cap; lower levels use two
            // arms at .32.
            arms = difficulty >= 2 ? 3 : 2;
            maxFlow = difficulty >= 2 ? .40f : .32f;
            arm = 0;
            strikes = 0;
            NextArm();
        }

        /// <summary>
        /// Resets only per-arm state (level, flow, settle time, band); strikes carry over.
        /// </summary>
        void NextArm()
        {
            level = 0;
            flow = 0;
            settleTimer = 0;
            // a band just wide enough to need thought; higher levels squeeze it
            float width = difficulty >= 2 ? .08f : .11f;
            // For example c = .6 with width .11 gives a band from .545 to .655; centres between
            // .45 and .85 keep the band's top at .905 or below.
            float c = Random.Range(.45f, .85f);
            bandLo = c - width / 2;
            bandHi = c + width / 2;
            // Band edges are fractions of the tank, so .545 becomes an offset of 228.9 px from the
            // tank bottom.
            band.rectTransform.offsetMin = new Vector2(0, bandLo * TankH);
            band.rectTransform.offsetMax = new Vector2(0, bandHi * TankH);
            // each arm sputters at a different phase, so the release
            // point never lines up the same way twice
            sputterPhase = Random.value * 10f;
            armText.text = $"FILL ARM {arm + 1} / {arms}";
            RefreshStrikes();
        }

        void RefreshStrikes()
        {
            // With one spill this shows "X--": one mark per strike, padded with dashes up to
            // MaxStrikes.
            strikeText.text = "Spills: " + new string('X', strikes) + new string('-', MaxStrikes - strikes);
        }

        // ---- input ----

        bool InputHeld()
        {
            // The bot flag is checked first, so a test run pumps without any device input.
            if (testHold) return true;
            var k = Keyboard.current;
            var g = Gamepad.current;
            var m = Mouse.current;
            // Each device is null-checked because the Input System reports no current keyboard,
            // gamepad or mouse when none is connected.
            if (k != null && (k.spaceKey.isPressed || k.enterKey.isPressed)) return true;
            if (g != null && g.buttonSouth.isPressed) return true;
            if (m != null && m.leftButton.isPressed &&
                RectTransformUtility.RectangleContainsScreenPoint(pumpRect, m.position.ReadValue()))
                return true;
            return false;
        }

        // rough coast distance once released, so the bot stops high if needed
        float Coast => flow * flow / (2f * decel);

        protected override void Tick(float dt)
        {
            held = InputHeld();

            if (held)
            {
                float jitter = 1f + Mathf.Sin(Time.unscaledTime * 5f + sputterPhase) * .08f;
                // flow climbs by accel per second but never past the wobbling cap; at maxFlow .32
                // that cap swings between .294 and .346. From rest, flow reaches .32 in about .49
                // s.
                flow = Mathf.Min(maxFlow * jitter, flow + accel * dt);
                settleTimer = 0f;
            }
            else
            {
                // nozzle coast: keeps delivering while the pump settles down
                flow = Mathf.Max(0f, flow - decel * dt);
            }

            // Plays only on the frame a hold begins, using wasHeld from the previous Tick.
            if (held && !wasHeld) Audio.AudioManager.PlayUI("beam_start", .35f);
            wasHeld = held;

            // level itself is never clamped; the clamp below only keeps the drawn fill inside the
            // tank.
            level += flow * dt;
            fill.rectTransform.anchorMax = new Vector2(1, Mathf.Clamp01(level));
            // Full gauge scale is .45, so the .40 high-difficulty cap shows at about 89 percent.
            flowNeedleFill.rectTransform.anchorMax = new Vector2(Mathf.Clamp01(flow / .45f), 1);

            bool inBand = level >= bandLo && level <= bandHi;
            // Faces by level: above the band x_x, inside ^_^, within .15 below the band o_o, lower
            // still T_T.
            faceText.text = level > bandHi ? "x_x" : inBand ? "^_^" : (level > bandLo - .15f ? "o_o" : "T_T");
            pumpBtn.image.color = held ? new Color(1f, .45f, .3f) : new Color(.85f, .2f, .2f);

            // A spill restarts the same arm with the same band, since NextArm is not called here.
            if (level > bandHi)
            {
                strikes++;
                Audio.AudioManager.PlayUI("ui_deny", .7f);
                statusText.text = "<color=#FF8844>SPLOOSH! Gas everywhere. Start that arm over.</color>";
                if (strikes >= MaxStrikes)
                {
                    statusText.text = "<color=#FF6666>The cactus is drenched. Abort!</color>";
                    Finish(false);
                    return;
                }
                level = 0;
                flow = 0;
                RefreshStrikes();
                return;
            }

            // settle inside the band, nozzle fully stopped: the arm counts
            if (!held && flow <= 0f && inBand)
            {
                // With nothing held and flow already zero the level cannot move, so the arm counts
                // once this timer passes .35 s.
                settleTimer += dt;
                if (settleTimer > .35f)
                {
                    // Win fires when the last arm completes; otherwise NextArm picks a fresh band
                    // for the next one.
                    arm++;
                    Audio.AudioManager.PlayUI("pickup", .7f);
                    statusText.text = "<color=#7CFF8A>Glug glug! That arm's full.</color>";
                    if (arm >= arms)
                    {
                        Win("The cactus has never felt more premium.");
                        return;
                    }
                    NextArm();
                }
            }
        }

        // Bot: pump until projected level (fill + coast distance) reaches
        // the middle of the band, then let go and watch the level settle in.
        public override IEnumerator SolveForTest()
        {
            // Stops once every arm is done or once this game is no longer the active minigame.
            while (arm < arms && Active == (MinigameBase)this)
            {
                float target = (bandLo + bandHi) * .5f;
                // Example: target .6, flow .32 gives Coast .068 plus a .016 margin (a further .05
                // s of flow), so the bot lets go once the level reaches about .516.
                testHold = level + Coast + flow * .05f < target;
                yield return null;
            }
            // Clears the virtual button so a leftover true cannot keep InputHeld reporting a hold.
            testHold = false;
        }
    }
}
