/*
 * Runs a breaker puzzle in which bit i of an integer mask mirrors on[i], and index n-1 is MAIN.
 * NewPuzzle runs a breadth-first search over every mask to find its fewest-flip distance to
 * all-off, samples a start whose distance lies in the difficulty's band, and rebuilds one plate,
 * lamp and lever per breaker. Every lever press goes through Flip, which checks CanFlip, counts
 * either a strike or a move, and calls Refresh to repaint the levers, lamps, RPM and counters.
 * Tick spins the drill bit from the same on array, and SolveForTest reuses the distance table to
 * take downhill flips one frame at a time.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.UI;
using UnityEngine;
using UnityEngine.UI;

namespace AlienGame.Minigames
{
    /// <summary>
    /// All-Off with an interlock: MAIN (rightmost) can always flip, and any other breaker only flips while
    /// the one to its right is ON and everything further right is OFF.
    /// Puzzles are sampled from states whose shortest solution is 3-7 moves (11-20 on higher difficulty).
    /// </summary>
    public class EuropaDrillGame : PuzzleGame
    {
        /// <summary>
        /// Breaker count, reset to 5 or 6 by NewPuzzle; on, levers and lamps must all have this
        /// length because Refresh and Flip index them by it.
        /// </summary>
        int n = 5;
        readonly List<Button> levers = new List<Button>();
        readonly List<Image> lamps = new List<Image>();
        int strikes;
        int moves;
        /// <summary>
        /// on[i] is breaker i, with the rightmost index being MAIN; it stays null until the first
        /// NewPuzzle, which is why IsSolved and Tick test it.
        /// </summary>
        bool[] on;
        public bool[] State => on;
        RectTransform row, bit;
        Text rpmText, strikesText;
        /// <summary>
        /// Accumulated bit angle in degrees, advanced each Tick.
        /// </summary>
        float spin;

        public override string Title => "DRILL SHUTDOWN";
        public override string Instructions => "Switch every breaker <b>OFF</b>. MAIN can always flip; any other breaker only flips while\n" +
            "the one to its right is <b>ON</b> and everything further right is <b>OFF</b>. Green lamp = free.";
        protected override Color AccentColor => new Color(1f, 0.7f, 0.25f);
        protected override Vector2 PanelSize => new Vector2(1100, 880);
        /// <summary>
        /// Flip fails the game only when strikes exceeds this, so on easy six faults are tolerated
        /// and the seventh ends it.
        /// </summary>
        int MaxStrikes => difficulty >= 2 ? 3 : 6;

        protected override void Build()
        {
            row = UIFactory.Place(UIFactory.Rect("Breakers", panel), new Vector2(0.5f, 0.5f), new Vector2(0, -20), new Vector2(1020, 420));

            var gauge = UIFactory.Image("Gauge", panel, new Color(0.08f, 0.09f, 0.12f), UIFactory.CircleSprite, false);
            UIFactory.Place(gauge.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(-330, 260), new Vector2(120, 120));
            bit = UIFactory.Place(UIFactory.Rect("Bit", gauge.rectTransform), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(100, 100));
            // Three full-length blades at 0, 60 and 120 degrees cross at the centre, giving six
            // evenly spaced spokes.
            for (int b = 0; b < 3; b++)
            {
                var blade = UIFactory.Image("Blade", bit, new Color(0.8f, 0.82f, 0.86f), UIFactory.RoundSprite);
                UIFactory.Place(blade.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(16, 96));
                blade.rectTransform.localRotation = Quaternion.Euler(0, 0, b * 60f);
            }
            rpmText = UIFactory.Text("Rpm", panel, "", 34, TextAnchor.MiddleLeft, Color.white);
            rpmText.fontStyle = FontStyle.Bold;
            UIFactory.Place(rpmText.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(-50, 262), new Vector2(420, 50));
            strikesText = UIFactory.Text("Strikes", panel, "", 22, TextAnchor.MiddleCenter, new Color(1, 1, 1, 0.7f));
            UIFactory.Place(strikesText.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, -280), new Vector2(600, 30));
            NewPuzzle();
        }

        protected override void NewPuzzle()
        {
            // row is created in Build, so a call that arrives before Build has nowhere to place
            // levers and does nothing.
            if (!row) return;
            n = difficulty >= 2 ? 6 : 5;
            // Old plates are destroyed and the lists cleared so that list indices line up with the
            // new n.
            foreach (Transform c in row) Destroy(c.gameObject);
            levers.Clear(); lamps.Clear();
            var dist = DistancesToOff(n);
            int lo = difficulty >= 2 ? 11 : 3, hi = difficulty >= 2 ? 20 : 7;
            var candidates = new List<int>();
            // Mask 0 is skipped because it is already solved; with n = 5 only masks whose distance
            // is 3 to 7 are kept.
            for (int m = 1; m < (1 << n); m++) if (dist[m] >= lo && dist[m] <= hi) candidates.Add(m);
            // If no mask falls inside the band, every breaker starts ON.
            int enc = candidates.Count > 0 ? candidates[Random.Range(0, candidates.Count)] : (1 << n) - 1;
            on = new bool[n];
            for (int i = 0; i < n; i++) on[i] = (enc & (1 << i)) != 0;

            float width = 1020f / n;
            var nav = new Selectable[n, 1];
            for (int i = 0; i < n; i++)
            {
                // Centres plate i in its slot: with n = 5 the width is 204, so i = 0 sits at -408
                // and i = 4 at 408.
                float x = -510 + width * (i + 0.5f);
                var plate = UIFactory.Image("Plate" + i, row, new Color(0.13f, 0.14f, 0.18f), UIFactory.RoundSprite);
                UIFactory.Place(plate.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(x, 0), new Vector2(width - 24, 400));
                var lamp = UIFactory.Image("Lamp", plate.rectTransform, Color.gray, UIFactory.CircleSprite, false);
                UIFactory.Place(lamp.rectTransform, new Vector2(0.5f, 1), new Vector2(0, -40), new Vector2(40, 40));
                lamps.Add(lamp);
                UIFactory.Place(UIFactory.Text("Label", plate.rectTransform, i == n - 1 ? "MAIN" : "B" + (i + 1),
                    24, TextAnchor.MiddleCenter, new Color(1, 1, 1, 0.75f)).rectTransform,
                    new Vector2(0.5f, 0), new Vector2(0, 30), new Vector2(width - 30, 30));
                // The loop variable is copied so each lever's callback flips its own index.
                int idx = i;
                var lever = Btn("Breaker" + i, plate.rectTransform, new Vector2(0, -5), new Vector2(Mathf.Min(130f, width - 50), 220),
                                new Color(0.3f, 0.3f, 0.34f), "", () => Flip(idx), 30);
                levers.Add(lever);
                nav[i, 0] = lever;
            }
            GridNav(nav);
            strikes = 0; moves = 0;
            Refresh();
            // Focus starts on MAIN, the one lever CanFlip always allows.
            Select(levers[n - 1]);
        }

        /// <summary>
        /// Breaker i (not MAIN) is free only when i+1 is the rightmost ON breaker, so at most one
        /// non-MAIN breaker is free at once; e.g. with only index 2 ON in five, index 1 and MAIN
        /// may flip but index 0 may not.
        /// </summary>
        static bool CanFlip(bool[] s, int i)
        {
            int n = s.Length;
            if (i == n - 1) return true;
            if (!s[i + 1]) return false;
            for (int k = i + 2; k < n; k++) if (s[k]) return false;
            return true;
        }

        /// <summary>
        /// Packs the array into a mask with bit i set for s[i]; {ON, OFF, ON} gives 1 + 4 = 5.
        /// </summary>
        static int Encode(bool[] s)
        {
            int m = 0;
            for (int i = 0; i < s.Length; i++) if (s[i]) m |= 1 << i;
            return m;
        }

        /// <summary>
        /// Searches outward from the all-off mask, which yields distance to all-off because each
        /// flip undoes itself and CanFlip(i) reads only indices above i, which that flip leaves
        /// unchanged; -1 marks unreached masks.
        /// </summary>
        static int[] DistancesToOff(int len)
        {
            int total = 1 << len;
            var dist = new int[total];
            for (int i = 0; i < total; i++) dist[i] = -1;
            var q = new Queue<int>();
            dist[0] = 0; q.Enqueue(0);
            var tmp = new bool[len];
            while (q.Count > 0)
            {
                int m = q.Dequeue();
                // One scratch array is reused to decode each dequeued mask for CanFlip.
                for (int k = 0; k < len; k++) tmp[k] = (m & (1 << k)) != 0;
                for (int i = 0; i < len; i++)
                {
                    if (!CanFlip(tmp, i)) continue;
                    int nxt = m ^ (1 << i);
                    // In breadth-first order the first visit is already the shortest, so later
                    // visits are skipped.
                    if (dist[nxt] >= 0) continue;
                    dist[nxt] = dist[m] + 1; q.Enqueue(nxt);
                }
            }
            return dist;
        }

        int OnCount { get { int c = 0; foreach (var b in on) if (b) c++; return c; } }
        public bool IsSolved => on != null && OnCount == 0;

        void Flip(int i)
        {
            // Presses after solving are ignored, and the bounds check also turns the solver's -1
            // into a no-op.
            if (IsSolved || i < 0 || i >= n) return;
            // An illegal press costs a strike and leaves the breakers unchanged.
            if (!CanFlip(on, i))
            {
                strikes++;
                AudioManager.PlayUI("ui_deny", 0.8f);
                Rumble.Pulse(0.7f, 0.3f, 0.25f);
                if (strikes > MaxStrikes)
                {
                    statusText.text = "<color=#FF6666>INTERLOCK FAULT - the rig's alarm is blaring!</color>";
                    Finish(false);
                }
                else { statusText.text = "<color=#FFAA44>INTERLOCKED! The drill bucks and grinds...</color>"; Refresh(); }
                return;
            }
            on[i] = !on[i];
            moves++;
            AudioManager.PlayUI(on[i] ? "power_on" : "zap", 0.45f);
            statusText.text = "";
            Refresh();
            // The win check runs after Refresh so the stopped drill is shown before Win.
            if (IsSolved) Win("All breakers off. The drill groans to a stop...");
        }

        void Refresh()
        {
            for (int i = 0; i < n; i++)
            {
                levers[i].GetComponent<Image>().color = on[i] ? new Color(0.85f, 0.55f, 0.15f) : new Color(0.25f, 0.27f, 0.32f);
                var t = PuzzleGame.Label(levers[i]);
                if (t)
                {
                    t.text = on[i] ? "ON\n<size=60%>|</size>" : "<size=60%>|</size>\nOFF";
                    t.fontStyle = FontStyle.Bold;
                    t.color = on[i] ? new Color(0.2f, 0.1f, 0.02f) : new Color(0.8f, 0.85f, 0.9f);
                }
                // Lamps use the same CanFlip rule as Flip, so green means the press would be
                // accepted.
                lamps[i].color = CanFlip(on, i) ? UIFactory.AlienGreen : new Color(0.75f, 0.15f, 0.12f);
            }
            // Speed is 420 per ON breaker, e.g. three ON gives 1260 RPM.
            int rpm = OnCount * 420;
            rpmText.text = rpm > 0 ? $"DRILL: {rpm} RPM" : "<color=#7CFF8A>DRILL: STOPPED</color>";
            strikesText.text = $"Interlock faults allowed: {Mathf.Max(0, MaxStrikes - strikes)}   Moves: {moves}";
        }

        protected override void Tick(float dt)
        {
            if (on == null || !bit) return;
            // Turns at 90 degrees per second per ON breaker, so the bit stops once all are OFF.
            spin += OnCount * 90f * dt;
            bit.localRotation = Quaternion.Euler(0, 0, -spin);
        }

        public override IEnumerator SolveForTest()
        {
            // The table is rebuilt for the current n, so it matches the on array being solved.
            var dist = DistancesToOff(n);
            int guard = 0;
            // guard caps the loop at 200 moves even if no downhill flip is ever found.
            while (!IsSolved && guard++ < 200)
            {
                int m = Encode(on), bestI = -1;
                for (int i = 0; i < n; i++)
                {
                    if (!CanFlip(on, i)) continue;
                    int nxt = m ^ (1 << i);
                    // Because dist holds exact shortest distances, any reachable non-zero state
                    // has a legal neighbour one step closer, and the first one found is taken.
                    if (dist[nxt] >= 0 && dist[nxt] < dist[m]) { bestI = i; break; }
                }
                Assert(bestI >= 0);
                Flip(bestI);
                yield return null;
            }
        }

        static void Assert(bool ok)
        {
            if (!ok) Debug.LogError("[EuropaDrillGame] solver found no move");
        }
    }
}
