/*
 * Runs a code-guessing game: NewPuzzle picks a hidden four-digit code over digits 1 to 6, with
 * repeats allowed. Keypad buttons build the current entry, and Submit scores it against the code.
 * Each guess and its score are stored in parallel lists, which Refresh renders as a history of
 * coloured markers. A win needs four exact matches; running out of guesses reveals the code and
 * calls Finish(false). SolveForTest feeds guesses through the same Type and Submit path, so it
 * shares the guess budget and continues from any guesses already made.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using AlienGame.Audio;
using AlienGame.UI;

namespace AlienGame.Minigames
{
    /// <summary>Keypad cracker: Mastermind with 1-6 digits. Feedback shows exact matches and misplaced digits.</summary>
    public class CodeBreakerGame : PuzzleGame
    {
        const int Len = 4, Digits = 6;
        /// <summary>
        /// NewPuzzle resets this to 10 at difficulty 2 or higher and 12 otherwise, so the initial
        /// value is replaced before any guess.
        /// </summary>
        int maxGuesses = 9;
        int[] code = new int[Len];
        readonly List<int> entry = new List<int>();
        readonly List<int[]> guesses = new List<int[]>();
        /// <summary>
        /// Holds the score of the guess at the same index in guesses.
        /// </summary>
        readonly List<(int exact, int misplaced)> feedback = new List<(int, int)>();

        Text entryText, historyText, triesText;

        public override string Title => "KEYPAD CRACKER";
        public override string Instructions =>
            $"Enter a 4-digit code (1-6). <color=#7CFF8A>Green</color> = right digit, right spot. <color=#FFD040>Yellow</color> = right digit, wrong spot.";
        protected override Color AccentColor => new Color(0.4f, 0.6f, 1f);
        protected override Vector2 PanelSize => new Vector2(900f, 860f);

        protected override void Build()
        {
            var screen = UIFactory.Image("Screen", panel, new Color(0.04f, 0.08f, 0.12f), UIFactory.RoundSprite, true);
            UIFactory.Place(screen.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(-190f, -10f), new Vector2(380f, 560f));
            historyText = UIFactory.Text("History", screen.transform, "", 30, TextAnchor.UpperCenter, Color.white);
            UIFactory.Stretch(historyText.rectTransform, 14f);
            historyText.font = UIFactory.Font;
            entryText = UIFactory.Text("Entry", panel, "", 48, TextAnchor.MiddleCenter, AccentColor);
            UIFactory.Place(entryText.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(200f, 230f), new Vector2(340f, 60f));
            triesText = UIFactory.Text("Tries", panel, "", 22, TextAnchor.MiddleCenter, new Color(1, 1, 1, 0.7f));
            UIFactory.Place(triesText.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(200f, 190f), new Vector2(340f, 30f));

            // Keypad
            var grid = new Selectable[3, 3];
            // The six digit keys fill the first two rows of the 3-by-3 navigation grid, and DEL
            // and ENTER take the first two cells of the third row; the last cell is left
            // unassigned.
            for (int d = 1; d <= Digits; d++)
            {
                int dd = d;
                int idx = d - 1;
                grid[idx % 3, idx / 3] = Btn("Key" + d, panel, new Vector2(90 + (idx % 3) * 110, 110 - (idx / 3) * 100),
                    new Vector2(96f, 86f), new Color(0.2f, 0.3f, 0.5f), d.ToString(), () => Type(dd), 40);
            }
            grid[0, 2] = Btn("Del", panel, new Vector2(90f, -90f), new Vector2(96f, 86f), new Color(0.5f, 0.25f, 0.25f), "DEL", Delete, 24);
            grid[1, 2] = Btn("Enter", panel, new Vector2(255f, -90f), new Vector2(206f, 86f), new Color(0.25f, 0.55f, 0.3f), "ENTER", Submit, 28);
            GridNav(grid);

            NewPuzzle();
            Select(grid[0, 0]);
        }

        protected override void NewPuzzle()
        {
            // The integer overload of Random.Range excludes its upper bound, so each digit is 1 to
            // 6.
            for (int i = 0; i < Len; i++) code[i] = Random.Range(1, Digits + 1);
            maxGuesses = difficulty >= 2 ? 10 : 12;
            entry.Clear(); guesses.Clear(); feedback.Clear();
            Refresh();
        }

        void Type(int d)
        {
            // Input stops at Len digits, and further presses are ignored without feedback.
            if (entry.Count >= Len) return;
            entry.Add(d);
            AudioManager.PlayUI("ui_click", 0.5f);
            Refresh();
        }

        void Delete()
        {
            if (entry.Count > 0) entry.RemoveAt(entry.Count - 1);
            Refresh();
        }

        void Submit()
        {
            // An incomplete entry is rejected with a sound and costs no guess.
            if (entry.Count < Len) { AudioManager.PlayUI("ui_deny", 0.4f); return; }
            int[] g = entry.ToArray();
            // The entry is cleared before scoring, so Refresh shows a blank entry alongside the
            // new history line.
            entry.Clear();
            var fb = Score(g, code);
            guesses.Add(g);
            feedback.Add(fb);
            Refresh();
            if (fb.exact == Len)
            {
                Win("ACCESS GRANTED. The cell door slides open.");
            }
            else
            {
                AudioManager.PlayUI("alarm_beep", 0.35f);
                if (guesses.Count >= maxGuesses)
                {
                    statusText.text = $"<color=#FF6666>LOCKOUT! The code was {string.Join("", code)}. Alarm!</color>";
                    Finish(false);
                }
            }
        }

        /// <summary>
        /// Counts exact matches first, then tallies the unmatched digits of each side per digit
        /// value. Each digit contributes the smaller of its two tallies as misplaced, so repeated
        /// digits are not double counted. Example: guess 1 1 2 2 against 1 2 1 2 gives exact 2
        /// (first and last), leftovers guess {1,2} and secret {2,1}, so misplaced 2.
        /// </summary>
        static (int exact, int misplaced) Score(int[] guess, int[] secret)
        {
            int exact = 0, misplaced = 0;
            // Indexed by digit value 1 to Digits; index 0 is never used.
            var remG = new int[Digits + 1];
            var remS = new int[Digits + 1];
            for (int i = 0; i < Len; i++)
            {
                if (guess[i] == secret[i]) exact++;
                else { remG[guess[i]]++; remS[secret[i]]++; }
            }
            for (int d = 1; d <= Digits; d++) misplaced += Mathf.Min(remG[d], remS[d]);
            return (exact, misplaced);
        }

        void Refresh()
        {
            var sb = new System.Text.StringBuilder();
            for (int g = 0; g < guesses.Count; g++)
            {
                // Each history line shows green markers for exact, yellow for misplaced and grey
                // for the rest, totalling Len per guess.
                sb.Append(string.Join(" ", guesses[g]) + "   <color=#7CFF8A>" + new string('O', feedback[g].exact) +
                          "</color><color=#FFD040>" + new string('O', feedback[g].misplaced) +
                          "</color><color=#444455>" + new string('O', Len - feedback[g].exact - feedback[g].misplaced) + "</color>\n");
            }
            historyText.text = sb.ToString();
            var e = new System.Text.StringBuilder();
            // Positions not yet entered show as underscores.
            for (int i = 0; i < Len; i++) e.Append(i < entry.Count ? entry[i].ToString() : "_").Append(' ');
            entryText.text = e.ToString();
            triesText.text = $"Tries left: {maxGuesses - guesses.Count}";
        }

        public override IEnumerator SolveForTest()
        {
            // Elimination solve: always guess the first candidate consistent with all feedback.
            var candidates = new List<int[]>();
            // Enumerates all 6^4 = 1296 possible codes in ascending order.
            for (int a = 1; a <= Digits; a++)
                for (int b = 1; b <= Digits; b++)
                    for (int c = 1; c <= Digits; c++)
                        for (int d = 1; d <= Digits; d++)
                            candidates.Add(new[] { a, b, c, d });
            do
            {
                // Pick any remaining candidate consistent with feedback.
                int[] pick = null;
                foreach (var c in candidates)
                {
                    bool ok = true;
                    // A candidate stays valid only if, were it the code, every past guess would
                    // have scored exactly as recorded.
                    for (int i = 0; i < guesses.Count && ok; i++)
                    {
                        var f = Score(guesses[i], c);
                        ok = f.exact == feedback[i].exact && f.misplaced == feedback[i].misplaced;
                    }
                    if (ok) { pick = c; break; }
                }
                // The solver stops when no candidate is consistent with the recorded feedback.
                if (pick == null) yield break;
                // Clears any partial entry first, because Type ignores digits past Len.
                entry.Clear();
                foreach (int d in pick) Type(d);
                Submit();
                yield return null;
                // Stops after a winning guess. Otherwise the loop runs until the guess budget is
                // used, by which point Submit has already reported the lockout.
                if (feedback.Count > 0 && feedback[feedback.Count - 1].exact == Len) yield break;
            } while (guesses.Count < maxGuesses);
        }
    }
}
