/*
 * Stations around the ship that open a puzzle, plus the alien-newscast puzzle. Interact picks the
 * puzzle by class name through a cached reflection lookup, or by the MinigameType enum when no
 * name resolves. It wraps the completion callback so a seated player stands up first, and it
 * claims the station through GameActions.MinigameLock. ApplyOutcomeServer then records the shared
 * result: on success it sets the solved flag, turns the light green, shows the listed objects and
 * hides others, toasts and raises Solved; on failure it plays the sound, makes noise and raises
 * Failed. NewsReadGame scrolls a strip of word labels past a READ line and counts a stammer for
 * each missed or wrong gap; three stammers fail it, and reaching the end of the script wins it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using AlienGame.Core;
using AlienGame.UI;
using AlienGame.Player;
using AlienGame.Audio;
using AlienGame.Stealth;
using AlienGame.Net;
using AlienGame.Missions;
using AlienGame.Missions.Planets;

namespace AlienGame.Minigames
{
    // ──────────────────────────────────────────────────────────────────────
    //  MINIGAME STATIONS — the things around the ship that trigger a puzzle.
    //  One generic MonoBehaviour + a picker keeps every station's mission
    //  wiring identical: complete it, the station's light turns green, done.
    // ──────────────────────────────────────────────────────────────────────
    public class MinigameStation : MonoBehaviour, IInteractable
    {
        /// <summary>
        /// Used only when puzzleClass is empty or names no usable PuzzleGame subclass; Interact
        /// then falls back to the switch on this enum.
        /// </summary>
        public MinigameType type;
        /// <summary>
        /// Resolved through PuzzleType. An unknown name logs an error once and the station falls
        /// back to 'type'.
        /// </summary>
        [Tooltip("If set, launches this PuzzleGame subclass by name instead of 'type' (new puzzles don't need an enum entry), e.g. \"ShellGame\"")]
        public string puzzleClass;
        public string prompt = "Hack Wi-Fi Router";
        public string solvedToast = "Wi-Fi hacked! Uploading cat videos to the mothership...";
        public Light statusLight;

        [Tooltip("Objects to enable when solved (e.g. the alien burger platter)")]
        public GameObject[] showOnSolve;
        [Tooltip("Objects to disable when solved")]
        public GameObject[] hideOnSolve;

        /// <summary>
        /// Local flag only; IsSolved also counts the networked FlagSolved bit, so a station can
        /// read as solved while this stays false.
        /// </summary>
        bool solved;

        [Tooltip("If set, the player sits down here (seated eye height, facing its forward) while playing")]
        public Transform seatPoint;
        [Tooltip("Where a seated player looks")]
        public Transform seatLookAt;
        [Tooltip("Noise made on failure (an alarm beep or someone waking up)")]
        public float failNoise = 9f;
        public string failSound = "alarm_beep";
        /// <summary>
        /// Handed to Configure on whichever puzzle launches; NewsReadGame treats 2 or more as its
        /// harder run.
        /// </summary>
        public int difficulty = 1;

        [Tooltip("Optional heading shown instead of the minigame's own title (e.g. HOTWIRE THE CAR for the wire puzzle)")]
        public string titleOverride;
        [Tooltip("Security cameras switched off for good when solved")]
        public SecurityCamera[] disableCamerasOnSolve;

        /// <summary>Raised when the station is solved.</summary>
        public event Action Solved;
        /// <summary>Raised when the station's puzzle is failed.</summary>
        public event Action Failed;

        /// <summary>Set by the gameplay interactable when networking isn't driving us.</summary>
        public bool LocalInUse { get; set; }
        /// <summary>
        /// Static cache shared by every station and keyed by class name. It also stores null for
        /// names that failed, so the reflection lookup and the error log happen once per name.
        /// </summary>
        static readonly Dictionary<string, Type> puzzleTypes = new Dictionary<string, Type>();

        /// <summary>
        /// Looked up on each access; the `Entity &amp;&amp;` checks below treat a missing NetEntity
        /// as having no flags set.
        /// </summary>
        NetEntity Entity => GetComponent<NetEntity>();
        public bool IsSolved => solved || (Entity && (Entity.flags & NetEntity.FlagSolved) != 0);
        bool InUse => LocalInUse || (Entity && (Entity.flags & NetEntity.FlagInUse) != 0);

        /// <summary>
        /// Returns null once solved, and a busy message instead of the prompt while the station is
        /// held locally or by the networked in-use flag.
        /// </summary>
        public string GetPrompt(PlayerInteractor who)
        {
            if (IsSolved) return null;
            return InUse ? "Another alien is using this..." : prompt;
        }

        /// <summary>
        /// Also refuses while any minigame is open (MinigameBase.Active), so only one puzzle runs
        /// at a time.
        /// </summary>
        public bool CanInteract(PlayerInteractor who) => !IsSolved && !InUse && MinigameBase.Active == null;

        public void Interact(PlayerInteractor who)
        {
            // Base completion callback: reports the outcome through GameActions.MinigameResult,
            // and on success also hands out a 25-point medpack.
            Action<MinigameOutcome> done = o =>
            {
                GameActions.MinigameResult(this, o);
                if (o == MinigameOutcome.Success) Medpack.Give(25f, "Puzzle medpack");
            };

            // On a chair: hop into the seat and pop the little game open in front of you.
            PlayerController pc = PlayerController.Instance;
            // The closure captures the variable 'done', not its value, so the original is copied
            // into 'inner' first. Without the copy the new lambda would call itself instead of the
            // reporting callback.
            if (seatPoint && pc)
            {
                pc.Teleport(seatPoint.position, seatPoint.eulerAngles.y);
                pc.Seated = true;
                if (seatLookAt) pc.LookAt(seatLookAt.position);
                Action<MinigameOutcome> inner = done;
                done = o => { if (pc) pc.Seated = false; inner(o); };
            }
            MinigameBase launched = null;

            // Data-driven puzzles: resolve the PuzzleGame subclass by NAME (new puzzles
            // don't need an enum entry) and host it as a disposable object.
            Type pt = PuzzleType(puzzleClass);
            // Named puzzles are hosted on a fresh GameObject named after the type. Configure runs
            // only if LaunchAs accepted the launch; a refused launch destroys the host.
            if (pt != null)
            {
                if (MinigameBase.Active == null)
                {
                    GameObject host = new GameObject(pt.Name);
                    PuzzleGame p = (PuzzleGame)host.AddComponent(pt);
                    if (p.LaunchAs(done)) p.Configure(difficulty);
                    else Destroy(host);
                    launched = p ? p : null;
                }
            }
            else switch (type)
            {
                // Both launch forms configure difficulty only when a game actually came back; the
                // null-conditional and the Launch<T> helper both guard a refused launch.
                case MinigameType.WifiHack: { var g = MinigameBase.Launch<WifiHackGame>(done); g?.Configure(difficulty); launched = g; break; }
                case MinigameType.MemoryWipe: { var g = MinigameBase.Launch<MemoryWipeGame>(done); g?.Configure(difficulty); launched = g; break; }
                case MinigameType.Probe: { var g = MinigameBase.Launch<ProbeGame>(done); g?.Configure(difficulty); launched = g; break; }
                case MinigameType.BurgerSwap: { var g = MinigameBase.Launch<BurgerSwapGame>(done); g?.Configure(difficulty); launched = g; break; }
                case MinigameType.KaraokeHack: { var g = MinigameBase.Launch<KaraokeHackGame>(done); g?.Configure(difficulty); launched = g; break; }
                case MinigameType.CropCircle: launched = Launch<CropCircleGame>(done); break;
                case MinigameType.TapeSplice: launched = Launch<TapeSpliceGame>(done); break;
                case MinigameType.CameraLoop: launched = Launch<CameraLoopGame>(done); break;
                case MinigameType.SignalTune: launched = Launch<SignalTuneGame>(done); break;
                case MinigameType.LensAlign: launched = Launch<LensAlignGame>(done); break;
                case MinigameType.CodeBreaker: launched = Launch<CodeBreakerGame>(done); break;
                case MinigameType.WireDefuse: launched = Launch<WireDefuseGame>(done); break;
                case MinigameType.ColorSort: launched = Launch<ColorSortGame>(done); break;
                case MinigameType.GasPump: launched = Launch<GasPumpGame>(done); break;
                case MinigameType.NewsRead: launched = Launch<NewsReadGame>(done); break;
                case MinigameType.Sequence: launched = Launch<SequenceGame>(done); break;
                case MinigameType.LightsOut: launched = Launch<LightsOutGame>(done); break;
                case MinigameType.SafeDial: launched = Launch<SafeDialGame>(done); break;
                case MinigameType.SlidePuzzle: launched = Launch<SlidePuzzleGame>(done); break;
                case MinigameType.BreakerPanel: launched = Launch<BreakerPanelGame>(done); break;
                case MinigameType.MemoryMatch: launched = Launch<MemoryMatchGame>(done); break;
                case MinigameType.WordOrder: launched = Launch<WordOrderGame>(done); break;
            }
            // The title override and the station lock apply only when a puzzle really opened, so a
            // refused launch leaves the station unclaimed.
            if (launched && !string.IsNullOrEmpty(titleOverride))
                launched.SetTitle(titleOverride);
            if (launched) GameActions.MinigameLock(this, true); // claim it for this crewmate until played or closed
        }

        /// <summary>Resolve a PuzzleGame subclass by (short) name; null = not found.</summary>
        public static Type PuzzleType(string className)
        {
            if (string.IsNullOrEmpty(className)) return null;
            if (puzzleTypes.TryGetValue(className, out var t)) return t;
            // Looks only in the AlienGame.Minigames namespace of the assembly holding PuzzleGame;
            // for example, "ShellGame" becomes "AlienGame.Minigames.ShellGame".
            t = typeof(PuzzleGame).Assembly.GetType("AlienGame.Minigames." + className);
            // A type that exists but does not derive from PuzzleGame, or is abstract, is treated
            // as not found.
            if (t != null && (!typeof(PuzzleGame).IsAssignableFrom(t) || t.IsAbstract)) t = null;
            if (t == null) Debug.LogError("[MinigameStation] No PuzzleGame class named " + className);
            puzzleTypes[className] = t; // cache negatives too
            return t;
        }

        /// <summary>
        /// Constrained to PuzzleGame subclasses; returns null when MinigameBase.Launch refuses, and
        /// sets difficulty only on a real launch.
        /// </summary>
        MinigameBase Launch<T>(Action<MinigameOutcome> done) where T : PuzzleGame
        {
            var g = MinigameBase.Launch<T>(done);
            if (g) g.Configure(difficulty);
            return g;
        }

        /// <summary>Network: apply the shared outcome (success: name the solver) to everyone.</summary>
        public void ApplyOutcomeServer(MinigameOutcome outcome, string byPlayer)
        {
            // The local hold is dropped for every outcome, including ones that are neither Success
            // nor Fail; those change nothing else here.
            LocalInUse = false;
            if (outcome == MinigameOutcome.Success)
            {
                // Repeat successes return early, so the toast, the visuals and the Solved event
                // fire once per station.
                if (solved) return;
                solved = true;
                if (Entity) Entity.flags |= NetEntity.FlagSolved;
                if (statusLight) statusLight.color = new Color(0.4f, 1f, 0.5f);
                ApplySolvedVisuals();
                if (!string.IsNullOrEmpty(solvedToast))
                    Toasts.All(Net.Net.IsMultiplayer && !string.IsNullOrEmpty(byPlayer) ? byPlayer + ": " + solvedToast : solvedToast);
                Solved?.Invoke();
            }
            else if (outcome == MinigameOutcome.Fail)
            {
                AudioManager.Play(failSound, transform.position, 1f, 0.02f, 30f);
                // The failure noise starts at the station's own position with loudness failNoise
                // (9 by default).
                NoiseSystem.EmitLocal(transform.position, failNoise, NoiseKind.Alarm, gameObject, true);
                Failed?.Invoke();
            }
        }

        /// <summary>
        /// Kept apart from 'solved' so the visuals apply exactly once, whether the solve arrives
        /// through ApplyOutcomeServer or only as the networked flag that Update sees.
        /// </summary>
        bool visualsApplied;

        /// <summary>Apply the solved state once: show and hide the listed objects
        /// and switch off the listed cameras.</summary>
        void ApplySolvedVisuals()
        {
            if (visualsApplied) return;
            visualsApplied = true;
            if (showOnSolve != null)
                foreach (var g in showOnSolve) if (g) g.SetActive(true);
            if (hideOnSolve != null)
                foreach (var g in hideOnSolve) if (g) g.SetActive(false);
            if (disableCamerasOnSolve != null)
                foreach (var c in disableCamerasOnSolve) if (c) c.SetLooped(true);
        }

        void Update()
        {
            // Catches stations whose solve arrived only as NetEntity.FlagSolved and never passed
            // through ApplyOutcomeServer.
            if (IsSolved) ApplySolvedVisuals();

            // Keep the green status light steady once solved.
            if (statusLight && IsSolved && statusLight.color.g < 0.9f)
                statusLight.color = new Color(0.4f, 1f, 0.5f);
        }
    }

    // ──────────────────────────────────────────────────────────────────────
    //  🌐 NEWS READ — read the alien lines in time. A teleprompter of alien
    //  garbage scrolls across; at the READ marker, <b>[ ? ]</b> words must be
    //  barked as the right word from three options. The third stammer on
    //  air cuts you off.
    // ──────────────────────────────────────────────────────────────────────
    public class NewsReadGame : PuzzleGame
    {
        public override string Title => "LIVE: ALIEN NEWS NETWORK";
        /// <summary>
        /// The hint follows the current input device, matching the keys HandleKeys reads.
        /// </summary>
        public override string Instructions => InputHints.UsingGamepad
            ? "Read the news! When a <b>[ ? ]</b> hits the READ line, pick the right word: <b>X / A / B</b>."
            : "Read the news! When a <b>[ ? ]</b> hits the READ line, pick the right word: <b>1 / 2 / 3</b> (or A / S / D, or click).";
        protected override Color AccentColor => new Color(1f, 0.3f, 0.3f);
        protected override Vector2 PanelSize => new Vector2(1500f, 470f);
        /// <summary>
        /// No screen dimming and a partly see-through panel anchored at bottom centre and raised 30
        /// units, so the scene stays visible behind the teleprompter.
        /// </summary>
        protected override float DimAlpha => 0f;
        protected override float PanelAlpha => 0.8f;
        protected override Vector2 PanelAnchor => new Vector2(0.5f, 0f); // low, above the prompt band
        protected override Vector2 PanelOffset => new Vector2(0f, 30f);

        // Each line: the two halves of the sentence and the words that go in the gap.
        static readonly (string pre, string answer, string w1, string w2)[] Script = new[]
        {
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
        /// x is the token's left edge on the strip at scroll 0, and width is its measured text
        /// width. 'said' applies to plain words, 'answered' to gaps, and blank indexes into
        /// 'blanks' (-1 for a plain word).
        /// </summary>
        class Token { public Text text; public float x, width; public bool answered, said; public int blank = -1; }
        /// <summary>
        /// 'correct' indexes the shuffled options, not the script order.
        /// </summary>
        class Blank { public string[] options; public int correct; public Token token; }

        /// <summary>
        /// Strip units per second; NewPuzzle resets it from difficulty.
        /// </summary>
        float speed = 170f;
        int blanksInRun;
        readonly List<Token> tokens = new List<Token>();
        readonly List<Blank> blanks = new List<Blank>();
        RectTransform strip;
        /// <summary>
        /// scroll grows each tick and every token is drawn at x - scroll; endX is the x just past
        /// the last token.
        /// </summary>
        float scroll, endX;
        int strikes, answeredOk;
        const int MaxStrikes = 3;
        Text feedback, strikeText, onAir;
        float feedbackTimer;
        Button[] optionButtons = new Button[3];
        /// <summary>
        /// Allows one answer per frame, so a click plus a key, or two keys bound to the same
        /// option, can't answer twice.
        /// </summary>
        int lastPressFrame = -1;
        bool running;

        /// <summary>
        /// Strip-relative x of the READ line, left of the window centre. At speed 170, Window spans
        /// about ±71 units around it, and LookAhead shows the options about 323 units early.
        /// </summary>
        const float MarkerX = -380f;
        const float Window = 0.42f;     // seconds from READ line you may answer
        const float LookAhead = 1.9f;   // how far before it you see the options

        protected override void Build()
        {
            onAir = UIFactory.Text("OnAir", panel, "<b>● ON AIR</b>", 28, TextAnchor.MiddleLeft, new Color(1f, 0.25f, 0.25f));
            UIFactory.Place(onAir.rectTransform, new Vector2(0, 1), new Vector2(26f, -24f), new Vector2(220f, 40f), new Vector2(0, 1));
            strikeText = UIFactory.Text("Strikes", panel, "", 24, TextAnchor.MiddleRight, Color.white);
            UIFactory.Place(strikeText.rectTransform, new Vector2(1, 1), new Vector2(-240f, -26f), new Vector2(300, 36), new Vector2(1, 1));

            // The teleprompter window: a dark strip the words travel across.
            var win = UIFactory.Image("Teleprompter", panel, new Color(0, 0, 0, 0.85f), UIFactory.RoundSprite, true);
            UIFactory.Place(win.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -150f), new Vector2(PanelSize.x - 60f, 74f), new Vector2(0.5f, 1));
            // Clips the word labels to the window, since the strip runs far past both edges.
            win.gameObject.AddComponent<RectMask2D>();          // words only show inside the window
            strip = UIFactory.Rect("Words", win.rectTransform);
            // A zero-size strip at the window centre puts token x values in the same frame as
            // MarkerX.
            strip.anchorMin = strip.anchorMax = new Vector2(0.5f, 0.5f);
            strip.sizeDelta = Vector2.zero;

            // The READ line.
            var mark = UIFactory.Image("ReadLine", win.rectTransform, new Color(1f, 0.85f, 0.2f, 0.9f), null, false);
            UIFactory.Place(mark.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(MarkerX, 0f), new Vector2(4f, 74f));
            var marktxt = UIFactory.Text("Read", panel, "READ", 18, TextAnchor.LowerCenter, new Color(1f, 0.85f, 0.2f));
            UIFactory.Place(marktxt.rectTransform, new Vector2(0.5f, 1f), new Vector2(MarkerX, -126f), new Vector2(120, 24), new Vector2(0.5f, 1));

            // Three answer buttons — bark one when its word is at the READ line.
            for (int i = 0; i < 3; i++)
            {
                // Copied per iteration so each button's lambda keeps its own index rather than the
                // final loop value.
                int idx = i;
                optionButtons[i] = Btn("Option" + i, panel,
                    new Vector2(-330f + i * 330f, -40f), new Vector2(300f, 64f),
                    new Color(0.15f, 0.18f, 0.30f), "", () => Press(idx), 28);
            }
            feedback = UIFactory.Text("Feedback", panel, "", 30, TextAnchor.MiddleCenter, Color.white);
            UIFactory.Place(feedback.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, -105f), new Vector2(1000, 40));
            NewPuzzle();
        }

        protected override void NewPuzzle()
        {
            // Destroys the previous run's labels before rebuilding, so a restart doesn't stack
            // words.
            foreach (var t in tokens) if (t.text) Destroy(t.text.gameObject);
            tokens.Clear(); blanks.Clear();
            // Difficulty 2 or more scrolls at 205 and uses all eight script lines; otherwise it
            // scrolls at 170 and uses the first seven.
            speed = difficulty >= 2 ? 205f : 170f;
            blanksInRun = difficulty >= 2 ? Script.Length : 7;
            strikes = 0; answeredOk = 0; scroll = 0f;

            // A positive x starts the words right of the window centre, well ahead of the READ
            // line at -380.
            float x = 140f; // first word starts just right of the window
            for (int s = 0; s < blanksInRun; s++)
            {
                var (pre, ans, w1, w2) = Script[s];
                foreach (string word in pre.Split(' ')) x = AddToken(word, x, -1, Color.white);

                // Randomise where the correct answer sits among the three.
                var opts = new List<string> { ans, w1, w2 };
                // Fisher–Yates shuffle: the integer Random.Range excludes its upper bound, so j
                // runs from i to 2 and every order is equally likely.
                for (int i = 0; i < 3; i++) { int j = UnityEngine.Random.Range(i, 3); (opts[i], opts[j]) = (opts[j], opts[i]); }

                var b = new Blank { options = opts.ToArray(), correct = opts.IndexOf(ans) };
                blanks.Add(b);
                x = AddToken("[  ?  ]", x, blanks.Count - 1, new Color(1f, 0.85f, 0.2f));
                // The gap token is the one AddToken just appended.
                b.token = tokens[tokens.Count - 1];
                // The ellipsis plus an extra 60 units separates consecutive script lines.
                x = AddToken("...", x, -1, new Color(1f, 1f, 1f, 0.5f)) + 60f;
            }
            endX = x;
            running = true;
            RefreshStrikes();
            ShowOptions(null);
        }

        /// <summary>
        /// Lays a label out from its left edge (pivot 0, 0.5) and returns the next free x. For
        /// example, a 100-wide word at 140 returns 140 + 100 + 16 = 256.
        /// </summary>
        float AddToken(string word, float x, int blank, Color c)
        {
            var t = UIFactory.Text("W", strip, word, 34, TextAnchor.MiddleLeft, c);
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.raycastTarget = false;
            float w = t.preferredWidth;
            UIFactory.Place(t.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(x, 0f), new Vector2(w + 4f, 60), new Vector2(0, 0.5f));
            tokens.Add(new Token { text = t, x = x, width = w, blank = blank });
            return x + w + WordGap;
        }
        const float WordGap = 16f;

        /// <summary>
        /// For example, one strike shows "Stammers: X--".
        /// </summary>
        void RefreshStrikes() => strikeText.text = "Stammers: " + new string('X', strikes) + new string('-', MaxStrikes - strikes);

        // Time until a token reaches the READ line (negative = gone past it).
        float TimeTo(Token t) => (t.x + t.width * 0.5f - scroll - MarkerX) / speed;

        /// <summary>
        /// Gaps are added left to right, so this returns the earliest unanswered gap not yet more
        /// than Window past the line, or null.
        /// </summary>
        Blank Upcoming()
        {
            foreach (var b in blanks)
                if (!b.token.answered && TimeTo(b.token) > -Window) return b;
            return null;
        }

        /// <summary>
        /// Passing null hides all three buttons.
        /// </summary>
        void ShowOptions(Blank b)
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
            // Pulses the ON AIR alpha between 0.6 and 1.0 on unscaled time.
            onAir.color = new Color(1f, 0.25f, 0.25f, 0.6f + Mathf.Abs(Mathf.Sin(Time.unscaledTime * 3f)) * 0.4f);

            // Move the words; a gap that crosses the READ line unanswered is a dead-air stammer.
            foreach (var t in tokens)
            {
                t.text.rectTransform.anchoredPosition = new Vector2(t.x - scroll, 0f);
                // Plain words dim once when their left edge crosses the line; only words longer
                // than three characters make the tick sound.
                if (!t.said && t.blank < 0 && t.x - scroll < MarkerX)
                {
                    t.said = true;
                    if (t.text.text.Length > 3) AudioManager.PlayUI("ui_move", 0.12f);
                    t.text.color *= new Color(1f, 1f, 1f, 0.55f); // said, scrolling off
                }
            }

            var up = Upcoming();
            ShowOptions(up != null && TimeTo(up.token) < LookAhead ? up : null);

            // A gap more than Window past the line is closed as dead air: it shows the right word
            // in red and costs a stammer.
            foreach (var b in blanks)
                if (!b.token.answered && TimeTo(b.token) < -Window)
                {
                    b.token.answered = true;
                    b.token.text.text = b.options[b.correct]; // as close to right as it gets
                    b.token.text.color = new Color(1f, 0.35f, 0.35f);
                    Stammer("Dead air! ...uhhh...");
                    // The third stammer has already ended the puzzle, so the rest of the tick is
                    // skipped.
                    if (!running) return;
                }

            if (feedbackTimer > 0f) { feedbackTimer -= dt; if (feedbackTimer <= 0f) feedback.text = ""; }

            HandleKeys();

            // Wins once the end of the last token is more than 40 units past the READ line, and
            // only if no third stammer ended the run first.
            if (endX - scroll < -420f && running)
            {
                running = false;
                Win($"That's the news! {answeredOk}/{blanks.Count} lines perfect. Earth has been informed.");
            }
        }

        void HandleKeys()
        {
            var kb = Keyboard.current;
            var pad = Gamepad.current;
            if (kb != null)
            {
                if (kb.digit1Key.wasPressedThisFrame || kb.aKey.wasPressedThisFrame || kb.numpad1Key.wasPressedThisFrame) Press(0);
                if (kb.digit2Key.wasPressedThisFrame || kb.sKey.wasPressedThisFrame || kb.numpad2Key.wasPressedThisFrame) Press(1);
                if (kb.digit3Key.wasPressedThisFrame || kb.dKey.wasPressedThisFrame || kb.numpad3Key.wasPressedThisFrame) Press(2);
            }
            if (pad != null)
            {
                // West, South and East map to options 0, 1 and 2, matching the X / A / B hint.
                if (pad.buttonWest.wasPressedThisFrame) Press(0);
                if (pad.buttonSouth.wasPressedThisFrame) Press(1);
                if (pad.buttonEast.wasPressedThisFrame) Press(2);
            }
        }

        public void Press(int option)
        {
            if (!running || Time.frameCount == lastPressFrame) return;
            lastPressFrame = Time.frameCount;
            var b = Upcoming();
            // Ignored while no gap is within LookAhead, when the buttons are hidden anyway.
            if (b == null || TimeTo(b.token) > LookAhead) return;
            float dt = TimeTo(b.token);
            // An early press costs a stammer but leaves the gap open, so the player can still
            // answer it.
            if (dt > Window) { Stammer("Too early! Wait for the READ line."); return; }

            b.token.answered = true;
            b.token.text.text = b.options[option];
            // A wrong pick closes the gap too, so it can't also count as dead air later.
            if (option == b.correct)
            {
                answeredOk++;
                b.token.text.color = new Color(0.45f, 1f, 0.5f);
                // Perfect means within 0.168 s of the line, 40% of the answer window either side.
                Feedback(Mathf.Abs(dt) < 0.168f ? "<color=#7CFF8A>PERFECT DELIVERY!</color>" : "<color=#AAFFAA>Nice.</color>");
                AudioManager.PlayUI("pickup", 0.5f);
            }
            else
            {
                b.token.text.color = new Color(1f, 0.4f, 0.4f);
                Stammer($"\"{b.options[option]}\"?! The correct word was {b.options[b.correct]}.");
            }
        }

        /// <summary>
        /// The message clears after 1.2 s in Tick.
        /// </summary>
        void Feedback(string s) { feedback.text = s; feedbackTimer = 1.2f; }

        void Stammer(string why)
        {
            strikes++;
            RefreshStrikes();
            AudioManager.PlayUI("ui_deny", 0.6f);
            Feedback("<color=#FF7777>" + why + "</color>");
            // The third stammer stops scrolling and reports failure through Finish(false).
            if (strikes >= MaxStrikes)
            {
                running = false;
                statusText.text = "<color=#FF6666>CUT! CUT! Get the alien off my news desk!</color>";
                Finish(false);
            }
        }

        /// <summary>
        /// Test driver: each frame, while this is the active minigame, it presses the right option
        /// once the gap is within 30% of the window (about 0.126 s) of the line.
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
