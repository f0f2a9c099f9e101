// Stand-in for Unity's immediate-mode GUI (GUI, GUIStyle, GUISkin, GUIStyleState, RectOffset): only the members the game calls; nothing is drawn.
namespace UnityEngine
{
    public class RectOffset
    {
        public int left, right, top, bottom;

        public RectOffset()
        {
        }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            normal = new GUIStyleState { textColor = other.normal.textColor };
            fontSize = other.fontSize;
            font = other.font;
            alignment = other.alignment;
        }

        public GUIStyleState normal { get; set; } = new GUIStyleState { textColor = Color.white };
        public int fontSize { get; set; }
        public Font font { get; set; }
        public TextAnchor alignment { get; set; }
    }

    public class GUISkin
    {
        public GUIStyle label { get; set; } = new GUIStyle();
    }

    public static class GUI
    {
        public static GUISkin skin { get; set; } = new GUISkin();

        /// <summary>
        /// Draws nothing in this stub, unlike Unity's GUI.Label, which renders the text at position
        /// with the given style.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style)
        {
        }
    }
}
