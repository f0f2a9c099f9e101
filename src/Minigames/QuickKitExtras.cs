/*
 * Three small puzzle minigames built on PuzzleGame: a missing-operand arithmetic lock, a
 * mirror-reflection light pad and a spot-the-different-alien grid. In each, Build lays out the
 * fixed UI and then calls NewPuzzle, which resets state and generates content; NewPuzzle returns
 * early until Build has created its first widget. Player input (button clicks, and number keys in
 * the math lock) goes through one handler that updates the shared over flag and ends the game with
 * Win or Finish(false). Once over is set, further input is ignored. SolveForTest drives the same
 * button onClick paths frame by frame to play a game through automatically.
 */
using UnityEngine;
using UnityEngine.UI;
using AlienGame.UI;
using AlienGame.Audio;
using AlienGame.Core;

namespace AlienGame.Minigames
{
    // =============================================================
    // MATH LOCK - equation with one missing operand re-rolls every time
    //             you get it wrong. 3-4 locks per bypass
    // =============================================================
    public class QuickMathLock : PuzzleGame
    {
        /// <summary>
        /// Three wrong picks end the game, matching the three strike pips created in NewPuzzle.
        /// </summary>
        const int MaxStrikes = 3;
        /// <summary>
        /// Parallel arrays: values[i] is the number currently printed on answers[i], and Pick
        /// compares it against answer.
        /// </summary>
        Button[] answers = new Button[4];
        int[] values = new int[4];
        Text equation, roundText;
        UnityEngine.UI.Image[] pips;
        /// <summary>
        /// answer is the missing operand's value, round counts locks opened, rounds is the target
        /// (3 or 4), and over blocks all input after a win or loss.
        /// </summary>
        int answer, round, rounds, strikes; bool over;

        public override string Title => "MATH LOCK";
        public override string Instructions => "Humans protect their doors with... arithmetic. Pick the missing number!";
        protected override Color AccentColor => new Color(0.5f, 1f, 0.7f);
        protected override Vector2 PanelSize => new Vector2(900, 760);

        protected override void Build()
        {
            var screen = UIFactory.Image("Screen", panel, new Color(0.02f, 0.06f, 0.04f),
                UIFactory.RoundSprite);
            UIFactory.Place(screen.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, 90), new Vector2(720, 180));
            equation = UIFactory.Text("Equation", screen.transform, "", 84, TextAnchor.MiddleCenter,
                new Color(0.55f, 1f, 0.65f));
            equation.fontStyle = FontStyle.Bold;
            UIFactory.Stretch(equation.rectTransform, 10);

            roundText = UIFactory.Text("Round", panel, "", 26, TextAnchor.MiddleCenter, AccentColor);
            UIFactory.Place(roundText.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, 210), new Vector2(400, 34));

            // A 4-by-1 grid, so directional navigation moves left and right across the four
            // answers.
            Selectable[,] nav = new Selectable[4, 1];
            for (int i = 0; i < 4; i++)
            {
                // The for loop shares one i across iterations, so each closure needs its own copy;
                // capturing i directly would make every button call Pick(4).
                int idx = i;
                // X offsets of (i - 1.5) * 190 give -285, -95, 95 and 285, centring the row.
                answers[i] = Btn("Answer" + i, panel, new Vector2((i - 1.5f) * 190, -130), new Vector2(170, 120),
                    new Color(0.2f, 0.35f, 0.3f), "", () => Pick(idx), 54);
                // The faint corner digit shows the keyboard shortcut that Tick maps to this
                // button.
                var key = UIFactory.Text("Key", answers[i].transform, (i + 1).ToString(), 18,
                    TextAnchor.UpperLeft, new Color(1, 1, 1, 0.45f));
                UIFactory.Stretch(key.rectTransform, 10);
                nav[i, 0] = answers[i];
            }
            GridNav(nav);
            NewPuzzle();
        }

        protected override void NewPuzzle()
        {
            // Unity's bool conversion is false while equation is unassigned, so calls before Build
            // do nothing.
            if (!equation) return;
            rounds = difficulty >= 2 ? 4 : 3;
            round = 0; strikes = 0; over = false;
            // The existing pips array is passed back in along with the panel and a count of 3.
            pips = QuickKit.Pips(panel, 3, new Vector2(0, -250), pips);
            NextSum();
            Select(answers[0]);
        }

        void NextSum()
        {
            // operation based on difficulty
            int op = difficulty >= 2 ? Random.Range(0, 4) : Random.Range(0, 2);
            // Subtraction and division are generated backwards from the result, so every equation
            // has whole, non-negative numbers. Easy difficulty rolls only + and −; difficulty 2
            // and up adds × and ÷.
            int a, b, res;
            string sym;
            switch (op)
            {
                // Random.Range with ints excludes the upper bound, so operands are 2-14 on easy
                // and 2-39 on hard.
                case 0: a = Random.Range(2, difficulty >= 2 ? 40 : 15); b = Random.Range(2, difficulty >= 2 ? 40 : 15); res = a + b; sym = "+"; break;
                // Example: res 5 and b 3 give a = 8, showing 8 − 3 = 5.
                case 1: res = Random.Range(2, difficulty >= 2 ? 30 : 12); b = Random.Range(2, difficulty >= 2 ? 30 : 12); a = b + res; sym = "−"; break;
                case 2: a = Random.Range(2, 10); b = Random.Range(2, 10); res = a * b; sym = "×"; break;
                // Example: res 4 and b 6 give a = 24, showing 24 ÷ 6 = 4.
                default: res = Random.Range(2, 10); b = Random.Range(2, 10); a = b * res; sym = "÷"; break;
            }
            // which operand is missing
            int missing = Random.Range(0, 3);
            // missing 0 hides the left operand, 1 the right operand and 2 the result.
            answer = missing == 0 ? a : (missing == 1 ? b : res);
            // Unity rich-text colour tag that highlights the blank.
            string q = "<color=#FFD040>?</color>";
            equation.text = ((missing == 0) ? q : a.ToString()) + " " + sym + " " +
                            ((missing == 1) ? q : b.ToString()) + " = " + ((missing == 2) ? q : res.ToString());

            // distinct plausible options including the answer
            var opts = new System.Collections.Generic.List<int> { answer };
            // Small offsets keep the wrong options close to the real answer, so they stay
            // plausible.
            int[] offsets = { 1, -1, 2, -2, 10, -10, 3, -3 };
            int guard = 0;
            // guard caps the random search at 100 tries.
            while (opts.Count < 4 && guard++ < 100)
            {
                int v = answer + offsets[Random.Range(0, offsets.Length)];
                // Negative or repeated candidates are rejected, so an answer of 0 can only gain
                // positive distractors.
                if (v >= 0 && !opts.Contains(v)) opts.Add(v);
            }
            while (opts.Count < 4) opts.Add(answer + opts.Count * 4);
            // Shuffling places the correct answer at a random button index.
            QuickKit.Shuffle(opts);
            for (int i = 0; i < 4; i++)
            {
                values[i] = opts[i];
                PuzzleGame.Label(answers[i]).text = opts[i].ToString();
            }
            // round is zero-based, so the label reads LOCK 1 / 3 on the first equation.
            roundText.text = $"LOCK {round + 1} / {rounds}";
        }

        void Pick(int i)
        {
            // Stops clicks and key presses landing after the result has been decided.
            if (over) return;
            if (values[i] == answer)
            {
                round++;
                AudioManager.PlayUI("zap", 0.5f);
                Rumble.Pulse(0.15f, 0.35f, 0.08f);
                // round has already been incremented, so with rounds = 3 the third correct pick
                // wins.
                if (round >= rounds)
                {
                    over = true;
                    equation.text = "<color=#7CFF8A>UNLOCKED</color>";
                    Win("The humans' maths is no match for us.");
                }
                else
                {
                    statusText.text = "<color=#7CFF8A>Click! Next lock...</color>";
                    NextSum();
                }
            }
            else
            {
                strikes++;
                QuickKit.SetPips(pips, strikes);
                AudioManager.PlayUI("ui_deny", 0.6f);
                Rumble.Pulse(0.6f, 0.2f, 0.2f);
                // The third wrong pick ends the game, even partway through the locks.
                if (strikes >= MaxStrikes)
                {
                    over = true;
                    statusText.text = $"<color=#FF6666>WRONG! It was {answer}. The lock seizes up.</color>";
                    Finish(false);
                }
                else
                {
                    statusText.text = $"<color=#FFAA44>Nope, it was {answer}. Try this one...</color>";
                    // A wrong pick rolls a fresh equation instead of retrying the same one; round
                    // does not advance.
                    NextSum();
                }
            }
        }

        /// <summary>
        /// Runs each frame. The else-if chain handles at most one digit per frame, and keys 1-4 and
        /// numpad 1-4 map to buttons 0-3.
        /// </summary>
        protected override void Tick(float dt)
        {
            if (over) return;
            var kb = UnityEngine.InputSystem.Keyboard.current;
            // With no keyboard attached, only button input remains.
            if (kb == null) return;
            if (kb.digit1Key.wasPressedThisFrame || kb.numpad1Key.wasPressedThisFrame) Pick(0);
            else if (kb.digit2Key.wasPressedThisFrame || kb.numpad2Key.wasPressedThisFrame) Pick(1);
            else if (kb.digit3Key.wasPressedThisFrame || kb.numpad3Key.wasPressedThisFrame) Pick(2);
            else if (kb.digit4Key.wasPressedThisFrame || kb.numpad4Key.wasPressedThisFrame) Pick(3);
        }

        /// <summary>
        /// Clicks whichever button holds the answer until the game ends, waiting two frames between
        /// picks so each new equation is in place.
        /// </summary>
        public override System.Collections.IEnumerator SolveForTest()
        {
            while (!over)
            {
                int idx = System.Array.IndexOf(values, answer);
                // Stops if no button shows the answer, rather than clicking blindly.
                if (idx < 0) yield break;
                answers[idx].onClick.Invoke();
                yield return null; yield return null;
            }
        }
    }

    // =============================================================
    // MIRROR GLYPH - a pattern in the left panel mirrors to the right
    // =============================================================
    public class QuickMirrorMatch : PuzzleGame
    {
        /// <summary>
        /// n is the side length of both grids: 3 on easy, 4 on difficulty 2 and up.
        /// </summary>
        int n;
        /// <summary>
        /// target holds the glyph and mine holds the player's pad state, both indexed [x, y] with y
        /// counting rows from the top.
        /// </summary>
        bool[,] target, mine;
        UnityEngine.UI.Image[,] glyph;
        Button[,] pads;
        RectTransform left, right;
        bool over;
        /// <summary>
        /// Lit colours the player's pads; glyph cells use their own gold in Refresh.
        /// </summary>
        static readonly Color Lit = new Color(0.4f, 1f, 0.8f);
        static readonly Color Unlit = new Color(0.12f, 0.15f, 0.22f);

        public override string Title => "MIRROR GLYPH";
        public override string Instructions => "Light up the right-hand pad as the glyph's reflection in the mirror.";
        protected override Color AccentColor => new Color(0.6f, 0.85f, 1f);
        protected override Vector2 PanelSize => new Vector2(1000, 760);

        protected override void Build()
        {
            // two panels with a glowing mirror strip between
            left = UIFactory.Image("Glyph", panel, new Color(0.06f, 0.07f, 0.1f), UIFactory.RoundSprite).rectTransform;
            UIFactory.Place(left, new Vector2(0.5f, 0.5f), new Vector2(-235, -20), new Vector2(400, 400));
            right = UIFactory.Image("Pad", panel, new Color(0.06f, 0.07f, 0.1f), UIFactory.RoundSprite).rectTransform;
            UIFactory.Place(right, new Vector2(0.5f, 0.5f), new Vector2(235, -20), new Vector2(400, 400));
            var mirror = UIFactory.Image("Mirror", panel, new Color(0.75f, 0.9f, 1f, 0.9f),
                UIFactory.RoundSprite);
            mirror.pixelsPerUnitMultiplier = 4f;
            UIFactory.Place(mirror.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, -20), new Vector2(10, 440));
            var shine = UIFactory.Image("Shine", panel, new Color(1, 1, 1, 0.12f), null, false);
            UIFactory.Place(shine.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, -20), new Vector2(40, 440));

            var lblL = UIFactory.Text("GlyphLabel", panel, "GLYPH", 24, TextAnchor.MiddleCenter,
                new Color(1, 1, 1, 0.6f));
            UIFactory.Place(lblL.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(-235, 210), new Vector2(300, 30));
            var lblR = UIFactory.Text("PadLabel", panel, "REFLECTION", 24, TextAnchor.MiddleCenter,
                new Color(1, 1, 1, 0.6f));
            UIFactory.Place(lblR.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(235, 210), new Vector2(300, 30));

            NewPuzzle();
        }

        protected override void NewPuzzle()
        {
            // Skips generation until Build has created the left panel.
            if (!left) return;
            // Clears tiles and pads left over from a previous puzzle before new ones are made.
            foreach (Transform t in left) Destroy(t.gameObject);
            foreach (Transform t in right) Destroy(t.gameObject);
            n = difficulty >= 2 ? 4 : 3;
            over = false;
            // Int ranges exclude the top: 6-7 marks on hard and 3-4 on easy, always fewer than the
            // n*n cells.
            int marks = difficulty >= 2 ? Random.Range(6, 8) : Random.Range(3, 5);
            do
            {
                target = new bool[n, n];
                int placed = 0;
                while (placed < marks)
                {
                    // Random cells are retried until marks distinct cells are set; this ends
                    // because there are more cells than marks.
                    int x = Random.Range(0, n), y = Random.Range(0, n);
                    if (!target[x, y]) { target[x, y] = true; placed++; }
                }
            } while (Symmetric()); // a symmetric glyph could be solved without checking the reflection
            mine = new bool[n, n];
            glyph = new UnityEngine.UI.Image[n, n];
            pads = new Button[n, n];
            // For n = 3, cells are about 126.7 wide, and each tile is 10 smaller to leave a gap.
            float cell = 380f / n;
            Selectable[,] nav = new Selectable[n, n];
            for (int x = 0; x < n; x++)
                for (int y = 0; y < n; y++)
                {
                    int xx = x, yy = y;
                    // Centres the grid, with y flipped so row 0 sits at the top; for n = 3, cell
                    // (0,0) is at about (-126.7, 126.7).
                    Vector2 pos = new Vector2((x - (n - 1) / 2f) * cell, ((n - 1) / 2f - y) * cell);
                    glyph[x, y] = UIFactory.Image($"G{x}_{y}", left, Unlit, UIFactory.RoundSprite);
                    UIFactory.Place(glyph[x, y].rectTransform, new Vector2(0.5f, 0.5f), pos, new Vector2(cell - 10, cell - 10));
                    // Pads use the same local positions as the glyph tiles; the mirroring is
                    // applied only when checking in Matches.
                    pads[x, y] = Btn($"P{x}_{y}", right, pos, new Vector2(cell - 10, cell - 10),
                        Unlit, "", () => Toggle(xx, yy), 26);
                    nav[x, y] = pads[x, y];
                }
            GridNav(nav);
            Select(pads[0, 0]);
            statusText.text = "";
            Refresh();
        }

        /// <summary>
        /// Compares each column x with column n - 1 - x in the same row; true means the glyph
        /// equals its own reflection.
        /// </summary>
        bool Symmetric()
        {
            for (int x = 0; x < n; x++)
                for (int y = 0; y < n; y++)
                    if (target[x, y] != target[n - 1 - x, y]) return false;
            return true;
        }

        /// <summary>
        /// Pad column x must equal glyph column n - 1 - x; for n = 3, a glyph mark at (0,1) needs
        /// the pad at (2,1) lit.
        /// </summary>
        bool Matches()
        {
            for (int x = 0; x < n; x++)
                for (int y = 0; y < n; y++)
                    if (mine[x, y] != target[n - 1 - x, y]) return false;
            return true;
        }

        void Toggle(int x, int y)
        {
            if (over) return;
            mine[x, y] = !mine[x, y];
            AudioManager.PlayUI("ui_tick", 0.5f);
            Refresh();
            // Checked after every toggle, so the win fires the moment the pad matches exactly,
            // with no extra lights.
            if (Matches())
            {
                over = true;
                Rumble.Pulse(0.2f, 0.4f, 0.1f);
                AudioManager.PlayUI("power_on", 0.5f);
                Win("The reflection matches - the glyph door slides open!");
            }
        }

        void Refresh()
        {
            // count and need are only a progress hint; equal counts don't mean the pattern
            // matches.
            int count = 0, need = 0;
            for (int x = 0; x < n; x++)
                for (int y = 0; y < n; y++)
                {
                    glyph[x, y].color = target[x, y] ? new Color(1f, 0.8f, 0.3f) : Unlit;
                    pads[x, y].GetComponent<UnityEngine.UI.Image>().color = mine[x, y] ? Lit : Unlit;
                    if (mine[x, y]) count++;
                    if (target[x, y]) need++;
                }
            // Leaves the win message in place once the puzzle is over.
            if (!over) statusText.text = $"Lights: {count} / {need}";
        }

        /// <summary>
        /// Toggles every pad that differs from the mirrored glyph, one per frame; pads that already
        /// match are left alone.
        /// </summary>
        public override System.Collections.IEnumerator SolveForTest()
        {
            for (int x = 0; x < n; x++)
                for (int y = 0; y < n; y++)
                    if (!over && mine[x, y] != target[n - 1 - x, y])
                    {
                        pads[x, y].onClick.Invoke();
                        yield return null;
                    }
        }
    }

    // =============================================================
    // ODD ONE OUT - find the disguised human in an alien crowd
    // =============================================================
    public class QuickOddOneOut : PuzzleGame
    {
        const int MaxStrikes = 3;
        const int RoundsNeeded = 3;
        /// <summary>
        /// Starts empty, so the destroy loop in the first NewCrowd has nothing to clear.
        /// </summary>
        Button[] cells = new Button[0];
        RectTransform board;
        Text roundText;
        UnityEngine.UI.Image[] pips;
        /// <summary>
        /// size is the grid side, odd is the index of the impostor cell, and round counts impostors
        /// caught.
        /// </summary>
        int size, odd, round, strikes;
        bool over;

        public override string Title => "IMPOSTOR SCAN";
        public override string Instructions => "One of these aliens is a human in a costume. Spot the one that's different!";
        protected override Color AccentColor => new Color(0.55f, 1f, 0.45f);
        protected override Vector2 PanelSize => new Vector2(900, 900);

        protected override void Build()
        {
            board = UIFactory.Image("Board", panel, new Color(0.06f, 0.09f, 0.14f), UIFactory.RoundSprite).rectTransform;
            UIFactory.Place(board, new Vector2(0.5f, 0.5f), new Vector2(0, -45), new Vector2(580, 580));
            roundText = UIFactory.Text("Round", panel, "", 26, TextAnchor.MiddleLeft, AccentColor);
            UIFactory.Place(roundText.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(-150, 275), new Vector2(300, 34));
            NewPuzzle();
        }

        protected override void NewPuzzle()
        {
            // Does nothing until Build has created the board.
            if (!board) return;
            size = difficulty >= 2 ? 4 : 3;
            round = 0; strikes = 0; over = false;
            // Strike pips sit to the right of the round label.
            pips = QuickKit.Pips(panel, 3, new Vector2(200, 275), pips);
            NewCrowd();
        }

        void NewCrowd()
        {
            // Removes the previous crowd's buttons; the check skips entries that are already null
            // or destroyed.
            foreach (var c in cells) if (c) Destroy(c.gameObject);
            int count = size * size;
            cells = new Button[count];
            // Picks the impostor from 0 to count - 1.
            odd = Random.Range(0, count);
            // base alien and a subtly different one for the spy
            bool subtle = difficulty >= 2;
            // Random body hue with a bright value, 1-3 eyes, and coin-flip antennae and smile.
            var baseLook = new QuickKit.AlienLook
            {
                body = Color.HSVToRGB(Random.value, Random.Range(0.45f, 0.7f), 0.95f),
                eyes = Random.Range(1, 4), antennae = Random.value < 0.5f, smile = Random.value < 0.5f,
                eyeScale = 1f, tilt = 0f
            };
            var diff = baseLook;
            // Easy rolls cases 0-3: eyes, antennae, smile or a large hue shift. Hard rolls 0-5,
            // adding eye scale and tilt and making the hue shift small.
            int change = Random.Range(0, subtle ? 6 : 4);
            switch (change)
            {
                // Two eyes become 1 or 3, and any other count becomes 2, so the count always
                // differs.
                case 0: diff.eyes = baseLook.eyes == 2 ? (Random.value < 0.5f ? 1 : 3) : 2; break;
                case 1: diff.antennae = !baseLook.antennae; break;
                case 2: diff.smile = !baseLook.smile; break;
                case 3: // hue shift (hue is circular, so wrap into 0-1 instead of clamping)
                    Color.RGBToHSV(baseLook.body, out float h, out float s, out float v);
                    // Example: hue 0.9 plus 0.3 wraps to 0.2 instead of clamping at 1.
                    diff.body = Color.HSVToRGB(Mathf.Repeat(h + (subtle ? 0.07f : 0.3f), 1f), s, v);
                    break;
                case 4: diff.eyeScale = 1.35f; break;
                default: diff.tilt = Random.value < 0.5f ? 18f : -18f; break;
            }
            // For size 3, cells are about 186.7 wide.
            float cell = 560f / size;
            Selectable[,] nav = new Selectable[size, size];
            for (int i = 0; i < count; i++)
            {
                int idx = i;
                // Row-major layout: for size 3, index 5 lands at x = 2, y = 1.
                int x = i % size, y = i / size;
                Vector2 pos = new Vector2((x - (size - 1) / 2f) * cell, ((size - 1) / 2f - y) * cell);
                var btn = Btn($"Suspect{i}", board, pos, new Vector2(cell - 12, cell - 12),
                    new Color(0.13f, 0.17f, 0.26f), "", () => Pick(idx), 26);
                // Only the cell at odd gets the altered look; the alien is drawn at 78% of the
                // cell size.
                QuickKit.Alien(btn.transform, Vector2.zero, cell * 0.78f, i == odd ? diff : baseLook);
                cells[i] = btn;
                nav[x, y] = btn;
            }
            GridNav(nav);
            Select(cells[0]);
            // Shows caught impostors before the next pick, so it reads 0 on a fresh game.
            roundText.text = $"SPIES CAUGHT: {round} / {RoundsNeeded}";
        }

        void Pick(int i)
        {
            if (over) return;
            if (i == odd)
            {
                round++;
                AudioManager.PlayUI("zap", 0.5f);
                Rumble.Pulse(0.15f, 0.35f, 0.08f);
                if (round >= RoundsNeeded)
                {
                    over = true;
                    // Updated here because winning skips NewCrowd, which would otherwise refresh
                    // the count.
                    roundText.text = $"SPIES CAUGHT: {round} / {RoundsNeeded}";
                    Win("Every impostor unmasked!");
                }
                else
                {
                    statusText.text = "<color=#7CFF8A>Gotcha! Another crowd...</color>";
                    NewCrowd();
                }
            }
            else
            {
                strikes++;
                QuickKit.SetPips(pips, strikes);
                AudioManager.PlayUI("ui_deny", 0.6f);
                Rumble.Pulse(0.6f, 0.2f, 0.2f);
                if (strikes >= MaxStrikes)
                {
                    over = true;
                    statusText.text = "<color=#FF6666>You accused a real alien. The spy slipped away!</color>";
                    Finish(false);
                }
                else
                {
                    statusText.text = "<color=#FFAA44>That's a genuine alien! New crowd...</color>";
                    // A wrong accusation also reshuffles the crowd, so the impostor moves; strikes
                    // carry over.
                    NewCrowd();
                }
            }
        }

        /// <summary>
        /// Clicks the impostor each time; every correct pick builds a new crowd and a new odd,
        /// which the loop reads again after two frames.
        /// </summary>
        public override System.Collections.IEnumerator SolveForTest()
        {
            while (!over)
            {
                cells[odd].onClick.Invoke();
                yield return null; yield return null;
            }
        }
    }
}
