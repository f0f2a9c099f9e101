/*
 * Each frame moves a ScrollRect in two ways. Right-stick vertical input changes the normalized
 * scroll position directly. When the EventSystem selection changes to a descendant of the content,
 * the content shifts so that item sits inside the viewport with a 10-unit margin. It does nothing
 * until scroll is assigned and an EventSystem exists.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace AlienGame.UI
{
    /// <summary>Keeps the selected element of a scroll view inside the viewport, and lets the right
    /// stick scroll directly so nothing is ever out of reach.</summary>
    public class ScrollToSelected : MonoBehaviour
    {
        public ScrollRect scroll;
        GameObject last;

        void Update()
        {
            var es = EventSystem.current;
            if (!es || !scroll) return;

            var g = Gamepad.current;
            if (g != null)
            {
                float y = g.rightStick.ReadValue().y;
                if (Mathf.Abs(y) > 0.2f)
                {
                    // Turns 900 units per second into a normalized step, with the range floored at
                    // 1 so content shorter than the viewport doesn't divide by zero. With a 2000
                    // content and an 800 viewport the range is 1200, so a full stick at 60 fps
                    // moves about 0.0125 per frame.
                    float range = Mathf.Max(1, scroll.content.rect.height - scroll.viewport.rect.height);
                    scroll.verticalNormalizedPosition = Mathf.Clamp01(scroll.verticalNormalizedPosition + y * Time.unscaledDeltaTime * 900f / range);
                }
            }

            var sel = es.currentSelectedGameObject;
            if (sel == null || sel == last || !sel.transform.IsChildOf(scroll.content)) return;
            // Alignment runs only when the selection changes, so stick scrolling afterwards isn't
            // pulled back to the item.
            last = sel;

            var content = scroll.content; var vp = scroll.viewport; var item = (RectTransform)sel.transform;
            var itemC = new Vector3[4]; item.GetWorldCorners(itemC);
            var vpC = new Vector3[4]; vp.GetWorldCorners(vpC);
            float itemTop = itemC[1].y, itemBot = itemC[0].y, vpTop = vpC[1].y, vpBot = vpC[0].y;
            // World corners 0 and 1 are bottom-left and top-left; dividing by the content's lossy
            // scale turns the world-space gap into anchored-position units.
            float scale = content.lossyScale.y;
            if (itemTop > vpTop)
                content.anchoredPosition -= new Vector2(0, (itemTop - vpTop) / scale + 10);
            else if (itemBot < vpBot)
                content.anchoredPosition += new Vector2(0, (vpBot - itemBot) / scale + 10);
        }
    }
}
