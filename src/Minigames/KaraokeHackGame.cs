/*
 * Runs a three-lane rhythm minigame. Build lays out the lanes, pads, lyric and judgement text and
 * a hype meter, turns the chart strings into timed notes and starts the backing clip. Tick then
 * drives everything from one song clock: each frame it advances that clock, sends key, gamepad and
 * pad-click presses to Press, expires notes that have passed the hit line, and moves visible notes
 * down their lanes. Press and the miss check share the hit and judged counters and the hype value.
 * The round ends once every note has been either hit or missed.
 */
using System.Collections.Generic;
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.UI;
using UnityEngine;
using UnityEngine.UI;

namespace AlienGame.Minigames
{
    // Lane tapper synced to a 112 BPM backing track.
    // Crowd hype meter fills on good hits and drains on misses.
    public class KaraokeHackGame : MinigameBase
    {
        private const float Bpm = 112f;
        /// <summary>
        /// Beat is seconds per beat, about 0.536 s at 112 BPM. CountIn is four beats, about 2.14 s,
        /// before the first chart slot.
        /// </summary>
        private const float Beat = 60f / Bpm;
        private const float CountIn = 4f * Beat;
        /// <summary>
        /// Timing windows in seconds either side of a note's time: within Good counts as a hit,
        /// within Perfect as a perfect hit, and a note more than Good late is a miss.
        /// </summary>
        private const float Good = 0.15f;
        private const float Perfect = 0.065f;

        /// <summary>
        /// Horizontal positions and colours indexed by lane 0 to 2, shared by the lane backdrops,
        /// pads and notes.
        /// </summary>
        private static readonly float[] LaneX = { -170f, 0f, 170f };
        private static readonly Color[] LaneColor = { new Color(0.3f, 0.95f, 1f), new Color(0.45f, 1f, 0.45f), new Color(1f, 0.85f, 0.3f) };

        // Chart: notes on the '8th' grid starting after count-in. '.'=rest, a/b/c=lane.
        private static readonly string[] Chart =
        {
            "a.b.c.b.", "a.a.c...", "b.c.a.c.", "a.b.c...",
            "c.b.a.b.", "cc..aa..", "a.b.cb.a", "b.b.c.a.",
        };
        /// <summary>
        /// One line per chart row. A row spans eight eighth notes, which is four beats, the same
        /// length as CountIn, so Tick shows the line whose index is the row being played.
        /// </summary>
        private static readonly string[] Lyrics =
        {
            "~ Take me to your la-a-awn ~", "~ Zorp zorp, baby, zorp ~", "~ Your burgers are now go-o-oo ~", "~ Beam me up tonight ~",
            "~ Earthlings, hear my so-o-ong ~", "~ Glorp glorp glorp glorp ~", "~ Resistance is fu-u-tile ~", "~ Zoooorp! ~",
        };

        /// <summary>
        /// done is set once a note has been hit or missed, after which both Press and Tick skip it.
        /// </summary>
        private class Note { public float time; public int lane; public Image img; public bool done; }
        private readonly List<Note> notes = new List<Note>();
        private const float LaneTop = 210f, HitY = -200f;
        /// <summary>
        /// Seconds a note is shown before its hit time, which sets how fast it falls from LaneTop
        /// to HitY.
        /// </summary>
        private float travel = 1.5f;
        private bool offbeats = true;

        /// <summary>
        /// judged counts hits plus misses and is compared with the note count to end the round.
        /// </summary>
        private int hits, judged;
        /// <summary>
        /// Starts at -0.3 to match the 0.3 s PlayDelayed on the backing track, so the clock reaches
        /// zero about when the clip begins.
        /// </summary>
        private float songTime = -0.3f;
        private AudioSource music;
        /// <summary>
        /// Hype stays between 0 and 1 and starts at 0.5, the same height the fill bar is given in
        /// Build.
        /// </summary>
        private float hype = 0.5f;
        private Image[] pads;
        /// <summary>
        /// Per-lane flash strength from 0 to 1, set to 1 on each press and decayed in Tick.
        /// </summary>
        private float[] padFlash = new float[3];
        private Text judgeText, lyricText, hypeLabel;
        private Image hypeFill;
        private float judgeTimer;

        public override string Title { get { return "KARAOKE HIJACK"; } }
        public override string Instructions
        {
            get
            {
                return InputHints.UsingGamepad
                    ? "Sing in alien! Hit <b>X / A / Y</b> (or D-pad) as the notes reach the line."
                    : "Sing in alien! Hit <b>A / S / D</b> (or arrow keys, or click the pads) as the notes reach the line.";
            }
        }
        protected override Color AccentColor { get { return new Color(1f, 0.35f, 0.85f); } }
        protected override Vector2 PanelSize { get { return new Vector2(900f, 820f); } }

        /// <summary>
        /// Difficulty 2 and up shortens the fall to 1.35 s and keeps offbeat notes; lower values
        /// use 1.6 s and drop them. offbeats only changes the chart if set before Build runs,
        /// because the notes are created there.
        /// </summary>
        public void Configure(int difficulty)
        {
            travel = difficulty >= 2 ? 1.35f : 1.6f;
            offbeats = difficulty >= 2;
        }

        protected override void Build()
        {
            // Lanes backdrop.
            for (int l = 0; l < 3; l++)
            {
                UIFactory.Place(UIFactory.Image("Lane" + l, panel,
                    LaneColor[l] * new Color(1, 1, 1, 0.08f), UIFactory.RoundSprite, true).rectTransform,
                    new Vector2(.5f, .5f), new Vector2(LaneX[l], 10f), new Vector2(130f, 470f));
            }
            UIFactory.Place(UIFactory.Image("HitLine", panel, new Color(1, 1, 1, 0.6f)).rectTransform,
                new Vector2(.5f, .5f), new Vector2(0, HitY), new Vector2(520f, 4f));

            pads = new Image[3];
            // The pad labels follow the same gamepad-or-keyboard choice as Instructions, in the
            // lane order LanePressed uses: west, south, north buttons or A, S, D.
            string[] keys = InputHints.UsingGamepad ? new[] { "X", "A", "Y" } : new[] { "A", "S", "D" };
            for (int l = 0; l < 3; l++)
            {
                pads[l] = UIFactory.Image("Pad" + l, panel, LaneColor[l] * new Color(1, 1, 1, 0.35f), UIFactory.RingSprite);
                UIFactory.Place(pads[l].rectTransform, new Vector2(.5f, .5f), new Vector2(LaneX[l], HitY), new Vector2(96f, 96f));
                var k = UIFactory.Text("Key", pads[l].transform, keys[l], 30, TextAnchor.MiddleCenter, Color.white);
                k.fontStyle = FontStyle.Bold; UIFactory.Stretch(k.rectTransform);
            }

            lyricText = UIFactory.Text("Lyric", panel, "~ get ready... ~", 30, TextAnchor.MiddleCenter, new Color(1f, .75f, .95f));
            lyricText.fontStyle = FontStyle.Italic;
            UIFactory.Place(lyricText.rectTransform, new Vector2(.5f, .5f), new Vector2(0, 268f), new Vector2(800f, 44f));

            judgeText = UIFactory.Text("Judge", panel, "", 40, TextAnchor.MiddleCenter, Color.white);
            judgeText.fontStyle = FontStyle.Bold;
            UIFactory.Place(judgeText.rectTransform, new Vector2(.5f, .5f), new Vector2(0, -60f), new Vector2(500f, 60f));

            // Crowd hype meter on the right.
            var meter = UIFactory.Image("HypeBg", panel, new Color(.12f, .12f, .2f), UIFactory.RoundSprite, true);
            UIFactory.Place(meter.rectTransform, new Vector2(.5f, .5f), new Vector2(360f, 10f), new Vector2(40f, 400f));
            hypeFill = UIFactory.Image("HypeFill", meter.transform, AccentColor, null);
            hypeFill.rectTransform.anchorMin = new Vector2(0, 0); hypeFill.rectTransform.anchorMax = new Vector2(1, .5f);
            hypeFill.rectTransform.offsetMin = new Vector2(6, 6); hypeFill.rectTransform.offsetMax = new Vector2(-6, 0);
            hypeLabel = UIFactory.Text("HypeLabel", panel, "CROWD", 22, TextAnchor.MiddleCenter, Color.white);
            UIFactory.Place(hypeLabel.rectTransform, new Vector2(.5f, .5f), new Vector2(360f, 235f), new Vector2(120f, 30f));

            // Build chart.
            for (int m = 0; m < Chart.Length; m++)
            {
                for (int e = 0; e < 8; e++)
                {
                    char c = Chart[m][e];
                    if (c == '.') continue;
                    // Without offbeats, odd slots are skipped, which drops four of the 31 chart
                    // notes and leaves 27.
                    if (!offbeats && e % 2 == 1) continue;
                    // Each row holds eight half-beat slots, so the slot index m*8+e times half a
                    // beat, plus CountIn, gives the note time. For example, row 1 slot 2 is slot
                    // 10, about 2.14 + 10 × 0.268 ≈ 4.82 s. The letter minus 'a' gives lane 0, 1
                    // or 2.
                    var n = new Note { time = CountIn + (m * 8 + e) * Beat * 0.5f, lane = c - 'a' };
                    n.img = UIFactory.Image("Note", panel, LaneColor[n.lane], UIFactory.CircleSprite);
                    UIFactory.Place(n.img.rectTransform, new Vector2(.5f, .5f), new Vector2(LaneX[n.lane], LaneTop), new Vector2(78f, 78f));
                    // Notes start hidden; Tick shows each one once it is within travel seconds of
                    // its hit time.
                    n.img.gameObject.SetActive(false);
                    notes.Add(n);
                }
            }

            // Without the clip no AudioSource is added, and AdvanceClock runs the song on frame
            // time alone.
            var clip = Resources.Load<AudioClip>("Audio/Music/karaoke_backing");
            if (clip)
            {
                music = gameObject.AddComponent<AudioSource>();
                music.clip = clip; music.spatialBlend = 0;
                // Volume comes from saved settings when a GameManager exists, else 0.7.
                music.volume = GameManager.Instance ? GameManager.Instance.Save.settings.musicVolume : 0.7f;
                music.PlayDelayed(0.3f);
            }
        }

        private static bool LanePressed(int l)
        {
            var kb = UnityEngine.InputSystem.Keyboard.current;
            var pad = UnityEngine.InputSystem.Gamepad.current;
            switch (l)
            {
                case 0: return (kb != null && (kb.aKey.wasPressedThisFrame || kb.leftArrowKey.wasPressedThisFrame)) || (pad != null && (pad.buttonWest.wasPressedThisFrame || pad.dpad.left.wasPressedThisFrame));
                case 1: return (kb != null && (kb.sKey.wasPressedThisFrame || kb.downArrowKey.wasPressedThisFrame)) || (pad != null && (pad.buttonSouth.wasPressedThisFrame || pad.dpad.down.wasPressedThisFrame));
                default: return (kb != null && (kb.dKey.wasPressedThisFrame || kb.rightArrowKey.wasPressedThisFrame)) || (pad != null && (pad.buttonNorth.wasPressedThisFrame || pad.dpad.right.wasPressedThisFrame));
            }
        }

        private bool PadClicked(int l)
        {
            // Passing a null camera to RectangleContainsScreenPoint tests the point in
            // screen-space overlay coordinates.
            var m = UnityEngine.InputSystem.Mouse.current;
            return m != null && m.leftButton.wasPressedThisFrame &&
                   RectTransformUtility.RectangleContainsScreenPoint(pads[l].rectTransform, m.position.ReadValue(), null);
        }

        /// <summary>
        /// Flashes the pad on every press, then picks the unfinished note in that lane closest to
        /// the song time within Good. With a tie the later note in the list wins, because the test
        /// uses &lt;=. A press with no note in range costs nothing. A hit marks the note done and
        /// raises hype by 0.06 for perfect or 0.04 for good, capped at 1.
        /// </summary>
        public void Press(int lane)
        {
            padFlash[lane] = 1f;
            Note best = null; float bestDt = Good;
            foreach (var n in notes)
            {
                if (n.done || n.lane != lane) continue;
                float dt = Mathf.Abs(n.time - songTime);
                if (dt <= bestDt) { best = n; bestDt = dt; }
            }
            if (best == null) return;
            best.done = true; best.img.gameObject.SetActive(false);
            hits++; judged++;
            bool perfect = bestDt <= Perfect;
            hype = Mathf.Clamp01(hype + (perfect ? 0.06f : 0.04f));
            Judge(perfect ? "<color=#FF88EE>PERFECT!</color>" : "<color=#7CFF8A>GOOD</color>");
            AudioManager.PlayUI("kara_lane" + "abc"[lane], perfect ? 0.8f : 0.6f);
            Rumble.Pulse(Good, 0.3f, 0.06f);
        }

        /// <summary>
        /// Notes are stored in chart order, so this returns the lane of the earliest unfinished
        /// note within window seconds of the clock, or -1 when there is none.
        /// </summary>
        public int DueLane(float window)
        {
            foreach (var n in notes) if (!n.done && Mathf.Abs(n.time - songTime) <= window) return n.lane;
            return -1;
        }

        /// <summary>
        /// The text shows for 0.45 s until Tick clears it; a newer judgement replaces it and
        /// restarts the timer.
        /// </summary>
        private void Judge(string s) { judgeText.text = s; judgeTimer = 0.45f; }

        private void AdvanceClock(float dt)
        {
            // Reading the clip's position while it plays keeps notes in step with the audio;
            // otherwise the clock advances by frame time.
            if (music && music.isPlaying) songTime = music.time;
            else songTime += dt;
        }

        protected override void Tick(float dt)
        {
            AdvanceClock(dt);

            // Input is handled before expiry, so a press in the same frame can still claim a note
            // that is about to leave the Good window.
            for (int l = 0; l < 3; l++) if (LanePressed(l) || PadClicked(l)) Press(l);

            foreach (var n in notes)
            {
                if (n.done) continue;
                float dt2 = n.time - songTime;
                // A note more than Good seconds past its time becomes a miss: it is hidden,
                // counted in judged, and hype drops by 0.08, floored at 0.
                if (dt2 < -Good) { n.done = true; judged++; n.img.gameObject.SetActive(false); hype = Mathf.Clamp01(hype - 0.08f); Judge("<color=#FF6666>MISS</color>"); continue; }
                bool vis = dt2 <= travel;
                n.img.gameObject.SetActive(vis);
                // Position runs from HitY at zero seconds left to LaneTop at travel seconds left.
                // It is unclamped, so a late note keeps falling below the line until it expires.
                // With travel 1.5 and 0.75 s left, the note sits at y = -200 + 0.5 × 410 = 5.
                if (vis) n.img.rectTransform.anchoredPosition = new Vector2(LaneX[n.lane], Mathf.LerpUnclamped(HitY, LaneTop, dt2 / travel));
            }

            for (int l = 0; l < 3; l++)
            {
                // Flash decays at 5 per second, so a full flash fades in 0.2 s while tinting the
                // pad toward white and scaling it up to 1.15.
                padFlash[l] = Mathf.MoveTowards(padFlash[l], 0, dt * 5f);
                pads[l].color = Color.Lerp(LaneColor[l] * new Color(1, 1, 1, .35f), Color.white, padFlash[l]);
                pads[l].rectTransform.localScale = Vector3.one * (1f + padFlash[l] * 0.15f);
            }
            judgeTimer -= dt; if (judgeTimer <= 0) judgeText.text = "";
            // The fill top eases toward hype by dt × 8 each frame and never drops below 0.03, so a
            // sliver stays visible.
            hypeFill.rectTransform.anchorMax = new Vector2(1, Mathf.Lerp(hypeFill.rectTransform.anchorMax.y, Mathf.Max(.03f, hype), dt * 8f));

            // phrase is the chart row under the clock: at songTime 5 s it is floor((5 - 2.14) /
            // 2.14) = 1, the second lyric. Before CountIn the lyric counts down one number per
            // beat; for example, songTime 1.2 gives 4 - 2 = 2.
            int phrase = Mathf.FloorToInt((songTime - CountIn) / CountIn);
            if (phrase >= 0 && phrase < Lyrics.Length) lyricText.text = Lyrics[phrase];
            else if (songTime < CountIn) lyricText.text = "~ " + Mathf.Max(1, 4 - Mathf.FloorToInt(songTime / Beat)) + " ~";

            // The round ends once every note is judged. Winning needs at least WinRatio of notes
            // hit: 21 of 31 with offbeats, or 18 of 27 without.
            if (judged >= notes.Count)
            {
                if (hits / (float)notes.Count >= WinRatio) { lyricText.text = "~ The crowd goes wild! ~"; Finish(true); }
                else { statusText.text = $"<color=#FF6666>Booed off stage! ({hits}/{notes.Count} notes)</color>"; if (music) music.Stop(); Finish(false); }
            }
        }

        private const float WinRatio = 0.65f;
    }
}
