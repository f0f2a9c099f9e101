// Stand-in for Unity UI's graphics (Graphic, Text, Image, RawImage): only the members the game calls; they hold what is set and draw nothing.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        public RectTransform rectTransform => transform as RectTransform;
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Text : MaskableGraphic
    {
        string value = "";

        public virtual string text
        {
            get => value;
            set => this.value = value ?? "";
        }

        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public float lineSpacing { get; set; } = 1f;
        public bool supportRichText { get; set; } = true;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }

        /// <summary>Estimated width of the longest line: half the font size per visible character.</summary>
        public float preferredWidth
        {
            get
            {
                // Any span between angle brackets is dropped here, whereas Unity's rich text
                // removes only the tags it knows and shows others as typed; the width also ignores
                // the font's real glyph widths.
                string plain = supportRichText ? System.Text.RegularExpressions.Regex.Replace(value, "<[^>]*>", "") : value;
                int longest = 0;
                foreach (var line in plain.Split('\n')) longest = Mathf.Max(longest, line.Length);
                return longest * fontSize * 0.5f;
            }
        }
    }

    public class Image : MaskableGraphic
    {
        public enum Type
        {
            Simple, Sliced, Tiled, Filled,
        }

        public enum FillMethod
        {
            Horizontal, Vertical, Radial90, Radial180, Radial360,
        }

        public enum OriginVertical
        {
            Bottom, Top,
        }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
        public float fillAmount { get; set; } = 1f;
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public int fillOrigin { get; set; }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }
}
