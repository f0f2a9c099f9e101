/*
 * Runs a film-strip puzzle where each reel is a row of frame buttons with a marked run of saucer
 * frames, and the player clicks the two ends of that run. Build lays out the strip, the reel label
 * and the strike pips, then NewPuzzle resets the counters and NextReel spawns the buttons with a
 * freshly rolled run. Pick pairs two clicks through mark. An exact span moves to the next reel,
 * and any other span adds a strike and rerolls the current reel. Clearing every reel wins, and the
 * third strike loses.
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
    // Tape splice: the security tape caught the saucer on a run of frames. Mark the first and the
    // last of those frames to cut them out and splice the ends together, one reel after another.
    public class TapeSpliceGame : PuzzleGame
    {
        public override string Title => "TAPE SPLICE";
        public override string Instructions => "Click the FIRST and the LAST frame that show the saucer to cut them out. Cut too much or too little and the guards notice the jump!";
        protected override Color AccentColor => new Color(1f, 0.7f, 0.35f);
        protected override Vector2 PanelSize => new Vector2(1200f, 700f);

        private const int MaxStrikes = 3;
        private const float FrameW = 96f;

        /// <summary>
        /// mark is -1 while no first click is pending; from and to are the inclusive ends of the
        /// saucer run.
        /// </summary>
        private int frames, from, to, mark = -1, reel, reels, strikes;
        private readonly List<Button> frameButtons = new List<Button>();
        /// <summary>
        /// Holds every object NextReel spawned, so the next reel can destroy them first.
        /// </summary>
        private readonly List<GameObject> built = new List<GameObject>();
        private RectTransform strip;
        private Text reelText;
        private Image[] pips;

        protected override void Build()
        {
            var bg = UIFactory.Image("Strip", panel, new Color(0.08f, 0.06f, 0.05f, 1f), UIFactory.RoundSprite, true);
            strip = UIFactory.Place(bg.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, 0f), new Vector2(1120f, 190f));
            reelText = UIFactory.Text("Reel", panel, "", 26, TextAnchor.MiddleCenter, AccentColor);
            UIFactory.Place(reelText.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, 150f), new Vector2(600f, 36f));
            pips = QuickKit.Pips(panel, MaxStrikes, new Vector2(0f, -150f), pips);
            NewPuzzle();
        }

        protected override void NewPuzzle()
        {
            // Configure can run before Build; the strip is needed to lay anything out.
            if (!strip) return;
            reel = 0; strikes = 0;
            // Difficulty 2 and above plays three reels instead of two.
            reels = difficulty >= 2 ? 3 : 2;
            QuickKit.SetPips(pips, 0);
            NextReel();
        }

        private void NextReel()
        {
            foreach (var g in built) if (g) Destroy(g);
            built.Clear();
            frameButtons.Clear();
            mark = -1;

            frames = difficulty >= 2 ? 11 : 9;
            // The saucer shows on a run of 2 to 4 frames, never touching either end of the reel.
            int run = Random.Range(2, 5);
            // Integer Random.Range excludes its maximum. With 9 frames and a run of 4, from is 1
            // to 4 and to is at most 7, so frame 8 stays clear.
            from = Random.Range(1, frames - run);
            to = from + run - 1;

            var grid = new Selectable[frames, 1];
            for (int i = 0; i < frames; i++)
            {
                // A per-iteration copy, so each click callback keeps its own frame index.
                int idx = i;
                // Spacing is 100 units and the row is centred: with 9 frames, frame 0 sits at -400
                // and frame 8 at +400.
                float x = (i - (frames - 1) / 2f) * (FrameW + 4f);
                bool ufo = i >= from && i <= to;
                var b = Btn("Frame" + i, strip, new Vector2(x, 0f), new Vector2(FrameW, 150f),
                    ufo ? new Color(0.3f, 0.35f, 0.3f) : new Color(0.25f, 0.27f, 0.32f),
                    $"<size=18>00:{12 + i:00}</size>\n\n{(ufo ? "<color=#7CFF8A>(O)</color>" : "")}", () => Pick(idx), 24);
                frameButtons.Add(b);
                built.Add(b.gameObject);
                grid[i, 0] = b;
            }
            GridNav(grid);
            Select(frameButtons[0]);
            reelText.text = $"REEL {reel + 1} / {reels}";
        }

        private void Pick(int i)
        {
            if (mark < 0)
            {
                // First click marks the cut-in point.
                mark = i;
                AudioManager.PlayUI("ui_click", 0.5f);
                // The tint on the first pick stays until NextReel rebuilds the buttons.
                frameButtons[i].GetComponent<Image>().color = AccentColor;
                statusText.text = "Now the last frame to cut...";
                return;
            }
            // Either order of clicks marks the same span.
            int a = Mathf.Min(mark, i), b = Mathf.Max(mark, i);
            mark = -1;
            // Only an exact match counts; a span one frame too wide or too short is a strike.
            if (a == from && b == to)
            {
                AudioManager.PlayUI("zap", 0.6f);
                reel++;
                if (reel >= reels) { Win("Spliced! The cameras loop an empty parking lot."); return; }
                statusText.text = "<color=#7CFF8A>Clean splice! Next reel...</color>";
                NextReel();
                return;
            }
            strikes++;
            QuickKit.SetPips(pips, strikes);
            AudioManager.PlayUI("ui_deny", 0.7f);
            Rumble.Pulse(0.6f, 0.3f, 0.2f);
            if (strikes >= MaxStrikes) { statusText.text = "<color=#FF6666>The tape snapped! Security saw the jump.</color>"; Finish(false); return; }
            statusText.text = "<color=#FFAA44>Bad cut - the timestamps jump! Try again.</color>";
            // A bad cut rerolls the same reel without advancing reel, so the player faces a new
            // run rather than retrying the old one.
            NextReel();
        }

        public override IEnumerator SolveForTest()
        {
            // Marks the saucer's first and last frame on every reel, one click a frame.
            mark = -1;
            while (reel < reels)
            {
                // On the last reel, reel is incremented before Win, which ends this loop.
                Pick(from); yield return null;
                Pick(to); yield return null;
            }
        }
    }
}
