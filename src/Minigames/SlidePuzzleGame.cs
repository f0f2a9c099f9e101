/*
 * A 3x3 sliding puzzle in which each of nine button slots shows one ninth of a drawn alien face,
 * clipped by a mask, plus a number label. Build creates the slots and wires grid navigation before
 * it calls NewPuzzle. NewPuzzle scrambles the board array by randomly walking the gap away from
 * the solved layout, and it records each step so SolveForTest can replay them backwards. Press
 * slides a tile into the gap when the two are adjacent, counts the move and calls Refresh, which
 * redraws every slot from board. Win is called once tiles 0 to 7 sit in slots 0 to 7.
 */
using System.Collections;
using System.Collections.Generic;
using AlienGame.Audio;
using AlienGame.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace AlienGame.Minigames
{
    /// <summary>
    /// SCRAMBLE: restore the alien's face by sliding the tiles.
    /// </summary>
    public class SlidePuzzleGame : PuzzleGame
    {
        private const int N = 3;
        /// <summary>
        /// Marks the empty slot in board, apart from tile numbers 0 to 7; tile 8 never exists
        /// because slot 8 starts as the gap.
        /// </summary>
        private const int Gap = -1;
        /// <summary>
        /// One Cell is both a button's size and one ninth of the 3*Cell picture, so offsets in
        /// whole Cells line a tile's square up with its slot.
        /// </summary>
        private const float Cell = 168f;
        private const float Spacing = 6f;

        private static readonly Color TileColor = new Color(0.1f, 0.12f, 0.2f);
        private static readonly Color GapColor = new Color(0.02f, 0.03f, 0.05f);

        // board[slot] holds the tile number presently sitting there.
        private readonly int[] board = new int[9];
        /// <summary>
        /// These three arrays are indexed by slot, not by tile; Refresh repaints each slot's
        /// contents whenever tiles move.
        /// </summary>
        private readonly Button[] slots = new Button[9];
        private readonly RectTransform[] pictures = new RectTransform[9];
        private readonly Text[] numbers = new Text[9];
        /// <summary>
        /// Each entry is (slot the gap moved into, slot the moved tile landed in), which is the
        /// pair SolveForTest needs to undo that step.
        /// </summary>
        private readonly List<(int tile, int slot)> scramble = new List<(int, int)>();
        private int moves;
        private Text movesText;

        public override string Title => "FEED SCRAMBLER";
        public override string Instructions =>
            "Slide tiles into the gap to restore the broadcast picture. Numbers go 1-8, left to right, top to bottom.";
        protected override Color AccentColor => new Color(0.35f, 1f, 0.55f);
        protected override Vector2 PanelSize => new Vector2(900f, 820f);

        protected override void Build()
        {
            var frame = UIFactory.Image("Frame", panel, new Color(0.02f, 0.03f, 0.06f), UIFactory.RoundSprite, true);
            // 3 * 168 + 2 * 6 = 516 units, which is three cells and the two gaps between them.
            var boardWidth = N * Cell + (N - 1) * Spacing;
            var boardArea = UIFactory.Place(frame.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, -40f),
                new Vector2(boardWidth + 20f, boardWidth + 20f));

            movesText = UIFactory.Text("Moves", panel, "", 24, TextAnchor.MiddleRight, new Color(1f, 1f, 1f, 0.7f));
            UIFactory.Place(movesText.rectTransform, new Vector2(1f, 0.5f), new Vector2(-30f, -40f),
                new Vector2(120f, 60f), new Vector2(1f, 0.5f));

            var layout = new Selectable[N, N];

            for (var slot = 0; slot < 9; slot++)
            {
                // The for-loop variable is shared across iterations, so this copy gives each click
                // lambda its own slot index.
                var s = slot;
                var col = slot % N;
                var row = slot / N;
                // Offsets are from the board centre, and 1 - row puts row 0 on top: slot 0 lands
                // at (-174, 174), slot 4 at (0, 0) and slot 8 at (174, -174).
                var anchored = new Vector2((col - 1) * (Cell + Spacing), (1 - row) * (Cell + Spacing));

                var btn = Btn("Slot" + slot, boardArea, anchored, new Vector2(Cell, Cell), TileColor, "",
                    () => Press(s), 20);
                // Mask the picture so edge pieces look clipped rather than hanging over the neighbours.
                btn.gameObject.AddComponent<RectMask2D>();

                // Each tile is the whole picture shifted so only its own square shows through the mask.
                var picture = BuildPicture(btn.transform);
                pictures[slot] = picture;

                var label = UIFactory.Text("Number", btn.transform, "", 22, TextAnchor.UpperLeft, Color.white);
                label.fontStyle = FontStyle.Bold;
                UIFactory.Stretch(label.rectTransform, 8f);
                numbers[slot] = label;

                slots[slot] = btn;
                // Indexed [col, row] so GridNav receives the grid in column-major form.
                layout[col, row] = btn;
            }

            GridNav(layout);
            NewPuzzle();
            Select(slots[0]);
        }

        /// <summary>
        /// Draws the alien face in UI shapes; each tile shows its own ninth of it.
        /// </summary>
        private static RectTransform BuildPicture(Transform parent)
        {
            var pic = UIFactory.Image("Picture", parent, new Color(0.05f, 0.06f, 0.18f));
            // The picture is three cells square and centred on its button; Refresh later shifts it
            // so the right ninth shows through the mask.
            UIFactory.Place(pic.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(3 * Cell, 3 * Cell));

            static void Shape(RectTransform host, string n, Color c, Sprite sprite, Vector2 pos, Vector2 size,
                              Quaternion? rot = null, bool sliced = false)
            {
                var r = UIFactory.Place(UIFactory.Image(n, host, c, sprite, sliced).rectTransform,
                    new Vector2(0.5f, 0.5f), pos, size);
                if (rot != null)
                {
                    r.localRotation = rot.Value;
                }
            }

            // Far-off constellation of stars.
            for (var i = 0; i < 14; i++)
            {
                // The angle advances by about 137.5 degrees each star, so the points spread around
                // the ring without lining up; for i = 3 the radius is 120 + (111 % 110) = 121 and
                // the size is 4.
                var t = i * 2.39996f;
                var radius = 120f + (i * 37 % 110);
                Shape(pic.rectTransform, "Star", new Color(1f, 1f, 0.8f, 0.7f), UIFactory.CircleSprite,
                    new Vector2(Mathf.Cos(t) * radius * 1.05f, Mathf.Sin(t) * radius), Vector2.one * (4 + (i % 3) * 2));
            }

            // Antennae: two green rods topped with yellow balls.
            var antenna = new Color(0.4f, 0.95f, 0.45f);
            foreach (var side in new[] { -1, 1 })
            {
                Shape(pic.rectTransform, "Antenna", antenna * 0.85f, null, new Vector2(side * 70f, 185f),
                    new Vector2(12f, 110f), Quaternion.Euler(0, 0, -side * 22f));
                Shape(pic.rectTransform, "Bulb", new Color(1f, 0.9f, 0.3f), UIFactory.CircleSprite,
                    new Vector2(side * 92f, 238f), Vector2.one * 34f);
            }

            // Round head, then a narrower chin underneath to square the jaw off.
            Shape(pic.rectTransform, "Head", antenna, UIFactory.CircleSprite, new Vector2(0f, -10f), new Vector2(370f, 420f));
            Shape(pic.rectTransform, "Chin", antenna, UIFactory.CircleSprite, new Vector2(0f, -150f), new Vector2(220f, 180f));

            // Slanted eyes with white glints.
            foreach (var side in new[] { -1, 1 })
            {
                Shape(pic.rectTransform, "Eye", new Color(0.03f, 0.05f, 0.04f), UIFactory.CircleSprite,
                    new Vector2(side * 85f, 30f), new Vector2(130f, 72f), Quaternion.Euler(0, 0, -side * 28f));
                Shape(pic.rectTransform, "Shine", new Color(1f, 1f, 1f, 0.85f), UIFactory.CircleSprite,
                    new Vector2(side * 85f - 18f, 45f), new Vector2(22f, 16f));
            }

            // A thin, slightly downturned mouth built from seven small bars.
            for (var s = 0; s < 7; s++)
            {
                // t sweeps from -55 to 55 degrees in six steps, so the middle bar sits at (0,
                // -125) and the end bars at about (±61.4, -112.2), each tilted by half its angle.
                var t = Mathf.Lerp(-55f, 55f, s / 6f) * Mathf.Deg2Rad;
                Shape(pic.rectTransform, "Smile", new Color(0.03f, 0.05f, 0.04f), UIFactory.RoundSprite,
                    new Vector2(Mathf.Sin(t) * 75f, -95f - Mathf.Cos(t) * 30f), new Vector2(26f, 12f),
                    Quaternion.Euler(0, 0, t * Mathf.Rad2Deg * 0.5f), true);
            }

            return pic.rectTransform;
        }

        protected override void NewPuzzle()
        {
            moves = 0;
            // Longer walks at difficulty 2 and above give a deeper scramble; every step is a legal
            // move, so the result is always solvable.
            var minimum = difficulty >= 2 ? 30 : 18;

            // Keep random-walking until the picture is scrambled but not already solved.
            do
            {
                for (var slot = 0; slot < 9; slot++)
                {
                    // Each attempt restarts from the solved layout with the gap in slot 8, so the
                    // recorded scramble always begins from a solved board.
                    board[slot] = slot == 8 ? Gap : slot;
                }

                scramble.Clear();
                var gap = 8;
                var previous = -1;
                var candidates = new List<int>();

                for (var i = 0; i < minimum; i++)
                {
                    candidates.Clear();

                    foreach (var next in Neighbours(gap))
                    {
                        // Excluding the slot the gap just left stops the walk from undoing its
                        // last move at once; a corner gap still keeps one candidate, so the list
                        // is never empty.
                        if (next != previous)
                        {
                            candidates.Add(next);
                        }
                    }

                    var pick = candidates[Random.Range(0, candidates.Count)];
                    board[gap] = board[pick];
                    board[pick] = Gap;
                    scramble.Add((pick, gap));
                    previous = gap;
                    gap = pick;
                }
            } while (Solved());

            Refresh();
        }

        /// <summary>
        /// Yields the in-grid neighbours in the order left, right, up, down; for example slot 3
        /// (column 0, row 1) yields 4, 0 and 6.
        /// </summary>
        private static IEnumerable<int> Neighbours(int slot)
        {
            var x = slot % N;
            var y = slot / N;

            if (x > 0)
            {
                yield return slot - 1;
            }

            if (x < N - 1)
            {
                yield return slot + 1;
            }

            if (y > 0)
            {
                yield return slot - N;
            }

            if (y < N - 1)
            {
                yield return slot + N;
            }
        }

        private int GapSlot()
        {
            for (var i = 0; i < board.Length; i++)
            {
                if (board[i] == Gap)
                {
                    return i;
                }
            }

            // Returns -1 only if no slot holds Gap; Press relies on exactly one gap being present.
            return -1;
        }

        private bool Solved()
        {
            // Only slots 0 to 7 are checked: with tiles 0 to 7 distinct and in place, slot 8 can
            // only hold the gap.
            for (var i = 0; i < 8; i++)
            {
                if (board[i] != i)
                {
                    return false;
                }
            }

            return true;
        }

        private void Press(int slot)
        {
            // Pressing the gap itself is ignored silently, with no deny sound.
            if (board[slot] == Gap)
            {
                return;
            }

            var gap = GapSlot();

            // Only tiles edge-adjacent to the gap can slide.
            var adjacent = false;
            foreach (var n in Neighbours(gap))
            {
                if (n == slot)
                {
                    adjacent = true;
                }
            }

            if (!adjacent)
            {
                AudioManager.PlayUI("ui_deny", 0.35f);
                return;
            }

            // Swaps the tile with the gap, so afterwards the gap sits in the pressed slot and the
            // tile sits in the former gap slot.
            board[gap] = board[slot];
            board[slot] = Gap;
            moves++;
            AudioManager.PlayUI("ui_move", 0.5f);
            Refresh();

            // Keep a pad user's focus on the tile they just slid.
            if (Gamepad.current != null)
            {
                // The former gap slot is where the slid tile now rests.
                Select(slots[gap]);
            }

            if (Solved())
            {
                // Refresh has already run, so the finished picture is on screen when Win is
                // called.
                Win("Picture restored! Broadcasting our lovely face...");
            }
        }

        private void Refresh()
        {
            for (var slot = 0; slot < 9; slot++)
            {
                // Skips slots whose button is missing, so Refresh does nothing for slots that were
                // never built.
                if (!slots[slot])
                {
                    continue;
                }

                var tile = board[slot];
                var isGap = tile == Gap;
                slots[slot].GetComponent<Image>().color = isGap ? GapColor : TileColor;
                pictures[slot].gameObject.SetActive(!isGap);
                // Tiles are numbered from zero internally but labelled 1 to 8.
                numbers[slot].text = isGap ? "" : (tile + 1).ToString();

                if (!isGap)
                {
                    // Shift the picture so this slot shows only the square it belongs in.
                    var homeCol = tile % N;
                    var homeRow = tile / N;
                    // Tile 0 (home column 0, row 0) is offset by (168, -168), which moves the
                    // picture right and down so its top-left ninth is centred in the button; tile
                    // 4 is offset by (0, 0).
                    pictures[slot].anchoredPosition = new Vector2((1 - homeCol) * Cell, (homeRow - 1) * Cell);
                }
            }

            if (movesText)
            {
                movesText.text = $"MOVES\n{moves}";
            }
        }

        public override IEnumerator SolveForTest()
        {
            // Walking the record backwards presses the slot each scramble step moved a tile into,
            // which slides it back to where the gap was and undoes the walk last step first; the
            // loop stops early once the board is solved.
            for (var i = scramble.Count - 1; i >= 0; i--)
            {
                if (Solved())
                {
                    break;
                }

                Press(scramble[i].slot);
                // Yields one frame per move so each slide is shown before the next one.
                yield return null;
            }
        }
    }
}
