using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using AlienGame.UI;

namespace AlienGame.Minigames
{
    /// <summary>
    /// Shared base for the puzzle minigames: a difficulty-configurable puzzle, button helpers, and
    /// the standard win/lose plumbing. Each subclass knows how to solve its own instance (used by
    /// the headless test).
    /// </summary>
    public abstract class PuzzleGame : MinigameBase
    {
        protected int difficulty = 1;

        protected abstract void NewPuzzle();
        public abstract IEnumerator SolveForTest();

        /// <summary>Generate the puzzle at a given difficulty. Safe to call in tests.</summary>
        public void Configure(int d) { difficulty = d; NewPuzzle(); }

        protected static Text Label(Button b) => b.GetComponentInChildren<Text>();

        /// <summary>A labelled button.</summary>
        protected Button Btn(string name, RectTransform parent, Vector2 pos, Vector2 size, Color color, string text, System.Action onClick, int fontSize = 26)
        {
            var b = MakeButton(name, parent, pos, size, color, onClick);
            var t = Label(b);
            if (t) { t.text = text; t.fontSize = fontSize; }
            return b;
        }

        /// <summary>Give gamepad/keyboard a selected widget so D-pad nav works in puzzle games.</summary>
        protected static void Select(Selectable s)
        {
            if (s && UnityEngine.EventSystems.EventSystem.current)
                UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(s.gameObject);
        }

        /// <summary>Wire up explicit D-pad navigation for a 2D grid of selectables. Null entries are
        /// holes: each link skips past them to the next widget in that direction.</summary>
        protected static void GridNav(Selectable[,] grid)
        {
            int w = grid.GetLength(0), h = grid.GetLength(1);
            for (int x = 0; x < w; x++)
                for (int y = 0; y < h; y++)
                {
                    var s = grid[x, y];
                    if (!s) continue;
                    // Explicit mode stops Unity's automatic navigation from picking widgets
                    // outside the grid.
                    var nav = new Navigation { mode = Navigation.Mode.Explicit };
                    // Each search stops at the first non-null widget, so a link jumps over holes;
                    // at the grid edge the link stays null and navigation stops there.
                    for (int x2 = x - 1; x2 >= 0; x2--) if (grid[x2, y]) { nav.selectOnLeft = grid[x2, y]; break; }
                    for (int x2 = x + 1; x2 < w; x2++) if (grid[x2, y]) { nav.selectOnRight = grid[x2, y]; break; }
                    for (int y2 = y - 1; y2 >= 0; y2--) if (grid[x, y2]) { nav.selectOnUp = grid[x, y2]; break; }
                    for (int y2 = y + 1; y2 < h; y2++) if (grid[x, y2]) { nav.selectOnDown = grid[x, y2]; break; }
                    s.navigation = nav;
                }
        }

        protected void Win(string text)
        {
            statusText.text = "<color=#7CFF8A>" + text + "</color>";
            // Subclasses call this only once: NewsReadGame clears running before calling it.
            Finish(true, false);
        }
    }
}
