/*
 * Picks a sentence from one of two lists according to difficulty, splits it into words, and lays
 * the shuffled words out as buttons in a centred grid of up to four columns. The cursor next marks
 * the sentence word the player must press. Press compares a button's text with that word, disables
 * correct buttons, counts mistakes on wrong ones, and ends the round with Win or Finish(false).
 * Refresh redraws the prompter from next and mistakes, so it runs after every change to either.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlienGame.Minigames
{
    /// <summary>Rebuild a propaganda sentence by pressing the words in order. 3 mistakes = censored.</summary>
    public class WordOrderGame : PuzzleGame
    {
        /// <summary>
        /// words and wordText are parallel lists: entry i is the button at grid slot i and the word
        /// it shows.
        /// </summary>
        readonly List<Button> words = new List<Button>();
        readonly List<string> wordText = new List<string>();
        string[] sentence;
        /// <summary>
        /// next indexes the sentence word expected next; mistakes counts wrong presses this round.
        /// </summary>
        int next, mistakes;
        const int MistakesAllowed = 3;
        Text prompter;
        RectTransform board;
        static readonly string[] Short = {
            "WE WELCOME OUR ADORABLE ALIEN OVERLORDS",
            "EARTH HEREBY SURRENDERS TO THE ZORPS",
            "ALL HAIL THE GREEN AND SQUISHY ONES",
            "PLEASE TAKE OUR COWS AND LAWNS"
        };
        static readonly string[] Long = {
            "PEOPLE OF EARTH PLEASE SURRENDER YOUR LAWNS",
            "WE GLADLY HAND OVER THE TV REMOTE FOREVER",
            "THE WORLD LEADERS BOW TO OUR NEW ALIEN FRIENDS",
            "FROM TODAY THE MOTHERSHIP DECIDES WHAT IS FOR DINNER"
        };

        public override string Title => "SURRENDER TELEPROMPTER";
        public override string Instructions => "The surrender speech is scrambled! Press the words in the right order to rebuild it.";
        protected override Color AccentColor => new Color(1f, 0.85f, 0.35f);
        protected override Vector2 PanelSize => new Vector2(1000, 820);

        protected override void Build()
        {
            var prompterBg = UIFactory.Image("Prompter", panel, new Color(0.02f, 0.03f, 0.05f), UIFactory.RoundSprite);
            UIFactory.Place(prompterBg.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, 190), new Vector2(900, 150));
            prompter = UIFactory.Text("PrompterText", prompterBg.transform, "", 32, TextAnchor.MiddleCenter, Color.white);
            UIFactory.Stretch(prompter.rectTransform, 16);
            board = UIFactory.Rect("Words", panel);
            UIFactory.Place(board, new Vector2(0.5f, 0.5f), new Vector2(0, -90), new Vector2(900, 330));
            NewPuzzle();
        }

        protected override void NewPuzzle()
        {
            // board exists only after Build, so an earlier call returns without building buttons.
            if (board == null) return;
            // Buttons from the previous round are destroyed before the lists are cleared.
            foreach (var w in words) if (w) Destroy(w.gameObject);
            words.Clear(); wordText.Clear();
            var pool = difficulty >= 2 ? Long : Short;
            sentence = pool[Random.Range(0, pool.Length)].Split(' ');
            next = 0; mistakes = 0;
            var shuffled = new List<string>(sentence);
            // Shuffles up to ten times until the order differs from the sentence; if all ten
            // match, the last result is kept.
            for (int pass = 0; pass < 10; pass++)
            {
                // Fisher-Yates pass: each slot from the end swaps with a random slot at or below
                // it.
                for (int i = shuffled.Count - 1; i > 0; i--)
                {
                    int j = Random.Range(0, i + 1);
                    (shuffled[i], shuffled[j]) = (shuffled[j], shuffled[i]);
                }
                if (string.Join(" ", shuffled) != string.Join(" ", sentence)) break;
            }
            // Seven words give 4 columns and 2 rows, with 4 buttons in the first row and 3 in the
            // second.
            int cols = Mathf.Min(4, shuffled.Count);
            int rows = Mathf.CeilToInt(shuffled.Count / (float)cols);
            var nav = new Selectable[cols, rows];
            for (int i = 0; i < shuffled.Count; i++)
            {
                int idx = i;
                int c = i % cols, r = i / cols;
                int inRow = Mathf.Min(cols, shuffled.Count - r * cols);
                // Each row is centred on its own count: a 3-word row uses offsets -215, 0 and 215,
                // and two rows sit at y = 50 and -50.
                var pos = new Vector2((c - (inRow - 1) / 2f) * 215f, ((rows - 1) / 2f - r) * 100f);
                var b = Btn("Word" + i, board, pos, new Vector2(200, 80), new Color(0.25f, 0.22f, 0.4f), shuffled[i],
                    () => Press(idx), 24);
                words.Add(b);
                wordText.Add(shuffled[i]);
                // Grid cells past the last word in the final row stay null in nav.
                nav[c, r] = b;
            }
            GridNav(nav);
            Select(words[0]);
            statusText.text = "";
            Refresh();
        }

        void Press(int i)
        {
            // Presses after the sentence is complete, or on buttons already used, are ignored.
            if (next >= sentence.Length || !words[i].interactable) return;
            // Matching is by text, not grid slot, so two buttons with the same word would be
            // interchangeable.
            if (wordText[i] == sentence[next])
            {
                next++;
                words[i].interactable = false;
                words[i].GetComponent<Image>().color = new Color(0.15f, 0.15f, 0.18f, 0.6f);
                AudioManager.PlayUI("ui_click", 0.5f);
                statusText.text = "";
                Refresh();
                if (next >= sentence.Length)
                {
                    Win("ON AIR: the surrender message is broadcasting worldwide!");
                }
                else MoveSelection(i);
            }
            else
            {
                mistakes++;
                AudioManager.PlayUI("ui_deny", 0.6f);
                Rumble.Pulse(0.6f, 0.2f, 0.2f);
                // Refresh runs before the failure check so the first-letter hint appears as soon
                // as one mistake is left.
                Refresh();
                if (mistakes >= MistakesAllowed)
                {
                    statusText.text = "<color=#FF6666>FEED CUT! The censors pulled the plug.</color>";
                    Finish(false);
                }
                else
                    statusText.text = $"<color=#FF6666>\"{wordText[i]}\" doesn't go there!</color>  ({MistakesAllowed - mistakes} left)";
            }
        }

        void MoveSelection(int from)
        {
            // Walks forward from the pressed slot with wrap-around; k = words.Count lands back on
            // the pressed button, which was just disabled.
            for (int k = 1; k <= words.Count; k++)
            {
                var b = words[(from + k) % words.Count];
                if (b && b.interactable) { Select(b); return; }
            }
            // With no enabled button left, the selection is cleared.
            if (EventSystem.current) EventSystem.current.SetSelectedGameObject(null);
        }

        void Refresh()
        {
            var sb = new StringBuilder("<color=#7CFF8A>");
            // Words already placed are shown in green.
            for (int i = 0; i < next; i++) sb.Append(sentence[i]).Append(' ');
            sb.Append("</color><color=#666677>");
            for (int i = next; i < sentence.Length; i++)
            {
                // With one mistake left, the expected word shows its first letter in yellow, so
                // EARTH appears as E____.
                bool half = i == next && mistakes >= MistakesAllowed - 1;
                sb.Append(half ? $"<color=#FFD040>{sentence[i][0]}</color>" + new string('_', sentence[i].Length - 1)
                               : new string('_', sentence[i].Length));
                sb.Append(' ');
            }
            sb.Append("</color>");
            prompter.text = sb.ToString();
        }

        public override IEnumerator SolveForTest()
        {
            while (next < sentence.Length)
            {
                int pick = -1;
                for (int i = 0; i < words.Count; i++)
                    if (words[i].interactable && wordText[i] == sentence[next]) { pick = i; break; }
                // If no enabled button matches the expected word, the test solver stops.
                if (pick < 0) yield break;
                Press(pick);
                yield return null;
            }
        }
    }
}
