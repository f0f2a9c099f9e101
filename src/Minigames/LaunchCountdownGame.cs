/*
 * Runs a geared four-wheel countdown puzzle. Build lays out the wheels, the target row, the gears
 * and the +1/-1 buttons, then calls NewPuzzle. NewPuzzle draws gear ratios, start digits and a
 * target, and uses the brute-force Optimum search to set the edit budget. Each button press goes
 * through TurnWheel, which changes the digits, spends one edit and checks for a win or a lockout.
 * Tick eases the wheel pulse started by a turn, and SolveForTest replays Optimum's plan through
 * the buttons.
 */
using System.Collections;
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.UI;
using UnityEngine;
using UnityEngine.UI;

namespace AlienGame.Minigames
{
    /// <summary>
    /// Rewrite the ship's countdown so it shows the alien hold time.
    ///
    /// The countdown is held as four 0-9 wheels. Three gears each link a wheel pair:
    /// turning a wheel also turns the wheel to its right by the gear's ratio.
    /// Every turn costs one edit from a limited budget; running out before matching locks the editor.
    /// </summary>
    public class LaunchCountdownGame : PuzzleGame
    {
        const int Wheels = 4;
        /// <summary>
        /// Horizontal centres of the four wheels. The pairs sit either side of the colon at x = 0.
        /// </summary>
        static readonly float[] WheelX = { -330f, -130f, 130f, 330f };

        int[] digits = new int[Wheels];
        int[] target = new int[Wheels];
        /// <summary>
        /// gear[g] links wheel g to wheel g + 1, so the last wheel drives nothing.
        /// </summary>
        int[] gear = new int[3];
        int movesLeft;
        int optimum;

        UnityEngine.UI.Text[] digitText, targetText, gearText;
        UnityEngine.UI.Image[] wheelImg;
        UnityEngine.UI.Button[] upBtn, downBtn;
        /// <summary>
        /// Pulse strength for each wheel. It is set to 1 on a turned wheel and 0.8 on its geared
        /// neighbour, then eased back to 0 in Tick.
        /// </summary>
        float[] bump = new float[Wheels];
        RectTransform root;
        UnityEngine.UI.Text budgetText;
        /// <summary>
        /// Set once the digits match the target, so later presses and test steps are ignored.
        /// </summary>
        bool done;

        public override string Title => "REWRITE THE COUNTDOWN";
        public override string Instructions =>
            "Set the hold clock to the <color=#7CFF8A>alien time</color>. " +
            "Wheels are geared: turning one also turns the wheel to its <b>right</b>.";
        protected override Color AccentColor => new Color(1f, 0.6f, 0.2f);
        protected override Vector2 PanelSize => new Vector2(1060f, 860f);

        protected override void Build()
        {
            root = UIFactory.Place(UIFactory.Rect("Sequencer", panel), new Vector2(.5f, .5f), Vector2.zero, new Vector2(1000f, 700f));

            UIFactory.Place(UIFactory.Text("TargetLabel", root, "ALIEN HOLD TIME (transmitted by the mothership)", 22, TextAnchor.MiddleCenter,
                new Color(.5f, 1f, .55f)).rectTransform, new Vector2(.5f, .5f), new Vector2(0, 250), new Vector2(800, 30));
            UIFactory.Place(UIFactory.Text("Colon", root, ":", 120, TextAnchor.MiddleCenter, new Color(1f, .55f, .15f)).rectTransform,
                new Vector2(.5f, .5f), new Vector2(0, 40), new Vector2(60, 160));
            UIFactory.Place(UIFactory.Text("TColon", root, ":", 48, TextAnchor.MiddleCenter, new Color(.5f, 1f, .55f)).rectTransform,
                new Vector2(.5f, .5f), new Vector2(0, 200), new Vector2(40, 60));
            UIFactory.Place(UIFactory.Text("TMinus", root, "T-", 60, TextAnchor.MiddleCenter, new Color(1f, .55f, .15f)).rectTransform,
                new Vector2(.5f, .5f), new Vector2(-470, 40), new Vector2(90, 100));

            // The arrays use the literal 4, which must stay equal to Wheels.
            digitText = new UnityEngine.UI.Text[4]; targetText = new UnityEngine.UI.Text[4]; wheelImg = new Image[4];
            upBtn = new Button[4]; downBtn = new Button[4]; gearText = new UnityEngine.UI.Text[3];
            var wheelNud = new Selectable[4, 2];

            for (int i = 0; i < 4; i++)
            {
                // Holds a copy of the index for the click handlers. The loop variable is shared,
                // so without the copy every lambda would see its final value of 4.
                int idx = i;
                float x = WheelX[i];
                targetText[i] = UIFactory.Text("Target" + i, root, "0", 52, TextAnchor.MiddleCenter, new Color(.5f, 1f, .55f));
                UIFactory.Place(targetText[i].rectTransform, new Vector2(.5f, .5f), new Vector2(x, 200), new Vector2(90, 70));

                wheelImg[i] = UIFactory.Image("Wheel" + i, root, new Color(.08f, .06f, .04f), UIFactory.RoundSprite, true);
                UIFactory.Place(wheelImg[i].rectTransform, new Vector2(.5f, .5f), new Vector2(x, 40), new Vector2(128, 190));
                digitText[i] = UIFactory.Text("Digit", wheelImg[i].transform, "0", 130, TextAnchor.MiddleCenter, new Color(1f, .55f, .15f));
                digitText[i].fontStyle = FontStyle.Bold;
                UIFactory.Stretch(digitText[i].rectTransform);

                upBtn[i] = Btn("Up" + i, root, new Vector2(x, -110), new Vector2(120, 64), new Color(.25f, .32f, .42f), "+1",
                    () => TurnWheel(idx, +1), 30);
                downBtn[i] = Btn("Down" + i, root, new Vector2(x, -185), new Vector2(120, 64), new Color(.25f, .32f, .42f), "-1",
                    () => TurnWheel(idx, -1), 30);
                wheelNud[i, 0] = upBtn[i]; wheelNud[i, 1] = downBtn[i];

                // gears between wheel pairs
                if (i < 3)
                {
                    // The middle gear would overlap the colon at (0, 40), so it and its arrow are
                    // placed at x = 0 below the wheels.
                    float gx = (i == 1) ? 0f : (WheelX[i] + WheelX[i + 1]) / 2f;
                    var g = UIFactory.Image("Gear" + i, root, new Color(.95f, .75f, .3f), UIFactory.CircleSprite, false);
                    UIFactory.Place(g.rectTransform, new Vector2(.5f, .5f), new Vector2(gx, (i == 1) ? -60 : 40), new Vector2(64, 64));
                    gearText[i] = UIFactory.Text("Ratio", g.transform, "x1", 30, TextAnchor.MiddleCenter, new Color(.15f, .08f, .02f));
                    gearText[i].fontStyle = FontStyle.Bold;
                    UIFactory.Stretch(gearText[i].rectTransform);
                    UIFactory.Place(UIFactory.Text("Arrow", root, "→", 30, TextAnchor.MiddleCenter, new Color(.85f, .8f, .7f)).rectTransform,
                        new Vector2(.5f, .5f), new Vector2(gx, (i == 1) ? -100 : 0), new Vector2(60, 30));
                }
            }
            GridNav(wheelNud);

            budgetText = UIFactory.Text("Budget", root, "", 26, TextAnchor.MiddleCenter, Color.white);
            UIFactory.Place(budgetText.rectTransform, new Vector2(.5f, .5f), new Vector2(0, -255), new Vector2(800, 36));

            NewPuzzle();
        }

        protected override void NewPuzzle()
        {
            // Returns early until Build has created the UI. Build calls NewPuzzle itself once
            // layout is done.
            if (!root) return;
            done = false;
            for (int attempt = 0; attempt < 100; attempt++)
            {
                // Random.Range over ints excludes the upper bound. Gear 0 is 1-2, or 1-3 on
                // difficulty 2 and above, and gears 1 and 2 can be one higher.
                for (int g = 0; g < 3; g++) gear[g] = Random.Range(1, difficulty >= 2 ? 4 : 3) + (g == 0 ? 0 : Random.Range(0, 2));
                for (int i = 0; i < Wheels; i++) digits[i] = Random.Range(0, 10);
                // Wheels 0 and 2 start between 0 and 5.
                digits[0] = Random.Range(0, 6);
                digits[2] = Random.Range(0, 6);
                var targets = new[] {
                    new[]{0,4,2,0}, new[]{1,3,3,7}, new[]{0,0,4,2}, new[]{5,1,5,1}, new[]{3,1,4,1}
                };
                target = (int[])targets[Random.Range(0, targets.Length)].Clone();
                optimum = Optimum(out _);
                // Keeps a puzzle only when its shortest solution is within the difficulty's
                // window. If all 100 attempts fail, the last one drawn is used.
                if (optimum >= (difficulty >= 2 ? 6 : 4) && optimum <= (difficulty >= 2 ? 22 : 14))
                    break;
            }
            // The budget is the shortest solution plus slack: 12 spare edits normally, 3 on
            // difficulty 2 and above.
            movesLeft = optimum + (difficulty >= 2 ? 3 : 12);

            for (int g = 0; g < 3; g++) gearText[g].text = "x" + gear[g];
            for (int i = 0; i < 4; i++) targetText[i].text = target[i].ToString();
            Select(upBtn[0]);
            if (statusText) statusText.text = "";
            Refresh();
        }

        /// <summary>Brute-force the shortest way to reach the target (used for play and tests).</summary>
        int Optimum(out int[] plan)
        {
            // Tries every net turn count from -9 to 9 for wheels 0-2, 19^3 = 6859 cases. Because
            // turns add mod 10, their order does not matter. A match always exists: wheel 0
            // depends only on n0, and wheels 1 and 2 each have their own turn count besides the
            // gear carry.
            plan = new int[Wheels];
            int best = int.MaxValue;
            var now = new int[Wheels];
            for (int n0 = -9; n0 <= 9; n0++)
            for (int n1 = -9; n1 <= 9; n1++)
            for (int n2 = -9; n2 <= 9; n2++)
            {
                System.Array.Copy(digits, now, Wheels);
                var n = new[] { n0, n1, n2, 0 };
                for (int g = 0; g < 3; g++)
                {
                    now[g] = Mod(now[g] + n[g]);
                    // Each turn of wheel g moves wheel g + 1 by gear[g]. A carry into wheel g + 1
                    // is added before that wheel's own turns are applied.
                    now[g + 1] = Mod(now[g + 1] + n[g] * gear[g]);
                }
                if (now[0] != target[0] || now[1] != target[1] || now[2] != target[2]) continue;
                // Wheel 3 drives nothing, so its count is just the shortest signed distance. For
                // example, last = 7 gives d = -3, and last = 5 gives d = +5.
                int last = Mod(target[3] - now[3]);
                int d = last <= 5 ? last : last - 10;
                int cost = Mathf.Abs(n0) + Mathf.Abs(n1) + Mathf.Abs(n2) + Mathf.Abs(d);
                // Keeps the first cheapest plan. Its entries are net presses per wheel, positive
                // meaning +1.
                if (cost < best) { best = cost; plan = new[] { n0, n1, n2, d }; }
            }
            return best;
        }

        /// <summary>
        /// C# % keeps the sign of the dividend, so 10 is added before the second %. For example, -3
        /// gives (-3 + 10) % 10 = 7.
        /// </summary>
        static int Mod(int v) => (v % 10 + 10) % 10;

        void TurnWheel(int i, int dir)
        {
            if (done) return;
            digits[i] = Mod(digits[i] + dir);
            bump[i] = 1f;
            if (i < 3)
            {
                // Only the wheel directly to the right is carried. The gear does not chain further
                // along.
                digits[i + 1] = Mod(digits[i + 1] + dir * gear[i]);
                bump[i + 1] = .8f;
            }
            // A turn that returns a wheel to its previous value still spends an edit.
            movesLeft--;
            var src = AudioManager.Play2DLocal("ui_tick", .6f);
            // The tick's pitch rises from wheel 0 to wheel 3.
            if (src) src.pitch = .8f + i * .15f;
            Refresh();

            // A win is checked before the budget, so a press that matches on the last edit still
            // wins.
            if (Matches())
            {
                done = true;
                Rumble.Pulse(.3f, .4f, .15f);
                Win($"Countdown rewritten: T-{target[0]}{target[1]}:{target[2]}{target[3]}, alien time. Nobody will notice.");
            }
            else if (movesLeft <= 0)
            {
                // budget gone and still wrong
                statusText.text = "<color=#FF6666>EDIT LOCKOUT - the sequencer sounds the alarm!</color>";
                // done is not set here, so turns after the lockout are still processed unless
                // Finish stops input.
                Finish(false, false);
            }
        }

        bool Matches()
        {
            for (int i = 0; i < Wheels; i++) if (digits[i] != target[i]) return false;
            return true;
        }

        void Refresh()
        {
            for (int i = 0; i < Wheels; i++)
            {
                digitText[i].text = digits[i].ToString();
                bool hit = digits[i] == target[i];
                digitText[i].color = hit ? UIFactory.AlienGreen : new Color(1f, .55f, .15f);
            }
            // The budget turns red at 3 edits or fewer.
            budgetText.text = movesLeft <= 3
                ? $"<color=#FF8866>Edits left before lockout: {movesLeft}</color>"
                : $"Edits left before lockout: {movesLeft}";
        }

        protected override void Tick(float dt)
        {
            for (int i = 0; i < Wheels; i++)
            {
                if (bump[i] <= 0f) { wheelImg[i].rectTransform.localScale = Vector3.one; continue; }
                // The pulse decays at 5 per second, so a full pulse fades in 0.2 s while scaling
                // the wheel by up to 8%.
                bump[i] = Mathf.Max(0f, bump[i] - dt * 5f);
                wheelImg[i].rectTransform.localScale = Vector3.one * (1f + .08f * bump[i]);
            }
        }

        public override IEnumerator SolveForTest()
        {
            // Replans from the current digits and presses through the real buttons so the normal
            // turn logic runs.
            Optimum(out var plan);
            for (int i = 0; i < Wheels && !done; i++)
            {
                int n = Mathf.Abs(plan[i]), dir = plan[i] > 0 ? 1 : -1;
                // Waits one frame after each press and stops as soon as a press completes the
                // match.
                for (int k = 0; k < n && !done; k++) { (dir > 0 ? upBtn[i] : downBtn[i]).onClick.Invoke(); yield return null; }
            }
        }
    }
}
