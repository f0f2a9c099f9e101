using System.Collections;
using System.Collections.Generic;
using AlienGame.Audio;
using AlienGame.UI;
using UnityEngine;
using UnityEngine.UI;

namespace AlienGame.Minigames
{
    /// <summary>
    /// Rename the planet — turntable letter plates. The new name is scrambled; each turntable
    /// turns three neighbouring plates one place to the left.
    /// </summary>
    public class JungleSignGame : PuzzleGame
    {
        /// <summary>
        /// Seven letters give five turntables, with starts 0..4.
        /// </summary>
        public const string NewName = "ZORBLAX";

        private char[] letters;
        private readonly List<int> scramble = new List<int>();   // start indices applied right-to-left
        private readonly List<Text> tiles = new List<Text>();
        private readonly List<Image> plates = new List<Image>();
        private readonly List<Button> buttons = new List<Button>();
        private RectTransform row, btnRow;
        private int moves;

        public override string Title => "RENAME THE PLANET";
        public override string Instructions =>
            "Each turntable spins <b>three</b> neighbouring letters one place to the left.\n" +
            "Spell the planet's real name on the sign.";

        protected override Color AccentColor => new Color(1f, 0.75f, 0.3f);
        protected override Vector2 PanelSize => new Vector2(1100, 760);

        /// <summary>The letters currently on the plates, in order.</summary>
        public string Current => letters == null ? "" : new string(letters);
        public bool IsSolved => Current == NewName;

        protected override void Build()
        {
            // A hand-painted sign over the post.
            var board = UIFactory.Image("Signboard", panel, new Color(0.35f, 0.22f, 0.12f), UIFactory.RoundSprite, true);
            UIFactory.Place(board.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, 90), new Vector2(1000, 280));
            var hd = UIFactory.Text("Welcome", board.rectTransform, "WELCOME TO PLANET", 30, TextAnchor.MiddleCenter, new Color(1f, 0.92f, 0.75f));
            hd.fontStyle = FontStyle.Bold;
            UIFactory.Place(hd.rectTransform, new Vector2(0.5f, 1f), new Vector2(0, -36), new Vector2(900, 40));
            UIFactory.Place(UIFactory.Text("Gerald", board.rectTransform, "<color=#FF8866>GERALD</color>  <size=60%>(crossed out)</size>",
                22, TextAnchor.MiddleCenter, Color.white).rectTransform, new Vector2(0.5f, 0f), new Vector2(0, 26), new Vector2(900, 30));

            row = UIFactory.Place(UIFactory.Rect("Letters", board.rectTransform), new Vector2(0.5f, 0.5f), new Vector2(0, -6), new Vector2(940, 140));
            btnRow = UIFactory.Place(UIFactory.Rect("Turntables", panel), new Vector2(0.5f, 0.5f), new Vector2(0, -150), new Vector2(940, 120));
            NewPuzzle();
        }

        protected override void NewPuzzle()
        {
            if (!row) return;
            foreach (Transform t in row) Destroy(t.gameObject);
            foreach (Transform t in btnRow) Destroy(t.gameObject);
            tiles.Clear(); plates.Clear(); buttons.Clear();

            int n = NewName.Length;
            // Scrambling starts from the solved name.
            letters = NewName.ToCharArray();

            // Scramble from the SOLVED state with a random sequence of the allowed moves —
            // no solver needed, and it's always exactly solvable. Keep the sequence so sim tests
            // can replay it in reverse.
            scramble.Clear();
            int steps = difficulty >= 2 ? 8 : 3;
            int guard = 0;
            // Keeps going past steps while the letters still spell the name. The guard caps it at
            // 50 moves.
            while ((scramble.Count < steps || IsSolved) && guard++ < 50)
            {
                // Random.Range excludes the max, so i is 0..n-3 and i + 2 stays on the sign.
                int i = Random.Range(0, n - 2);
                RotateRight(i);            // undo-a-left = a right rotation from the solved state
                scramble.Add(i);
            }

            // The letters themselves.
            float plateW = 940f / n;
            for (int i = 0; i < n; i++)
            {
                var p = UIFactory.Image($"Plate{i}", row, new Color(0.95f, 0.88f, 0.7f), UIFactory.RoundSprite, true);
                UIFactory.Place(p.rectTransform, new Vector2(0.5f, 0.5f),
                    new Vector2(-470 + plateW * (i + 0.5f), 0), new Vector2(plateW - 14f, 128));
                var tx = UIFactory.Text("Letter", p.rectTransform, "", 84, TextAnchor.MiddleCenter, new Color(0.2f, 0.12f, 0.05f));
                tx.fontStyle = FontStyle.Bold;
                UIFactory.Stretch(tx.rectTransform);
                plates.Add(p); tiles.Add(tx);
            }

            // One button per turntable: turns the letter at start i (left) and the two to its right.
            var nav = new Selectable[n - 2, 1];
            for (int i = 0; i < n - 2; i++)
            {
                int ii = i;
                // Each turntable centres over the middle plate of its three. With plates 940 / 7 ≈
                // 134.3 wide, i = 0 sits over plate 1 at x ≈ -268.6.
                float x = -470 + plateW * (i + 1.5f);
                var b = Btn("Turn" + i, btnRow, new Vector2(x, 0), new Vector2(plateW - 14f, 90), new Color(0.3f, 0.45f, 0.3f), $"<size=70%>{i + 1}-{i + 3}</size>\n<<", () => Spin(ii), 30);
                buttons.Add(b);
                nav[i, 0] = b;
            }
            GridNav(nav);

            moves = 0;
            Refresh();
            Select(buttons[0]);
        }

        /// <summary>Rotate the three letters starting at i one step to the LEFT
        /// (each goes up one slot; the last wraps to the front).</summary>
        private void RotateLeft(int i)
        {
            // For example, ABC becomes BCA.
            char a = letters[i]; letters[i] = letters[i + 1]; letters[i + 1] = letters[i + 2]; letters[i + 2] = a;
        }

        /// <summary>The inverse: rotate one step to the right.</summary>
        private void RotateRight(int i)
        {
            // ABC becomes CAB, and RotateLeft turns CAB back into ABC.
            char a = letters[i + 2]; letters[i + 2] = letters[i + 1]; letters[i + 1] = letters[i]; letters[i] = a;
        }

        private void Spin(int i)
        {
            // Ignores clicks after the win, and starts that would run past the last plate.
            if (IsSolved || i < 0 || i > letters.Length - 3) return;
            RotateLeft(i);
            moves++;
            AudioManager.PlayUI("ui_rotate", 0.5f);
            Refresh();
            if (IsSolved)
                Win("PLANET ZORBLAX. Much better. The humans will never notice.");
            else statusText.text = $"Spins: {moves}";
        }

        private void Refresh()
        {
            for (int i = 0; i < letters.Length; i++)
            {
                tiles[i].text = letters[i].ToString();
                // Highlights a plate whose letter already matches the name at that position.
                bool right = letters[i] == NewName[i];
                plates[i].color = right ? new Color(0.65f, 0.95f, 0.6f) : new Color(0.95f, 0.88f, 0.7f);
            }
        }

        /// <summary>
        /// Each step goes through Spin, so it counts as a move and can trigger Win. The loop stops
        /// as soon as the name reads right, which can happen before the whole list is replayed.
        /// </summary>
        public override IEnumerator SolveForTest()
        {
            // Start indices were applied to the SOLVED letters, so undo them newest-first:
            // undoing an application at start i is a LEFT rotation at that same start.
            for (int k = scramble.Count - 1; k >= 0 && !IsSolved; k--) { Spin(scramble[k]); yield return null; }
        }
    }
}
