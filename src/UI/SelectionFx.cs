/*
 * Highlights a Selectable when it is the EventSystem's current selection. Awake adds two outline
 * effects, and Start optionally collects child texts named "Label" and creates a ">" arrow. Each
 * frame Update eases amount toward 1 when this object is selected and toward 0 otherwise, at 8 per
 * second, so a full fade takes 0.125 s. Apply turns amount into outline alpha, a scale of up to
 * 1.05, the label tint and the arrow's fade and bob. Mouse hover moves the shared selection here
 * unless gamepad input is active.
 */
using AlienGame.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlienGame.UI
{
    /// <summary>Glows + grows the selected row and shows an arrow marker, so the keyboard cursor is
    /// always obvious. Attach to any Selectable.</summary>
    public class SelectionFx : MonoBehaviour, IPointerEnterHandler
    {
        public bool showArrow = true;
        public bool tintLabels;
        Text[] labels;
        Color[] labelColors;

        Outline o1, o2;
        RectTransform rt;
        Text arrow;
        float amount;
        Selectable selectable;

        void Awake()
        {
            rt = (RectTransform)transform;
            selectable = GetComponent<Selectable>();
            // Both outlines get the same colour in Apply; with useGraphicAlpha off, their alpha
            // follows amount alone and not the graphic's alpha.
            o1 = gameObject.AddComponent<Outline>(); o2 = gameObject.AddComponent<Outline>();
            o1.effectDistance = new Vector2(4, -4); o2.effectDistance = new Vector2(-4, 4);
            o1.useGraphicAlpha = o2.useGraphicAlpha = false;
            // This runs before Start, while labels and arrow are still null, so only the outlines
            // and scale are reset here; Apply null-checks the rest.
            Apply(0);
        }

        void Start()
        {
            if (tintLabels)
            {
                var all = GetComponentsInChildren<Text>(true);
                var list = new System.Collections.Generic.List<Text>();
                // Only an exact name of "Label" matches, and the original colours are saved so the
                // tint can lerp back to them.
                foreach (var t in all) if (t.name == "Label") list.Add(t);
                labels = list.ToArray();
                labelColors = new Color[labels.Length];
                for (int i = 0; i < labels.Length; i++) labelColors[i] = labels[i].color;
            }

            if (showArrow)
            {
                arrow = UIFactory.Text("SelArrow", transform, ">", 40, TextAnchor.MiddleCenter, UIFactory.AlienGreen);
                // The arrow is anchored to the middle of the left edge; Apply then places it 26
                // units further left.
                arrow.rectTransform.anchorMin = arrow.rectTransform.anchorMax = new Vector2(0, 0.5f);
                arrow.rectTransform.sizeDelta = new Vector2(40, 60);
                arrow.fontStyle = FontStyle.Bold;
            }
        }

        // Hovering with the mouse also moves the keyboard/gamepad cursor there - one shared selection.
        public void OnPointerEnter(PointerEventData e)
        {
            // While the gamepad is the active input, hovering changes nothing, and
            // non-interactable items are never selected by hover.
            if (InputHints.UsingGamepad) return;
            if (selectable && selectable.interactable && EventSystem.current)
                EventSystem.current.SetSelectedGameObject(gameObject);
        }

        void Update()
        {
            bool selected = EventSystem.current && EventSystem.current.currentSelectedGameObject == gameObject;
            amount = Mathf.MoveTowards(amount, selected ? 1 : 0, Time.unscaledDeltaTime * 8f);
            Apply(amount);
        }

        void Apply(float a)
        {
            // Above half strength the alpha pulses between 0.5 and 1.0 of a, since sin*0.25+0.75
            // spans 0.5 to 1.0; below half it does not pulse, so fade-in and fade-out stay smooth.
            float pulse = a > 0.5f ? Mathf.Sin(Time.unscaledTime * 5f) * 0.25f + 0.75f : 1f;
            var c = new Color(0.6f, 1f, 0.65f, a * pulse);
            o1.effectColor = c; o2.effectColor = c;
            rt.localScale = Vector3.one * (1f + 0.05f * a);
            // labels stays null unless tintLabels was set, and labels that have been destroyed are
            // skipped.
            if (labels != null) for (int i = 0; i < labels.Length; i++) if (labels[i]) labels[i].color = Color.Lerp(labelColors[i], new Color(0.45f, 1f, 0.55f), a);
            if (arrow)
            {
                arrow.color = new Color(0.55f, 1f, 0.6f, a);
                // The bob is scaled by a, so an unselected arrow rests at -26 with zero alpha.
                arrow.rectTransform.anchoredPosition = new Vector2(-26 - Mathf.Sin(Time.unscaledTime * 6f) * 6f * a, 0);
            }
        }
    }
}
