/*
 * Runs a three-lane rhythm game whose clock is the backing track's playback position. Build draws
 * lanes, pads, lyric, judgement text and a crowd meter, then turns the chart into hidden Note
 * objects with absolute song times and starts the track after a .3 s delay. Each Tick reads the
 * clock, judges lane presses through Press, moves visible notes toward the hit line and marks
 * overdue ones as misses, then updates pad flashes, the meter and the current lyric. Once every
 * note is hit or missed, the hit ratio decides between a win that leaves the music playing and a
 * loss that stops it.
 */
using AlienGame.Core;
using AlienGame.UI;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace AlienGame.Minigames
{
    /// <summary>
    /// Sing the alien anthem on stage. Notes fall down
    /// three lanes; hit the lane keys as they reach the line. The performance
    /// is driven by the backing track's own clock, so the note chart lines up
    /// with the music even when the machine hiccups. Hit too few notes and the
    /// crowd boos you off stage.
    /// </summary>
    public class KaraokeHackGame : MinigameBase
    {
        public override string Title => "KARAOKE HIJACK";
        public override string Instructions =>
            InputHints.UsingGamepad
            ? "Sing in alien! Hit <b>X / A / Y</b> (or D-pad) as the notes reach the line."
            : "Sing in alien! Hit <b>A / S / D</b> (or arrow keys, or click the pads) as the notes reach the line.";
        protected override Color AccentColor => new Color(1f, .35f, .85f);
        protected override Vector2 PanelSize => new Vector2(900, 820);

        // ---------------- chart ----------------

        const float Bpm = 112f;
        /// <summary>
        /// At 112 BPM one beat is 60 / 112 ≈ .536 s and one eighth note (Beat / 2) ≈ .268 s.
        /// </summary>
        const float Beat = 60f / Bpm;
        /// <summary>
        /// Four beats, about 2.143 s, which is also exactly one chart bar of eight eighth notes;
        /// the lyric index in Tick divides by it for that reason.
        /// </summary>
        const float CountIn = Beat * 4;
        /// <summary>
        /// Indexed by lane number, which Build derives from the chart letter: a is 0, b is 1, c is
        /// 2.
        /// </summary>
        static readonly float[] LaneX = { -170f, 0f, 170f };
        static readonly Color[] LaneColor = { new Color(.3f, .95f, 1f), new Color(.45f, 1f, .45f), new Color(1f, .85f, .3f) };
        /// <summary>
        /// Good is both the widest window Press will accept and the lateness after which Tick marks
        /// a note as missed.
        /// </summary>
        const float Good = .15f;           // tight rhythm window
        const float Perfect = .065f;
        /// <summary>
        /// A note's y position at spawn and at the hit line; the 410 px between them is covered in
        /// travel seconds.
        /// </summary>
        const float LaneTop = 210f;
        const float HitY = -200f;

        // eighth-note chart per lane: '.' rest, otherwise the lane letter.
        static readonly string[] Chart =
        {
            "a.b.c.b.",
            "a.a.c...",
            "b.c.a.c.",
            "a.b.c...",
            "c.b.a.b.",
            "cc..aa..",
            "a.b.cb.a",
            "b.b.c.a.",
        };
        // the anthem, one phrase per chart bar (~2.1s each)
        static readonly string[] Lyrics =
        {
            "~ Take me to your la-a-awn ~",
            "~ Zorp zorp, baby, zorp ~",
            "~ Your burgers are now go-o-oo ~",
            "~ Beam me up tonight ~",
            "~ Earthlings, hear my so-o-ong ~",
            "~ Glorp glorp glorp glorp ~",
            "~ Resistance is fu-u-tile ~",
            "~ Zoooorp! ~",
        };

        /// <summary>
        /// Filled in time order, bar by bar, so list order matches song order; the chart yields 31
        /// notes with offbeats and 27 without.
        /// </summary>
        List<Note> notes = new List<Note>();
        /// <summary>
        /// hits counts notes pressed in time; judged counts hits plus misses, and the performance
        /// ends when it reaches the note count.
        /// </summary>
        int hits, judged;
        /// <summary>
        /// Read every Tick, so a later change still alters note speed.
        /// </summary>
        float travel = 1.5f;     // seconds from spawn to hit line
        bool offbeats = true;

        /// <summary>Lower difficulties drop the offbeat notes and slow the
        /// travel; the chart stays synced to the backing track.</summary>
        public void Configure(int difficulty)
        {
            travel = difficulty >= 2 ? 1.35f : 1.6f;
            // offbeats is only read while Build creates notes, so it has to be set before Build
            // runs to change the chart.
            offbeats = difficulty >= 2;
        }

        /// <summary>
        /// time is the note's due moment in song seconds; done marks it as already hit or missed,
        /// so it is skipped afterwards.
        /// </summary>
        class Note { public float time; public int lane; public Image img; public bool done; }

        /// <summary>
        /// Starting at -.3 matches PlayDelayed(.3) below, so the dt fallback reaches zero about
        /// when the track begins.
        /// </summary>
        float songTime = -.3f;   // clock is AUDIO time; the track starts after a short delay
        AudioSource music;
        /// <summary>
        /// Crowd meter value, kept within 0..1; it starts at .5 to match the meter's initial fill
        /// in Build.
        /// </summary>
        float hype = .5f;
        Image[] pads;
        /// <summary>
        /// Per-lane flash strength: Press sets it to 1 and Tick fades it back to 0.
        /// </summary>
        float[] padFlash = new float[3];
        Text judgeText, lyricText, hypeLabel;
        Image hypeFill;
        float judgeTimer;

        /// <summary>
        /// With all 31 notes that means at least 21 hits (20.15 rounds up); downbeats only, 18 of
        /// 27.
        /// </summary>
        const float WinRatio = .65f;   // 65% of notes = the crowd goes wild

        protected override void Build()
        {
            // lane tracks
            for (int l = 0; l < 3; l++)
            {
                var track = UIFactory.Image("Lane" + l, panel, LaneColor[l] * new Color(1, 1, 1, .08f), UIFactory.RoundSprite, true);
                UIFactory.Place(track.rectTransform, new Vector2(.5f, .5f), new Vector2(LaneX[l], 10), new Vector2(130, 470));
            }
            // hit line
            UIFactory.Place(UIFactory.Image("HitLine", panel, new Color(1, 1, 1, .6f)).rectTransform,
                new Vector2(.5f, .5f), new Vector2(0, HitY), new Vector2(520, 4));

            pads = new Image[3];
            // Key labels are fixed when the pads are built, while Instructions is re-evaluated on
            // each read.
            string[] keys = InputHints.UsingGamepad ? new[] { "X", "A", "Y" } : new[] { "A", "S", "D" };
            for (int l = 0; l < 3; l++)
            {
                pads[l] = UIFactory.Image("Pad" + l, panel, LaneColor[l] * new Color(1, 1, 1, .35f), UIFactory.RingSprite, false);
                UIFactory.Place(pads[l].rectTransform, new Vector2(.5f, .5f), new Vector2(LaneX[l], HitY), new Vector2(96, 96));
                var t = UIFactory.Text("Key", pads[l].transform, keys[l], 30, TextAnchor.MiddleCenter, Color.white);
                t.fontStyle = FontStyle.Bold;
                UIFactory.Stretch(t.rectTransform);
            }

            lyricText = UIFactory.Text("Lyric", panel, "~ get ready... ~", 30, TextAnchor.MiddleCenter, new Color(1f, .75f, .95f));
            lyricText.fontStyle = FontStyle.Italic;
            UIFactory.Place(lyricText.rectTransform, new Vector2(.5f, .5f), new Vector2(0, 268), new Vector2(800, 44));

            judgeText = UIFactory.Text("Judge", panel, "", 40, TextAnchor.MiddleCenter, Color.white);
            judgeText.fontStyle = FontStyle.Bold;
            UIFactory.Place(judgeText.rectTransform, new Vector2(.5f, .5f), new Vector2(0, -60), new Vector2(500, 60));

            var hypeBg = UIFactory.Image("HypeBg", panel, new Color(.12f, .12f, .2f), UIFactory.RoundSprite, true);
            UIFactory.Place(hypeBg.rectTransform, new Vector2(.5f, .5f), new Vector2(360, 10), new Vector2(40, 400));
            hypeFill = UIFactory.Image("HypeFill", hypeBg.transform, AccentColor);
            hypeFill.rectTransform.anchorMin = new Vector2(0, 0);
            // Starts half full, matching the initial hype of .5.
            hypeFill.rectTransform.anchorMax = new Vector2(1, .5f);
            hypeFill.rectTransform.offsetMin = new Vector2(6, 6);
            hypeFill.rectTransform.offsetMax = new Vector2(-6, 0);
            hypeLabel = UIFactory.Text("HypeLabel", panel, "CROWD", 22, TextAnchor.MiddleCenter, Color.white);
            UIFactory.Place(hypeLabel.rectTransform, new Vector2(.5f, .5f), new Vector2(360, 235), new Vector2(120, 30));

            // spawn notes from the chart
            for (int bar = 0; bar < Chart.Length; bar++)
                for (int s = 0; s < 8; s++)
                {
                    char c = Chart[bar][s];
                    if (c == '.') continue;
                    bool isOffbeat = s % 2 == 1;
                    if (!offbeats && isOffbeat) continue;   // sing-along: downbeats only
                    // Example: bar 1, step 2 is eighth note 10, due at 2.143 + 10 × .268 ≈ 4.821
                    // s.
                    var n = new Note { time = CountIn + (bar * 8 + s) * (Beat / 2), lane = c - 'a' };
                    n.img = UIFactory.Image("Note", panel, LaneColor[n.lane], UIFactory.CircleSprite, false);
                    UIFactory.Place(n.img.rectTransform, new Vector2(.5f, .5f), new Vector2(LaneX[n.lane], LaneTop), new Vector2(78, 78));
                    // Hidden until it comes within travel seconds of its due time.
                    n.img.gameObject.SetActive(false);
                    notes.Add(n);
                }

            var clip = Resources.Load<AudioClip>("Audio/Music/karaoke_backing");
            // With no clip, music stays null and AdvanceClock runs on accumulated dt from -.3.
            if (clip)
            {
                music = gameObject.AddComponent<AudioSource>();
                music.clip = clip;
                music.spatialBlend = 0f;
                // Falls back to .7 when no GameManager instance exists.
                music.volume = GameManager.Instance ? GameManager.Instance.Save.settings.musicVolume : .7f;
                music.PlayDelayed(.3f);
            }
        }

        /// <summary>
        /// Uses wasPressedThisFrame, so a held key counts once; lane 2 is the default case, so any
        /// index above 1 maps to the right-hand keys.
        /// </summary>
        static bool LanePressed(int l)
        {
            var k = Keyboard.current;
            var g = Gamepad.current;
            switch (l)
            {
                case 0: return (k != null && (k.aKey.wasPressedThisFrame || k.leftArrowKey.wasPressedThisFrame)) ||
                               (g != null && (g.buttonWest.wasPressedThisFrame || g.dpad.left.wasPressedThisFrame));
                case 1: return (k != null && (k.sKey.wasPressedThisFrame || k.downArrowKey.wasPressedThisFrame)) ||
                               (g != null && (g.buttonSouth.wasPressedThisFrame || g.dpad.down.wasPressedThisFrame));
                default: return (k != null && (k.dKey.wasPressedThisFrame || k.rightArrowKey.wasPressedThisFrame)) ||
                                (g != null && (g.buttonNorth.wasPressedThisFrame || g.dpad.right.wasPressedThisFrame));
            }
        }

        bool PadClicked(int l)
        {
            var m = Mouse.current;
            // Only a fresh click that lands inside the pad's rect counts as a press.
            return m != null && m.leftButton.wasPressedThisFrame &&
                   RectTransformUtility.RectangleContainsScreenPoint(pads[l].rectTransform, m.position.ReadValue());
        }

        public void Press(int lane)
        {
            // The pad flashes on every press, even one that finds no note to judge.
            padFlash[lane] = 1;
            // judge the closest unjudged note in this lane
            Note best = null;
            // Starting at Good means only notes within .15 s can match, and each closer candidate
            // narrows the limit further.
            float bestDiff = Good;
            foreach (var n in notes)
            {
                if (n.done || n.lane != lane) continue;
                float d = Mathf.Abs(n.time - songTime);
                if (d <= bestDiff) { bestDiff = d; best = n; }
            }
            if (best == null) return;   // early presses are free, only the timing counts
            best.done = true;
            best.img.gameObject.SetActive(false);
            hits++;
            judged++;
            // Example: pressing .05 s off is within Perfect (.065) and adds .06 hype; .10 s off is
            // only Good and adds .04.
            bool perfect = bestDiff <= Perfect;
            hype = Mathf.Clamp01(hype + (perfect ? .06f : .04f));
            Judge(perfect ? "<color=#FF88EE>PERFECT!</color>" : "<color=#7CFF8A>GOOD</color>");
            // Appends the lane's letter, giving kara_lanea, kara_laneb or kara_lanec.
            Audio.AudioManager.PlayUI("kara_lane" + "abc"[lane], perfect ? .8f : .6f);
            Rumble.Pulse(.15f, .3f, .06f);
        }

        /// <summary>Lane of the note due within the window, for the bot.</summary>
        public int DueLane(float window)
        {
            // Returns the earliest qualifying note's lane, since notes are in time order; -1 means
            // nothing is due.
            foreach (var n in notes)
                if (!n.done && Mathf.Abs(n.time - songTime) <= window) return n.lane;
            return -1;
        }

        /// <summary>
        /// Shows the verdict for .45 s; Tick clears it when judgeTimer runs out.
        /// </summary>
        void Judge(string s) { judgeText.text = s; judgeTimer = .45f; }

        // The track is the metronome: read its clock, never accumulate dt.
        // dt only fills in briefly if the clock source drops out.
        void AdvanceClock(float dt)
        {
            if (music && music.isPlaying) songTime = music.time;
            else songTime += dt;
        }

        protected override void Tick(float dt)
        {
            // The clock is advanced before input, so presses are judged against this frame's song
            // time.
            AdvanceClock(dt);

            // input
            for (int l = 0; l < 3; l++)
                if (LanePressed(l) || PadClicked(l)) Press(l);

            // spawn & move notes
            foreach (var n in notes)
            {
                if (n.done) continue;
                float until = n.time - songTime;
                // Input was handled earlier in this Tick, so a press in the same frame still
                // counts before the note is declared missed.
                if (until < -.15f)
                {
                    n.done = true;
                    judged++;
                    n.img.gameObject.SetActive(false);
                    hype = Mathf.Clamp01(hype - .08f);
                    Judge("<color=#FF6666>MISS</color>");
                    continue;
                }
                // Notes further than travel seconds away stay hidden.
                bool visible = until <= travel;
                n.img.gameObject.SetActive(visible);
                if (visible)
                {
                    float t = until / travel;   // 1 = spawn, 0 = hit line
                    // LerpUnclamped lets late notes fall below the line: with travel 1.6 and until
                    // -.15, t ≈ -.094 and y ≈ -238.4.
                    n.img.rectTransform.anchoredPosition = new Vector2(LaneX[n.lane], Mathf.LerpUnclamped(HitY, LaneTop, t));
                }
            }

            // pad feedback
            for (int l = 0; l < 3; l++)
            {
                // Fading 5 units per second takes a full flash back to rest in .2 s, while scale
                // shrinks from 1.15 back to 1.
                padFlash[l] = Mathf.MoveTowards(padFlash[l], 0, dt * 5);
                pads[l].color = Color.Lerp(LaneColor[l] * new Color(1, 1, 1, .35f), Color.white, padFlash[l]);
                pads[l].rectTransform.localScale = Vector3.one * (1f + padFlash[l] * .15f);
            }

            judgeTimer -= dt;
            if (judgeTimer <= 0) judgeText.text = "";

            // Eases the bar toward the hype value each frame; the .03 floor keeps a sliver visible
            // at zero hype.
            hypeFill.rectTransform.anchorMax = new Vector2(1, Mathf.Lerp(hypeFill.rectTransform.anchorMax.y, Mathf.Max(.03f, hype), dt * 8));

            // lyric for the current bar
            int bar = Mathf.FloorToInt((songTime - CountIn) / CountIn);   // 2.1s per phrase
            // Example: at 4.821 s, (4.821 - 2.143) / 2.143 ≈ 1.25, so the second phrase shows;
            // after the last bar the final phrase stays. Before the count-in ends the branch below
            // counts down, e.g. at 1.2 s it shows 4 - floor(2.24) = 2.
            if (bar >= 0 && bar < Lyrics.Length) lyricText.text = Lyrics[bar];
            else if (songTime < CountIn) lyricText.text = "~ " + Mathf.Max(1, 4 - Mathf.FloorToInt(songTime / Beat)) + " ~";

            // performance over?
            if (judged >= notes.Count)
            {
                // Cast to float so the ratio is not cut down by integer division.
                if ((float)hits / notes.Count >= WinRatio)
                {
                    lyricText.text = "~ The crowd goes wild! ~";
                    // stopMusic: false lets the backing track keep playing through the win.
                    Finish(true, stopMusic: false);
                }
                else
                {
                    statusText.text = $"<color=#FF6666>Booed off stage! ({hits}/{notes.Count} notes)</color>";
                    // Only the loss path stops the track, and only when a clip was loaded.
                    if (music) music.Stop();
                    Finish(false);
                }
            }
        }
    }
}
