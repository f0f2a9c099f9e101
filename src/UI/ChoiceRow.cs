using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace AlienGame.UI
{
    /// <summary>
    /// A selectable with left/right arrows — the pattern used by the splash screen and
    /// the customizer: focus a choice, then press left/right to cycle it. Mouse clicks on the
    /// arrow half work too. Independent rows (one per attribute) need no separate focus
    /// tracking — EventSystem focus already fits both keyboard and gamepad.
    /// </summary>
    public class ChoiceRow : Selectable, IMoveHandler, ISubmitHandler, IPointerClickHandler
    {
        public string[] options;
        public int index;
        public Action<int> onChanged;
        public Text valueText;

        Image bg;

        public void Set(int i, bool notify)
        {
            // With no options, the call does nothing and index is left as it was.
            if (options == null || options.Length == 0) return;
            // Wraps in both directions; the double modulo keeps negative input valid, e.g. -1 with
            // 4 options gives 3.
            index = ((i % options.Length) + options.Length) % options.Length;
            if (valueText) valueText.text = "<  " + options[index] + "  >";
            // With notify false, the row updates silently, for setting initial values without
            // firing callbacks or sound.
            if (notify) { onChanged?.Invoke(index); Audio.AudioManager.PlayUI("ui_tick", 0.4f); }
        }

        public override void OnMove(AxisEventData e)
        {
            // Left/right are consumed to cycle the value; up/down fall through to normal
            // navigation between rows.
            if (e.moveDir == MoveDirection.Left) { Set(index - 1, true); e.Use(); }
            else if (e.moveDir == MoveDirection.Right) { Set(index + 1, true); e.Use(); }
            else base.OnMove(e);
        }

        /// <summary>
        /// Submit always advances, wrapping at the end.
        /// </summary>
        public void OnSubmit(BaseEventData e) => Set(index + 1, true);

        public void OnPointerClick(PointerEventData e)
        {
            // Right quarter = next, anywhere else = previous.
            RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)transform, e.position, e.pressEventCamera, out var lp);
            var r = ((RectTransform)transform).rect;
            // The split is at 75% of the width, so clicks on the wide left part step back and only
            // the rightmost quarter steps forward.
            Set(lp.x < r.xMin + r.width * 0.75f ? index - 1 : index + 1, true);
        }
    }
}
