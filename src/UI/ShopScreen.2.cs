/*
 * Builds a modal shop overlay under a given canvas. It lists the catalog items of the active
 * category as cards in a grid, shows a detail panel for the chosen item, and buys it through
 * ShopCatalog. Open creates the object and runs Build once, which lays out the fixed widgets and
 * then calls Rebuild. Rebuild throws away and recreates the cards whenever the tab changes or a
 * purchase succeeds. Select fills the detail panel, and Update keeps it in step with whichever
 * card the EventSystem has focused, so the cards list is shared state among Rebuild, Select and
 * Update.
 */
using System;
using System.Collections.Generic;
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.Save;
using AlienGame.Shop;
using UnityEngine;
using UnityEngine.UI;

namespace AlienGame.UI
{
    /// <summary>Spend Xeno Credits on gadgets and suit upgrades.</summary>
    public class ShopScreen : MonoBehaviour
    {
        /// <summary>
        /// Set by Open and invoked by Close after the screen's own GameObject has been destroyed.
        /// </summary>
        private Action onClose;
        private RectTransform root, grid;
        private Text creditsText, detailName, detailDesc, detailPrice;
        private Image detailIcon;
        private Text detailGlyph;
        private Image detailImg;
        private Button buyButton;
        /// <summary>
        /// The item shown in the detail panel; null when the current category has no items, and
        /// kept across Rebuild only while its category matches.
        /// </summary>
        private ShopItem selected;
        /// <summary>
        /// Starts at the enum's zero value, which is the same value the first tab (index 0)
        /// produces through the cast in the tab callback.
        /// </summary>
        private ShopCategory category;
        private List<Button> tabs;

        /// <summary>
        /// The new object is created with a RectTransform so that Build can cast transform to
        /// RectTransform; onClose is assigned before Build runs.
        /// </summary>
        public static ShopScreen Open(Transform canvas, Action onClose)
        {
            var go = new GameObject("ShopScreen", typeof(RectTransform));
            go.transform.SetParent(canvas, false);
            var s = go.AddComponent<ShopScreen>();
            s.onClose = onClose;
            s.Build();
            return s;
        }

        private void Build()
        {
            root = UIFactory.Stretch((RectTransform)transform);

            var dim = UIFactory.Image("Dim", root, new Color(0, 0, 0.03f, 0.65f));
            UIFactory.Stretch(dim.rectTransform);
            // A full-screen raycast target catches pointer events, so clicks do not reach UI lying
            // behind the overlay.
            dim.raycastTarget = true;

            var panel = UIFactory.Place(
                UIFactory.Panel("Panel", root, new Color(0.05f, 0.04f, 0.12f, 0.97f))
                    .rectTransform, new Vector2(0.5f, 0.5f), size: new Vector2(1500, 900));

            var title = UIFactory.Text("Title", panel, "INTERSTELLAR GADGET EMPORIUM",
                48, TextAnchor.UpperLeft, UIFactory.AlienGreen);
            title.fontStyle = FontStyle.Bold;
            UIFactory.Place(title.rectTransform, new Vector2(0, 1), new Vector2(40, -26),
                new Vector2(1000, 64), new Vector2(0, 1));

            creditsText = UIFactory.Text("Credits", panel, "", 40, TextAnchor.UpperRight, UIFactory.Warning);
            creditsText.fontStyle = FontStyle.Bold;
            UIFactory.Place(creditsText.rectTransform, new Vector2(1, 1), new Vector2(-40, -30),
                new Vector2(500, 60), new Vector2(1, 1));

            var tabHolder = UIFactory.Rect("TabHolder", panel);
            tabHolder.anchorMin = tabHolder.anchorMax = new Vector2(0f, 1f);
            tabHolder.pivot = new Vector2(0f, 1f);
            tabHolder.sizeDelta = new Vector2(820, 64);
            tabHolder.anchoredPosition = new Vector2(40, -110);
            // Tab index i is cast straight to ShopCategory, so the label order must follow the
            // enum's value order; each click switches category and rebuilds the cards.
            tabs = Widgets.Tabs(tabHolder, new[] { "GADGETS", "SUIT UPGRADES" }, i =>
            {
                category = (ShopCategory)i;
                Rebuild();
            }, 64f);

            // Anchored to the left edge and stretched vertically: 40 px in from the left, 130 px
            // above the bottom and 195 px below the top, with its right edge at 860, giving the
            // 820 px width that Rebuild uses for cell widths.
            grid = UIFactory.Rect("Grid", panel);
            grid.anchorMin = new Vector2(0f, 0f);
            grid.anchorMax = new Vector2(0f, 1f);
            grid.pivot = new Vector2(0f, 1f);
            grid.offsetMin = new Vector2(40f, 130);
            grid.offsetMax = new Vector2(860, -195);
            // These starting layout values are overwritten by Rebuild, which picks the column
            // count and cell size from the item count.
            var gl = grid.gameObject.AddComponent<GridLayoutGroup>();
            gl.cellSize = new Vector2(260, 250);
            gl.spacing = new Vector2(20, 20);
            gl.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            gl.constraintCount = 3;

            // A right-anchored column 560 px wide (from -600 to -40), running from 130 px above
            // the bottom to 110 px below the top of the panel.
            var detail = UIFactory.Panel("Detail", panel, new Color(1, 1, 1, 0.04f));
            var dr = detail.rectTransform;
            dr.anchorMin = new Vector2(1f, 0f);
            dr.anchorMax = new Vector2(1f, 1f);
            dr.pivot = new Vector2(1f, 0.5f);
            dr.offsetMin = new Vector2(-600, 130);
            dr.offsetMax = new Vector2(-40, -110);
            detailIcon = UIFactory.Image("Icon", dr, Color.white, UIFactory.CircleSprite);
            UIFactory.Place(detailIcon.rectTransform, new Vector2(0.5f, 1f), new Vector2(0, -40),
                new Vector2(170, 170), new Vector2(0.5f, 1f));
            // The text glyph sits inside the icon circle and is only filled when the item has no
            // sprite; Select also adds a sprite image here on first use.
            detailGlyph = UIFactory.Text("Glyph", detailIcon.transform, "", 72,
                TextAnchor.MiddleCenter, Color.white);
            UIFactory.Stretch(detailGlyph.rectTransform);
            detailGlyph.fontStyle = FontStyle.Bold;

            detailName = UIFactory.Text("Name", dr, "", 40, TextAnchor.UpperCenter, Color.white);
            detailName.fontStyle = FontStyle.Bold;
            UIFactory.Place(detailName.rectTransform, new Vector2(0.5f, 1f), new Vector2(0, -230),
                new Vector2(520, 60), new Vector2(0.5f, 1f));
            detailDesc = UIFactory.Text("Desc", dr, "", 27, TextAnchor.UpperCenter,
                new Color(0.85f, 0.9f, 1f));
            UIFactory.Place(detailDesc.rectTransform, new Vector2(0.5f, 1f), new Vector2(0, -300),
                new Vector2(500, 220), new Vector2(0.5f, 1f));
            detailPrice = UIFactory.Text("Price", dr, "", 36, TextAnchor.MiddleCenter, UIFactory.Warning);
            UIFactory.Place(detailPrice.rectTransform, new Vector2(0.5f, 0f), new Vector2(0, 140),
                new Vector2(500, 50), new Vector2(0.5f, 0f));
            // The label of this button is rewritten by Select to BUY, OWNED or NOT ENOUGH CREDITS.
            buyButton = UIFactory.Button("Buy", dr, "BUY", Buy, new Color(0.2f, 0.7f, 0.35f, 0.95f), 34);
            UIFactory.Place(buyButton.GetComponent<RectTransform>(), new Vector2(0.5f, 0f),
                new Vector2(0, 40), new Vector2(380, 80), new Vector2(0.5f, 0f));

            var back = UIFactory.Button("Back", panel, "BACK", Close, new Color(0.55f, 0.2f, 0.25f, 0.95f), 30);
            UIFactory.Place(back.GetComponent<RectTransform>(), new Vector2(0, 0),
                new Vector2(40, 36), new Vector2(300, 66), new Vector2(0, 0));

            var hint = UIFactory.Text("Hint", panel,
                "Earn Xeno Credits by scoring well in missions. Gadgets appear in your gadget wheel.",
                22, TextAnchor.LowerLeft, new Color(1, 1, 1, 0.5f));
            UIFactory.Place(hint.rectTransform, new Vector2(0, 0), new Vector2(370, 50),
                new Vector2(900, 40), new Vector2(0, 0));

            // Called last because it needs tabs, grid, creditsText and the detail widgets to exist
            // already.
            Rebuild();
        }

        private void Rebuild()
        {
            Widgets.SetTabColors(tabs, (int)category);

            // Old cards are destroyed and the list emptied so that Select and Update only ever see
            // the cards built in this pass.
            foreach (Transform child in grid) Destroy(child.gameObject);
            cards.Clear();

            var save = GameManager.Instance.Save;
            // N0 adds group separators and no decimals, so 12345 credits reads as "12,345 ¢" (the
            // separator follows the current culture).
            creditsText.text = $"{save.credits:N0} ¢";
            Button firstButton = null;

            // Size the grid so every item has a clearly visible card: fewer
            // tiles per row when there are fewer items (Suit Upgrades), and
            // cells that stretch to fill whatever height remains.
            int itemCount = 0;
            foreach (var it in ShopCatalog.Items) if (it.category == category) itemCount++;
            // Example: 5 items give 3 columns and 2 rows, 8 items give 4 columns and 2 rows, 13
            // items give 5 columns and 3 rows; 0 items still gives 3 columns and one row through
            // Mathf.Max.
            int columns = itemCount <= 6 ? 3 : itemCount <= 12 ? 4 : 5;
            int rows = Mathf.Max(1, Mathf.CeilToInt(itemCount / (float)columns));
            const float gap = 16f;
            var gl = grid.GetComponent<GridLayoutGroup>();
            gl.constraintCount = columns;
            gl.spacing = new Vector2(gap, gap);
            // Uses the laid-out grid height once it is over 10 px, else 595. With 595 and 2 rows,
            // (595 − 16) / 2 = 289.5 is capped to 250; with 3 rows, (595 − 32) / 3 ≈ 187.7.
            float h = Mathf.Min(250f, ((grid.rect.height > 10f ? grid.rect.height : 595f) - (rows - 1) * gap) / rows);
            // Cells split the 820 px width minus the gaps: 3 columns give (820 − 32) / 3 ≈ 262.7
            // px, 4 give 193 px, 5 give 151.2 px.
            gl.cellSize = new Vector2((820f - (columns - 1) * gap) / columns, h);
            // Leaves room under the icon for name and price: h = 250 gives 140, clamped to 100; h
            // ≈ 187.7 gives about 77.7.
            float iconPx = Mathf.Clamp(h - 110f, 40f, 100f);

            foreach (var item in ShopCatalog.Items)
            {
                if (item.category != category) continue;
                // A separate local gives the card's click handler its own item to pass to Select.
                var it = item;
                bool owned = ShopCatalog.Owns(save, item);
                var card = UIFactory.Button("Card_" + item.id, grid, "", () => Select(it),
                    new Color(0.12f, 0.12f, 0.25f, 1f), 30);
                var icon = UIFactory.Image("Icon", card.transform,
                    item.color * new Color(1, 1, 1, owned ? 0.5f : 1f), UIFactory.CircleSprite);
                UIFactory.Place(icon.rectTransform, new Vector2(0.5f, 1f), new Vector2(0, -12),
                    new Vector2(iconPx, iconPx), new Vector2(0.5f, 1f));
                var sprite = Icons.Get(item.id);
                // When a sprite exists, the circle is darkened to 35 % of the item colour so the
                // picture stands out, and the picture itself is dimmed to 60 % alpha if owned.
                if (sprite)
                {
                    icon.color = item.color * new Color(0.35f, 0.35f, 0.35f, 1f);
                    var img = UIFactory.Image("Img", icon.transform,
                        owned ? new Color(1, 1, 1, 0.6f) : Color.white, sprite);
                    img.preserveAspect = true;
                    UIFactory.Stretch(img.rectTransform, 4);
                }
                var glyph = UIFactory.Text("Glyph", icon.transform, sprite ? "" : item.icon,
                    40, TextAnchor.MiddleCenter, Color.white);
                UIFactory.Stretch(glyph.rectTransform);
                glyph.fontStyle = FontStyle.Bold;

                // Names drop to a smaller font once cells are under 200 px tall.
                var name = UIFactory.Text("Name", card.transform, item.name, h < 200f ? 21 : 26,
                    TextAnchor.MiddleCenter, Color.white);
                UIFactory.Place(name.rectTransform, new Vector2(0.5f, 0), new Vector2(0, 62),
                    new Vector2(gl.cellSize.x - 16f, 56), new Vector2(0.5f, 0.5f));

                // Owned shows OWNED in green; otherwise the price is yellow when credits cover it
                // (equal counts) and light red when they don't.
                var price = UIFactory.Text("Price", card.transform,
                    owned ? "OWNED" : $"{item.price:N0} ¢", 24, TextAnchor.MiddleCenter,
                    owned ? UIFactory.AlienGreen : (save.credits >= item.price ? UIFactory.Warning : new Color(1f, 0.5f, 0.5f)));
                UIFactory.Place(price.rectTransform, new Vector2(0.5f, 0), new Vector2(0, 28),
                    new Vector2(240, 40), new Vector2(0.5f, 0.5f));

                // Remove extra label component from generated button.
                var label = card.transform.Find("Label");
                if (label) Destroy(label.gameObject);

                // Stored pairs let Select highlight the chosen card and let Update map the focused
                // button back to its item.
                cards.Add((item, card));
                if (firstButton == null) firstButton = card;
            }

            // Keeps the previous item if it belongs to this category (after a purchase that
            // refreshes its OWNED state), else takes the first card, else null.
            Select(selected != null && selected.category == category ? selected
                : cards.Count > 0 ? cards[0].item : null);

            // Focus goes to the selected item's card when there is one, otherwise to the first
            // card built.
            foreach (var c in cards)
                if (c.item == selected) firstButton = c.button;
            if (firstButton)
                UnityEngine.EventSystems.EventSystem.current?.SetSelectedGameObject(firstButton.gameObject);
        }

        private readonly List<(ShopItem item, Button button)> cards = new List<(ShopItem, Button)>();

        /// <summary>
        /// With a null item only the field is cleared; the detail widgets keep whatever they last
        /// showed.
        /// </summary>
        private void Select(ShopItem item)
        {
            selected = item;
            if (item == null) return;
            var save = GameManager.Instance.Save;
            bool owned = ShopCatalog.Owns(save, item);

            detailIcon.color = item.color;
            var sprite = Icons.Get(item.id);
            // The detail image is created once on first selection and reused; it is disabled when
            // the item has no sprite so the glyph shows instead.
            if (detailImg == null)
            {
                detailImg = UIFactory.Image("DetailImg", detailIcon.transform, Color.white);
                detailImg.preserveAspect = true;
                UIFactory.Stretch(detailImg.rectTransform, 8);
            }
            detailImg.sprite = sprite;
            detailImg.enabled = sprite != null;
            detailGlyph.text = sprite ? "" : item.icon;
            if (sprite) detailIcon.color = item.color * new Color(0.35f, 0.35f, 0.35f, 1f);
            detailName.text = item.name;
            detailName.color = item.color;
            detailDesc.text = item.description;
            detailPrice.text = owned ? "OWNED" : $"{item.price:N0} ¢";
            // Buying is allowed only when the item is not owned and credits are at least the
            // price, matching the colour rule on the cards.
            buyButton.interactable = !owned && save.credits >= item.price;
            buyButton.GetComponentInChildren<Text>().text =
                owned ? "OWNED" : (save.credits >= item.price ? "BUY" : "NOT ENOUGH CREDITS");

            // Every card is recoloured, so the previous highlight is cleared and only the card for
            // this item is tinted.
            foreach (var c in cards)
                c.button.GetComponent<Image>().color = c.item == item
                    ? new Color(0.2f, 0.35f, 0.3f, 1f) : new Color(0.12f, 0.12f, 0.25f, 1f);
        }

        /// <summary>
        /// Success is decided by ShopCatalog.TryBuy on the save data; after it the game is saved
        /// and Rebuild refreshes credits, OWNED labels, colours and the detail panel.
        /// </summary>
        private void Buy()
        {
            if (selected == null) return;
            var gm = GameManager.Instance;
            if (ShopCatalog.TryBuy(gm.Save, selected))
            {
                gm.SaveGame();
                AudioManager.PlayUI("purchase", 0.8f);
                Rumble.Pulse(0.3f, 0.3f, 0.2f);
                Rebuild();
            }
            else AudioManager.PlayUI("ui_deny", 0.6f);
        }

        /// <summary>
        /// Lets the cancel input close the shop, and turns focus changes from keyboard or gamepad
        /// navigation into detail updates.
        /// </summary>
        private void Update()
        {
            if (GameInput.UICancel.WasPressedThisFrame()) Close();

            var es = UnityEngine.EventSystems.EventSystem.current;
            if (es && es.currentSelectedGameObject)
                foreach (var (item, button) in cards)
                    if (button.gameObject == es.currentSelectedGameObject && item != selected)
                        Select(item);
        }

        /// <summary>
        /// The callback is copied to a local before the object is destroyed and invoked afterwards.
        /// </summary>
        private void Close()
        {
            AudioManager.PlayUI("ui_back", 0.6f);
            var cb = onClose;
            Destroy(gameObject);
            cb?.Invoke();
        }
    }
}
