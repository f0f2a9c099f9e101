/*
 * Runs a paint-matching puzzle: NewPuzzle generates a hidden recipe of drop counts per dye, paints
 * the saucer hull with the colour of that recipe and rebuilds one button per dye plus a tip-out
 * button. AddDrop adds drops until the bucket holds exactly total drops, then compares counts with
 * the recipe. A wrong full bucket starts tipTimer, which Tick counts down before emptying the mix.
 * Mix turns any count array into a colour, and Refresh redraws the bucket colour, fill text and
 * drop icons from the current mix.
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
    /// <summary>
    /// SAUCER PAINT SHOP - repaint the saucer by mixing paint drops in a bucket.
    /// Red, yellow and blue (plus white on harder levels) mix like ink:
    /// red+yellow=orange, yellow+blue=green, red+blue=violet, white lightens.
    /// Match the target swatch EXACTLY - wrong mix = tip out and retry.
    /// </summary>
    public class QuickColorMix : PuzzleGame
    {
        /// <summary>
        /// Names and DropColors share indices: 0 red, 1 yellow, 2 blue, 3 white, which is only
        /// offered on harder levels.
        /// </summary>
        private static readonly string[] Names = { "RED", "YELLOW", "BLUE", "WHITE" };
        private static readonly Color[] DropColors =
        {
            new Color(0.90f, 0.12f, 0.12f), new Color(1.0f, 0.88f, 0.10f),
            new Color(0.15f, 0.35f, 0.95f), Color.white
        };

        /// <summary>
        /// Number of dye buttons in play (3 or 4); recipe and mix are both this long.
        /// </summary>
        private int dyes;
        /// <summary>
        /// Exact number of drops the bucket holds; the mix is judged only once it reaches this
        /// count.
        /// </summary>
        private int total;
        private int[] recipe;
        private int[] mix;
        private readonly List<Button> paintButtons = new List<Button>();
        private Button flushButton;
        private Image targetSwatch, mixSwatch;
        private RectTransform dropRow, controls;
        private Text fillText;
        /// <summary>
        /// Seconds left before a wrong full bucket is emptied; while positive, AddDrop refuses new
        /// drops.
        /// </summary>
        private float tipTimer;
        private bool over;

        public override string Title => "SAUCER PAINT SHOP";
        public override string Instructions =>
            "Mix paint drops to match the saucer's colour. The bucket fits exactly enough drops.";
        protected override Color AccentColor => new Color(1f, 0.6f, 0.85f);
        protected override Vector2 PanelSize => new Vector2(1000, 820);

        protected override void Build()
        {
            // the saucer to paint
            RectTransform saucer = UIFactory.Place(UIFactory.Rect("Saucer", panel),
                new Vector2(0.5f, 0.5f), new Vector2(-220, 70), new Vector2(320, 240));
            QuickKit.Circle(saucer, new Vector2(0, 30), new Vector2(130, 110), new Color(0.6f, 0.9f, 1f, 0.8f), "Dome");
            // The hull image doubles as the target swatch, so its colour is what the player must
            // match.
            targetSwatch = QuickKit.Circle(saucer, new Vector2(0, -10), new Vector2(300, 90), Color.white, "Hull");
            for (int i = 0; i < 5; i++)
                QuickKit.Circle(targetSwatch.transform, new Vector2((i - 2) * 50, -14), new Vector2(18, 18), new Color(1, 1, 0.7f), "Light");
            UIFactory.Place(UIFactory.Text("TargetLabel", panel, "TARGET", 24, TextAnchor.MiddleCenter,
                new Color(1, 1, 1, 0.7f)).rectTransform, new Vector2(0.5f, 0.5f),
                new Vector2(-220, -70), new Vector2(300, 30));

            // the bucket
            Image bucket = UIFactory.Image("Bucket", panel, new Color(0.55f, 0.58f, 0.65f),
                UIFactory.RoundSprite, true);
            UIFactory.Place(bucket.rectTransform, new Vector2(0.5f, 0.5f),
                new Vector2(220, 50), new Vector2(220, 200));
            mixSwatch = QuickKit.Circle(bucket.transform, new Vector2(0, 70), new Vector2(190, 70),
                new Color(0.2f, 0.2f, 0.22f), "Paint");
            fillText = UIFactory.Text("Fill", bucket.transform, "", 24, TextAnchor.MiddleCenter,
                new Color(0.1f, 0.1f, 0.15f));
            UIFactory.Place(fillText.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, -30), new Vector2(200, 40));
            UIFactory.Place(UIFactory.Text("MixLabel", panel, "YOUR MIX", 24, TextAnchor.MiddleCenter,
                new Color(1, 1, 1, 0.7f)).rectTransform, new Vector2(0.5f, 0.5f),
                new Vector2(220, -70), new Vector2(300, 30));

            // drops added so far
            dropRow = UIFactory.Place(UIFactory.Rect("Drops", panel), new Vector2(0.5f, 0.5f),
                new Vector2(220, 180), new Vector2(300, 30));

            // controls
            controls = UIFactory.Place(UIFactory.Rect("Controls", panel), new Vector2(0.5f, 0.5f),
                new Vector2(0, -200), new Vector2(940, 110));

            NewPuzzle();
        }

        protected override void NewPuzzle()
        {
            // Build has not run yet, so the controls area does not exist.
            if (!controls) return;
            // clear last round's controls
            foreach (Button b in paintButtons) if (b) Destroy(b.gameObject);
            paintButtons.Clear();
            if (flushButton) Destroy(flushButton.gameObject);

            over = false;
            // Hard levels add white and use 3-4 drops; easier ones use red, yellow and blue with
            // 2-3 drops.
            dyes = difficulty >= 2 ? 4 : 3;
            int mind = difficulty >= 2 ? 3 : 2;
            int maxd = difficulty >= 2 ? 4 : 3;

            // build a recipe; keep it to 2+ distinct dyes in lowest terms
            do
            {
                // Mix depends only on ratios, so 2 red + 2 yellow would look the same as 1 + 1;
                // rejecting a common factor above 1 keeps the target in lowest terms, and at least
                // two dyes keeps it a real mix.
                total = Random.Range(mind, maxd + 1);
                recipe = new int[dyes];
                for (int k = 0; k < total; k++)
                {
                    // White (index 3) can only come from the first drop, with 60% chance on hard;
                    // other drops draw from indices 0-2 because the upper bound of Random.Range is
                    // exclusive.
                    int pick = (k == 0 && difficulty >= 2 && Random.value < 0.6f) ? 3 : Random.Range(0, 3);
                    recipe[pick]++;
                }
            } while (Kinds(recipe) < 2 || Gcd(recipe) > 1);

            mix = new int[dyes];
            ((Graphic)targetSwatch).color = Mix(recipe);

            Selectable[,] grid = new Selectable[dyes + 1, 1];
            // Splits 860 pixels into dyes + 1 slots centred on zero: with 3 dyes the step is 215,
            // the paints sit at -322.5, -107.5 and 107.5, and TIP OUT sits at 322.5.
            float step = 860f / (dyes + 1);
            for (int i = 0; i < dyes; i++)
            {
                int idx = i;
                Button b = Btn("Paint" + i, controls, new Vector2((i - dyes / 2f) * step, 0), new Vector2(step - 20, 100),
                    DropColors[i] * new Color(0.75f, 0.75f, 0.75f, 1f), Names[i], () => AddDrop(idx), 26);
                // Yellow and white buttons are light, so their labels switch to dark text.
                if (i == 1 || i == 3) ((Graphic)Label(b)).color = new Color(0.15f, 0.12f, 0.05f);
                paintButtons.Add(b);
                grid[i, 0] = b;
            }
            flushButton = Btn("Flush", controls, new Vector2((dyes - dyes / 2f) * step, 0), new Vector2(step - 20, 100),
                new Color(0.35f, 0.3f, 0.4f), "TIP OUT", Flush, 24);
            grid[dyes, 0] = flushButton;
            GridNav(grid);
            Select(paintButtons[0]);
            statusText.text = "";
            Refresh();
        }

        private static int Kinds(int[] r) { int c = 0; foreach (int v in r) if (v > 0) c++; return c; }
        /// <summary>
        /// Folds Euclid's algorithm over the array starting from 0; zero entries leave it
        /// unchanged, so [2, 0, 2] gives 2.
        /// </summary>
        private static int Gcd(int[] r)
        {
            int g = 0;
            foreach (int v in r) { int a = g, b = v; while (b != 0) { int t = b; b = a % b; a = t; } g = a; }
            return g;
        }
        private static int Sum(int[] r) { int s = 0; foreach (int v in r) s += v; return s; }

        private static Color Mix(int[] r)
        {
            int tot = Sum(r);
            // An empty bucket shows the same dark grey the paint swatch starts with.
            if (tot == 0) return new Color(0.2f, 0.2f, 0.22f);
            int mm = Mathf.Max(r[0], Mathf.Max(r[1], r[2]));
            // Only white drops are present, so the result is pure white.
            if (mm == 0) return Color.white;
            // Counts are scaled by the largest primary count, so each weight runs from 0 to 1 and
            // the colour depends only on proportions.
            float a = r[0] / (float)mm, b = r[1] / (float)mm, c = r[2] / (float)mm;
            Color c000 = Color.white, c100 = new Color(1, 0, 0);
            Color c010 = new Color(1f, 1f, 0), c110 = new Color(1f, 0.5f, 0);
            Color c001 = new Color(0.163f, 0.373f, 0.6f), c101 = new Color(0.5f, 0, 0.5f);
            Color c011 = new Color(0f, 0.66f, 0.2f), c111 = new Color(0.2f, 0.094f, 0);
            // Trilinear blend across the corners of a red-yellow-blue cube. Example: 1 red + 1
            // yellow gives a = b = 1 and c = 0, which lands on the orange corner (1, 0.5, 0).
            Color back = Color.Lerp(Color.Lerp(c000, c100, a), Color.Lerp(c010, c110, a), b);
            Color front = Color.Lerp(Color.Lerp(c001, c101, a), Color.Lerp(c011, c111, a), b);
            Color col = Color.Lerp(back, front, c);
            // White lightens by 85% of its share of all drops; 1 white in 3 drops blends about 28%
            // toward white.
            if (r.Length > 3 && r[3] > 0)
                col = Color.Lerp(col, Color.white, (r[3] / (float)tot) * 0.85f);
            col.a = 1f;
            return col;
        }

        private void AddDrop(int i)
        {
            // Drops are ignored after a win or while a wrong mix waits to be tipped out.
            if (over || tipTimer > 0) return;
            if (Sum(mix) >= total) return;
            mix[i]++;
            AudioManager.PlayUI("impact_soft", 0.4f);
            Refresh();
            // Nothing is judged until the bucket is exactly full.
            if (Sum(mix) < total) return;

            bool same = true;
            // Compares drop counts, not colours, so the exact recipe is required.
            for (int k = 0; k < dyes; k++) if (mix[k] != recipe[k]) same = false;
            if (same)
            {
                over = true;
                AudioManager.PlayUI("zap", 0.6f);
                Win("A perfect match! The saucer is fresh-painted and incognito.");
                return;
            }
            AudioManager.PlayUI("ui_deny", 0.5f);
            Rumble.Pulse(0.3f, 0.2f, 0.12f);
            statusText.text = "<color=#FFAA44>Not quite the right shade... tipping it out.</color>";
            // Tick empties the bucket once this delay runs out, so the wrong colour stays visible
            // briefly.
            tipTimer = 0.8f;
        }

        private void Flush()
        {
            if (over) return;
            mix = new int[dyes];
            // Also cancels a pending automatic tip-out.
            tipTimer = 0;
            AudioManager.PlayUI("ui_back", 0.4f);
            Refresh();
        }

        protected override void Tick(float dt)
        {
            // Counts down only while a tip-out is pending and the round is still running.
            if (tipTimer <= 0 || over) return;
            tipTimer -= dt;
            if (tipTimer <= 0)
            {
                mix = new int[dyes];
                statusText.text = "Try again!";
                Refresh();
            }
        }

        private void Refresh()
        {
            ((Graphic)mixSwatch).color = Mix(mix);
            fillText.text = Sum(mix) + " / " + total + " drops";
            // Drop icons are rebuilt from scratch each refresh.
            foreach (Transform t in dropRow) Destroy(t.gameObject);
            int n = 0;
            for (int i = 0; i < dyes; i++)
                for (int k = 0; k < mix[i]; k++)
                {
                    // Filled drops are grouped by dye order and spaced 40 pixels apart around the
                    // centre: with total 3 they sit at -40, 0 and 40.
                    QuickKit.Circle(dropRow, new Vector2((n - (total - 1) / 2f) * 40, 0), new Vector2(28, 28), DropColors[i], "Drop");
                    n++;
                }
            // Remaining slots up to total are drawn as faint empty circles.
            for (; n < total; n++)
                QuickKit.Circle(dropRow, new Vector2((n - (total - 1) / 2f) * 40, 0), new Vector2(28, 28), new Color(1, 1, 1, 0.15f), "Empty");
        }

        /// <summary>Test hook: pour in the exact recipe (drives the real buttons).</summary>
        public override IEnumerator SolveForTest()
        {
            while (tipTimer > 0) yield return null;
            // Clicking TIP OUT starts from an empty bucket even if drops were already added.
            flushButton.onClick.Invoke();
            yield return null;
            // Pours each dye's recipe count through the real buttons; the last drop fills the
            // bucket and triggers the win check in AddDrop.
            for (int t = 0; t < dyes && !over; t++)
            {
                for (int k = 0; k < recipe[t] && !over; k++)
                {
                    paintButtons[t].onClick.Invoke();
                    yield return null;
                }
            }
        }
    }
}
