/*
 * Runs a pattern-memory minigame on four coloured pads. NewPuzzle starts a 3-pad pattern;
 * StartPlayback and Tick play it back one pad at a time, then hand over to the player. PressPad
 * checks each press against the pattern. After a full correct repeat, the pattern gains one pad
 * and is played again, until it reaches targetLength and the game is won. A wrong press lights a
 * miss pip and replays the same pattern; after three misses the game ends with Finish(false).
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
    /// <summary>Memory game: watch the pattern of coloured pads, then repeat it.
    /// Each round the pattern grows; three mistakes and the panel locks up.</summary>
    public class SequenceGame : PuzzleGame
    {
        /// <summary>
        /// A lit pad glows for LitTime, followed by GapTime of darkness, so playback shows one pad
        /// every 0.65 seconds.
        /// </summary>
        const float LitTime = 0.45f;
        const float GapTime = 0.2f;

        static readonly Color[] PadColors =
        {
            new Color(0.95f, 0.25f, 0.3f),
            new Color(0.3f, 0.55f, 1f),
            new Color(1f, 0.82f, 0.2f),
            new Color(0.35f, 0.95f, 0.45f),
        };

        readonly Button[] pads = new Button[4];
        readonly List<int> pattern = new List<int>();
        readonly float[] glow = new float[4];
        /// <summary>
        /// Starts empty so the cleanup loop in the first NewPuzzle has nothing to destroy.
        /// </summary>
        Image[] missPips = new Image[0];
        /// <summary>
        /// The pattern length whose correct repeat wins the game: 5, or 6 from difficulty 2.
        /// </summary>
        int targetLength;
        /// <summary>
        /// entered is how many pads of the current pattern the player has repeated correctly;
        /// mistakes counts wrong presses in this game.
        /// </summary>
        int entered, mistakes;
        /// <summary>
        /// True while the pattern is being played back; presses are refused then.
        /// </summary>
        bool watching;
        /// <summary>
        /// playIndex is the pattern position last lit, starting at -1; playTimer counts down to the
        /// next playback step.
        /// </summary>
        int playIndex;
        float playTimer;

        Text roundText;

        public override string Title => "JET SEQUENCER";
        public override string Instructions => "Watch the pads light up, then repeat the pattern. It gets one step longer every round.";
        protected override Color AccentColor => new Color(0.35f, 0.85f, 1f);
        protected override Vector2 PanelSize => new Vector2(900f, 820f);
        /// <summary>
        /// The player may press only once playback has finished and before the whole pattern is
        /// entered.
        /// </summary>
        bool PlayersTurn => !watching && entered < pattern.Count;

        protected override void Build()
        {
            var nav = new Selectable[2, 2];
            for (int i = 0; i < 4; i++)
            {
                int idx = i;
                // Pads fill a 2x2 grid row by row: pad 0 top left, 1 top right, 2 bottom left, 3
                // bottom right.
                int col = i % 2, row = i / 2;
                pads[i] = Btn("Pad" + i, panel,
                    new Vector2(-150f + col * 300f, 110f - row * 280f), new Vector2(270f, 250f),
                    PadColors[i] * LitTime, "", () => PressPad(idx), 26);
                nav[col, row] = pads[i];
            }
            GridNav(nav);
            roundText = UIFactory.Text("Round", panel, "", 26, TextAnchor.MiddleCenter, AccentColor);
            UIFactory.Place(roundText.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -140f), new Vector2(600f, 34f),
                new Vector2(0.5f, 1f));
            NewPuzzle();
            Select(pads[0]);
        }

        protected override void NewPuzzle()
        {
            // Returns until Build has created the pads.
            if (!pads[0]) return;
            targetLength = difficulty >= 2 ? 6 : 5;
            mistakes = 0;
            pattern.Clear();
            for (int i = 0; i < 3; i++) pattern.Add(RandomPad());
            // Removes the pips of an earlier game before making three new ones, one per allowed
            // mistake.
            foreach (var p in missPips) { if (p) Destroy(p.gameObject); }
            missPips = new Image[3];
            for (int i = 0; i < 3; i++)
            {
                missPips[i] = UIFactory.Image("Miss" + i, panel, new Color(1f, 0.3f, 0.3f, GapTime), UIFactory.CircleSprite, false);
                UIFactory.Place(missPips[i].rectTransform, new Vector2(1f, 0.5f), new Vector2(-60f - i * 40f, -320f), new Vector2(26, 26));
            }
            StartPlayback(0.8f);
        }

        int RandomPad()
        {
            int p;
            // Redraws a pad that would make three identical pads in a row; two in a row is
            // allowed.
            do { p = Random.Range(0, 4); }
            while (pattern.Count >= 2 && pattern[pattern.Count - 1] == p && pattern[pattern.Count - 2] == p);
            return p;
        }

        void StartPlayback(float delay)
        {
            watching = true;
            entered = 0;
            playIndex = -1;
            playTimer = delay;
            // Null checks cover the first NewPuzzle call, which runs before roundText is created.
            if (statusText) statusText.text = "<color=#7CFF8A>WATCH...</color>";
            if (roundText) roundText.text = $"PATTERN {pattern.Count} / {targetLength}";
        }

        protected override void Tick(float dt)
        {
            for (int i = 0; i < 4; i++)
            {
                glow[i] = Mathf.Max(0f, glow[i] - dt);
                // The blend factor is always 0 or 1, so a pad is fully bright while its glow time
                // remains and fully dim otherwise.
                pads[i].GetComponent<Image>().color = Color.Lerp(PadColors[i] * LitTime, PadColors[i] * 1.3f,
                    glow[i] > 0f ? 1f : 0f);
            }

            if (!watching) return;
            playTimer -= dt;
            // Nothing advances until the delay runs out. For a 3-pad pattern with a 0.8-second
            // delay, pads light at 0.8, 1.45 and 2.1 seconds, and the player's turn starts at
            // 2.75.
            if (playTimer > 0f) return;

            playIndex++;
            if (playIndex >= pattern.Count)
            {
                watching = false;
                statusText.text = $"YOUR TURN (0/{pattern.Count})";
                return;
            }
            Light(pattern[playIndex], LitTime);
            playTimer = LitTime + GapTime;
        }

        void Light(int pad, float seconds)
        {
            glow[pad] = seconds;
            AudioManager.PlayUI("tone_" + (pad + 1), 0.7f);
        }

        void PressPad(int pad)
        {
            if (!PlayersTurn)
            {
                AudioManager.PlayUI("ui_deny", 0.3f);
                return;
            }
            // entered is in range here because PlayersTurn ensured it is below pattern.Count.
            if (pattern[entered] == pad)
            {
                Light(pad, 0.25f);
                entered++;
                statusText.text = $"YOUR TURN ({entered}/{pattern.Count})";
                if (entered >= pattern.Count)
                {
                    Rumble.Pulse(GapTime, 0.4f, 0.1f);
                    // The length is checked before growing, so the win comes after repeating a
                    // pattern of targetLength pads.
                    if (pattern.Count >= targetLength)
                    {
                        Win("Sequence complete!");
                        return;
                    }
                    pattern.Add(RandomPad());
                    StartPlayback(1f);
                    // Written after StartPlayback, so it replaces the generic WATCH message.
                    statusText.text = "<color=#7CFF8A>Nice! Longer pattern... WATCH...</color>";
                }
            }
            else
            {
                // mistakes is 0 to 2 here, because the game ends once it reaches the pip count.
                missPips[mistakes].color = new Color(1f, 0.3f, 0.3f, 1f);
                mistakes++;
                AudioManager.PlayUI("alarm_beep", 0.5f);
                Rumble.Pulse(0.6f, GapTime, GapTime);
                if (mistakes >= missPips.Length)
                {
                    statusText.text = "<color=#FF6666>Wrong pattern! The system locked up.</color>";
                    Finish(false);
                    return;
                }
                // A wrong press replays the same pattern from the start; StartPlayback resets
                // entered to 0.
                StartPlayback(1.2f);
                statusText.text = "<color=#FFAA44>Wrong pad! Watch again...</color>";
            }
        }

        public override IEnumerator SolveForTest()
        {
            float waited = 0f;
            while (true)
            {
                // Stops once the final pattern has been fully entered, which is the won state, or
                // when the game has been lost.
                if (pattern.Count >= targetLength && entered >= pattern.Count && !watching) yield break;
                if (mistakes >= missPips.Length) yield break;
                if (!PlayersTurn)
                {
                    // The timeout uses unscaled time so it still runs if time scale is zero. The
                    // count is never reset, so it limits the total wait across every playback.
                    waited += Time.unscaledDeltaTime;
                    if (waited > 60f) yield break;
                    yield return null;
                    continue;
                }
                // Presses the correct next pad, one per frame.
                PressPad(pattern[entered]);
                yield return null;
            }
        }
    }
}
