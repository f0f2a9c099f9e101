// Stand-in for Unity UI's Button, Slider, Scrollbar and ScrollRect: only the members the game calls.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>Invokes onClick when clicked or submitted while active and interactable.</summary>
    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public virtual void OnPointerClick(PointerEventData eventData) => Press();

        public virtual void OnSubmit(BaseEventData eventData) => Press();

        void Press()
        {
            if (IsActive() && IsInteractable()) onClick.Invoke();
        }
    }

    /// <summary>A value kept within [minValue, maxValue]; changes raise onValueChanged. Left/right moves step it by a tenth.</summary>
    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float>
        {
        }

        float min, max = 1f, current;

        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }

        public float minValue
        {
            get => min;
            // Clamping the value here raises no onValueChanged, whereas Unity's Slider raises it.
            set { min = value; Set(current, false); }
        }

        public float maxValue
        {
            get => max;
            set { max = value; Set(current, false); }
        }

        public virtual float value
        {
            get => current;
            set => Set(value, true);
        }

        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        void Set(float input, bool notify)
        {
            float v = Mathf.Clamp(input, min, max);
            if (v == current) return;
            current = v;
            if (notify) onValueChanged.Invoke(v);
        }

        public override void OnMove(AxisEventData eventData)
        {
            if (!IsActive() || !IsInteractable() || (eventData.moveDir != MoveDirection.Left && eventData.moveDir != MoveDirection.Right))
            {
                base.OnMove(eventData);
                return;
            }
            // Only left and right step the value; Unity's Slider also takes up and down on
            // vertical sliders and reverses for right-to-left ones.
            value += (eventData.moveDir == MoveDirection.Right ? 0.1f : -0.1f) * (max - min);
            eventData.Use();
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction
        {
            LeftToRight, RightToLeft, BottomToTop, TopToBottom,
        }

        public Direction direction { get; set; }
        public RectTransform handleRect { get; set; }
    }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType
        {
            Unrestricted, Elastic, Clamped,
        }

        public enum ScrollbarVisibility
        {
            Permanent, AutoHide, AutoHideAndExpandViewport,
        }

        float vertical01 = 1f;

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }

        /// <summary>1 is the top of the content, 0 the bottom.</summary>
        public float verticalNormalizedPosition
        {
            get => vertical01;
            // The value is only stored, clamped to 0..1; Unity derives it from the content
            // position and moves the content when it is set.
            set => vertical01 = Mathf.Clamp01(value);
        }
    }
}
