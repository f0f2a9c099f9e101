/*
 * Runs a code-guessing keypad puzzle: NewPuzzle picks a secret of distinct digits and rebuilds a
 * grid with one row per try, and keypad buttons or keyboard digits feed Type, which fills the
 * current row. Type calls Submit as soon as the row is full; Submit scores the guess with Grade,
 * stores the guess and its grade side by side, then either ends the round or moves to the next
 * row. Refresh redraws every cell from that stored state, so it must run after any change to
 * typed, history or grades. SolveForTest plays by keeping only secrets consistent with all past
 * grades.
 */
using System.Collections;
using System.Collections.Generic;
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace AlienGame.Minigames
{
    /// <summary>
    /// CODE CRACK - a Mastermind-style deduction puzzle: guess a hidden 3- or 4-digit code
    /// (digits 1-6, no repeats) in 6 or 7 tries; green = right digit right spot,
    /// yellow = right digit wrong spot. Use the feedback to crack the alien keypad.
    /// </summary>
    public class QuickCodeCrack : PuzzleGame
    {
        /// <summary>
        /// Highest digit value, and also the number of digit keys; the Delete key sits at index
        /// Digits, one past the last digit.
        /// </summary>
        private const int Digits = 6;

        private readonly List<int> typed = new List<int>();
        /// <summary>
        /// history and grades grow together in Submit, so index r in both always describes the same
        /// submitted row.
        /// </summary>
        private readonly List<int[]> history = new List<int[]>();
        private readonly List<int[]> grades = new List<int[]>();   // 2 green,1 yellow,0 grey per digit

        /// <summary>
        /// Six digit keys plus the Delete key, so digit d is at index d - 1, which SolveForTest
        /// relies on.
        /// </summary>
        private readonly Button[] keys = new Button[7];
        private int len;
        private int tries;
        /// <summary>
        /// Index of the row being typed; it equals history.Count after each Submit and reaches
        /// tries when the player is out of guesses.
        /// </summary>
        private int row;
        private int[] code;
        private Image[,] cells;
        private Text[,] cellText;
        private RectTransform board;
        private bool over;

        private static readonly Color CellEmpty = new Color(0.13f, 0.17f, 0.26f);
        private static readonly Color CellTyped = new Color(0.20f, 0.25f, 0.38f);
        private static readonly Color CellGreen = new Color(0.20f, 0.70f, 0.30f);
        private static readonly Color CellYellow = new Color(0.85f, 0.65f, 0.10f);
        private static readonly Color CellGrey = new Color(0.25f, 0.25f, 0.28f);

        public override string Title => "CODE CRACK";
        public override string Instructions => "Guess the code (digits 1-6, no repeats). " +
            "<color=#7CFF8A>Green</color> = right spot, <color=#FFD040>yellow</color> = wrong spot, grey = not in it.";
        protected override Color AccentColor => new Color(0.4f, 0.85f, 1f);
        protected override Vector2 PanelSize => new Vector2(900, 900);

        protected override void Build()
        {
            board = UIFactory.Place(UIFactory.Rect("Board", panel), new Vector2(0.5f, 0.5f),
                new Vector2(0, 45), new Vector2(400, 470));

            // One-row navigation grid with the seven keys in left-to-right order, so GridNav moves
            // between them horizontally.
            Selectable[,] grid = new Selectable[Digits + 1, 1];
            float w = 104f;
            for (int i = 0; i <= Digits; i++)
            {
                // Copy of the loop value so each button's lambda types its own digit rather than
                // the final loop value.
                int d = i + 1;
                bool isDel = i == Digits;
                keys[i] = isDel
                    ? Btn("Del", panel, new Vector2(318, -265), new Vector2(130, 84),
                        new Color(0.5f, 0.25f, 0.30f), "DEL", Backspace, 26)
                    : Btn("Key" + d, panel, new Vector2(-337 + i * w, -265), new Vector2(92, 84),
                        new Color(0.22f, 0.32f, 0.50f), d.ToString(), () => Type(d), 40);
                grid[i, 0] = keys[i];
            }
            GridNav(grid);
            NewPuzzle();
        }

        protected override void NewPuzzle()
        {
            // Build has not created the board yet, so there is nothing to reset.
            if (!board) return;
            foreach (Transform t in board) Destroy(t.gameObject);

            // Difficulty 2 and up lengthens the code to 4 digits and allows 7 tries; lower levels
            // use 3 digits and 6 tries.
            bool hard = difficulty >= 2;
            len = hard ? 4 : 3;
            tries = hard ? 7 : 6;
            List<int> pool = new List<int> { 1, 2, 3, 4, 5, 6 };
            QuickKit.Shuffle(pool);
            // Taking the first len entries of the shuffled 1-6 pool guarantees distinct digits.
            code = pool.GetRange(0, len).ToArray();
            row = 0; over = false;
            typed.Clear(); history.Clear(); grades.Clear();

            cells = new Image[len, tries];
            cellText = new Text[len, tries];
            float cs = 66f;
            for (int r = 0; r < tries; r++)
                for (int c = 0; c < len; c++)
                {
                    var cell = UIFactory.Image("Cell" + c + "_" + r, board, CellEmpty,
                        UIFactory.RoundSprite, true);
                    // Centres the grid on the board: with len 3 and 66-pixel spacing the columns
                    // sit at -66, 0 and 66, and with 6 tries row 0 sits at y = 2.5 * 66 = 165, so
                    // rows run top to bottom.
                    UIFactory.Place(cell.rectTransform, new Vector2(0.5f, 0.5f),
                        new Vector2((c - (len - 1) / 2f) * cs, ((tries - 1) / 2f - r) * cs),
                        new Vector2(58, 58));
                    cells[c, r] = cell;
                    Text t = UIFactory.Text("Digit", cell.transform, "", 34, TextAnchor.MiddleCenter, Color.white);
                    UIFactory.Stretch(t.rectTransform);
                    cellText[c, r] = t;
                }

            statusText.text = tries + " tries left";
            Select(keys[0]);
            Refresh();
        }

        private void Type(int d)
        {
            // Input is ignored once the round is over or the row is already full.
            if (over || typed.Count >= len) return;
            typed.Add(d);
            AudioManager.PlayUI("ui_tick", 0.5f);
            Refresh();
            // Submission is automatic on the last digit; there is no separate enter step.
            if (typed.Count >= len) Submit();
        }

        private void Backspace()
        {
            if (over || typed.Count == 0) return;
            typed.RemoveAt(typed.Count - 1);
            AudioManager.PlayUI("ui_back", 0.4f);
            Refresh();
        }

        private static int[] Grade(int[] secret, IList<int> guess)
        {
            // Scores each guess position as 2 (exact), 1 (digit elsewhere) or 0. Example: secret 1
            // 2 3 and guess 1 3 2 gives 2 1 1.
            int n = secret.Length;
            int[] g = new int[n];
            // Counts of secret digits that did not match exactly, indexed by digit value, so guess
            // and secret digits must lie in 1..Digits.
            int[] used = new int[Digits + 1];
            for (int i = 0; i < n; i++)
            {
                if (guess[i] == secret[i]) g[i] = 2;
                else used[secret[i]]++;
            }
            for (int i = 0; i < n; i++)
            {
                // Exact matches from the first pass already used their secret digit and cannot
                // also score yellow.
                if (g[i] != 0) continue;
                if (used[guess[i]] > 0)
                {
                    g[i] = 1;
                    // Decrementing keeps a repeated guess digit from earning more yellows than the
                    // secret has spare copies of that digit.
                    used[guess[i]]--;
                }
            }
            return g;
        }

        private void Submit()
        {
            // Snapshot of the row, because typed is cleared right after.
            int[] g = typed.ToArray();
            int[] res = Grade(code, g);
            history.Add(g); grades.Add(res);
            typed.Clear();
            // Advancing the row before Refresh makes the graded row show its colours and the next
            // row appear as the input row.
            row++;
            bool win = true;
            foreach (int x in res) if (x != 2) win = false;
            Refresh();

            if (win)
            {
                over = true;
                AudioManager.PlayUI("zap", 0.6f);
                Win("CODE " + string.Join("", code) + " ACCEPTED. Door unlocked!");
                return;
            }
            // Out of guesses only after a failed final row, so a win on the last try is still a
            // win.
            if (row >= tries)
            {
                over = true;
                statusText.text = "<color=#FF6666>LOCKED OUT! The code was " +
                    string.Join("", code) + ".</color>";
                Finish(false);
                return;
            }
            AudioManager.PlayUI("ui_deny", 0.4f);
            Rumble.Pulse(0.3f, 0.2f, 0.1f);
            // Singular form when exactly one try remains, for example "1 try left" after five
            // misses out of six.
            statusText.text = (tries - row) + " " + ((tries - row) == 1 ? "try" : "tries") + " left";
        }

        private void Refresh()
        {
            for (int r = 0; r < tries; r++)
                for (int c = 0; c < len; c++)
                {
                    string txt = "";
                    Color col = CellEmpty;
                    // Submitted rows show their digits coloured by grade; the current row shows
                    // typed digits; later rows stay blank.
                    if (r < history.Count)
                    {
                        txt = history[r][c].ToString();
                        col = grades[r][c] == 2 ? CellGreen : grades[r][c] == 1 ? CellYellow : CellGrey;
                    }
                    else if (r == row && c < typed.Count)
                    {
                        txt = typed[c].ToString();
                        col = CellTyped;
                    }
                    else if (r == row) col = new Color(0.2f, 0.26f, 0.4f);
                    cells[c, r].color = col;
                    cellText[c, r].text = txt;
                }
        }

        protected override void Tick(float dt)
        {
            if (over) return;
            var kb = Keyboard.current;
            if (kb == null) return;
            // Builds each key by offset from Digit1 and Numpad1, so both the top-row digits and
            // the numpad digits 1-6 type.
            for (int i = 1; i <= Digits; i++)
                if (kb[(Key)((int)Key.Digit1 + i - 1)].wasPressedThisFrame
                    || kb[(Key)((int)Key.Numpad1 + i - 1)].wasPressedThisFrame)
                    Type(i);
            if (kb.backspaceKey.wasPressedThisFrame || kb.deleteKey.wasPressedThisFrame) Backspace();
        }

        public override IEnumerator SolveForTest()
        {
            while (!over)
            {
                // deduce: pick a candidate consistent with all feedback
                List<int[]> cand = new List<int[]>();
                // Lists every ordered set of len distinct digits: 120 candidates for 3 digits, 360
                // for 4.
                Perms(new List<int>(), cand);
                cand = cand.FindAll(delegate (int[] cd)
                {
                    for (int h = 0; h < history.Count; h++)
                    {
                        // A candidate survives only if, treated as the secret, it would have given
                        // exactly the stored grade for every past guess.
                        int[] gr = Grade(cd, history[h]);
                        for (int i = 0; i < len; i++)
                            if (gr[i] != grades[h][i]) return false;
                    }
                    return true;
                });
                // No candidate fits the recorded feedback, so the solver stops instead of looping
                // forever.
                if (cand.Count == 0) yield break;
                while (typed.Count > 0) Backspace();
                foreach (int d in cand[Random.Range(0, cand.Count)])
                {
                    // Clicking the real buttons runs the normal Type and Submit path; the final
                    // digit triggers Submit.
                    keys[d - 1].onClick.Invoke();
                    yield return null;
                }
                yield return null;
            }
        }

        private void Perms(List<int> cur, List<int[]> outList)
        {
            // Depth-first backtracking: each digit is added, explored and removed again, producing
            // candidates in ascending order.
            if (cur.Count == len) { outList.Add(cur.ToArray()); return; }
            for (int d = 1; d <= Digits; d++)
            {
                if (cur.Contains(d)) continue;
                cur.Add(d);
                Perms(cur, outList);
                cur.RemoveAt(cur.Count - 1);
            }
        }
    }
}
