/*
 * Runs a ring-turning puzzle. Build lays out the fixed star chart, info text and reset button
 * once. NewPuzzle then creates 3 or 4 concentric rings with their buttons, scrambles them with
 * random geared turns and records the result as the start state. Each ring's position is an offset
 * in notches, 0 to 7, held in offset. Turn is the only method that changes it, moving a ring and
 * the next ring outward together, and Refresh redraws rotations, star colours, labels and the
 * counter from that array. Player turns are counted and win once every offset is 0. ResetBoard
 * restores the recorded start, and SolveForTest replays the scramble backwards.
 */
using System.Collections;
using System.Collections.Generic;
using AlienGame.Audio;
using AlienGame.UI;
using UnityEngine;
using UnityEngine.UI;
using static AlienGame.UI.UIFactory;

namespace AlienGame.Minigames
{
    /// <summary>
    /// NAV COMPUTER. The course star map is on screen; three/four rings of stars
    /// sit around the fleet. Each ring carries one gold star that must sit on the
    /// course line, but the rings are geared (turning one also turns the next ring out).
    /// </summary>
    public class StormNavGame : PuzzleGame
    {
        public override string Title => "NAV COMPUTER";
        public override string Instructions =>
            "Turn the star rings until every <color=#FFD040>gold star</color> sits on the course line. The rings are <b>geared</b>: turning one also turns the next ring out.";

        protected override Color AccentColor => new Color(1f, 0.82f, 0.3f);
        protected override Vector2 PanelSize => new Vector2(1100, 900);

        /// <summary>
        /// Each notch is 360 / 8 = 45 degrees of ring rotation, and Turn keeps every offset in
        /// 0..7.
        /// </summary>
        private const int Stops = 8;                 // notches per ring

        private int rings;
        /// <summary>
        /// An offset of 0 means the ring's gold star sits on the course line; all offsets at 0 is
        /// the win condition.
        /// </summary>
        private int[] offset;                       // current offset, in notches
        /// <summary>
        /// Snapshot of offset taken right after scrambling, copied back by ResetBoard.
        /// </summary>
        private int[] start;
        /// <summary>
        /// Random turns applied by NewPuzzle, kept so SolveForTest can apply their inverses.
        /// </summary>
        private readonly List<(int ring, int dir)> scramble = new List<(int, int)>();

        private RectTransform chart;                // chart holder
        private RectTransform[] ringRects;          // one per ring (notch 0 = on the course line)
        private Image[] stars;                      // star on that ring
        private Button[] left, right;
        private Text[] ringLabels;
        private Button resetButton;
        private Text info;
        private int moves;
        private bool done;
        /// <summary>
        /// Objects NewPuzzle creates for one puzzle, destroyed before the next is built; the chart,
        /// info text and reset button from Build persist.
        /// </summary>
        private readonly List<GameObject> built = new List<GameObject>();
        protected override void Build()
        {
            chart = UIFactory.Image("Chart", panel, new Color(0.02f, 0.03f, 0.09f), CircleSprite).rectTransform;
            Place(chart, new Vector2(0.5f, 0.5f), new Vector2(-190, -45), new Vector2(620, 620));

            // The course line
            Place(UIFactory.Image("Course", chart, new Color(1f, 0.82f, 0.3f, 0.35f), null).rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, 160), new Vector2(10, 320));
            // The sun
            Place(UIFactory.Image("Sun", chart, new Color(1f, 0.7f, 0.2f), CircleSprite).rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, 305), new Vector2(64, 64));
            Place(UIFactory.Text("SunLabel", chart, "THE SUN", 20, TextAnchor.MiddleCenter, new Color(1f, 0.85f, 0.4f)).rectTransform, new Vector2(0.5f, 0.5f), new Vector2(100, 305), new Vector2(140, 30));
            // The fleet (centre)
            var fleet = UIFactory.Image("Fleet", chart, new Color(0.5f, 0.8f, 1f), CircleSprite);
            Place(fleet.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(46, 46));
            Stretch(UIFactory.Text("FleetLabel", fleet.transform, "FLEET", 14, TextAnchor.MiddleCenter, new Color(0.02f, 0.05f, 0.15f)).rectTransform);

            info = UIFactory.Text("Info", panel, "", 22, TextAnchor.MiddleCenter, new Color(1f, 1f, 1f, 0.75f));
            Place(info.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(330, -170), new Vector2(320, 60));
            resetButton = Btn("Reset", panel, new Vector2(330, -250), new Vector2(200, 56), new Color(0.35f, 0.3f, 0.15f), "RESET", ResetBoard, 24);

            // Runs last because NewPuzzle needs the chart and reset button to exist already.
            NewPuzzle();
        }

        // ------ layout ---------------------------------------------------

        // Ring index 0 = inner, rings increase outward.
        float RingRadius(int r) { return 80f + r * (210f / Mathf.Max(1, rings - 1)); }

        // ------ puzzle ----------------------------------------------------

        protected override void NewPuzzle()
        {
            // Nothing can be built before Build has made the chart.
            if (!chart) return;
            // The check skips objects Unity has already destroyed.
            foreach (var g in built) if (g) Destroy(g);
            built.Clear();

            rings = difficulty >= 2 ? 4 : 3;
            offset = new int[rings];
            start = new int[rings];
            ringRects = new RectTransform[rings];
            stars = new Image[rings];
            left = new Button[rings];
            right = new Button[rings];
            ringLabels = new Text[rings];

            // Two columns (left and right buttons) by rings + 1 rows; the extra row holds only the
            // reset button, under the right column.
            var controls = new Selectable[2, rings + 1];
            for (int r = 0; r < rings; r++)
            {
                // Copy of the loop variable so each button's lambda turns its own ring, not the
                // final value of r.
                int rr = r;
                // With 3 rings the radii are 80, 185 and 290; with 4 rings they are 80, 150, 220
                // and 290.
                float radius = RingRadius(r);

                var ringImg = UIFactory.Image("Ring" + r, chart, new Color(0.45f, 0.6f, 1f, 0.35f), RingSprite);
                Place(ringImg.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(radius * 2, radius * 2));
                // Index 1 puts each ring right after the course line, so the sun and fleet drawn
                // later stay on top of every ring.
                ringImg.transform.SetSiblingIndex(1);
                built.Add(ringImg.gameObject);
                ringRects[r] = ringImg.rectTransform;

                // 8 star notches; notch 0 (top) is the aligned one.
                for (int i = 0; i < Stops; i++)
                {
                    // Notch 0 lands at 90 degrees (straight up, on the course line), notch 2 at 0
                    // degrees (right), so notches run clockwise 45 degrees apart.
                    float a = (90 - i * 360f / Stops) * Mathf.Deg2Rad;   // notch 0 at the top (course)
                    Vector2 pos = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius;
                    // Only notch 0 carries the gold star, so the star is on the course line
                    // exactly when its ring's rotation is zero.
                    if (i == 0)
                    {
                        stars[r] = UIFactory.Image("Star", ringImg.transform, new Color(1f, 0.82f, 0.25f), CircleSprite);
                        Place(stars[r].rectTransform, new Vector2(0.5f, 0.5f), pos, new Vector2(34, 34));
                    }
                    else
                    {
                        Place(UIFactory.Image("Dot", ringImg.transform, new Color(0.75f, 0.85f, 1f, 0.8f), CircleSprite).rectTransform,
                              new Vector2(0.5f, 0.5f), pos, new Vector2(12, 12));
                    }
                }

                // Control rows step down 90 units from y = 170 for the inner ring; a fourth ring
                // lands at y = -100, above the info text at -170.
                float y = 170 - r * 90;
                ringLabels[r] = UIFactory.Text("RingLabel" + r, panel, "", 22, TextAnchor.MiddleCenter, Color.white);
                Place(ringLabels[r].rectTransform, new Vector2(0.5f, 0.5f), new Vector2(330, y + 34), new Vector2(300, 28));
                built.Add(ringLabels[r].gameObject);

                // "<" adds a notch, which Refresh shows as a further 45 degrees counter-clockwise;
                // ">" subtracts one.
                left[r] = Btn("Left" + r, panel, new Vector2(270, y), new Vector2(100, 52), new Color(0.2f, 0.25f, 0.45f), "<", () => Turn(rr, +1, true), 30);
                right[r] = Btn("Right" + r, panel, new Vector2(390, y), new Vector2(100, 52), new Color(0.2f, 0.25f, 0.45f), ">", () => Turn(rr, -1, true), 30);
                built.Add(left[r].gameObject); built.Add(right[r].gameObject);
                controls[0, r] = left[r]; controls[1, r] = right[r];
            }
            controls[1, rings] = resetButton;
            GridNav(controls);
            // Replaces whatever GridNav gave the reset button: up leads to the outermost ring's
            // ">" button, left to its "<" button.
            resetButton.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnUp = right[rings - 1], selectOnLeft = left[rings - 1] };

            // scramble: a few moves, but make sure it is not already solved
            scramble.Clear();
            int n = difficulty >= 2 ? 6 : 3;
            while (scramble.Count < n)
            {
                var mv = (Random.Range(0, rings), Random.value < 0.5f ? +1 : -1);
                scramble.Add(mv);
                // With byPlayer false the turn changes offsets only: no move count, sound, redraw
                // or win check.
                Turn(mv.Item1, mv.Item2, false);
            }
            bool solvedAlready = true; foreach (var x in offset) if (x != 0) solvedAlready = false;
            // Random turns can cancel, such as +1 then -1 on the same ring. A solved result throws
            // the puzzle away and rebuilds every ring from scratch.
            if (solvedAlready) { NewPuzzle(); return; }
            System.Array.Copy(offset, start, rings);
            moves = 0; done = false;
            Refresh();
            // Focus starts on the inner ring's "<" button.
            Select(left[0]);
        }

        /// <summary>Turn a ring. Geared: the ring turns, and the next ring outward turns with it.</summary>
        void Turn(int r, int dir, bool byPlayer)
        {
            // Only player input is blocked after a win. Scramble turns still pass, and NewPuzzle
            // clears done after scrambling.
            if (done && byPlayer) return;
            // Turns ring r and, if it exists, ring r + 1; the outermost ring turns alone. Since no
            // turn moves a ring inside it, rings can be aligned one by one from inner to outer.
            // The double modulo handles negatives: offset 0 with dir -1 gives (-1 % 8 + 8) % 8 =
            // 7.
            for (int j = r; j <= r + 1 && j < rings; j++) offset[j] = ((offset[j] + dir) % Stops + Stops) % Stops;
            if (!byPlayer) return;

            moves++;
            AudioManager.PlayUI("ui_rotate", 0.5f);
            Refresh();

            bool solved = true;
            foreach (var x in offset) if (x != 0) solved = false;
            if (solved)
            {
                done = true;
                Win("Course plotted: the whole human fleet jumps... straight into the sun. Oops!");
            }
        }

        void ResetBoard()
        {
            // Ignored after the win, and before any puzzle exists while offset is still null.
            if (done || offset == null) return;
            // Restores the scrambled state and clears the turn count.
            System.Array.Copy(start, offset, rings);
            moves = 0;
            AudioManager.PlayUI("ui_back", 0.4f);
            Refresh();
        }

        void Refresh()
        {
            int aligned = 0;
            for (int r = 0; r < rings; r++)
            {
                // Offset 7 gives a 315 degree rotation, leaving the star one notch clockwise of
                // the course line.
                ringRects[r].localRotation = Quaternion.Euler(0, 0, offset[r] * 360f / Stops);
                bool ok = offset[r] == 0;
                if (ok) aligned++;
                // An aligned star turns green; otherwise it keeps its gold colour.
                stars[r].color = ok ? new Color(0.5f, 1f, 0.5f) : new Color(1f, 0.82f, 0.25f);
                // Ring 0 is always labelled inner and the last ring outer; any middle ring shows
                // its 1-based number.
                ringLabels[r].text = (r == 0 ? "INNER RING" : r == rings - 1 ? "OUTER RING" : $"RING {r + 1}") + (ok ? "  <color=#7CFF8A>OK</color>" : "");
            }
            info.text = $"Turns: {moves}\nStars on course: {aligned}/{rings}";
        }

        // -----------------------------------------------------------------
        // WIN = every ring at offset 0, reached through Turn as the player would; the puzzle never starts already won.
        // -----------------------------------------------------------------
        public override IEnumerator SolveForTest()
        {
            // Puts the board back to the scrambled start, undoing any player turns first.
            ResetBoard();
            yield return null;
            // undo the scramble, which brings every ring back to 0
            for (int i = scramble.Count - 1; i >= 0 && !done; i--)
            {
                // Each turn only adds its dir to one or two offsets, so applying the opposite dirs
                // returns every ring to 0. byPlayer true lets Turn count the moves and raise the
                // win, and the loop stops once done is set.
                Turn(scramble[i].Item1, -scramble[i].Item2, true);
                yield return null;
            }
        }
    }
}
