// Stand-in for Unity's RectTransform: only the members the game calls.
namespace UnityEngine
{
    /// <summary>A Transform with a rectangle laid out against its parent's rectangle by anchors.</summary>
    public sealed class RectTransform : Transform
    {
        Vector2 aMin = new Vector2(0.5f, 0.5f), aMax = new Vector2(0.5f, 0.5f), piv = new Vector2(0.5f, 0.5f);
        Vector2 aPos, size = new Vector2(100f, 100f);

        internal RectTransform() { }

        static Vector2 Mul(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);

        public Vector2 anchorMin { get => aMin; set => aMin = value; }
        public Vector2 anchorMax { get => aMax; set => aMax = value; }
        public Vector2 pivot { get => piv; set => piv = value; }
        public Vector2 sizeDelta { get => size; set => size = value; }

        public Vector2 anchoredPosition
        {
            get => aPos;
            set { aPos = value; lp = new Vector3(value.x, value.y, lp.z); }
        }

        public Vector2 offsetMin
        {
            get => aPos - Mul(size, piv);
            set
            {
                var max = offsetMax;
                size = max - value;
                anchoredPosition = value + Mul(size, piv);
            }
        }

        public Vector2 offsetMax
        {
            get => aPos + Mul(size, Vector2.one - piv);
            set
            {
                var min = offsetMin;
                size = value - min;
                anchoredPosition = min + Mul(size, piv);
            }
        }

        /// <summary>The rectangle in local space: the parent's size spanned by the anchors, plus sizeDelta.</summary>
        public Rect rect
        {
            get
            {
                var ps = parentT is RectTransform p ? new Vector2(p.rect.width, p.rect.height) : new Vector2(Screen.width, Screen.height);
                float w = ps.x * (aMax.x - aMin.x) + size.x, h = ps.y * (aMax.y - aMin.y) + size.y;
                return new Rect(-piv.x * w, -piv.y * h, w, h);
            }
        }

        /// <summary>Fills the four world corners of the rectangle: bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
    }
}
