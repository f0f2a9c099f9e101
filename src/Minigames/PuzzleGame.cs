/*
 * Shared base for grid puzzle minigames: Configure stores the difficulty and asks the subclass for
 * a new puzzle, and the helpers create labelled buttons, move input focus, link grid navigation
 * and report a win.
 */
using System;
using System.Collections;
using AlienGame.Audio;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlienGame.Minigames
{
    /// <summary>Base for tap/drag puzzle minigames.</summary>
    public abstract class PuzzleGame : MinigameBase
    {
        /// <summary>
        /// Stays 1 until Configure is called.
        /// </summary>
        protected int difficulty = 1;

        public void Configure(int d)
        {
            difficulty = d;
            // Runs on every Configure, possibly before the subclass has built its UI.
            NewPuzzle();
        }

        protected abstract void NewPuzzle();

        /// <summary>Coroutine that solves the puzzle, used by automated tests.</summary>
        public abstract IEnumerator SolveForTest();

        /// <summary>
        /// First Text found on the button or its children.
        /// </summary>
        protected static Text Label(Button b) => b.GetComponentInChildren<Text>();

        protected Button Btn(string name, RectTransform parent, Vector2 pos, Vector2 size,
            Color color, string text, Action onClick, int fontSize = 26)
        {
            var b = MakeButton(name, parent, pos, size, color, onClick);
            var t = Label(b);
            if (t)
            {
                t.text = text;
                t.fontSize = fontSize;
            }
            return b;
        }

        /// <summary>Gives keyboard/gamepad focus to the given selectable.</summary>
        protected static void Select(Selectable s)
        {
            if (s && EventSystem.current) EventSystem.current.SetSelectedGameObject(s.gameObject);
        }

        /// <summary>Wires explicit 2D navigation over a grid of (possibly null) selectables.</summary>
        protected static void GridNav(Selectable[,] grid)
        {
            // The grid is indexed [x, y] with y increasing downward, so selectOnDown looks at
            // larger y.
            int w = grid.GetLength(0), h = grid.GetLength(1);
            for (int x = 0; x < w; x++)
                for (int y = 0; y < h; y++)
                {
                    var s = grid[x, y];
                    if (!s) continue;
                    var nav = new Navigation { mode = Navigation.Mode.Explicit };
                    // Each direction links to the nearest non-null selectable in that row or
                    // column, skipping gaps without wrapping: with buttons only at x=0 and x=3,
                    // right from 0 goes to 3 and 3 has no right neighbour.
                    for (int t = x - 1; t >= 0; t--) if (grid[t, y]) { nav.selectOnLeft = grid[t, y]; break; }
                    for (int t = x + 1; t < w; t++) if (grid[t, y]) { nav.selectOnRight = grid[t, y]; break; }
                    for (int t = y - 1; t >= 0; t--) if (grid[x, t]) { nav.selectOnUp = grid[x, t]; break; }
                    for (int t = y + 1; t < h; t++) if (grid[x, t]) { nav.selectOnDown = grid[x, t]; break; }
                    s.navigation = nav;
                }
        }

        protected void Win(string text)
        {
            // Colours the message with the green used for success text before finishing with a
            // successful result.
            statusText.text = "<color=#7CFF8A>" + text + "</color>";
            Finish(true, false);
        }
    }
}
