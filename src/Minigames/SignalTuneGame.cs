/*
 * A tuning puzzle with two or three knobs of seven positions each. Build creates the scope and two
 * fixed rows of dots, then NewPuzzle rolls the targets and starting values and builds one row of
 * buttons and a readout per knob. Each button press goes through Turn, which clamps the value,
 * redraws the player's wave and calls Win once every knob matches its target. Draw turns the knob
 * values into a sine wave. The target wave is drawn once per puzzle, and the player's wave is
 * redrawn after every turn.
 */
using System.Collections;
using System.Collections.Generic;
using AlienGame.Audio;
using AlienGame.UI;
using UnityEngine;
using UnityEngine.UI;

namespace AlienGame.Minigames
{
    // Signal tuner: turn the knobs until your wave lies on top of the target wave.
    public class SignalTuneGame : PuzzleGame
    {
        public override string Title => "SIGNAL TUNER";
        public override string Instructions => "Turn the knobs until your green wave lies exactly on the faint target wave.";
        protected override Color AccentColor => new Color(0.45f, 1f, 0.75f);

        /// <summary>Positions of every knob, 0..Steps-1.</summary>
        private const int Steps = 7;
        private const int Dots = 48;
        private const float ScopeWidth = 640f;
        private static readonly string[] Names = { "FREQ", "AMP", "PHASE" };

        /// <summary>
        /// Reset by NewPuzzle from the difficulty; Tuned, Refresh and Draw all read it.
        /// </summary>
        private int knobs = 2;
        private int[] value, target;
        private Text[] readout;
        private Image[] mine, goal;
        private RectTransform scope;
        private readonly List<GameObject> built = new List<GameObject>();

        protected override void Build()
        {
            var bg = UIFactory.Image("Scope", panel, new Color(0.03f, 0.08f, 0.06f, 1f), UIFactory.RoundSprite, true);
            scope = UIFactory.Place(bg.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, 90f), new Vector2(ScopeWidth + 40f, 280f));
            goal = new Image[Dots];
            mine = new Image[Dots];
            for (int i = 0; i < Dots; i++)
            {
                // The target dots are larger and faint. The player's dots are created after them,
                // so as later siblings they render on top.
                goal[i] = UIFactory.Image("Target" + i, scope, new Color(1f, 1f, 1f, 0.25f), UIFactory.CircleSprite);
                goal[i].rectTransform.sizeDelta = new Vector2(14f, 14f);
                mine[i] = UIFactory.Image("Wave" + i, scope, AccentColor, UIFactory.CircleSprite);
                mine[i].rectTransform.sizeDelta = new Vector2(9f, 9f);
            }
            NewPuzzle();
        }

        protected override void NewPuzzle()
        {
            // Configure can run before Build; the scope is needed to lay anything out.
            if (!scope) return;
            // Only the per-puzzle buttons and readouts are torn down; the scope and its dots from
            // Build are reused.
            foreach (var g in built) if (g) Destroy(g);
            built.Clear();

            // Difficulty 0 or 1 gives FREQ and AMP; 2 or more adds PHASE. Knob k is labelled
            // Names[k].
            knobs = difficulty >= 2 ? 3 : 2;
            value = new int[knobs];
            target = new int[knobs];
            readout = new Text[knobs];
            // Column 0 holds the minus buttons and column 1 the plus buttons, one row per knob,
            // for GridNav.
            var grid = new Selectable[2, knobs];
            for (int k = 0; k < knobs; k++)
            {
                target[k] = Random.Range(0, Steps);
                // Every knob starts away from its target, so nothing is solved at the start.
                do value[k] = Random.Range(0, Steps); while (value[k] == target[k]);

                // A fresh copy for each pass, because the button lambdas would otherwise all share
                // the loop variable k.
                int knob = k;
                // Rows sit 80 px apart: knob 0 at -90, knob 1 at -170, knob 2 at -250.
                float y = -90f - k * 80f;
                var down = Btn("Down" + k, panel, new Vector2(-170f, y), new Vector2(90f, 60f), new Color(0.2f, 0.35f, 0.3f), "-", () => Turn(knob, -1), 34);
                var up = Btn("Up" + k, panel, new Vector2(170f, y), new Vector2(90f, 60f), new Color(0.2f, 0.35f, 0.3f), "+", () => Turn(knob, 1), 34);
                readout[k] = UIFactory.Text("Knob" + k, panel, "", 28, TextAnchor.MiddleCenter, AccentColor);
                UIFactory.Place(readout[k].rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, y), new Vector2(240f, 60f));
                grid[0, k] = down; grid[1, k] = up;
                built.Add(down.gameObject); built.Add(up.gameObject); built.Add(readout[k].gameObject);
            }
            GridNav(grid);
            Draw(goal, target);
            Refresh();
            Select(grid[1, 0]);
        }

        private void Turn(int knob, int dir)
        {
            // Pressing past either end leaves the value at 0 or 6, but the tick and the redraw
            // still happen.
            value[knob] = Mathf.Clamp(value[knob] + dir, 0, Steps - 1);
            AudioManager.PlayUI("ui_tick", 0.5f);
            Refresh();
            if (Tuned()) Win("Signal locked - you're on the air!");
        }

        private bool Tuned()
        {
            for (int k = 0; k < knobs; k++) if (value[k] != target[k]) return false;
            return true;
        }

        private void Refresh()
        {
            for (int k = 0; k < knobs; k++)
                readout[k].text = Names[k] + "  " + new string('|', value[k] + 1);
            Draw(mine, value);
        }

        /// <summary>Lays a row of dots along the wave the knob values describe.</summary>
        private void Draw(Image[] dots, int[] v)
        {
            // Frequency runs from 1 to 4 cycles across the scope, amplitude from 30 to 120 px and
            // phase in eighths of a cycle; without a phase knob the phase is 0.
            float cycles = 1f + v[0] * 0.5f;
            float amp = 30f + v[1] * 15f;
            float phase = knobs > 2 ? v[2] * Mathf.PI / 4f : 0f;
            for (int i = 0; i < Dots; i++)
            {
                // x runs from 0 to 1 across the 48 dots, which places dot 0 at -320 px and dot 47
                // at +320 px.
                float x = i / (Dots - 1f);
                float y = amp * Mathf.Sin(x * cycles * 2f * Mathf.PI + phase);
                UIFactory.Place(dots[i].rectTransform, new Vector2(0.5f, 0.5f),
                    new Vector2((x - 0.5f) * ScopeWidth, y), dots[i].rectTransform.sizeDelta);
            }
        }

        public override IEnumerator SolveForTest()
        {
            // One click per frame toward each knob's target.
            for (int k = 0; k < knobs; k++)
                while (value[k] != target[k] && !Tuned())
                {
                    Turn(k, value[k] < target[k] ? 1 : -1);
                    yield return null;
                }
        }
    }
}
