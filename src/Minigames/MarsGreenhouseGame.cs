/*
 * Runs a dosing puzzle in which four pumps each add a fixed 0 to 2 units of three nutrients per
 * press, and the player must bring all three levels to exactly the recipe. NewPuzzle rolls pump
 * mixes and hidden per-pump press counts until the summed recipe passes its checks. BuildUi then
 * draws the bars and pump buttons for that recipe. Dose adds a pump's mix and checks for a win;
 * Flush empties the tank and counts flushes of overshot batches toward a loss. Refresh redraws the
 * bars and remaining allowance from level, recipe and flushes.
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
    /// Mars: hidroponikus tapoldat. Minden pumpa a sajat NITRAT/FOSZFAT/KALIUM
    /// keverekat adagolja. Mindharom savot pontosan a celvonalig kell tolteni;
    /// tulloveskor FLUSH kell, es <see cref="MaxFlushes"/> (nehezsegtol fuggoen 6 vagy 3)
    /// elrontott adag flusholasanal a jatek elveszik.
    /// </summary>
    public class MarsGreenhouseGame : PuzzleGame
    {
        /// <summary>
        /// Nutrient index k is shared by NutColors, the second index of pump, recipe, level and the
        /// bar widgets.
        /// </summary>
        static readonly string[] Nutrients = { "NITRATE", "PHOSPHATE", "POTASH" };
        static readonly Color[] NutColors =
        {
            new Color(0.4f, 0.75f, 1), new Color(1f, 0.75f, 0.3f), new Color(0.55f, 1f, 0.45f)
        };
        static readonly string[] PumpNames = { "PUMP A", "PUMP B", "PUMP C", "PUMP D" };
        const float BarH = 380f;

        /// <summary>
        /// pump[p, k] is the number of units of nutrient k that pump p adds per press.
        /// </summary>
        int[,] pump = new int[4,3];
        /// <summary>
        /// The press counts that generated recipe, kept so SolveForTest can replay a known
        /// solution.
        /// </summary>
        int[] counts = new int[4];
        int[] recipe = new int[3];
        int[] level = new int[3];
        /// <summary>
        /// Value at the top of each bar scale: the largest recipe amount plus 3.
        /// </summary>
        int maxLevel;
        /// <summary>
        /// Counts only flushes of overshot batches, not flushes of partial mixes.
        /// </summary>
        int flushes;

        readonly RectTransform[] barFills = new RectTransform[3];
        readonly Image[] barFillImgs = new Image[3];
        readonly RectTransform[] targets = new RectTransform[3];
        readonly Text[] barTexts = new Text[3];
        readonly Button[] pumps = new Button[4];
        Button flushButton;
        Text infoText;
        RectTransform root;

        public override string Title => "HYDROPONICS FEED";
        public override string Instructions =>
            "Each pump adds its own mix. Fill all three bars to <b>exactly</b> the <color=#C77DFF>MUTAGEN</color> line. Overshoot = FLUSH.";
        protected override Color AccentColor => new Color(0.75f, 0.45f, 1f);
        protected override Vector2 PanelSize => new Vector2(1080, 900);

        int MaxFlushes => difficulty >= 2 ? 3 : 6;

        protected override void Build()
        {
            root = UIFactory.Place(UIFactory.Rect("Feed", panel), new Vector2(0.5f, 0.5f), new Vector2(0, 0), new Vector2(1000, 640));
            infoText = UIFactory.Text("Info", panel, "", 22, TextAnchor.MiddleCenter, new Color(1, 1, 1, 0.75f));
            UIFactory.Place(infoText.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(-250, -290), new Vector2(460, 40));
            flushButton = Btn("Flush", panel, new Vector2(250, -290), new Vector2(220, 56), new Color(0.45f, 0.22f, 0.3f), "FLUSH TANK", Flush, 22);

            NewPuzzle();
        }

        protected override void NewPuzzle()
        {
            if (!root) return;

            // Each pump gets 0 to 2 hidden presses below difficulty 2, and 0 to 3 at 2 and above.
            int maxCountPerPump = difficulty >= 2 ? 3 : 2;

            // Up to 200 rolls; each continue below rejects the current roll.
            for (int t = 0; t < 200; t++)
            {
                // pumpak, legalabb ket nem nulla osszetevovel
                for (int p = 0; p < 4; p++)
                {
                    int nonzero = 0;
                    // The integer Random.Range excludes its upper bound, so each amount is 0, 1 or
                    // 2.
                    for (int k = 0; k < 3; k++) { pump[p, k] = Random.Range(0, 3); if (pump[p, k] > 0) nonzero++; }
                    // Stepping p back rerolls the same pump until at least two of its nutrients
                    // are non-zero.
                    if (nonzero < 2) { p--; continue; }
                }
                // minden pumpa kulonbozo legyen
                bool dup = false;
                for (int a = 0; a < 4; a++)
                    for (int b = a + 1; b < 4; b++)
                        if (pump[a, 0] == pump[b, 0] && pump[a, 1] == pump[b, 1] && pump[a, 2] == pump[b, 2]) dup = true;
                if (dup) continue;

                int rc = 0;
                // At least three pumps must be pressed, so the solution needs a mix of pumps.
                for (int p = 0; p < 4; p++) { counts[p] = Random.Range(0, maxCountPerPump + 1); if (counts[p] > 0) rc++; }
                if (rc < 3) continue;

                for (int k = 0; k < 3; k++)
                {
                    recipe[k] = 0;
                    // Recipe is the per-nutrient sum of amount times presses. Example: A (1,2,0)
                    // pressed twice, B (0,1,1) once and C (2,0,1) once give (4,5,2).
                    for (int p = 0; p < 4; p++) recipe[k] += pump[p, k] * counts[p];
                }
                if (recipe[0] == 0 || recipe[1] == 0 || recipe[2] == 0) continue;

                // egyetlen pumpa tobbszorose ne adja ki a receptet
                bool direct = false;
                // Rejects a recipe that one pump alone could reach with 1 to 6 presses.
                for (int p = 0; p < 4 && !direct; p++)
                    for (int k0 = 1; k0 <= 6; k0++)
                        if (pump[p, 0] * k0 == recipe[0] && pump[p, 1] * k0 == recipe[1] && pump[p, 2] * k0 == recipe[2]) { direct = true; break; }
                if (direct) continue;
                break;
            }

            // Adds headroom so an overshoot still shows as fill above the target line. With recipe
            // (4,5,2), maxLevel is 8.
            maxLevel = Mathf.Max(recipe[0], Mathf.Max(recipe[1], recipe[2])) + 3;
            for (int k = 0; k < 3; k++) level[k] = 0;
            flushes = 0;
            BuildUi();
            Refresh();
            Select(pumps[0]);
        }

        void BuildUi()
        {
            // Removes the previous puzzle's bars and buttons before rebuilding for the new recipe.
            foreach (Transform ch in root) Destroy(ch.gameObject);
            for (int i = 0; i < 3; i++)
            {
                float x = -400f + i * 130f;
                var bar = UIFactory.Image("Bar" + i, root, new Color(0.08f, 0.06f, 0.12f), UIFactory.RoundSprite, true).rectTransform;
                UIFactory.Place(bar, new Vector2(0.5f, 0.5f), new Vector2(x, 20), new Vector2(90, BarH));
                var fill = UIFactory.Image("Fill", bar, NutColors[i]);
                barFillImgs[i] = fill;
                barFills[i] = fill.rectTransform;
                barFills[i].anchorMin = new Vector2(0, 0);
                barFills[i].anchorMax = new Vector2(1, 0);
                barFills[i].pivot = new Vector2(0.5f, 0);
                barFills[i].offsetMin = new Vector2(8, 6);
                barFills[i].offsetMax = new Vector2(-8, 6);
                // One tick per unit of maxLevel, placed at the same heights Refresh uses for the
                // fill.
                for (int t = 1; t < maxLevel; t++)
                {
                    var tick = UIFactory.Image("Tick", bar, new Color(1, 1, 1, 0.18f));
                    tick.raycastTarget = false;
                    UIFactory.Place(tick.rectTransform, new Vector2(0.5f, 0), new Vector2(0, 6 + (BarH - 12) * t / maxLevel), new Vector2(80, 2));
                }
                targets[i] = UIFactory.Image("Target", bar, new Color(0.8f, 0.5f, 1f)).rectTransform;
                UIFactory.Place(targets[i], new Vector2(0.5f, 0), new Vector2(0, 6 + (BarH - 12) * recipe[i] / maxLevel), new Vector2(110, 6));
                UIFactory.Place(UIFactory.Text("Name", root, Nutrients[i], 18, TextAnchor.MiddleCenter, NutColors[i]).rectTransform,
                    new Vector2(0.5f, 0.5f), new Vector2(x, -(BarH / 2 + 2)), new Vector2(130, 30));
                barTexts[i] = UIFactory.Text("Value", root, "", 26, TextAnchor.MiddleCenter, Color.white);
                UIFactory.Place(barTexts[i].rectTransform, new Vector2(0.5f, 0.5f), new Vector2(x, BarH / 2 + 44), new Vector2(130, 36));
            }
            var navGrid = new Selectable[2, 3];
            for (int p = 0; p < 4; p++)
            {
                int pp = p;
                // Lays the pumps out in a 2x2 grid: x of 150 or 400, y of 120 or -100.
                var pos = new Vector2(150 + (p % 2) * 250, 120 - (p / 2) * 220);
                pumps[p] = Btn("Pump" + p, root, pos, new Vector2(220, 190), new Color(0.2f, 0.16f, 0.28f), "", () => Dose(pp), 22);
                var lab = Label(pumps[p]);
                if (lab)
                {
                    lab.alignment = TextAnchor.UpperCenter;
                    lab.text = "\n" + PumpNames[p];
                    lab.rectTransform.offsetMax = new Vector2(0, -8);
                }
                for (int k = 0; k < 3; k++)
                {
                    // Draws one pip per unit, stacked downward in the nutrient's column.
                    for (int d = 0; d < pump[p, k]; d++)
                    {
                        var pip = UIFactory.Image("Pip", pumps[p].transform, NutColors[k], UIFactory.CircleSprite, false);
                        pip.raycastTarget = false;
                        UIFactory.Place(pip.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(-60 + k * 60, -10 - d * 34), new Vector2(28, 28));
                    }
                    // A faint dash marks a nutrient that this pump does not add.
                    if (pump[p, k] == 0)
                    {
                        var none = UIFactory.Image("None", pumps[p].transform, new Color(1, 1, 1, 0.2f), null, false);
                        none.raycastTarget = false;
                        UIFactory.Place(none.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(-60 + k * 60, -10), new Vector2(22, 4));
                    }
                }
                // Columns are p % 2 and rows are p / 2. The flush button sits under pump D, and
                // cell [0,2] stays null.
                navGrid[p % 2, p / 2] = pumps[p];
            }
            navGrid[1, 2] = flushButton;
            GridNav(navGrid);
        }

        bool Over()
        {
            for (int k = 0; k < 3; k++) if (level[k] > recipe[k]) return true;
            return false;
        }

        bool Done()
        {
            for (int k = 0; k < 3; k++) if (level[k] != recipe[k]) return false;
            return true;
        }

        void Dose(int p)
        {
            // An overshot batch must be flushed before any further dosing.
            if (Over())
            {
                AudioManager.PlayUI("ui_deny", 0.5f);
                statusText.text = "<color=#FF6666>The batch is ruined - FLUSH the tank first.</color>";
                return;
            }
            // Before this line no level exceeds its recipe, and a pump adds at most 2, so a level
            // reaches at most recipe + 2, which is below maxLevel.
            for (int k = 0; k < 3; k++) level[k] = Mathf.Min(maxLevel, level[k] + pump[p, k]);
            AudioManager.PlayUI("probe_hit", 0.4f);
            Rumble.Pulse(0.12f, 0.25f, 0.06f);
            Refresh();
            // Done is checked after the new levels are drawn, so the winning state is visible.
            if (Done()) Win("MUTAGEN MIX! The potatoes are... growing. A lot.");
            else statusText.text = Over() ? "<color=#FF6666>Overdosed! FLUSH the tank and try again.</color>" : "Glug glug...";
        }

        void Flush()
        {
            // Flushing an empty tank does nothing and costs nothing.
            if (level[0] + level[1] + level[2] <= 0) return;
            // Short-circuit evaluation increments flushes only when a level is over recipe, so
            // emptying a partial mix is free. The flush that brings the count to MaxFlushes ends
            // the game instead of emptying the tank.
            if (Over() && ++flushes >= MaxFlushes)
            {
                statusText.text = "<color=#FF6666>Too many flushes - the colony's water alarm goes off!</color>";
                Finish(false, false);
                return;
            }
            for (int k = 0; k < 3; k++) level[k] = 0;
            AudioManager.PlayUI("ui_back", 0.5f);
            statusText.text = "Tank flushed.";
            Refresh();
        }

        void Refresh()
        {
            for (int k = 0; k < 3; k++)
            {
                barFills[k].sizeDelta = new Vector2(barFills[k].sizeDelta.x, (BarH - 12) * level[k] / maxLevel);
                bool over = level[k] > recipe[k];
                barFillImgs[k].color = over
                    ? UIFactory.Danger
                    : (level[k] == recipe[k] ? Color.Lerp(NutColors[k], Color.white, 0.4f) : NutColors[k]);
                barTexts[k].text = $"{level[k]}<size=18>/{recipe[k]}</size>";
                barTexts[k].color = over ? UIFactory.Danger : (level[k] == recipe[k] ? UIFactory.AlienGreen : Color.white);
            }
            // Subtracts one because the flush that reaches MaxFlushes is the losing one. With
            // MaxFlushes 3 the text reads 2, then 1, then 0, and the next ruined flush ends the
            // game.
            infoText.text = $"Ruined batches allowed: {Mathf.Max(0, MaxFlushes - 1 - flushes)}";
        }

        public override IEnumerator SolveForTest()
        {
            // Empties any partial mix first; if that mix is over recipe, this counts as a ruined
            // flush.
            if (level[0] + level[1] + level[2] > 0) Flush();
            yield return null;
            // Press order does not matter because every contribution is non-negative, so no
            // partial sum exceeds recipe. The final press makes Done true.
            for (int p = 0; p < 4; p++)
                for (int d = 0; d < counts[p]; d++)
                {
                    Dose(p);
                    yield return null;
                }
        }
    }
}
