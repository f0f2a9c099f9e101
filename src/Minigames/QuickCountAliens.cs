/*
 * Runs a counting puzzle. NewCrowd scatters a shuffled crowd of aliens, some in a target colour
 * and the rest in other colours. It then asks how many target-coloured aliens there are and fills
 * four sorted answer buttons. Tick moves hard-mode aliens around the field, bouncing them off its
 * edges, and maps keys 1 to 4 onto the answer buttons. Pick checks the chosen value against count:
 * a right answer advances the round and a wrong one adds a strike, and either deals a fresh crowd
 * unless the game has ended. Two right answers win and three strikes lose; strikes carry over
 * between crowds.
 */
using System.Collections.Generic;
using System.Collections;
using AlienGame.Audio;
using AlienGame.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace AlienGame.Minigames
{
    /// <summary>Count the aliens of a given colour - in a wobbling crowd.</summary>
    public class QuickCountAliens : PuzzleGame
    {
        /// <summary>
        /// ColorNames and Colors are parallel, indexed by the same target colour.
        /// </summary>
        private static readonly string[] ColorNames = { "GREEN", "PINK", "BLUE", "ORANGE", "PURPLE" };
        private static readonly Color[] Colors = { new Color(0.4f,0.95f,0.4f), new Color(1f,0.5f,0.75f), new Color(0.35f,0.6f,1f), new Color(1f,0.6f,0.2f), new Color(0.65f,0.4f,1f) };
        /// <summary>
        /// Width and height of the area alien centres may occupy, centred on the field's origin;
        /// the drawn field is 40 units larger each way.
        /// </summary>
        private static readonly Vector2 Field = new Vector2(900f, 400f);
        private const int MaxStrikes = 3;
        private const int RoundsNeeded = 2;

        public override string Title => "HEADCOUNT";
        public override string Instructions => "Roll call! Count the aliens of the colour asked for and pick the right number.";
        protected override Color AccentColor => new Color(0.6f, 1f, 0.5f);
        protected override Vector2 PanelSize => new Vector2(1000, 860);

        private RectTransform field;
        private readonly List<RectTransform> crowd = new List<RectTransform>();
        private readonly List<Vector2> vel = new List<Vector2>();
        private Text question;
        /// <summary>
        /// values[i] is the number shown on answers[i]; Pick compares it with count.
        /// </summary>
        private readonly Button[] answers = new Button[4];
        private readonly int[] values = new int[4];
        private Image[] pips;
        /// <summary>
        /// count is the number of target-coloured aliens in the current crowd; round counts right
        /// answers.
        /// </summary>
        private int count, round, strikes;
        private bool over;

        protected override void Build()
        {
            field = UI.UIFactory.Place(UI.UIFactory.Image("Field", panel, new Color(0.08f, 0.14f, 0.1f), UI.UIFactory.RoundSprite).rectTransform,
                new Vector2(0.5f, 0.5f), new Vector2(0, 30), Field + new Vector2(40, 40));
            question = UI.UIFactory.Text("Question", panel, "", 32, TextAnchor.MiddleCenter, Color.white);
            UI.UIFactory.Place(question.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(-60, 285), new Vector2(700, 44));
            var grid = new Selectable[4, 1];
            for (int i = 0; i < 4; i++)
            {
                int idx = i;
                // Buttons sit at x -255, -85, 85 and 255, forming one row of four in the
                // navigation grid.
                answers[i] = Btn("Answer" + i, panel, new Vector2((i - 1.5f) * 170f, -260f), new Vector2(150, 90), new Color(0.22f, 0.3f, 0.4f), "", () => Pick(idx), 46);
                grid[i, 0] = answers[i];
            }
            GridNav(grid);
            NewPuzzle();
        }

        protected override void NewPuzzle()
        {
            // Skips the call until Build has created the field.
            if (!field) return;
            // Resets the score for a whole new game; NewCrowd on its own keeps round and strikes.
            round = 0; strikes = 0; over = false;
            pips = QuickKit.Pips(panel, 3, new Vector2(390, 285), pips);
            NewCrowd();
            Select(answers[0]);
        }

        private void NewCrowd()
        {
            // Old aliens are destroyed and the velocity list is cleared so crowd and vel stay
            // index-aligned.
            foreach (var c in crowd) if (c) Destroy(c.gameObject);
            crowd.Clear(); vel.Clear();
            bool hard = difficulty >= 2;
            int target = Random.Range(0, Colors.Length);
            // Integer Random.Range excludes its upper bound, so hard mode gives 5 to 9 target
            // aliens and easy mode 3 to 7.
            count = hard ? Random.Range(5, 10) : Random.Range(3, 8);
            // Distractor count: other colours.
            int others = hard ? Random.Range(9, 13) : Random.Range(6, 9);
            var types = new List<int>();
            for (int i = 0; i < count; i++) types.Add(target);
            for (int i = 0; i < others; i++)
            {
                int c; do { c = Random.Range(0, Colors.Length); } while (c == target);
                types.Add(c);
            }
            QuickKit.Shuffle(types);
            float size = hard ? 78f : 90f;
            var spots = new List<Vector2>();
            foreach (int t in types)
            {
                // Random non-overlapping position inside the field.
                Vector2 p = Vector2.zero;
                // Tries up to 200 random candidates, rejecting one whose centre lies within about
                // 1.025 sizes of an earlier alien (squared distance under 1.05 times size
                // squared). If every try fails, the last candidate is kept anyway.
                for (int tries = 0; tries < 200; tries++)
                {
                    // The range keeps the whole alien inside Field: with size 90 the centre x lies
                    // in -405 to 405 and y in -155 to 155.
                    p = new Vector2(Random.Range(-Field.x / 2 + size / 2, Field.x / 2 - size / 2),
                                    Random.Range(-Field.y / 2 + size / 2, Field.y / 2 - size / 2));
                    bool ok = true;
                    foreach (var sp in spots) { float d2 = (sp - p).sqrMagnitude; if (d2 < size * size * 1.05f) { ok = false; break; } }
                    if (ok) break;
                }
                spots.Add(p);
                var look = new QuickKit.AlienLook
                {
                    body = Colors[t],
                    eyes = Random.Range(1, 4),
                    antennae = Random.value < 0.5f,
                    smile = Random.value < 0.6f,
                    eyeScale = 1f,
                    tilt = Random.Range(-15f, 15f)
                };
                // A little colour lerp so hard-mode shades blur together.
                if (hard) look.body = Color.Lerp(look.body, Color.gray, Random.Range(0f, 0.25f));
                crowd.Add(QuickKit.Alien(field, p, size, look));
                // Hard-mode aliens get a random direction at 25 to 55 units per second; easy ones
                // stand still.
                vel.Add(hard ? Random.insideUnitCircle.normalized * Random.Range(25f, 55f) : Vector2.zero);
            }
            question.text = $"How many <color=#{ColorUtility.ToHtmlStringRGB(Colors[target])}>{ColorNames[target]}</color> aliens?";
            // Answer options: correct + some wrong, shuffled.
            var opts = new List<int> { count };
            // Wrong options are count plus one of these offsets, kept only when positive and not
            // already present; for example, count 3 can yield 1, 2, 4, 5 or 6.
            int[] offs = { 1, -1, 2, -2, 3 };
            int tries2 = 0;
            while (opts.Count < 4 && tries2++ < 100)
            {
                int v = count + offs[Random.Range(0, offs.Length)];
                if (v > 0 && !opts.Contains(v)) opts.Add(v);
            }
            // Ascending order means the correct answer's button position depends on which offsets
            // were drawn.
            opts.Sort();
            for (int i = 0; i < 4; i++) { values[i] = opts[i]; Label(answers[i]).text = opts[i].ToString(); }
        }

        protected override void Tick(float dt)
        {
            // Wander.
            for (int i = 0; i < crowd.Count; i++)
            {
                // Destroyed or stationary aliens are skipped; wandering continues even after the
                // game is over.
                if (!crowd[i] || vel[i] == Vector2.zero) continue;
                Vector2 p = crowd[i].anchoredPosition + vel[i] * dt;
                Vector2 v = vel[i];
                float half = crowd[i].sizeDelta.x / 2f;
                // Crossing an edge flips that velocity component and clamps the position back
                // inside, so the alien bounces; half uses the alien's width for both axes.
                if (Mathf.Abs(p.x) > Field.x / 2 - half) { v.x = -v.x; p.x = Mathf.Clamp(p.x, -Field.x / 2 + half, Field.x / 2 - half); }
                if (Mathf.Abs(p.y) > Field.y / 2 - half) { v.y = -v.y; p.y = Mathf.Clamp(p.y, -Field.y / 2 + half, Field.y / 2 - half); }
                vel[i] = v;
                crowd[i].anchoredPosition = p;
            }
            if (over) return;
            var kb = Keyboard.current;
            if (kb == null) return;
            // Keys 1 to 4, on the number row or the numpad, pick answers 0 to 3; returning after a
            // hit allows only one pick per frame.
            if (kb.digit1Key.wasPressedThisFrame || kb.numpad1Key.wasPressedThisFrame) { Pick(0); return; }
            if (kb.digit2Key.wasPressedThisFrame || kb.numpad2Key.wasPressedThisFrame) { Pick(1); return; }
            if (kb.digit3Key.wasPressedThisFrame || kb.numpad3Key.wasPressedThisFrame) { Pick(2); return; }
            if (kb.digit4Key.wasPressedThisFrame || kb.numpad4Key.wasPressedThisFrame) { Pick(3); return; }
        }

        private void Pick(int i)
        {
            if (over) return;
            if (values[i] == count)
            {
                round++;
                AudioManager.PlayUI("zap", 0.5f);
                Rumble.Pulse(0.15f, 0.35f, 0.08f);
                if (round >= RoundsNeeded) { over = true; Win("Headcount complete. Everyone's accounted for (and abducted)."); }
                else
                {
                    statusText.text = "<color=#7CFF8A>Correct! Next crowd...</color>";
                    // A new crowd replaces the old one after every non-final answer, right or
                    // wrong.
                    NewCrowd();
                }
            }
            else
            {
                strikes++;
                QuickKit.SetPips(pips, strikes);
                AudioManager.PlayUI("ui_deny", 0.6f);
                Rumble.Pulse(0.6f, 0.2f, 0.2f);
                // The third strike loses; otherwise the true count is shown and a fresh crowd
                // follows.
                if (strikes >= MaxStrikes)
                {
                    over = true; statusText.text = $"<color=#FF6666>Wrong - there were {count}. The roll call is a mess!</color>";
                    Finish(false, false);
                }
                else
                {
                    statusText.text = $"<color=#FFAA44>Nope, there were {count}. New crowd...</color>";
                    NewCrowd();
                }
            }
        }

        public override IEnumerator SolveForTest()
        {
            while (!over)
            {
                // Clicks whichever button shows count, then waits two frames before checking over
                // again; stops if no button holds it.
                int idx = System.Array.IndexOf(values, count);
                if (idx < 0) yield break;
                answers[idx].onClick.Invoke();
                yield return null; yield return null;
            }
        }
    }
}
