/*
 * Runs a breaker-panel puzzle. NewPuzzle gives each breaker a random amperage, picks a hidden set
 * of three or four distinct breakers, and makes their sum the target, then rebuilds the switch row
 * and its navigation. Each switch press flips one entry of the on array, and Refresh redraws the
 * labels, colours, readout and red target tick. Tick eases the dial needle toward the current load
 * every frame. ThrowLever compares the switched-on total with the target: it wins on a match and
 * fails the puzzle on the third wrong throw. Build must run first, because NewPuzzle wires
 * navigation to the lever and Refresh uses the dial parts that Build creates.
 */
using System.Collections.Generic;
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.UI;
using UnityEngine;
using UnityEngine.UI;

namespace AlienGame.Minigames
{
    /// <summary>
    /// Overload the breakers: switch some breakers ON to hit an exact overload amperage. Pick the
    /// right set: target = sum of a hidden combo. Needle + numbers give the read.
    /// </summary>
    public class BreakerPanelGame : PuzzleGame
    {
        /// <summary>
        /// Distinct indices into amps and on, drawn by NewPuzzle. Their amps add up to target, and
        /// SolveForTest replays them.
        /// </summary>
        readonly List<int> answer = new List<int>(); // indices that are ON
        readonly List<Button> switches = new List<Button>();
        int count;
        int[] amps;
        bool[] on;
        int target;
        int mistakes;
        /// <summary>
        /// Smoothed load in amps that Tick eases toward Total() each frame. NewPuzzle resets it to
        /// zero so the needle sweeps up from the left each round.
        /// </summary>
        float needle;
        RectTransform needleRt;
        RectTransform targetTick;

        static readonly Color OffColor = new Color(0.22f, 0.22f, 0.26f);
        static readonly Color OnColor = new Color(0.95f, 0.6f, 0.15f);

        public override string Title => "OVERLOAD THE BREAKERS";
        public override string Instructions => "Switch breakers ON until the load is EXACTLY the overload value, then throw the main lever.";
        protected override Color AccentColor => new Color(1f, 0.8f, 0.2f);
        protected override Vector2 PanelSize => new Vector2(1000f, 820f);

        RectTransform breakerRow;
        Text readout;
        Button lever;

        protected override void Build()
        {
            // Dial.
            var dial = UIFactory.Image("Dial", panel, new Color(0.92f, 0.9f, 0.82f), UIFactory.CircleSprite);
            UIFactory.Place(dial.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, 110), new Vector2(270, 270));
            UIFactory.Stretch(UIFactory.Image("DialRing", dial.transform, new Color(0.2f, 0.2f, 0.22f), UIFactory.RingSprite).rectTransform);
            // The tick's pivot is at its bottom edge, so rotating it swings it around the dial
            // centre. The 190-wide mask drawn next hides its inner 95 units, leaving only the
            // outer stub of the 128-long tick visible near the rim.
            targetTick = UIFactory.Image("Target", dial.transform, new Color(0.9f, 0.1f, 0.1f)).rectTransform;
            UIFactory.Place(targetTick, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(8, 128), new Vector2(0.5f, 0));
            UIFactory.Place(UIFactory.Image("TargetMask", dial.transform, new Color(0.92f, 0.9f, 0.82f), UIFactory.CircleSprite).rectTransform,
                new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(190, 190));
            // The needle is created after the mask, so it draws over it and stays fully visible.
            needleRt = UIFactory.Image("Needle", dial.transform, new Color(0.1f, 0.1f, 0.12f)).rectTransform;
            UIFactory.Place(needleRt, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(7, 120), new Vector2(0.5f, 0));
            UIFactory.Place(UIFactory.Image("Hub", dial.transform, new Color(0.15f, 0.15f, 0.17f), UIFactory.CircleSprite).rectTransform,
                new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(26, 26));

            readout = UIFactory.Text("Readout", panel, "", 30, TextAnchor.MiddleCenter, Color.white);
            UIFactory.Place(readout.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, -50), new Vector2(800, 40));

            breakerRow = UIFactory.Place(UIFactory.Rect("Breakers", panel), new Vector2(0.5f, 0.5f),
                new Vector2(0, -150), new Vector2(900, 150));

            // Main lever under everything.
            lever = Btn("Lever", panel, new Vector2(0f, -275f), new Vector2(420f, 70f),
                new Color(0.7f, 0.15f, 0.15f), "THROW MAIN LEVER", ThrowLever, 28);
            NewPuzzle();
        }

        protected override void NewPuzzle()
        {
            mistakes = 0;
            // Six breakers on lower difficulty and eight from difficulty 2 up. The amps and on
            // arrays are reallocated at this length every round.
            count = difficulty >= 2 ? 8 : 6;
            amps = new int[count];
            on = new bool[count];
            // The integer Random.Range excludes its maximum, so each breaker carries 1 to 9 A.
            for (int i = 0; i < count; i++) amps[i] = Random.Range(1, 10);
            // Choose a hidden combo.
            answer.Clear();
            int k = Random.Range(3, 5);
            var pool = new List<int>();
            for (int i = 0; i < count; i++) pool.Add(i);
            // Removing each picked index from the pool keeps the combo free of repeats. For
            // example, with amps 4,7,2,9,1,5 and picks 1,3,4, the target becomes 7+9+1 = 17.
            for (int i = 0; i < k; i++) { int j = Random.Range(0, pool.Count); answer.Add(pool[j]); pool.RemoveAt(j); }
            target = 0;
            foreach (int i in answer) target += amps[i];

            needle = 0f;
            foreach (var b in switches) if (b) Destroy(b.gameObject);
            switches.Clear();
            // Each breaker gets an equal share of the 900-wide row. With six breakers, bw = 150,
            // so buttons are 136 wide, and breaker 0 sits at (0 - 2.5) * 150 = -375.
            float bw = 900f / count;
            var cells = new Selectable[count, 1]; // single row, navigate left/right
            for (int i = 0; i < count; i++)
            {
                int idx = i;
                var b = Btn("Breaker" + i, breakerRow, new Vector2((i - (count - 1) / 2f) * bw, 0f),
                    new Vector2(bw - 14, 140), OffColor, "", () => Toggle(idx), 26);
                switches.Add(b);
                cells[i, 0] = b;
            }
            GridNav(cells);
            // Switch row routes down to the lever.
            foreach (var s in switches) { var n = s.navigation; n.selectOnDown = lever; s.navigation = n; }
            // The switches' selectOnDown already points at the lever. The lever's up link goes to
            // the middle switch (index 3 of 6 or 4 of 8), so navigating back up lands near the
            // centre of the row.
            lever.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnUp = switches[count / 2] };
            if (statusText) statusText.text = "";
            Refresh();
            Select(switches[0]);
        }

        /// <summary>
        /// Sums the amperage of every breaker currently ON. An empty selection gives 0.
        /// </summary>
        int Total()
        {
            int t = 0;
            for (int i = 0; i < count; i++) if (on[i]) t += amps[i];
            return t;
        }

        /// <summary>
        /// Total load with every breaker ON, used as the full-scale value of the dial. The floor of
        /// 1 keeps the angle division from ever dividing by zero.
        /// </summary>
        int Max()
        {
            int m = 0;
            foreach (var a in amps) m += a;
            return Mathf.Max(1, m);
        }

        void Toggle(int i)
        {
            on[i] = !on[i];
            AudioManager.PlayUI("ui_tick", 0.6f);
            Refresh();
        }

        /// <summary>
        /// Only the sum is checked, so any set of breakers that adds up to target wins, not just
        /// the hidden combo.
        /// </summary>
        void ThrowLever()
        {
            int t = Total();
            if (t == target)
            {
                AudioManager.PlayUI("zap", 0.8f);
                Rumble.Pulse(0.9f, 0.9f, 0.35f);
                Win("ZZZT! Overload! The control box shorts out.");
            }
            else
            {
                mistakes++;
                AudioManager.PlayUI("impact_metal", 0.8f);
                Rumble.Pulse(0.7f, 0.3f, 0.2f);
                // The third wrong throw ends the puzzle as a loss. The first two only show a HIGH
                // or LOW hint and the number of throws left.
                if (mistakes >= 3)
                {
                    statusText.text = "<color=#FF6666>The breakers tripped and reset the alarm!</color>";
                    Finish(false);
                    return;
                }
                statusText.text = $"<color=#FFAA44>Sparks fly... {t}A is too {(t > target ? "HIGH" : "LOW")}! {(mistakes == 1 ? "Two more mistakes trip" : "One more mistake trips")} the alarm.</color>";
            }
        }

        /// <summary>
        /// Repaints each switch from on and amps and rotates the target tick with the same mapping
        /// the needle uses, 90 - 180 * amps / Max() degrees. For example, target 17 with Max 34
        /// gives 0°, straight up.
        /// </summary>
        void Refresh()
        {
            for (int i = 0; i < switches.Count; i++)
            {
                var img = switches[i].GetComponent<Image>();
                img.color = on[i] ? OnColor : OffColor;
                // label shows amps
                var bt = Label(switches[i]);
                if (bt) { bt.text = $"<b>{amps[i]}A</b>\n{(on[i] ? "ON" : "off")}"; bt.color = on[i] ? Color.black : Color.white; }
            }
            // target tick
            targetTick.localRotation = Quaternion.Euler(0, 0, 90f - 180f * target / Max());
            readout.text = $"LOAD: <b>{Total()}A</b>     OVERLOAD AT EXACTLY <color=#FF5555><b>{target}A</b></color>";
        }

        protected override void Tick(float dt)
        {
            if (!needleRt || amps == null) return;
            // Exponential easing: at 60 fps, dt * 8 ≈ 0.13, so each frame closes about 13% of the
            // remaining gap to the real load.
            needle = Mathf.Lerp(needle, Total(), dt * 8f);
            // The wobble is scaled by needle clamped to 0..1, so it is absent at zero load and
            // reaches its full ±0.6° once the needle passes 1 A.
            float jitter = Mathf.Sin(Time.unscaledTime * 31f) * 0.6f * Mathf.Clamp01(needle);
            // Angle 90° points the needle left (0 A) and -90° points it right (every breaker ON).
            needleRt.localRotation = Quaternion.Euler(0, 0, 90f - 180f * needle / Max() + jitter);
        }

        /// <summary>
        /// Turns off any breakers that are ON, switches on the hidden combo, then throws the lever,
        /// yielding one frame between steps so each toggle is seen.
        /// </summary>
        public override System.Collections.IEnumerator SolveForTest()
        {
            // Clear all, then switch the chosen combo.
            for (int i = 0; i < count; i++) if (on[i]) { Toggle(i); yield return null; }
            foreach (int i in answer) { Toggle(i); yield return null; }
            ThrowLever();
            yield return null;
        }
    }
}
