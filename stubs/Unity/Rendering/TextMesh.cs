// Stand-in for Unity's TextMesh and Font, and the text layout enums: only the members the game calls.
namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum TextAlignment { Left, Center, Right }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public enum HorizontalWrapMode { Wrap, Overflow }

    public enum VerticalWrapMode { Truncate, Overflow }

    /// <summary>A font: its name and atlas material.</summary>
    public class Font : Object
    {
        public static event System.Action<Font> textureRebuilt;

        public Material material { get; set; }

        public Font() { }

        public Font(string name) { this.name = name; }
    }

    /// <summary>3D text: holds its text and style.</summary>
    public class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public Color color { get; set; } = Color.white;
        public TextAnchor anchor { get; set; } = TextAnchor.UpperLeft;
        public TextAlignment alignment { get; set; } = TextAlignment.Left;
        public float characterSize { get; set; } = 1f;
        public int fontSize { get; set; }
        public bool richText { get; set; } = true;
        public FontStyle fontStyle { get; set; }
    }
}
