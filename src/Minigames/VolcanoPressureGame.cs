/*
 * Builds and runs a linear-sum puzzle. A random weight matrix links each valve to the gauges, and
 * a hidden setting of 1..MaxTurns per valve fixes each gauge's target, so every target can be
 * reached. NewPuzzle generates the matrix, targets and tube scales, then rebuilds every board
 * widget. Turn changes one entry of the shared setting array, calls Refresh to redraw from it, and
 * checks every gauge for the win. Reading is the one formula used both for drawing and for the win
 * check, and the done flag set on winning blocks further turns until NewPuzzle clears it.
 */
using System.Collections;
using System.Collections.Generic;
using AlienGame.UI;
using UnityEngine;
using UnityEngine.UI;

namespace AlienGame.Minigames
{
    /// <summary>Turn the valves (+/-, between 0 and MaxTurns turns) so each gauge lands exactly on its red mark.</summary>
    public class VolcanoPressureGame : PuzzleGame
    {
        public override string Title => "PRESSURE REGULATOR";
        public override string Instructions =>
            "Open and close the valves until <b>every gauge</b> sits exactly on its red <color=#FF5040>OVERLOAD</color> mark. " +
            "A valve pushes into every gauge its pipes reach (x2 pipes push double).";

        protected override Color AccentColor => new Color(1f, 0.5f, 0.15f);
        protected override Vector2 PanelSize => new Vector2(1060f, 900f);

        /// <summary>
        /// Three gauges, laid out at x = -260, 0 and 260 by (g - 1) * 260.
        /// </summary>
        const int Gauges = 3;
        /// <summary>
        /// Player settings are clamped to 0..MaxTurns, while hidden solution values are drawn from
        /// 1..MaxTurns.
        /// </summary>
        const int MaxTurns = 4;
        int valves;
        /// <summary>
        /// weight[g, v] is how many units gauge g rises per turn of valve v: 0, 1 or 2.
        /// </summary>
        int[,] weight;
        /// <summary>
        /// setting holds the player's current turns and solution the hidden answer. targetVal is
        /// each gauge's reading at the solution, and maxVal is its reading with every valve at
        /// MaxTurns, used to scale the tube.
        /// </summary>
        int[] setting, solution, targetVal, maxVal;

        RectTransform board;
        Image[] gaugeFill, gaugeMark, gaugeGlow;
        Image[] valveWheel;
        Text[] gaugeText, valveText;
        Button[] plus, minus;
        Text info;
        /// <summary>
        /// Counts only turns that actually changed a valve; presses blocked at a limit are not
        /// counted.
        /// </summary>
        int moves;
        bool done;

        const float GaugeH = 260f;

        protected override void Build()
        {
            board = UIFactory.Place(UIFactory.Image("Board", panel,
                new Color(0.1f, 0.06f, 0.04f), UIFactory.RoundSprite, true).rectTransform,
                new Vector2(0.5f, 0.5f), new Vector2(0f, 10f), new Vector2(940f, 600f));

            info = UIFactory.Text("Info", panel, "", 24, TextAnchor.MiddleCenter, new Color(1f, 1f, 1f, 0.75f));
            UIFactory.Place(info.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, -318f), new Vector2(700f, 36f));
            NewPuzzle();
        }

        protected override void NewPuzzle()
        {
            // NewPuzzle needs the board from Build; if it runs earlier it returns without doing
            // anything.
            if (!board) return;
            // Every gauge, pipe, valve and button of the previous puzzle is a child of board, so
            // this clears them all.
            foreach (Transform t in board) Destroy(t.gameObject);

            // Each gauge is fed by two valves (the main one at weight 1 or 2); retry until every valve feeds some gauge.
            valves = difficulty >= 2 ? 4 : 3;
            weight = new int[Gauges, valves];
            setting = new int[valves];
            solution = new int[valves];
            targetVal = new int[Gauges];
            maxVal = new int[Gauges];
            // If all 100 attempts fail the check, the loop ends and the last matrix generated is
            // used.
            for (int attempt = 0; attempt < 100; attempt++)
            {
                // Each attempt writes only two cells per gauge, so stale cells from a rejected
                // attempt have to be cleared first.
                System.Array.Clear(weight, 0, weight.Length);
                for (int g = 0; g < Gauges; g++)
                {
                    int main = Random.Range(0, valves);
                    int other;
                    // other always differs from main, so each gauge gets two distinct feeding
                    // valves; valves is 3 or 4, so the loop ends.
                    do { other = Random.Range(0, valves); } while (other == main);
                    // Roughly 35% of gauges get a doubled main pipe.
                    weight[g, main] = Random.value < 0.35f ? 2 : 1;
                    weight[g, other] = 1;
                }
                bool everyReached = true;
                for (int v = 0; v < valves; v++)
                {
                    bool used = false;
                    for (int g = 0; g < Gauges; g++) if (weight[g, v] > 0) used = true;
                    if (!used) everyReached = false;
                }
                if (everyReached) break;
            }
            // Integer Random.Range excludes the upper bound, so each valve's answer is
            // 1..MaxTurns.
            for (int v = 0; v < valves; v++) solution[v] = Random.Range(1, MaxTurns + 1);
            for (int g = 0; g < Gauges; g++)
            {
                targetVal[g] = 0; maxVal[g] = 0;
                for (int v = 0; v < valves; v++)
                {
                    // Example: weights {2,1,0} and solution {3,1,4} give target 2*3 + 1*1 = 7 and
                    // max (2+1)*4 = 12.
                    targetVal[g] += weight[g, v] * solution[v];
                    maxVal[g] += weight[g, v] * MaxTurns;
                }
            }

            gaugeFill = new Image[Gauges]; gaugeMark = new Image[Gauges]; gaugeGlow = new Image[Gauges];
            gaugeText = new Text[Gauges];
            valveWheel = new Image[valves]; valveText = new Text[valves];
            plus = new Button[valves]; minus = new Button[valves];

            for (int g = 0; g < Gauges; g++)
            {
                float cx = (g - 1) * 260f;
                var tube = UIFactory.Image("Gauge" + g, board, new Color(0.18f, 0.12f, 0.1f),
                    UIFactory.RoundSprite, true);
                UIFactory.Place(tube.rectTransform, new Vector2(0.5f, 1f), new Vector2(cx, -160f), new Vector2(90f, GaugeH));
                gaugeGlow[g] = UIFactory.Image("Glow", tube.transform, new Color(1f, 0.4f, 0.1f, 0f), UIFactory.RoundSprite, true);
                UIFactory.Stretch(gaugeGlow[g].rectTransform, -8f);
                gaugeFill[g] = UIFactory.Image("Fill", tube.transform, new Color(1f, 0.55f, 0.1f), UIFactory.RoundSprite, true);
                var fr = gaugeFill[g].rectTransform;
                // With the pivot and anchors at the bottom centre, Refresh can grow the fill
                // upward just by changing its height.
                fr.anchorMin = new Vector2(0.5f, 0f); fr.anchorMax = new Vector2(0.5f, 0f); fr.pivot = new Vector2(0.5f, 0f);
                gaugeMark[g] = UIFactory.Image("Overload", tube.transform, new Color(1f, 0.2f, 0.15f), null, false);
                // The red mark sits at the height GaugeY gives the target, which is where the fill
                // top lands when the reading matches.
                UIFactory.Place(gaugeMark[g].rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, GaugeY(g, targetVal[g])),
                    new Vector2(118f, 7f));
                UIFactory.Place(UIFactory.Text("Label", tube.transform, "GAUGE " + (char)('A' + g), 20,
                    TextAnchor.MiddleCenter, new Color(1f, 0.8f, 0.6f)).rectTransform,
                    new Vector2(0.5f, 1f), new Vector2(0f, 18f), new Vector2(160f, 30f));
                gaugeText[g] = UIFactory.Text("Value", tube.transform, "", 22, TextAnchor.MiddleLeft, Color.white);
                UIFactory.Place(gaugeText[g].rectTransform, new Vector2(1f, 0.5f), new Vector2(70f, 0f), new Vector2(110f, 30f));
            }

            for (int v = 0; v < valves; v++)
            {
                // This copy lets each button's lambda capture its own valve index instead of the
                // shared loop variable.
                int iv = v;
                // Centres the valve row: 3 valves sit at -210, 0, 210, and 4 valves at -315, -105,
                // 105, 315.
                float cx = (v - (valves - 1) / 2f) * 210f;
                Vector2 vpos = new Vector2(cx, -150f);
                // pipes from this valve up to its gauges
                for (int g = 0; g < Gauges; g++)
                {
                    if (weight[g, v] == 0) continue;
                    // The pipe's x matches the gauge tube's x, because GaugeH and the tube spacing
                    // are both 260.
                    Vector2 gpos = new Vector2((g - 1) * GaugeH, 10f);
                    Pipe(vpos + new Vector2(0f, 40f), gpos, weight[g, v]);
                }
                valveWheel[v] = UIFactory.Image("Valve" + v, board, new Color(0.85f, 0.2f, 0.12f), UIFactory.RingSprite, false);
                UIFactory.Place(valveWheel[v].rectTransform, new Vector2(0.5f, 0.5f), vpos, new Vector2(80f, 80f));
                UIFactory.Place(UIFactory.Image("Spoke", valveWheel[v].transform, new Color(0.85f, 0.2f, 0.12f), null, false).rectTransform,
                    new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(70f, 8f));
                UIFactory.Place(UIFactory.Image("Spoke2", valveWheel[v].transform, new Color(0.85f, 0.2f, 0.12f), null, false).rectTransform,
                    new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(8f, 70f));
                valveText[v] = UIFactory.Text("Turns", board, "", 22, TextAnchor.MiddleCenter, Color.white);
                UIFactory.Place(valveText[v].rectTransform, new Vector2(0.5f, 0.5f), vpos + new Vector2(0f, -56f), new Vector2(160f, 28f));
                minus[v] = Btn("Minus" + v, board, vpos + new Vector2(-48f, -98f), new Vector2(80f, 50f),
                    new Color(0.3f, 0.22f, 0.2f), "-", () => Turn(iv, -1), 34);
                plus[v] = Btn("Plus" + v, board, vpos + new Vector2(48f, -98f), new Vector2(80f, 50f),
                    new Color(0.55f, 0.28f, 0.12f), "+", () => Turn(iv, 1), 34);
            }
            // nav grid: each valve's minus button followed by its plus button
            var grid = new Selectable[valves * 2, 1];
            for (int v = 0; v < valves; v++)
            {
                // Minus goes at index 2v and plus at 2v + 1, in valve order.
                grid[v * 2, 0] = minus[v]; grid[v * 2 + 1, 0] = plus[v];
            }
            GridNav(grid);
            // setting comes from a fresh array and so starts at zero; moves and done are reset
            // here.
            moves = 0; done = false;
            Refresh();
            Select(plus[0]);
        }

        /// <summary>
        /// Maps a value from 0..maxVal onto 12..GaugeH-12 of the tube. Max(1, …) avoids dividing by
        /// zero for a gauge with no weights. Example: maxVal 12 and value 7 give 12 + 236*7/12 ≈
        /// 149.7.
        /// </summary>
        float GaugeY(int g, int value) => 12f + (GaugeH - 24f) * value / Mathf.Max(1, maxVal[g]);

        void Pipe(Vector2 from, Vector2 to, int w)
        {
            // Draws a straight pipe as a rectangle centred at the midpoint, as long as the
            // distance, and rotated to the angle of the from-to vector.
            Vector2 d = to - from;
            var pipe = UIFactory.Image("Pipe", board, w > 1 ? new Color(1f, 0.55f, 0.15f, 0.9f) : new Color(0.6f, 0.45f, 0.35f, 0.85f),
                null, false);
            UIFactory.Place(pipe.rectTransform, new Vector2(0.5f, 0.5f), (from + to) / 2f, new Vector2(d.magnitude, w > 1 ? 12 : 7));
            pipe.rectTransform.localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
            // UI siblings draw in order, so moving the pipe to the front of the board's children
            // renders it behind the gauges and valves.
            pipe.transform.SetAsFirstSibling();
            // Double-weight pipes are thicker and brighter, and get an x2 label 30% of the way
            // from the valve end.
            if (w > 1)
                UIFactory.Place(UIFactory.Text("x2", board, "x2", 20, TextAnchor.MiddleCenter, new Color(1f, 0.8f, 0.4f))
                    .rectTransform, new Vector2(0.5f, 0.5f), from + d * 0.3f + new Vector2(18f, 0f), new Vector2(40f, 26f));
        }

        /// <summary>
        /// Weighted sum of the current settings, the same sum that defined targetVal.
        /// </summary>
        int Reading(int g)
        {
            int s = 0;
            for (int v = 0; v < valves; v++) s += weight[g, v] * setting[v];
            return s;
        }

        void Turn(int v, int dir)
        {
            if (done) return;
            // If clamping leaves the value unchanged, the valve is already at 0 or MaxTurns. The
            // deny sound plays and nothing else changes.
            int ns = Mathf.Clamp(setting[v] + dir, 0, MaxTurns);
            if (ns == setting[v]) { Audio.AudioManager.PlayUI("ui_deny", 0.4f); return; }
            setting[v] = ns;
            moves++;
            Audio.AudioManager.PlayUI("ui_rotate", 0.5f);
            Refresh();
            bool all = true;
            // Any setting that matches every target wins, not only the generated solution.
            for (int g = 0; g < Gauges; g++) if (Reading(g) != targetVal[g]) all = false;
            if (all) { done = true; Win("Every gauge in the red! The magma pump is going critical..."); }
        }

        void Refresh()
        {
            int reached = 0;
            for (int g = 0; g < Gauges; g++)
            {
                int r = Reading(g);
                // The fill's bottom sits at 6 and its height is GaugeY - 6, so its top lands on
                // GaugeY. The minimum of 4 keeps a sliver visible at zero.
                gaugeFill[g].rectTransform.anchoredPosition = new Vector2(0f, 6f);
                gaugeFill[g].rectTransform.sizeDelta = new Vector2(56f, Mathf.Max(4f, GaugeY(g, r) - 6f));
                bool ok = r == targetVal[g];
                if (ok) reached++;
                // Red-orange on target, pale yellow above the target, orange below it.
                gaugeFill[g].color = ok ? new Color(1f, 0.25f, 0.12f)      // in the red = OVERLOAD
                                        : (r > targetVal[g] ? new Color(1f, 0.85f, 0.3f) : new Color(1f, 0.55f, 0.1f));
                gaugeGlow[g].color = new Color(1f, 0.3f, 0.1f, ok ? 0.6f : 0f);
                gaugeText[g].text = ok ? "<color=#FF6040>MAX!</color>" : (r > targetVal[g] ? "too high" : "");
            }
            for (int v = 0; v < valves; v++)
            {
                valveText[v].text = $"VALVE {v + 1}: {setting[v]}/{MaxTurns}";
                // The wheel turns 40 degrees clockwise per turn, so MaxTurns shows as 160 degrees.
                valveWheel[v].rectTransform.localRotation = Quaternion.Euler(0, 0, -setting[v] * 40f);
            }
            info.text = $"Valve turns: {moves}    Gauges on OVERLOAD: {reached}/{Gauges}";
        }

        public override IEnumerator SolveForTest()
        {
            // Walks each valve to its solution one turn per frame. It stops as soon as done is
            // set, which can happen before later valves are reached if another combination also
            // matches.
            for (int v = 0; v < valves && !done; v++)
            {
                while (!done && setting[v] < solution[v]) { Turn(v, 1); yield return null; }
                while (!done && setting[v] > solution[v]) { Turn(v, -1); yield return null; }
            }
        }
    }
}
