/*
 * Two quick puzzle minigames built on PuzzleGame, each creating its UI once in Build and then
 * rebuilding its round in NewPuzzle, which returns early until Build has assigned its layout
 * field. QuickArrowSays makes a random arrow pattern, plays it back through a timer state machine
 * in Tick, then checks pad clicks or polled directions step by step in Move, replaying the pattern
 * after each wrong step until strikes run out. QuickBalance first picks crate weights and the
 * marks they should sit on, then derives the cow's weight and distance so that arrangement
 * balances exactly. The player cycles crates along the marks and wins when both torques match,
 * while Tick eases the beam toward the tilt the current torques call for. In both games
 * SolveForTest drives the same input paths a player would use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.UI;
using UnityEngine;
using UnityEngine.UI;

namespace AlienGame.Minigames
{
    /// <summary>“Dance-off” Simon: the DJ dances a 4-arrow pattern, you must copy it exactly. Three wrong steps
    /// and you are booed off the floor. Arrow keys / D-pad or the pads.</summary>
    public class QuickArrowSays : PuzzleGame
    {
        public override string Title { get { return "DANCE-OFF"; } }
        public override string Instructions { get { return "Watch the DJ's dance, then copy it: arrow keys, D-pad or click the pads."; } }
        protected override Color AccentColor { get { return new Color(1f, 0.45f, 0.8f); } }
        protected override Vector2 PanelSize { get { return new Vector2(900f, 820f); } }

        /// <summary>
        /// Indexed by direction 0..3, the same index used for pads, dance entries, glow and the
        /// tone clip number (d + 1); the pad layout below puts index 0 above the screen, 1 to the
        /// right, 2 below and 3 to the left.
        /// </summary>
        private static readonly Color[] DirColors = { new Color(0.35f, 0.85f, 1f), new Color(1f, 0.8f, 0.25f), new Color(0.45f, 1f, 0.5f), new Color(1f, 0.4f, 0.55f) };
        private const int MaxStrikes = 3;

        private RectTransform center;
        private RectTransform bigArrow;
        private RectTransform slotRow;
        private Button[] pads = new Button[4];
        private RectTransform[] padArrows = new RectTransform[4];
        private Image[] pips;
        /// <summary>
        /// Seconds of highlight left per pad; Tick counts each down and shows the full colour while
        /// it is above zero, otherwise the colour at 40%.
        /// </summary>
        private readonly float[] glow = new float[4];

        private readonly List<int> dance = new List<int>();
        private Image[] slots = new Image[0];
        /// <summary>
        /// Number of steps copied correctly in the current attempt, so dance[entered] is the step
        /// Move expects next.
        /// </summary>
        private int entered;
        private int strikes;
        /// <summary>
        /// Starts at -1 so the first increment in Tick lands on step 0.
        /// </summary>
        private int playIndex;
        private float playTimer;
        private float litTime;
        private float gapTime;
        /// <summary>
        /// True while the DJ is playing the pattern; Move rejects input until it turns false.
        /// </summary>
        private bool watching;
        /// <summary>
        /// Whether the big arrow is currently shown, so the next timer expiry inserts a gap instead
        /// of a step.
        /// </summary>
        private bool lit;
        private bool over;

        private readonly QuickDirInput dirs = new QuickDirInput();

        protected override void Build()
        {
            Image floor = UIFactory.Image("Floor", panel, new Color(0.12f, 0.06f, 0.16f), UIFactory.RoundSprite);
            UIFactory.Place(floor.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, -40f), new Vector2(560f, 470f));
            center = UIFactory.Place(UIFactory.Image("Screen", panel, new Color(0.03f, 0.03f, 0.06f), UIFactory.RoundSprite).rectTransform,
                new Vector2(0.5f, 0.5f), new Vector2(0f, -40f), new Vector2(150f, 150f));

            Vector2[] pos = { new Vector2(0f, 120f), new Vector2(160f, -40f), new Vector2(0f, -200f), new Vector2(-160f, -40f) };
            for (int d = 0; d < 4; d++)
            {
                // Copy of the loop variable so each pad's delegate keeps its own index; capturing
                // d itself would leave every pad calling Move(4) after the loop.
                int dd = d;
                pads[d] = Btn("Pad" + d, panel, pos[d], new Vector2(140f, 140f), DirColors[d] * new Color(0.4f, 0.4f, 0.4f),
                    "", delegate { Move(dd); }, 26);
                // With navigation off, arrow keys do not move UI focus between pads; direction
                // keys reach the game through dirs in Tick instead.
                pads[d].navigation = new Navigation { mode = Navigation.Mode.None };
                padArrows[d] = QuickKit.Arrow(pads[d].transform, Vector2.zero, 100f, d, Color.white);
            }
            slotRow = UIFactory.Place(UIFactory.Rect("Slots", panel), new Vector2(0.5f, 0.5f), new Vector2(0f, 230f), new Vector2(600f, 50f));
            NewPuzzle();
        }

        protected override void NewPuzzle()
        {
            // Build creates slotRow and then calls this method, so an earlier call does nothing.
            if (slotRow == null) return;
            // A pattern nobody can memorise isn't harder, it's just annoying. Six notes at the speed these
            // little devices move is plenty of memory already.
            int length = difficulty >= 2 ? 6 : 5;
            // Full playback takes the start delay plus one lit time and one gap per step: at
            // difficulty 2+ that is 0.8 + 6 × (0.38 + 0.12) = 3.8 s, otherwise 0.8 + 5 × (0.5 +
            // 0.18) = 4.2 s.
            litTime = difficulty >= 2 ? 0.38f : 0.5f;
            gapTime = difficulty >= 2 ? 0.12f : 0.18f;
            dance.Clear();
            for (int i = 0; i < length; i++)
            {
                int d;
                do
                {
                    // Avoid three in a row, which reads as one long beat.
                    d = UnityEngine.Random.Range(0, 4);
                } while (i >= 2 && dance[i - 1] == d && dance[i - 2] == d);
                dance.Add(d);
            }
            // Removes the previous round's slots, whose count can differ from the new length.
            for (int i = slotRow.childCount - 1; i >= 0; i--) Destroy(slotRow.GetChild(i).gameObject);
            slots = new Image[length];
            for (int i = 0; i < length; i++)
            {
                slots[i] = UIFactory.Image("Slot" + i, slotRow, new Color(0.15f, 0.15f, 0.22f), UIFactory.RoundSprite);
                // Centres the row on zero: with 5 slots the offsets are (i − 2) × 62, running from
                // −124 to 124 px.
                UIFactory.Place(slots[i].rectTransform, new Vector2(0.5f, 0.5f), new Vector2((i - (length - 1) / 2f) * 62f, 0f), new Vector2(50f, 50f));
            }
            // Strikes reset only for a new pattern; StartPlayback, used after a wrong step, keeps
            // them.
            strikes = 0;
            over = false;
            pips = QuickKit.Pips(panel, MaxStrikes, new Vector2(330f, 230f), pips);
            StartPlayback(0.8f);
        }

        /// <summary>
        /// Resets one attempt: entered goes back to 0 and the arrows drawn into the slots are
        /// destroyed, so after a wrong step the whole pattern has to be copied again from the
        /// start.
        /// </summary>
        private void StartPlayback(float delay)
        {
            watching = true;
            entered = 0;
            playIndex = -1;
            playTimer = delay;
            lit = false;
            ShowBig(-1);
            for (int i = 0; i < slots.Length; i++)
            {
                for (int c = slots[i].transform.childCount - 1; c >= 0; c--) Destroy(slots[i].transform.GetChild(c).gameObject);
                slots[i].color = new Color(0.15f, 0.15f, 0.22f);
            }
            statusText.text = "<color=#FF9AD5>WATCH THE DJ...</color>";
        }

        private void ShowBig(int d)
        {
            // Only one big arrow exists at a time; passing −1 removes it and leaves the screen
            // empty.
            if (bigArrow) Destroy(bigArrow.gameObject);
            bigArrow = d < 0 ? null : QuickKit.Arrow(center, Vector2.zero, 110f, d, DirColors[d]);
        }

        protected override void Tick(float dt)
        {
            QuickKit.ClearSelectionOf(pads);
            // Glow fading runs before the over check, so pads still fade out after the game ends.
            for (int i = 0; i < 4; i++)
            {
                glow[i] = Mathf.Max(0f, glow[i] - dt);
                pads[i].GetComponent<Image>().color = glow[i] > 0f ? DirColors[i] : DirColors[i] * new Color(0.4f, 0.4f, 0.4f);
            }
            if (over) return;

            if (watching)
            {
                playTimer -= dt;
                // Each expiry moves the machine on once: a lit step goes dark for gapTime, a dark
                // pause shows the next step for litTime, and stepping past the last index hands
                // control to the player.
                if (playTimer > 0f) return;
                if (lit)
                {
                    // Gap between steps, even when the DJ repeats the same arrow - otherwise repeats merge into one.
                    ShowBig(-1);
                    lit = false;
                    playTimer = gapTime;
                    return;
                }
                playIndex++;
                if (playIndex >= dance.Count)
                {
                    watching = false;
                    ShowBig(-1);
                    statusText.text = string.Format("YOUR MOVE! (0/{0})", dance.Count);
                    return;
                }
                int d = dance[playIndex];
                ShowBig(d);
                // The matching pad lights for as long as the big arrow is shown.
                glow[d] = litTime;
                lit = true;
                AudioManager.PlayUI("tone_" + (d + 1), 0.6f);
                playTimer = litTime;
                return;
            }

            // Polled directions only reach Move once playback has finished.
            int held = dirs.Poll();
            if (held >= 0) Move(held);
        }

        /// <summary>
        /// Shared by pad clicks, polled directions and SolveForTest; a press during playback is
        /// refused with a deny sound rather than counted as a strike.
        /// </summary>
        private void Move(int d)
        {
            if (over) return;
            if (watching)
            {
                AudioManager.PlayUI("ui_deny", 0.25f);
                return;
            }
            // A short 0.2 s flash confirms the press whether it is right or wrong.
            glow[d] = 0.2f;
            if (dance[entered] == d)
            {
                AudioManager.PlayUI("tone_" + (d + 1), 0.6f);
                slots[entered].color = DirColors[d] * new Color(0.5f, 0.5f, 0.5f);
                QuickKit.Arrow(slots[entered].transform, Vector2.zero, 36f, d, Color.white);
                entered++;
                statusText.text = string.Format("YOUR MOVE! ({0}/{1})", entered, dance.Count);
                // The last correct step sets over before Win, so further presses and SolveForTest
                // stop at once.
                if (entered >= dance.Count)
                {
                    over = true;
                    Rumble.Pulse(0.20f, 0.4f, 0.1f);
                    Win("Nailed it! The crowd goes wild (and forgets you were here).");
                }
                return;
            }
            // Wrong step: the DJ plays you the right pattern again and you have to nail that one instead.
            strikes++;
            QuickKit.SetPips(pips, strikes);
            AudioManager.PlayUI("alarm_beep", 0.5f);
            Rumble.Pulse(0.6f, 0.2f, 0.2f);
            if (strikes >= MaxStrikes)
            {
                over = true;
                statusText.text = "<color=#FF6666>You tripped over your tentacles. Booed off the floor!</color>";
                Finish(false, false);                    // 3 fails = real mistake
            }
            else
            {
                // The longer 1.1 s delay gives a pause after the alarm before the replay starts.
                StartPlayback(1.1f);
                statusText.text = "<color=#FFAA44>Wrong move! Watch again...</color>";
            }
        }

        /// <summary>
        /// Once playback ends it feeds the expected step each frame and stops on a win or after 60
        /// s of unscaled time.
        /// </summary>
        public override IEnumerator SolveForTest()
        {
            float waited = 0f;
            while (!over && waited < 60f)
            {
                if (!watching) Move(dance[entered]);
                waited += Time.unscaledDeltaTime;
                yield return null;
            }
        }
    }

    /// <summary>“Cow seesaw”: a cow stands somewhere on a beam, crates slide along it. Get the torque right to
    /// balance the plank. The cow’s weight and distance are shown, so it’s just arithmetic - make the two sides equal.</summary>
    public class QuickBalance : PuzzleGame
    {
        public override string Title { get { return "COW SEESAW"; } }
        public override string Instructions { get { return "Weight × distance must match on both sides. Press a crate to slide it along the plank."; } }
        protected override Color AccentColor { get { return new Color(1f, 0.75f, 0.35f); } }
        protected override Vector2 PanelSize { get { return new Vector2(1000f, 820f); } }

        /// <summary>
        /// Three colours, matching the largest crate count n used in NewPuzzle.
        /// </summary>
        private static readonly Color[] CrateColors = { new Color(0.85f, 0.5f, 0.2f), new Color(0.3f, 0.6f, 0.95f), new Color(0.75f, 0.35f, 0.85f) };
        // Distance marks every Unit px from the pivot; mark m is Unit*m px from centre.
        private const float Unit = 95f;

        private int cowWeight;
        private int cowDist;
        private readonly List<int> weights = new List<int>();
        /// <summary>
        /// Crates only ever sit on the right-hand marks; the cow's torque is on the left.
        /// </summary>
        private readonly List<int> place = new List<int>();          // 0 = off the beam, otherwise a distance mark
        /// <summary>
        /// The marks the cow's weight was derived from; any other arrangement with equal torque
        /// also wins.
        /// </summary>
        private readonly List<int> solution = new List<int>();
        private readonly List<Button> buttons = new List<Button>();
        private readonly List<RectTransform> crates = new List<RectTransform>();

        private RectTransform beam;
        private RectTransform cow;
        private RectTransform controls;
        private Text readout;
        /// <summary>
        /// Current beam tilt in degrees, eased toward Target each Tick.
        /// </summary>
        private float angle;
        private bool over;

        protected override void Build()
        {
            Image stand = UIFactory.Image("Stand", panel, new Color(0.4f, 0.4f, 0.48f), UIFactory.RoundSprite);
            UIFactory.Place(stand.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, -45f), new Vector2(60f, 110f));
            Image ground = UIFactory.Image("Ground", panel, new Color(0.18f, 0.3f, 0.16f), UIFactory.RoundSprite);
            UIFactory.Place(ground.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, -105f), new Vector2(880f, 24f));

            beam = UIFactory.Place(UIFactory.Rect("Beam", panel), new Vector2(0.5f, 0.5f), new Vector2(0f, 10f), new Vector2(880f, 40f));
            Image plank = UIFactory.Image("Plank", beam, new Color(0.6f, 0.42f, 0.25f), UIFactory.RoundSprite);
            UIFactory.Place(plank.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(880f, 22f));
            QuickKit.Circle(beam, Vector2.zero, new Vector2(30f, 30f), new Color(0.3f, 0.3f, 0.35f), "Pivot");
            // Marks 1..4 are drawn on both sides; mark 4 sits 380 px out, inside the plank's 440
            // px half-length.
            for (int m = 1; m <= 4; m++)
            {
                foreach (int side in new[] { -1, 1 })
                {
                    Image tick = UIFactory.Image("Mark", beam, new Color(0.25f, 0.15f, 0.08f), null, false);
                    UIFactory.Place(tick.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(side * m * Unit, 0f), new Vector2(4f, 22f));
                    Text num = UIFactory.Text("Num", beam, m.ToString(), 20, TextAnchor.MiddleCenter, new Color(1f, 1f, 1f, 0.7f));
                    UIFactory.Place(num.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(side * m * Unit, -28f), new Vector2(30f, 26f));
                }
            }

            readout = UIFactory.Text("Readout", panel, "", 28, TextAnchor.MiddleCenter, AccentColor);
            UIFactory.Place(readout.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, 250f), new Vector2(700f, 36f));
            controls = UIFactory.Place(UIFactory.Rect("Controls", panel), new Vector2(0.5f, 0.5f), new Vector2(0f, -225f), new Vector2(900f, 100f));
            NewPuzzle();
        }

        protected override void NewPuzzle()
        {
            // Build creates beam and then calls this method, so an earlier call does nothing.
            if (beam == null) return;
            foreach (Button b in buttons) if (b) Destroy(b.gameObject);
            foreach (RectTransform c in crates) if (c) Destroy(c.gameObject);
            if (cow) Destroy(cow.gameObject);
            buttons.Clear(); crates.Clear(); weights.Clear(); place.Clear(); solution.Clear();
            over = false;

            // Use fewer crates when there's only one weight each - otherwise there are far too many piles that work.
            int n = difficulty >= 2 ? 3 : 2;
            var pool = new List<int> { 1, 2, 3, 4, 5 };
            if (difficulty >= 2) pool.Add(6);
            QuickKit.Shuffle(pool);
            // Taking the first n of the shuffled pool gives distinct weights, for example 2 and 5,
            // or 1, 4 and 6 on harder levels.
            for (int i = 0; i < n; i++) { weights.Add(pool[i]); place.Add(0); solution.Add(0); }

            // Choose where each crate goes first, so the cow is then made to balance them exactly. Deciding the cow
            // first gives unsolvable numbers far too often, which shows up as an impossible puzzle.
            int tries = 0;
            while (true)
            {
                int torque = 0;
                for (int i = 0; i < n; i++)
                {
                    // On harder levels the last crate has a 30% chance of belonging off the beam;
                    // every other crate gets a mark from 1 to 4.
                    solution[i] = difficulty >= 2 && i == n - 1 && UnityEngine.Random.value < 0.3f ? 0 : UnityEngine.Random.Range(1, 5);
                    torque += weights[i] * solution[i];
                }
                // The cow sits at a distance its weight can balance; after 200 tries it falls back to mark 1.
                cowDist = tries < 200 ? UnityEngine.Random.Range(2, 5) : 1;
                // Example: weights 3 and 5 on marks 2 and 4 give torque 26; a distance of 2
                // divides it, giving a 13t cow, while 3 would be rejected and the loop tries
                // again.
                if (torque % cowDist == 0 && torque / cowDist >= 2)
                {
                    cowWeight = torque / cowDist;
                    break;
                }
                // Any solution has torque of at least 1×1 + 2×1 = 3, so once the distance falls
                // back to 1 the test passes and the loop ends by try 201 at the latest.
                tries++;
            }

            // A negative x puts the cow left of the pivot, opposite the crates.
            cow = UIFactory.Place(UIFactory.Rect("Cow", beam), new Vector2(0.5f, 0.5f), new Vector2(-cowDist * Unit, 50f), new Vector2(110f, 80f));
            Image body = UIFactory.Image("Body", cow, Color.white, UIFactory.RoundSprite);
            UIFactory.Place(body.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, -4f), new Vector2(100f, 60f));
            QuickKit.Circle(body.transform, new Vector2(-22f, 8f), new Vector2(26f, 20f), new Color(0.1f, 0.1f, 0.1f), "Spot");
            QuickKit.Circle(body.transform, new Vector2(24f, -10f), new Vector2(20f, 16f), new Color(0.1f, 0.1f, 0.1f), "Spot");
            Image head = QuickKit.Circle(cow, new Vector2(56f, 14f), new Vector2(40f, 36f), new Color(1f, 0.82f, 0.8f), "Head");
            QuickKit.Circle(head.transform, new Vector2(4f, -6f), new Vector2(22f, 14f), new Color(1f, 0.6f, 0.65f), "Snout");
            Image tag = UIFactory.Image("Tag", cow, new Color(1f, 0.85f, 0.35f), UIFactory.RoundSprite);
            UIFactory.Place(tag.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, 66f), new Vector2(110f, 40f));
            UIFactory.Stretch(UIFactory.Text("Weight", tag.transform, "COW " + cowWeight + "t", 24, TextAnchor.MiddleCenter, new Color(0.2f, 0.12f, 0.05f)).rectTransform);

            // One column of slide buttons, one row per crate, handed to GridNav for controller
            // navigation.
            Selectable[,] grid = new Selectable[n, 1];
            for (int i = 0; i < n; i++)
            {
                int idx = i;
                RectTransform crate = UIFactory.Image("Crate" + i, beam, CrateColors[i], UIFactory.RoundSprite).rectTransform;
                // Heavier crates are drawn taller, 4 px per tonne: a 2t crate is 54 px high, a 5t
                // crate 66 px.
                crate.sizeDelta = new Vector2(70f, 46f + weights[i] * 4f);
                Text w = UIFactory.Text("W", crate, weights[i] + "t", 24, TextAnchor.MiddleCenter, Color.white);
                UIFactory.Stretch(w.rectTransform);
                crates.Add(crate);

                Button b = Btn("Slide" + i, controls, new Vector2((i - (n - 1) / 2f) * 250f, 0f), new Vector2(230f, 90f),
                    CrateColors[i] * new Color(0.6f, 0.6f, 0.6f), "", delegate { Slide(idx); }, 24);
                buttons.Add(b);
                grid[i, 0] = b;
            }
            GridNav(grid);
            Select(buttons[0]);
            statusText.text = "";
            Refresh(true);
        }

        /// <summary>
        /// false gives the cow's side; true gives the sum of weight × mark over the crates, where
        /// crates off the beam add nothing.
        /// </summary>
        private int Torque(bool right)
        {
            if (!right) return cowWeight * cowDist;
            int t = 0;
            for (int i = 0; i < weights.Count; i++) t += weights[i] * place[i];
            return t;
        }

        private void Slide(int i)
        {
            if (over) return;
            // Cycles off → 1 → 2 → 3 → 4 → off; the win check runs after every slide, so balance
            // is tested on each press.
            place[i] = (place[i] + 1) % 5;                        // off the beam, then marks 1..4
            AudioManager.PlayUI("ui_move", 0.45f);
            Refresh(false);
            if (Torque(false) == Torque(true))
            {
                over = true;
                AudioManager.PlayUI("impact_soft", 0.6f);
                Win("Perfectly balanced. The cow is ready for beaming.");
            }
        }

        private void Refresh(bool snap)
        {
            // Stack crates on each mark so nothing overlaps.
            var heights = new float[5];
            for (int i = 0; i < crates.Count; i++)
            {
                int m = place[i];
                Vector2 size = crates[i].sizeDelta;
                Vector2 pos;
                if (m == 0)
                {
                    // Off-beam crates are also hidden below, so this position is only a parking
                    // spot.
                    pos = new Vector2(400f, -1000f);
                }
                else
                {
                    // 11 is half the plank's height. Example: a 54 px crate then a 66 px crate on
                    // one mark sit at y = 11 + 27 = 38, and, with 56 px now stacked, y = 11 + 56 +
                    // 33 = 100.
                    pos = new Vector2(m * Unit, 11f + heights[m] + size.y / 2f);
                    heights[m] += size.y + 2f;
                }
                crates[i].anchoredPosition = pos;
                crates[i].gameObject.SetActive(m != 0);
                Text l = PuzzleGame.Label(buttons[i]);
                l.text = m == 0 ? string.Format("{0}t crate: <color=#AAAAAA>OFF</color>", weights[i])
                                : string.Format("{0}t crate: <color=#FFD040>mark {1}</color>", weights[i], m);
            }
            int left = Torque(false), right = Torque(true);
            // Harder levels hide the torque totals and show only the cow's numbers.
            readout.text = difficulty >= 2
                ? string.Format("Cow: {0}t at mark {1}", cowWeight, cowDist)
                : string.Format("LEFT {0}×{1} = {2}      RIGHT = {3}", cowWeight, cowDist, left, right);
            // A new puzzle jumps straight to its tilt; later slides are eased by Tick.
            if (snap) angle = Target();
        }

        private float Target()
        {
            // Right side heavier tips the beam down on that side.
            return -Mathf.Clamp((Torque(true) - Torque(false)) * 1.2f, -9f, 9f);
        }

        protected override void Tick(float dt)
        {
            // Closes a share of the remaining gap each frame, and if dt × 6 reaches 1 the beam
            // snaps straight to the target.
            angle = Mathf.Lerp(angle, Target(), dt * 6f);
            beam.localRotation = Quaternion.Euler(0f, 0f, angle);
        }

        /// <summary>
        /// Presses each crate's real button until it sits on its solution mark, at most 10 presses
        /// each; a win can come early when an in-between arrangement already balances, and over
        /// then stops the loop.
        /// </summary>
        public override IEnumerator SolveForTest()
        {
            for (int i = 0; i < weights.Count && !over; i++)
            {
                int guard = 0;
                while (place[i] != solution[i] && !over && guard++ < 10)
                {
                    buttons[i].onClick.Invoke();
                    yield return null;
                }
            }
            yield return null;
        }
    }
}
