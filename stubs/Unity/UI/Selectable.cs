// Stand-in for Unity UI's Selectable, Navigation and ColorBlock: only the members the game calls.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct Navigation
    {
        public enum Mode
        {
            /// <summary>
            /// Unity also defines Horizontal and Vertical modes, which this stub lacks.
            /// </summary>
            None = 0, Automatic = 3, Explicit = 4,
        }

        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public Selectable selectOnLeft { get; set; }
        public Selectable selectOnRight { get; set; }

        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }

        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white,
            highlightedColor = new Color(0.96f, 0.96f, 0.96f, 1f),
            pressedColor = new Color(0.78f, 0.78f, 0.78f, 1f),
            selectedColor = new Color(0.96f, 0.96f, 0.96f, 1f),
            disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f),
            colorMultiplier = 1f,
        };
    }

    /// <summary>
    /// A UI control that can be selected and navigated. Explicit navigation follows selectOn*;
    /// automatic navigation picks the nearest interactable selectable in the move direction, or,
    /// where positions coincide (layout is not computed), the next or previous one in creation order.
    /// </summary>
    public class Selectable : UIBehaviour, IMoveHandler
    {
        static readonly List<Selectable> all = new List<Selectable>();

        public enum Transition
        {
            None, ColorTint, SpriteSwap, Animation,
        }

        /// <summary>Selectables that are active and enabled, in creation order.</summary>
        public static Selectable[] allSelectablesArray
        {
            get
            {
                var list = new List<Selectable>();
                foreach (var s in all) if (s && s.isActiveAndEnabled) list.Add(s);
                return list.ToArray();
            }
        }

        public Navigation navigation { get; set; } = Navigation.defaultNavigation;
        public bool interactable { get; set; } = true;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public Transition transition { get; set; } = Transition.ColorTint;
        public Graphic targetGraphic { get; set; }

        public Image image
        {
            get => targetGraphic as Image;
            set => targetGraphic = value;
        }

        /// <summary>Interactable, and no enabled CanvasGroup above forbids interaction.</summary>
        public virtual bool IsInteractable()
        {
            if (!interactable) return false;
            // Every enabled CanvasGroup up to the root counts here; Unity stops at a group whose
            // ignoreParentGroups is set.
            for (var t = transform; t; t = t.parent)
            {
                var g = t.GetComponent<CanvasGroup>();
                if (g && g.enabled && !g.interactable) return false;
            }
            return true;
        }

        public virtual void Select()
        {
            var es = EventSystem.current;
            if (es) es.SetSelectedGameObject(gameObject);
        }

        public virtual void OnMove(AxisEventData eventData)
        {
            var next = FindSelectable(eventData.moveDir);
            if (next && next.IsActive())
            {
                next.Select();
                eventData.Use();
            }
        }

        Selectable FindSelectable(MoveDirection dir)
        {
            var nav = navigation;
            if (nav.mode == Navigation.Mode.None) return null;
            if (nav.mode == Navigation.Mode.Explicit)
                return dir == MoveDirection.Up ? nav.selectOnUp : dir == MoveDirection.Down ? nav.selectOnDown
                    : dir == MoveDirection.Left ? nav.selectOnLeft : dir == MoveDirection.Right ? nav.selectOnRight : null;

            var way = dir == MoveDirection.Up ? Vector3.up : dir == MoveDirection.Down ? Vector3.down
                : dir == MoveDirection.Left ? Vector3.left : dir == MoveDirection.Right ? Vector3.right : Vector3.zero;
            var here = transform.position;
            var candidates = allSelectablesArray;
            Selectable best = null, before = null, after = null;
            float bestScore = 0f;
            bool passedSelf = false;
            foreach (var s in candidates)
            {
                if (s == this) { passedSelf = true; continue; }
                if (!s.IsInteractable() || s.navigation.mode == Navigation.Mode.None) continue;
                // Distances run between transform positions here; Unity measures from the edge of
                // this control's rectangle to the centre of each candidate's rectangle.
                var d = s.transform.position - here;
                if (d.sqrMagnitude < 1e-4f)
                {
                    if (!passedSelf) before = s;
                    else if (!after) after = s;
                    continue;
                }
                float dot = Vector3.Dot(way, d);
                if (dot <= 0f) continue;
                float score = dot / d.sqrMagnitude;
                if (score > bestScore) { bestScore = score; best = s; }
            }
            if (best) return best;
            return dir == MoveDirection.Up || dir == MoveDirection.Left ? before : after;
        }

        /// <summary>Registers the selectable; its target graphic defaults to the Graphic on its own object.</summary>
        protected internal override void EngineAwake()
        {
            all.Add(this);
            if (!targetGraphic) targetGraphic = GetComponent<Graphic>();
        }

        protected internal override void EngineDestroy() => all.Remove(this);
    }
}
