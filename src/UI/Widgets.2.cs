/*
 * Builds the game's UI controls from code on top of UIFactory. Row makes the shared background and
 * left-half label, and AddHighlight turns that background into the tinted target of a Selectable,
 * so choice, slider and binding rows all highlight alike when focused. Rows go into lists made by
 * VerticalList or ScrollList, whose layout group stacks them by their LayoutElement heights. Tabs
 * returns its buttons in name order, so SetTabColors can mark the active one by the same index
 * that onSelect receives.
 */
using UnityEngine;
using UnityEngine.UI;

namespace AlienGame.UI
{
    /// <summary>Shared building blocks for the game's UIs: scrollable lists,
    /// polished setting rows with a selection highlight, sliders that work with
    /// keyboard/gamepad, and key-binding rows.</summary>
    public static class Widgets
    {
        public static readonly Color RowColor = new Color(1, 1, 1, 0.05f);
        public static readonly Color RowHighlight = new Color(0.45f, 1, 0.55f, 0.25f);

        // ------------------------------------------------------------------
        // Layout
        // ------------------------------------------------------------------

        public static RectTransform VerticalList(string name, Transform parent)
        {
            // Children stretch to the full width and take their preferred heights, and the fitter
            // sizes the list to their sum. For example, three 64-high rows give 3*64 + 2*8 spacing
            // + 20 padding = 228.
            var rt = UIFactory.Rect(name, parent);
            var vlg = rt.gameObject.AddComponent<VerticalLayoutGroup>();
            vlg.spacing = 8;
            vlg.childForceExpandHeight = false;
            vlg.childControlHeight = true;
            vlg.childControlWidth = true;
            vlg.childForceExpandWidth = true;
            vlg.padding = new RectOffset(10, 10, 10, 10);
            var csf = rt.gameObject.AddComponent<ContentSizeFitter>();
            csf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            return rt;
        }

        /// <summary>A clipped, scrollable list; returns its content rect.</summary>
        public static RectTransform ScrollList(string name, RectTransform parent)
        {
            var viewport = UIFactory.Stretch(UIFactory.Rect(name, parent));
            // A nearly transparent image gives the viewport a raycast target, so wheel and drag
            // input lands on it even between rows, while RectMask2D clips rows outside it.
            viewport.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0.01f);
            viewport.gameObject.AddComponent<RectMask2D>();

            var scroll = viewport.gameObject.AddComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.scrollSensitivity = 40;
            scroll.movementType = ScrollRect.MovementType.Clamped;

            var content = VerticalList("Content", viewport);
            // The content is pinned to the top edge with a top pivot, so as the fitter grows its
            // height it extends downward, and scrolling starts at the first row.
            content.anchorMin = new Vector2(0, 1);
            content.anchorMax = new Vector2(1, 1);
            content.pivot = new Vector2(0.5f, 1);
            content.offsetMin = Vector2.zero;
            content.offsetMax = Vector2.zero;

            scroll.content = content;
            scroll.viewport = viewport;

            // Keep the focused row fully visible (keyboard/gamepad navigation
            // on long lists like Settings / Controls).
            var follower = viewport.gameObject.AddComponent<ScrollToSelected>();
            follower.scroll = scroll;
            return content;
        }

        public const float RowHeight = 64f;

        static RectTransform Row(string label, Transform list, out Text labelText)
        {
            // Every row caller passes this background to AddHighlight, which replaces RowColor
            // with its own tint.
            var bg = UIFactory.Image("Row_" + label, list, RowColor, UIFactory.RoundSprite);
            // Callers that need another height change this LayoutElement, as BindingRow does.
            bg.gameObject.AddComponent<LayoutElement>().preferredHeight = RowHeight;
            labelText = UIFactory.Text("Label", bg.transform, label, 28, TextAnchor.MiddleLeft, Color.white);
            labelText.rectTransform.anchorMin = new Vector2(0, 0);
            labelText.rectTransform.anchorMax = new Vector2(0.5f, 1);
            // The label fills the left half, inset 24px, which leaves the right half for each
            // row's control.
            labelText.rectTransform.offsetMin = new Vector2(24, 0);
            labelText.rectTransform.offsetMax = Vector2.zero;
            return bg.rectTransform;
        }

        static void AddHighlight(Selectable s, Image rowBg)
        {
            // SelectionFx is added only once, so calling this again on the same row does not stack
            // effects.
            if (!rowBg.GetComponent<SelectionFx>())
            {
                var fx = rowBg.gameObject.AddComponent<SelectionFx>();
                fx.showArrow = false;
            }
            // Subtle base tint.
            rowBg.color = new Color(0.35f, 1f, 0.5f, 0.07f);
            s.targetGraphic = rowBg;
            rowBg.raycastTarget = true;
            // The color tint multiplies the row's base color. White leaves the 0.07 base alpha as
            // it is, while an alpha of 6 or 8 lifts it to about 0.42 or 0.56, so a focused row is
            // clearly brighter.
            var c = s.colors;
            c.normalColor = Color.white;
            c.highlightedColor = new Color(0.6f, 0.9f, 0.6f, 6f);
            c.selectedColor = new Color(0.6f, 0.9f, 0.6f, 8f);
            c.pressedColor = new Color(1, 1, 1, 5f);
            c.colorMultiplier = 1;
            s.colors = c;
        }

        // ------------------------------------------------------------------
        // Rows
        // ------------------------------------------------------------------

        /// <summary>Left/right selector (e.g. resolution, quality, difficulty).</summary>
        public static ChoiceRow Choice(Transform list, string label, string[] options, int value,
            System.Action<int> onChanged)
        {
            var row = Row(label, list, out var labelText);
            var c = row.gameObject.AddComponent<ChoiceRow>();
            // The ChoiceRow is added to the row itself, so the whole background acts as the
            // selectable and highlights.
            AddHighlight(c, row.GetComponent<Image>());
            c.options = options;
            c.valueText = UIFactory.Text("Value", row, "", 28, TextAnchor.MiddleCenter,
                UIFactory.AlienGreen);
            // The value text fills the right half, mirroring the label with a 24px inset from the
            // right edge.
            c.valueText.rectTransform.anchorMin = new Vector2(0.5f, 0);
            c.valueText.rectTransform.anchorMax = new Vector2(1, 1);
            c.valueText.rectTransform.offsetMin = Vector2.zero;
            c.valueText.rectTransform.offsetMax = new Vector2(-24, 0);
            c.onChanged = onChanged;
            // Set is called after options, valueText and onChanged are assigned, so the row has
            // all of them in place from the start.
            c.Set(value, false);
            return c;
        }

        /// <summary>An on/off toggle row.</summary>
        public static ChoiceRow Toggle(Transform list, string label, bool value, System.Action<bool> onChanged)
            => Choice(list, label, new[] { "Off", "On" }, value ? 1 : 0, i => onChanged(i == 1));

        /// <summary>A slider row with a live value readout.</summary>
        public static Slider Slider(Transform list, string label, float min, float max, float value,
            System.Func<float, string> format, System.Action<float> onChanged, float step = 0)
        {
            var row = Row(label, list, out var labelText);

            // Slider control on the right half, below/next to the readout.
            var go = new GameObject("Slider", typeof(RectTransform));
            go.transform.SetParent(row, false);
            var sr = (RectTransform)go.transform;
            // The track is 20px tall, centred vertically, and runs from 20px past the row's
            // midline to 130px from its right edge. That ends exactly where the 110px readout
            // begins, which spans from -130 to -20.
            sr.anchorMin = new Vector2(0.5f, 0.5f);
            sr.anchorMax = new Vector2(1, 0.5f);
            sr.offsetMin = new Vector2(20, -10);
            sr.offsetMax = new Vector2(-130, 10);

            var track = UIFactory.Image("Track", sr, new Color(0, 0, 0, 0.5f),
                UIFactory.RoundSprite);
            UIFactory.Stretch(track.rectTransform);

            var fillArea = UIFactory.Stretch(UIFactory.Rect("FillArea", sr));
            var fill = UIFactory.Image("Fill", fillArea, UIFactory.AlienGreen, UIFactory.RoundSprite);
            UIFactory.Stretch(fill.rectTransform);

            var handleArea = UIFactory.Stretch(UIFactory.Rect("HandleArea", sr));
            var handle = UIFactory.Image("Handle", handleArea, Color.white, UIFactory.CircleSprite, false);
            handle.rectTransform.sizeDelta = new Vector2(30, 30);

            var s = go.AddComponent<Slider>();
            s.fillRect = fill.rectTransform;
            s.handleRect = handle.rectTransform;
            s.targetGraphic = handle;
            // Min and max are set before the value, so the starting value is clamped into the
            // caller's range and not the default 0..1. The value is also set before the listener
            // is added, so onChanged does not fire during construction.
            s.minValue = min;
            s.maxValue = max;
            s.value = value;
            AddHighlight(s, row.GetComponent<Image>());
            // Raycasts are enabled on the handle and track so that clicks and drags on them reach
            // the slider.
            handle.raycastTarget = true;
            track.raycastTarget = true;

            var valText = UIFactory.Text("Value", row, format(value), 26, TextAnchor.MiddleRight,
                UIFactory.AlienGreen);
            valText.rectTransform.anchorMin = new Vector2(1, 0);
            valText.rectTransform.anchorMax = new Vector2(1, 1);
            valText.rectTransform.pivot = new Vector2(1, 0.5f);
            valText.rectTransform.sizeDelta = new Vector2(110, 0);
            valText.rectTransform.anchoredPosition = new Vector2(-20, 0);

            s.onValueChanged.AddListener(v =>
            {
                if (step > 0)
                {
                    // Values snap to the nearest multiple of step; for example, with step 0.5, a
                    // drag to 1.3 becomes Round(2.6) * 0.5 = 1.5. SetValueWithoutNotify moves the
                    // handle without calling this listener again, and the readout and callback get
                    // the snapped value.
                    var snapped = Mathf.Round(v / step) * step;
                    if (!Mathf.Approximately(snapped, v))
                    {
                        s.SetValueWithoutNotify(snapped);
                        v = snapped;
                    }
                }
                valText.text = format(v);
                onChanged(v);
            });
            return s;
        }

        /// <summary>A full-width button row (submenu link or action).</summary>
        public static Button ActionRow(Transform list, string label, System.Action onClick,
            Color? color = null)
        {
            // With no color given, the button defaults to opaque green and takes the same 64px
            // height as the other rows.
            var b = UIFactory.Button("Btn_" + label, list, label, onClick,
                color ?? new Color(0.2f, 0.6f, 0.35f, 0.95f), 28);
            b.gameObject.AddComponent<LayoutElement>().preferredHeight = RowHeight;
            return b;
        }

        public static void Header(Transform list, string text)
        {
            var t = UIFactory.Text("Header_" + text, list, text, 26, TextAnchor.LowerLeft,
                new Color(0.6f, 1f, 0.7f));
            t.fontStyle = FontStyle.Bold;
            // A fixed 44px keeps headers shorter than the 64px rows.
            t.gameObject.AddComponent<LayoutElement>().preferredHeight = 44;
        }

        /// <summary>A key-binding row; the key cap is kept 70px+ so it never overlaps
        /// and reads well.</summary>
        public static void BindingRow(Transform list, string action, string binding, Color? keyColor = null)
        {
            var row = Row(action, list, out var labelText);
            // Binding rows are more compact, at 52px.
            row.GetComponent<LayoutElement>().preferredHeight = 52;
            // A bare Selectable makes the row focusable and highlighted during keyboard or gamepad
            // navigation, even though it has no action.
            AddHighlight(row.gameObject.AddComponent<Selectable>(), row.GetComponent<Image>());
            var key = UIFactory.Image("Key", row, keyColor ?? new Color(0.25f, 0.28f, 0.4f, 1f),
                UIFactory.RoundSprite);
            key.rectTransform.anchorMin = key.rectTransform.anchorMax = new Vector2(1, 0.5f);
            key.rectTransform.pivot = new Vector2(1, 0.5f);
            // The width grows by 16px per character plus 30px, with 70px as the minimum. For
            // example, "Space" gives 5*16+30 = 110, and "E" gives 46, which is raised to 70.
            key.rectTransform.sizeDelta = new Vector2(Mathf.Max(70, binding.Length * 16 + 30), 40);
            key.rectTransform.anchoredPosition = new Vector2(-20, 0);
            var t = UIFactory.Text("KeyText", key.transform, binding, 22, TextAnchor.MiddleCenter, Color.white);
            UIFactory.Stretch(t.rectTransform);
            t.fontStyle = FontStyle.Bold;
        }

        // ------------------------------------------------------------------
        // Tabs (category navigation)
        // ------------------------------------------------------------------

        /// <summary>A horizontal tab strip; returns the buttons so callers can
        /// show which category is active. Keyboard/gamepad navigable.</summary>
        public static System.Collections.Generic.List<Button> Tabs(RectTransform parent,
            string[] names, System.Action<int> onSelect, float height = 64f)
        {
            var strip = UIFactory.Rect("Tabs", parent);
            // The strip is pinned to the parent's top edge at full width, and the horizontal
            // layout splits that width evenly across the tabs.
            strip.anchorMin = new Vector2(0, 1);
            strip.anchorMax = new Vector2(1, 1);
            strip.pivot = new Vector2(0.5f, 1);
            strip.sizeDelta = new Vector2(0, height);
            var hlg = strip.gameObject.AddComponent<HorizontalLayoutGroup>();
            hlg.spacing = 10;
            hlg.childForceExpandWidth = true;
            hlg.childControlWidth = true;
            hlg.childControlHeight = true;
            var list = new System.Collections.Generic.List<Button>();
            for (int i = 0; i < names.Length; i++)
            {
                // The loop index is copied so each button's callback keeps its own value and not
                // the final value of i.
                int idx = i;
                // This inactive color matches the one SetTabColors uses, so tabs look the same
                // before and after the first call.
                var b = UIFactory.Button("Tab_" + names[i], strip, names[i], () => onSelect(idx),
                    new Color(0.15f, 0.18f, 0.3f, 0.95f), 28);
                list.Add(b);
            }
            return list;
        }

        public static void SetTabColors(System.Collections.Generic.List<Button> tabs, int active)
        {
            // Only the tab at the active index turns green. An index outside the list leaves every
            // tab in the inactive color.
            for (int i = 0; i < tabs.Count; i++)
                tabs[i].GetComponent<Image>().color =
                    i == active ? new Color(0.2f, 0.75f, 0.35f, 1f)
                                : new Color(0.15f, 0.18f, 0.3f, 0.95f);
        }
    }
}
