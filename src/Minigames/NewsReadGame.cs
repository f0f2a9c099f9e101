/*
 * Runs a scrolling news-ticker minigame in which the player fills each blank in the script by
 * picking one of three words as it crosses a fixed READ line. Build creates the panel widgets and
 * calls NewPuzzle, which lays every word out as a Token at a fixed x on a strip and records a
 * Blank with shuffled options for each gap. Each Tick advances the shared scroll offset, moves the
 * tokens, shows the options for the nearest pending blank, penalises blanks that pass unanswered,
 * reads input and declares a win once the whole text has scrolled by. Press and Stammer share the
 * running flag and strike count, so the game can end from Tick, from a key or from a button click.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using AlienGame.UI;

namespace AlienGame.Minigames
{
    /// <summary>
    /// Alien Teleprompter: a line of news scrolls along a ticker. Words with blanks sail toward a
    /// READ line — answer the blank's options (1/2/3) with good timing. Too early or wrong costs a
    /// stammer. Three stammers and you're cut off the air. (Context clues + reaction timing.)
    /// </summary>
    public class NewsReadGame : PuzzleGame
    {
        public override string Title => "LIVE: ALIEN NEWS NETWORK";

        public override string Instructions
        {
            get
            {
                if (AlienGame.Core.InputHints.UsingGamepad)
                {
                    return "Read the news! When a <b>[ ? ]</b> hits the READ line, pick the right word: <b>X / A / B</b>.";
                }
                return
                    "Read the news! When a <b>[ ? ]</b> hits the READ line, pick the right word: <b>1 / 2 / 3</b> (or A / S / D, or click).";
            }
        }
        protected override Color AccentColor => new Color(1f, 0.3f, 0.3f);
        protected override Vector2 PanelSize => new Vector2(1500f, 470f);
        protected override float DimAlpha => 0f;    // lower-third overlay: show the studio behind
        protected override float PanelAlpha => 0.8f;
        protected override Vector2 PanelAnchor => new Vector2(0.5f, 0f);
        protected override Vector2 PanelOffset => new Vector2(0f, 30f);

        /// <summary>
        /// NewPuzzle overwrites this with 170 below difficulty 2 and 205 from difficulty 2 up.
        /// </summary>
        private float speed = 170f;        // px/sec — x shown = worldX - scroll, a blank under MarkerX needs an answer
        private readonly System.Collections.Generic.List<Token> tokens = new();
        private readonly System.Collections.Generic.List<Blank> blanks = new();
        private Button[] optionButtons = new Button[3];
        private Text feedback, strikeText, onAir;
        private float feedbackTimer;
        private int strikes;
        private int answeredOk;
        private bool running;
        /// <summary>
        /// Records the frame of the last accepted Press, so a key, a pad button and a click landing
        /// in the same frame count as one answer.
        /// </summary>
        private int lastPressFrame = -1;
        private const int MaxStrikes = 3;
        /// <summary>Authored segments: {sentence before the blank, correct answer, 2 distractors}.</summary>
        private static readonly (string, string, string, string)[] Script = {
            ("Good evening, Earth. Tonight's top story: your planet now belongs to the", "MOTHERSHIP", "Kardashians", "squirrels"),
            ("All humans must report to their front yards and hand over their", "LAWNS", "pancakes", "grandmas"),
            ("Cows are now honorary citizens of planet", "ZORBLAX", "Ohio", "Cheese"),
            ("Please do not panic. Panicking is strictly", "FORBIDDEN", "delicious", "optional"),
            ("Burgers will now be made of one hundred percent premium alien", "GOO", "kittens", "money"),
            ("And now the weather: cloudy, with a one hundred percent chance of", "UFOS", "meatballs", "taxes"),
            ("In sports, the mothership wins every game, forever, by", "INFINITY", "seven", "accident"),
            ("Goodnight, Earthlings. Remember, resistance is", "FUTILE", "fun", "fattening"),
        };
        /// <summary>
        /// Sets how many Script segments are laid out: 7 below difficulty 2, all of them from
        /// difficulty 2 up.
        /// </summary>
        private int blanksInRun;

        /// <summary>
        /// x is the token's left edge in strip space and width its measured text width. blank
        /// indexes into blanks, or is -1 for a plain word. said marks a plain word that has already
        /// passed the READ line.
        /// </summary>
        class Token { public Text text; public float x, width; public bool answered, said; public int blank = -1; }
        class Blank { public string[] options; public int correct; public Token token; }

        private RectTransform strip;
        /// <summary>
        /// scroll is how many pixels the strip has moved so far. endX is the strip x just past the
        /// last token, used for the win check.
        /// </summary>
        private float scroll, endX;

        protected override void Build()
        {
            onAir = UIFactory.Text("OnAir", panel, "<b>● ON AIR</b>", 28, TextAnchor.MiddleLeft, new Color(1f, 0.25f, 0.25f));
            UIFactory.Place(onAir.rectTransform, new Vector2(0f, 1f), new Vector2(26f, -24f), new Vector2(220f, 40f), new Vector2(0f, 1f));
            strikeText = UIFactory.Text("Strikes", panel, "", 24, TextAnchor.MiddleRight);
            UIFactory.Place(strikeText.rectTransform, new Vector2(1f, 1f), new Vector2(-240f, -26f), new Vector2(300f, 36f), new Vector2(1f, 1f));

            // Teleprompter viewport: a dark band, clipped to the (banner-free) panel.
            var viewport = UIFactory.Image("Teleprompter", panel, new Color(0f, 0f, 0f, 0.85f), UIFactory.RoundSprite, true);
            UIFactory.Place(viewport.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -150f), new Vector2(PanelSize.x - 60f, 74f), new Vector2(0.5f, 1f));
            // Clips words that have scrolled outside the dark band.
            viewport.gameObject.AddComponent<RectMask2D>();
            strip = UIFactory.Rect("Words", viewport.rectTransform);
            // A zero-size strip anchored at the viewport centre puts token x and MarkerX in the
            // same coordinate space.
            strip.anchorMin = strip.anchorMax = new Vector2(0.5f, 0.5f);
            strip.sizeDelta = Vector2.zero;

            // The READ line (fixed) and its label.
            var line = UIFactory.Image("ReadLine", viewport.rectTransform, new Color(1f, 0.85f, 0.2f, 0.9f));
            UIFactory.Place(line.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(MarkerX, 0f), new Vector2(4f, 74f));
            var readL = UIFactory.Text("Read", panel, "READ", 18, TextAnchor.LowerCenter, new Color(1f, 0.85f, 0.2f));
            UIFactory.Place(readL.rectTransform, new Vector2(0.5f, 1f), new Vector2(MarkerX, -126f), new Vector2(120f, 24f), new Vector2(0.5f, 1f));

            for (int i = 0; i < 3; i++)
            {
                // Copies the loop index so each button's lambda captures its own value; capturing
                // i directly would make all three press index 3.
                int idx = i;
                optionButtons[i] = Btn("Option" + i, panel, new Vector2(-330f + i * 330f, -40f), new Vector2(300f, 64f), new Color(0.15f, 0.18f, 0.3f), "", () => Press(idx), 28);
            }

            feedback = UIFactory.Text("Feedback", panel, "", 30, TextAnchor.MiddleCenter);
            UIFactory.Place(feedback.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, -105f), new Vector2(1000f, 40f));

            // Configure in the base class calls NewPuzzle again, which is why NewPuzzle first
            // destroys any existing tokens.
            NewPuzzle();
        }

        /// <summary>
        /// The READ line sits 380 px left of the viewport centre.
        /// </summary>
        private const float MarkerX = -380f;
        private const float Window = 0.42f;      // seconds either side of the READ line for "exact"
        /// <summary>
        /// At 170 px/s, Window is about 71 px either side of the line, and LookAhead is about 323
        /// px before it.
        /// </summary>
        private const float LookAhead = 1.9f;    // seconds before the READ line a blank may be answered
        private const float WordGap = 16f;

        protected override void NewPuzzle()
        {
            foreach (var t in tokens) if (t.text) Destroy(t.text.gameObject);
            tokens.Clear(); blanks.Clear();
            speed = difficulty >= 2 ? 205f : 170f;
            blanksInRun = difficulty >= 2 ? Script.Length : 7;
            strikes = 0; answeredOk = 0;
            scroll = 0f;

            // The first word starts 520 px right of the READ line, so at 170 px/s it arrives after
            // about 3 s.
            float x = 140f;
            for (int s = 0; s < blanksInRun; s++)
            {
                var (part1, ans, d1, d2) = Script[s];
                var parts = part1.Split(' ');
                for (int i = 0; i < parts.Length; i++) x = AddToken(parts[i], x, -1, Color.white);

                var opts = new System.Collections.Generic.List<string> { ans, d1, d2 };
                // Forward Fisher–Yates shuffle: slot i swaps with a random slot from i to 2,
                // because the int Random.Range excludes its maximum. The correct index is looked
                // up after the shuffle.
                for (int i = 0; i < 3; i++) { int a = Random.Range(i, 3); (opts[i], opts[a]) = (opts[a], opts[i]); }
                var blank = new Blank { options = opts.ToArray(), correct = opts.IndexOf(ans) };
                blanks.Add(blank);
                x = AddToken("[  ?  ]", x, blanks.Count - 1, new Color(1f, 0.85f, 0.2f));
                // The blank token is the one just added, so its position in tokens is the last
                // one.
                blank.token = tokens[tokens.Count - 1];

                // A gap between segments.
                x = AddToken("...", x, -1, new Color(1, 1, 1, 0.5f)) + 60f;
            }
            endX = x;

            running = true;
            RefreshStrikes();
            // Options stay hidden until a blank comes within LookAhead.
            ShowOptions(null);
        }

        private float AddToken(string word, float x, int blank, Color c)
        {
            var t = UIFactory.Text("W", strip, word, 34, TextAnchor.MiddleLeft, c);
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.raycastTarget = false;
            float w = t.preferredWidth;
            // Pivot (0, 0.5) makes x the word's left edge, matching Token.x.
            UIFactory.Place(t.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(x, 0f), new Vector2(w + 4f, 60f), new Vector2(0f, 0.5f));
            tokens.Add(new Token { text = t, x = x, width = w, blank = blank });
            // Returns the next word's x, e.g. a 100 px word at x 140 puts the next word at 256.
            return x + w + WordGap;
        }

        /// <summary>
        /// With one strike, for example, this reads "Stammers: X--".
        /// </summary>
        private void RefreshStrikes() => strikeText.text = "Stammers: " + new string('X', strikes) + new string('-', MaxStrikes - strikes);

        /// <summary>
        /// Seconds until the token's centre reaches the READ line: positive before it, negative
        /// after. For example, x 500, width 100 and scroll 200 give (550 − 200 + 380) / 170 ≈ 4.3
        /// s.
        /// </summary>
        private float TimeTo(Token t) => ((t.x + t.width * 0.5f) - scroll - MarkerX) / speed;

        /// <summary>
        /// Blanks were added left to right, so this returns the leftmost unanswered blank that is
        /// not more than Window seconds past the line, or null if there is none.
        /// </summary>
        private Blank Upcoming()
        {
            foreach (var b in blanks)
                if (!b.token.answered && TimeTo(b.token) > -Window) return b;
            return null;
        }

        private void ShowOptions(Blank b)
        {
            for (int i = 0; i < 3; i++)
            {
                optionButtons[i].gameObject.SetActive(b != null);
                if (b != null) Label(optionButtons[i]).text = $"<size=20>{i + 1}</size>   {b.options[i]}";
            }
        }

        protected override void Tick(float dt)
        {
            if (!running) return;
            scroll += speed * dt;

            // Uses unscaled time, so the ON AIR pulse, which varies alpha between 0.6 and 1.0,
            // continues regardless of timeScale.
            onAir.color = new Color(1f, 0.25f, 0.25f, 0.6f + Mathf.Abs(Mathf.Sin(Time.unscaledTime * 3f)) * 0.4f);

            // Move tokens; gray out words already spoken. The swoosh plays only for spoken
            // words longer than three characters — never the "..." gaps.
            foreach (var t in tokens)
            {
                t.text.rectTransform.anchoredPosition = new Vector2(t.x - scroll, 0f);
                // A plain word counts as spoken when its left edge crosses the line; blank tokens
                // never take this path.
                if (!t.said && t.blank < 0 && (t.x - scroll) < MarkerX)
                {
                    t.said = true;
                    if (t.text.text.Length > 3) AlienGame.Audio.AudioManager.PlayUI("ui_move", 0.12f);
                    // Multiplying the colour scales only its alpha, by 0.55.
                    t.text.color *= new Color(1, 1, 1, 0.55f);
                }
            }

            var up = Upcoming();
            ShowOptions(up != null && TimeTo(up.token) < LookAhead ? up : null);

            // Missed blanks → stammer.
            foreach (var b in blanks)
            {
                // A blank that gets more than Window seconds past the line is consumed, shows the
                // right word in red and costs a strike.
                if (!b.token.answered && TimeTo(b.token) < -Window)
                {
                    b.token.answered = true;
                    b.token.text.text = b.options[b.correct];
                    b.token.text.color = new Color(1f, 0.35f, 0.35f);
                    Stammer("Dead air! ...uhhh...");
                    // The third strike ends the game inside Stammer, so the rest of this frame is
                    // skipped.
                    if (!running) return;
                }
            }

            if (feedbackTimer > 0f) { feedbackTimer -= dt; if (feedbackTimer <= 0f) feedback.text = ""; }

            HandleKeys();

            // Displayed x equals endX minus scroll, so this fires once the end of the text is 40
            // px past the READ line. The running check covers a loss triggered by a key press in
            // HandleKeys this frame.
            if (endX - scroll < -420f && running)
            {
                running = false;
                Win($"That's the news! {answeredOk}/{blanks.Count} lines perfect. Earth has been informed.");
            }
        }

        private void HandleKeys()
        {
            // Either device can be null when none is connected, hence the separate checks.
            var kb = Keyboard.current; var pad = Gamepad.current;
            if (kb != null)
            {
                if (kb.digit1Key.wasPressedThisFrame || kb.aKey.wasPressedThisFrame || kb.numpad1Key.wasPressedThisFrame) Press(0);
                if (kb.digit2Key.wasPressedThisFrame || kb.sKey.wasPressedThisFrame || kb.numpad2Key.wasPressedThisFrame) Press(1);
                if (kb.digit3Key.wasPressedThisFrame || kb.dKey.wasPressedThisFrame || kb.numpad3Key.wasPressedThisFrame) Press(2);
            }
            if (pad != null)
            {
                if (pad.buttonWest.wasPressedThisFrame) Press(0);
                if (pad.buttonSouth.wasPressedThisFrame) Press(1);
                if (pad.buttonEast.wasPressedThisFrame) Press(2);
            }
        }

        public void Press(int option)
        {
            // Ignores presses after the game ends and any second press in the same frame.
            if (!running || lastPressFrame == Time.frameCount) return;
            lastPressFrame = Time.frameCount;
            var b = Upcoming();
            // A press with no blank within LookAhead does nothing and costs no strike.
            if (b == null || TimeTo(b.token) > LookAhead) return;
            float off = TimeTo(b.token); // >0 early
            // A press between Window and LookAhead seconds early costs a strike but leaves the
            // blank open for another try.
            if (off > Window)
            {
                Stammer("Too early! Wait for the READ line.");
                return;
            }

            b.token.answered = true;
            // Any in-time answer consumes the blank and shows the chosen word, right or wrong.
            b.token.text.text = b.options[option];

            if (option == b.correct)
            {
                answeredOk++;
                b.token.text.color = new Color(0.45f, 1f, 0.5f);
                // An answer counts as perfect when it lands within 0.42 × 0.4 = 0.168 s of the
                // line.
                Feedback(Mathf.Abs(off) < Window * 0.4f ? "<color=#7CFF8A>PERFECT DELIVERY!</color>" : "<color=#AAFFAA>Nice.</color>");
                AlienGame.Audio.AudioManager.PlayUI("pickup", 0.5f);
            }
            else
            {
                b.token.text.color = new Color(1f, 0.4f, 0.4f);
                Stammer($"\"{b.options[option]}\"?! The correct word was {b.options[b.correct]}.");
            }
        }

        /// <summary>
        /// The message stays for 1.2 s before Tick clears it.
        /// </summary>
        private void Feedback(string s) { feedback.text = s; feedbackTimer = 1.2f; }

        private void Stammer(string why)
        {
            strikes++;
            RefreshStrikes();
            AlienGame.Audio.AudioManager.PlayUI("ui_deny", 0.6f);
            Feedback($"<color=#FF7777>{why}</color>");
            // Reaching MaxStrikes stops the run and reports a loss through Finish.
            if (strikes >= MaxStrikes)
            {
                running = false;
                statusText.text = "<color=#FF6666>CUT! CUT! Get the alien off my news desk!</color>";
                Finish(false, false);
            }
        }

        /// <summary>
        /// Test solver that presses the correct option once a blank is within 0.126 s of the line,
        /// inside the perfect band. It checks every frame until the game stops or is no longer the
        /// active minigame.
        /// </summary>
        public override IEnumerator SolveForTest()
        {
            while (running && MinigameBase.Active == this)
            {
                var b = Upcoming();
                if (b != null && Mathf.Abs(TimeTo(b.token)) < Window * 0.3f) Press(b.correct);
                yield return null;
            }
        }
    }
}
