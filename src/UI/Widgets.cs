/*
 * Static builders for settings-menu rows on top of UIFactory and Unity UI layout. VerticalList and
 * ScrollList make containers that stack children by their LayoutElement heights. Row makes the
 * shared background and left label, and Choice, Toggle, Slider and BindingRow each add a
 * Selectable whose tint is routed to that background by AddHighlight, so the whole row lights up
 * when selected. ActionRow and Header add fixed-height button and text rows. Tabs builds a top bar
 * of buttons whose returned list SetTabColors later recolours to mark the active tab.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace AlienGame.UI
{
    /// <summary>
    /// Settings-menu widgets: floating rows with big text, highlighted selection, choice rows,
    /// fill sliders, key binding rows and tabs.
    /// </summary>
    public static class Widgets
    {
        /// <summary>
        /// Preferred row height read by the VerticalList layout; BindingRow overrides it with 52.
        /// </summary>
        public const float RowHeight = 64f;
        /// <summary>
        /// Starting row colour; AddHighlight overwrites it on every selectable row.
        /// </summary>
        public static readonly Color RowColor = new Color(1, 1, 1, 0.05f);
        public static readonly Color RowHighlight = new Color(0.45f, 1f, 0.55f, 0.25f);

        public static RectTransform VerticalList(string name, Transform parent)
        {
            var vl = UIFactory.Rect(name, parent);
            var layout = vl.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 8;
            layout.childForceExpandHeight = false;
            // Child heights come from each child's preferred height (LayoutElement), widths fill
            // the list.
            layout.childControlHeight = true;
            layout.childControlWidth = true;
            layout.childForceExpandWidth = true;
            layout.padding = new RectOffset(10, 10, 10, 10);
            var fit = vl.gameObject.AddComponent<ContentSizeFitter>();
            // The list grows to its children's total height, which lets ScrollList content scroll.
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            return vl;
        }

        public static RectTransform ScrollList(string name, RectTransform parent)
        {
            var viewport = UIFactory.Stretch(UIFactory.Rect(name, parent), 0);
            var img = viewport.gameObject.AddComponent<Image>();
            // A nearly transparent image gives the viewport a raycast target so it receives scroll
            // and drag events.
            img.color = new Color(0, 0, 0, 0.01f);
            // Clips rows outside the viewport.
            viewport.gameObject.AddComponent<RectMask2D>();
            var scroll = viewport.gameObject.AddComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.scrollSensitivity = 40;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            var content = VerticalList("Content", viewport);
            // Content is pinned to the top edge at full width with a top pivot, so it grows
            // downward as rows are added.
            content.anchorMin = new Vector2(0, 1);
            content.anchorMax = new Vector2(1, 1);
            content.pivot = new Vector2(0.5f, 1);
            content.offsetMin = Vector2.zero;
            content.offsetMax = Vector2.zero;
            scroll.content = content;
            scroll.viewport = viewport;
            viewport.gameObject.AddComponent<ScrollToSelected>().scroll = scroll;
            return content;
        }

        /// <summary>Creates the floating row with its label; returns the row's rect.</summary>
        static RectTransform Row(string label, Transform list, out Text labelText)
        {
            var bg = UIFactory.Image("Row_" + label, list, RowColor, UIFactory.RoundSprite, true);
            var le = bg.gameObject.AddComponent<LayoutElement>();
            le.preferredHeight = RowHeight;
            // The label takes the left half of the row, inset 24 from the left.
            labelText = UIFactory.Text("Label", bg.transform, label, 28, TextAnchor.MiddleLeft, Color.white);
            labelText.rectTransform.anchorMin = new Vector2(0, 0);
            labelText.rectTransform.anchorMax = new Vector2(0.5f, 1);
            labelText.rectTransform.offsetMin = new Vector2(24, 0);
            labelText.rectTransform.offsetMax = new Vector2(0, 0);
            return bg.rectTransform;
        }

        /// <summary>
        /// Makes the row background the Selectable's tint target so the whole row, not a child,
        /// reacts to selection.
        /// </summary>
        static void AddHighlight(Selectable s, Image rowBg)
        {
            // SelectionFx is added only once per row, even if AddHighlight runs again.
            if (!rowBg.GetComponent<SelectionFx>())
            {
                var fx = rowBg.gameObject.AddComponent<SelectionFx>();
                fx.showArrow = false;
            }
            // Normal = faint glass; Selected+Highlight = glow bar.
            rowBg.color = new Color(0.35f, 1f, 0.5f, 0.07f);
            s.targetGraphic = rowBg;
            rowBg.raycastTarget = true;
            var cb = s.colors;
            cb.normalColor = Color.white;
            // Tint multiplies the base colour, so alphas above 1 scale its 0.07 alpha: highlighted
            // gives 0.42, selected 0.56 and pressed 0.35, with green kept high (1 times 0.9).
            cb.highlightedColor = new Color(0.6f, 0.9f, 0.6f, 6f);
            cb.selectedColor = new Color(0.6f, 0.9f, 0.6f, 8f);
            cb.pressedColor = new Color(1, 1, 1, 5f);
            cb.colorMultiplier = 1;
            s.colors = cb;
        }

        // ---- Choice row: label ... value ----
        public static ChoiceRow Choice(Transform list, string label, string[] options, int value, Action<int> onChanged)
        {
            // The label text is not needed here, so it is discarded.
            var row = Row(label, list, out var _);
            var choice = row.gameObject.AddComponent<ChoiceRow>();
            AddHighlight(choice, row.GetComponent<Image>());
            choice.options = options;
            // The value text fills the right half, inset 24 from the right edge.
            choice.valueText = UIFactory.Text("Value", row, "", 28, TextAnchor.MiddleCenter, UIFactory.AlienGreen);
            choice.valueText.rectTransform.anchorMin = new Vector2(0.5f, 0);
            choice.valueText.rectTransform.anchorMax = new Vector2(1, 1);
            choice.valueText.rectTransform.offsetMin = Vector2.zero;
            choice.valueText.rectTransform.offsetMax = new Vector2(-24, 0);
            choice.onChanged = onChanged;
            choice.Set(value, false);
            return choice;
        }

        public static ChoiceRow Toggle(Transform list, string label, bool value, Action<bool> onChanged)
        {
            // Maps false to index 0 ("Off") and true to 1 ("On"); the callback turns the index
            // back into a bool.
            return Choice(list, label, new[] { "Off", "On" }, value ? 1 : 0, i => onChanged(i == 1));
        }

        // ---- Slider row: label ... [slider] value ----
        public static Slider Slider(Transform list, string label, float min, float max, float value,
            Func<float, string> format, Action<float> onChanged, float step = 0f)
        {
            var row = Row(label, list, out var _);

            // Track + fill.
            var sliderGo = new GameObject("Slider", typeof(RectTransform));
            sliderGo.transform.SetParent(row, false);
            var sliderRect = (RectTransform)sliderGo.transform;
            // The slider spans the row's right half, 20 tall, leaving 130 on the right for the
            // 110-wide value text placed 20 in.
            sliderRect.anchorMin = new Vector2(0.5f, 0.5f);
            sliderRect.anchorMax = new Vector2(1, 0.5f);
            sliderRect.offsetMin = new Vector2(20, -10);
            sliderRect.offsetMax = new Vector2(-130, 10);

            var track = UIFactory.Image("Track", sliderRect, new Color(0, 0, 0, 0.5f), UIFactory.RoundSprite, true);
            UIFactory.Stretch(track.rectTransform);
            var fillArea = UIFactory.Stretch(UIFactory.Rect("FillArea", sliderRect), 0);
            var fill = UIFactory.Image("Fill", fillArea, UIFactory.AlienGreen, UIFactory.RoundSprite, true);
            UIFactory.Stretch(fill.rectTransform);
            var handleArea = UIFactory.Stretch(UIFactory.Rect("HandleArea", sliderRect), 0);
            var handle = UIFactory.Image("Handle", handleArea, Color.white, UIFactory.CircleSprite);
            handle.rectTransform.sizeDelta = new Vector2(30, 30);

            var s = sliderGo.AddComponent<Slider>();
            s.fillRect = fill.rectTransform;
            s.handleRect = handle.rectTransform;
            // AddHighlight below replaces this target graphic with the row background, so the row
            // is tinted instead of the handle.
            s.targetGraphic = handle;
            s.minValue = min;
            s.maxValue = max;
            // Set before the listener is added, so the starting value does not call onChanged.
            s.value = value;
            AddHighlight(s, row.GetComponent<Image>());
            handle.raycastTarget = true;
            track.raycastTarget = true;

            var valText = UIFactory.Text("Value", row, format(value), 26, TextAnchor.MiddleRight, UIFactory.AlienGreen);
            valText.rectTransform.anchorMin = new Vector2(1, 0);
            valText.rectTransform.anchorMax = new Vector2(1, 1);
            valText.rectTransform.pivot = new Vector2(1, 0.5f);
            valText.rectTransform.sizeDelta = new Vector2(110, 0);
            valText.rectTransform.anchoredPosition = new Vector2(-20, 0);

            s.onValueChanged.AddListener(v =>
            {
                // A step of 0 or less turns snapping off.
                if (step > 0)
                {
                    // With step 0.25 and v 0.6: 0.6 / 0.25 = 2.4, rounded to 2, gives 0.5;
                    // SetValueWithoutNotify stores it without firing this listener again.
                    float snapped = Mathf.Round(v / step) * step;
                    if (!Mathf.Approximately(snapped, v)) { s.SetValueWithoutNotify(snapped); v = snapped; }
                }
                valText.text = format(v);
                onChanged(v);
            });
            return s;
        }

        public static Button ActionRow(Transform list, string label, Action onClick, Color? color = null)
        {
            // Uses a default green unless a colour is passed.
            var btn = UIFactory.Button("Btn_" + label, list, label, onClick, color ?? new Color(0.2f, 0.6f, 0.35f, 0.95f));
            btn.gameObject.AddComponent<LayoutElement>().preferredHeight = RowHeight;
            return btn;
        }

        public static void Header(Transform list, string text)
        {
            // Lower-left anchoring keeps the header text at the bottom of its 44-unit slot, close
            // to the rows below it.
            var t = UIFactory.Text("Header_" + text, list, text, 26, TextAnchor.LowerLeft,
                new Color(0.6f, 1f, 0.7f));
            t.fontStyle = FontStyle.Bold;
            var le = t.gameObject.AddComponent<LayoutElement>();
            le.preferredHeight = 44;
        }

        public static void BindingRow(Transform list, string action, string binding, Color? keyColor = null)
        {
            var row = Row(action, list, out var _);
            row.GetComponent<LayoutElement>().preferredHeight = 52;
            // A bare Selectable gives the binding row navigation and highlight without any action.
            AddHighlight(row.gameObject.AddComponent<Selectable>(), row.GetComponent<Image>());
            // Key chip on the right.
            var chip = UIFactory.Image("Key", row, keyColor ?? new Color(0.25f, 0.28f, 0.4f, 1f), UIFactory.RoundSprite, true);
            chip.rectTransform.anchorMin = new Vector2(1, 0.5f);
            chip.rectTransform.anchorMax = new Vector2(1, 0.5f);
            chip.rectTransform.pivot = new Vector2(1, 0.5f);
            // Chip width grows with the binding text: "Space" gives 5 * 16 + 30 = 110, while "E"
            // gives 46 and is raised to the 70 minimum.
            chip.rectTransform.sizeDelta = new Vector2(Mathf.Max(70f, binding.Length * 16f + 30f), 40);
            chip.rectTransform.anchoredPosition = new Vector2(-20, 0);
            var t = UIFactory.Text("KeyText", chip.transform, binding, 22, TextAnchor.MiddleCenter, Color.white);
            UIFactory.Stretch(t.rectTransform);
            t.fontStyle = FontStyle.Bold;
        }

        public static List<Button> Tabs(RectTransform parent, string[] names, Action<int> onSelect, float height = 64f)
        {
            var bar = UIFactory.Rect("Tabs", parent);
            // The bar is pinned to the top of the parent at full width and the given height.
            bar.anchorMin = new Vector2(0, 1);
            bar.anchorMax = new Vector2(1, 1);
            bar.pivot = new Vector2(0.5f, 1);
            bar.sizeDelta = new Vector2(0, height);
            var layout = bar.gameObject.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = 10;
            layout.childForceExpandWidth = true;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            var tabs = new List<Button>();
            for (int i = 0; i < names.Length; i++)
            {
                // Copies the loop index so each lambda keeps its own tab index instead of sharing
                // the loop variable.
                int idx = i;
                var b = UIFactory.Button("Tab_" + names[i], bar, names[i], () => onSelect(idx),
                    new Color(0.15f, 0.18f, 0.3f, 0.95f));
                tabs.Add(b);
            }
            return tabs;
        }

        /// <summary>
        /// An active index outside the list leaves every tab in the inactive colour.
        /// </summary>
        public static void SetTabColors(List<Button> tabs, int active)
        {
            for (int i = 0; i < tabs.Count; i++)
            {
                var img = tabs[i].GetComponent<Image>();
                img.color = i == active ? new Color(0.2f, 0.75f, 0.35f, 1f) : new Color(0.15f, 0.18f, 0.3f, 0.95f);
            }
        }
    }
}
