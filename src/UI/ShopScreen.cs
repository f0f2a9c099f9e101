/*
 * Builds and runs a modal shop overlay under a given canvas. Build lays out the fixed frame once,
 * and Rebuild recreates the item cards for the current category from ShopCatalog and the save's
 * credits. Select fills the detail panel and buy button for one item. PressCard and the detail
 * button both reach Buy, which goes through ShopCatalog.TryBuy and then saves and rebuilds. Update
 * closes on cancel and mirrors gamepad or keyboard focus into the detail panel. The fields
 * selected, category and cards are the state every step reads and updates.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using AlienGame.Core;
using AlienGame.Save;
using AlienGame.Shop;
using AlienGame.Audio;

namespace AlienGame.UI
{
    public class ShopScreen : MonoBehaviour
    {
        private Action onClose;
        private RectTransform root;
        private RectTransform grid;
        private Text creditsText;
        private Text detailName, detailDesc, detailPrice;
        private Image detailIcon;
        private Text detailGlyph;
        private Image detailImg;
        private Button buyButton;
        /// <summary>
        /// Item shown in the detail panel and bought by Buy; null when the current category has no
        /// cards, and kept across Rebuild only while its category matches.
        /// </summary>
        private ShopItem selected;
        /// <summary>
        /// Starts at the enum's default value; the tab callback casts the tab index straight to
        /// ShopCategory, so tab order must follow enum order.
        /// </summary>
        private ShopCategory category;
        private List<Button> tabs;
        /// <summary>
        /// One entry per card in the current grid, in catalog order; navigation, highlighting and
        /// focus lookups all search it, so Rebuild clears and refills it together with the grid.
        /// </summary>
        private readonly List<(ShopItem item, Button btn)> cards = new List<(ShopItem, Button)>();
        /// <summary>
        /// Unscaled time, so the preview guard in PressCard still counts while the game's time
        /// scale is zero.
        /// </summary>
        private float openedAt;
        private Text hintText;

        /// <summary>
        /// Build runs before returning, so the caller gets a fully populated screen; parenting with
        /// worldPositionStays false keeps the layout values local to the canvas.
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
            openedAt = Time.unscaledTime;
            root = UIFactory.Stretch((RectTransform)transform);
            var dim = UIFactory.Image("Dim", root, new Color(0f, 0f, 0.03f, 0.65f));
            UIFactory.Stretch(dim.rectTransform);
            // The full-screen dim layer takes raycasts so clicks behind the overlay don't reach
            // the scene or other UI.
            dim.raycastTarget = true;

            var panel = UIFactory.Place(UIFactory.Panel("Panel", root, new Color(0.05f, 0.04f, 0.12f, 0.97f)).rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1500f, 900f));

            var title = UIFactory.Text("Title", panel, "INTERSTELLAR GADGET EMPORIUM", 48, TextAnchor.UpperLeft, UIFactory.AlienGreen);
            title.fontStyle = FontStyle.Bold;
            UIFactory.Place(title.rectTransform, new Vector2(0f, 1f), new Vector2(40f, -26f), new Vector2(1000f, 64f), new Vector2(0f, 1f));

            creditsText = UIFactory.Text("Credits", panel, "", 40, TextAnchor.UpperRight, UIFactory.Warning);
            creditsText.fontStyle = FontStyle.Bold;
            UIFactory.Place(creditsText.rectTransform, new Vector2(1f, 1f), new Vector2(-40f, -30f), new Vector2(500f, 60f), new Vector2(1f, 1f));

            // Category tabs
            var tabHolder = UIFactory.Rect("TabHolder", panel);
            tabHolder.anchorMin = tabHolder.anchorMax = new Vector2(0f, 1f);
            tabHolder.pivot = new Vector2(0f, 1f);
            tabHolder.sizeDelta = new Vector2(820f, 64f);
            tabHolder.anchoredPosition = new Vector2(40f, -110f);
            // Clicking tab i sets the category and rebuilds the cards, e.g. index 1 selects the
            // second ShopCategory value.
            tabs = Widgets.Tabs(tabHolder, new[] { "GADGETS", "SUIT UPGRADES" }, i => { category = (ShopCategory)i; Rebuild(); }, 64f);

            // Category grid (cell size computed for actual row count in Rebuild)
            grid = UIFactory.Rect("Grid", panel);
            grid.anchorMin = new Vector2(0f, 0f); grid.anchorMax = new Vector2(0f, 1f);
            grid.pivot = new Vector2(0f, 1f);
            grid.offsetMin = new Vector2(40f, 130f);
            grid.offsetMax = new Vector2(860f, -195f);
            var gl = grid.gameObject.AddComponent<GridLayoutGroup>();
            // Placeholder sizes only; Rebuild overwrites column count, spacing and cell size for
            // each category.
            gl.cellSize = new Vector2(260f, 250f);
            gl.spacing = new Vector2(20f, 20f);
            gl.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            gl.constraintCount = 3;

            // Detail panel
            var detail = UIFactory.Panel("Detail", panel, new Color(1f, 1f, 1f, 0.04f)).rectTransform;
            detail.anchorMin = new Vector2(1f, 0f); detail.anchorMax = new Vector2(1f, 1f);
            detail.pivot = new Vector2(1f, 0.5f);
            detail.offsetMin = new Vector2(-600f, 130f);
            detail.offsetMax = new Vector2(-40f, -110f);
            detailIcon = UIFactory.Image("Icon", detail, Color.white, UIFactory.CircleSprite);
            UIFactory.Place(detailIcon.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -40f), new Vector2(170f, 170f), new Vector2(0.5f, 1f));
            detailGlyph = UIFactory.Text("Glyph", detailIcon.transform, "", 72, TextAnchor.MiddleCenter, Color.white);
            UIFactory.Stretch(detailGlyph.rectTransform);
            detailGlyph.fontStyle = FontStyle.Bold;
            detailName = UIFactory.Text("Name", detail, "", 40, TextAnchor.UpperCenter, Color.white);
            detailName.fontStyle = FontStyle.Bold;
            UIFactory.Place(detailName.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -230f), new Vector2(520f, 60f), new Vector2(0.5f, 1f));
            detailDesc = UIFactory.Text("Desc", detail, "", 27, TextAnchor.UpperCenter, new Color(0.85f, 0.9f, 1f));
            UIFactory.Place(detailDesc.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -300f), new Vector2(500f, 220f), new Vector2(0.5f, 1f));
            detailPrice = UIFactory.Text("Price", detail, "", 36, TextAnchor.MiddleCenter, UIFactory.Warning);
            UIFactory.Place(detailPrice.rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, 140f), new Vector2(500f, 50f), new Vector2(0.5f, 0f));
            buyButton = UIFactory.Button("Buy", detail, "BUY", Buy, new Color(0.2f, 0.7f, 0.35f, 0.95f), 34);
            UIFactory.Place(buyButton.GetComponent<RectTransform>(), new Vector2(0.5f, 0f), new Vector2(0f, 40f), new Vector2(380f, 80f), new Vector2(0.5f, 0f));

            // Back
            var back = UIFactory.Button("Back", panel, "BACK", Close, new Color(0.55f, 0.2f, 0.25f, 0.95f), 30);
            UIFactory.Place(back.GetComponent<RectTransform>(), new Vector2(0f, 0f), new Vector2(40f, 36f), new Vector2(300f, 66f), new Vector2(0f, 0f));

            hintText = UIFactory.Text("Hint", panel, "Earn Xeno Credits by scoring well in missions. Gadgets appear in your gadget wheel.", 22, TextAnchor.LowerLeft, new Color(1f, 1f, 1f, 0.5f));
            UIFactory.Place(hintText.rectTransform, new Vector2(0f, 0f), new Vector2(370f, 50f), new Vector2(900f, 40f), new Vector2(0f, 0f));

            // Called last because Rebuild and Select use creditsText, grid, tabs, buyButton and
            // hintText, which must all exist by then.
            Rebuild();
        }

        private void Rebuild()
        {
            Widgets.SetTabColors(tabs, (int)category);
            // Old cards are removed and the list cleared so navigation and selection never point
            // at buttons of the previous category.
            foreach (Transform c in grid) Destroy(c.gameObject);
            cards.Clear();
            var save = GameManager.Instance.Save;
            creditsText.text = $"{save.credits:N0} ¢";

            Button first = null;
            int n = 0;
            // The card count is needed first because it decides the column count and cell height.
            foreach (var item in ShopCatalog.Items) if (item.category == category) n++;
            // 3 columns for few items, 4/5 for many, filling the panel
            int cols = n <= 6 ? 3 : n <= 12 ? 4 : 5;
            int rows = Mathf.Max(1, Mathf.CeilToInt(n / (float)cols));
            // Uses 595 when the grid rect isn't laid out yet (height 10 or less). With 2 rows,
            // (595 - 16) / 2 = 289.5 is capped at 250; with 3 rows it gives about 187.7.
            float cellH = Mathf.Min(250f, ((grid.rect.height > 10f ? grid.rect.height : 595f) - (rows - 1) * 16f) / rows);
            var gl = grid.GetComponent<GridLayoutGroup>();
            gl.constraintCount = cols;
            gl.spacing = new Vector2(16f, 16f);
            // The 820 width matches the grid's horizontal offsets (860 - 40); with 4 columns each
            // cell is (820 - 48) / 4 = 193 wide.
            gl.cellSize = new Vector2((820f - (cols - 1) * 16f) / cols, cellH);
            // The icon leaves about 110 units for name and price: a 187.7 cell gets a 77.7 icon,
            // and a 250 cell is clamped to 100.
            float icon = Mathf.Clamp(cellH - 110f, 40f, 100f);

            foreach (var item in ShopCatalog.Items)
            {
                if (item.category != category) continue;
                var it = item;
                bool owned = ShopCatalog.Owns(save, item);
                bool unlocked = ShopCatalog.Unlocked(save, item);
                // The lambda captures the local copy it, so each card presses its own item.
                var btn = UIFactory.Button("Card_" + item.id, grid, "", () => PressCard(it), new Color(0.12f, 0.12f, 0.25f), 30);
                var iconImg = UIFactory.Image("Icon", btn.transform, item.color * new Color(1, 1, 1, owned ? 0.5f : 1f), UIFactory.CircleSprite);
                UIFactory.Place(iconImg.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -12f), new Vector2(icon, icon), new Vector2(0.5f, 1f));
                // With a sprite, the colour circle is darkened to 35% as a backdrop and the sprite
                // sits on top; otherwise the text glyph in item.icon is shown instead.
                var spr = Icons.Get(item.id);
                if (spr) {
                    iconImg.color = item.color * new Color(0.35f, 0.35f, 0.35f, 1f);
                    var im = UIFactory.Image("Img", iconImg.transform, owned ? new Color(1, 1, 1, 0.6f) : Color.white, spr);
                    im.preserveAspect = true;
                    UIFactory.Stretch(im.rectTransform, 4f);
                }
                var glyph = UIFactory.Text("Glyph", iconImg.transform, spr ? "" : item.icon, 40, TextAnchor.MiddleCenter, Color.white);
                UIFactory.Stretch(glyph.rectTransform);
                glyph.fontStyle = FontStyle.Bold;
                var nm = UIFactory.Text("Name", btn.transform, item.name, cellH < 200f ? 21 : 26, TextAnchor.MiddleCenter, Color.white);
                // anchor the label below the icon, then drop the (unused) empty stretch Text base
                UIFactory.Place(nm.rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, 62f), new Vector2(gl.cellSize.x - 16f, 56f), new Vector2(0.5f, 0.5f));
                var price = UIFactory.Text("Price", btn.transform,
                    owned ? "OWNED" : (!unlocked ? "LOCKED" : $"{item.price:N0} ¢"),
                    24, TextAnchor.MiddleCenter,
                    owned ? UIFactory.AlienGreen : (!unlocked ? new Color(0.7f, 0.7f, 0.8f) : (save.credits >= item.price ? UIFactory.Warning : new Color(1f, 0.5f, 0.5f))));
                // Locked, unowned cards get their icon dimmed by a further half.
                if (!unlocked && !owned) iconImg.color *= new Color(0.5f, 0.5f, 0.5f, 1f);
                UIFactory.Place(price.rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, 28f), new Vector2(240f, 40f), new Vector2(0.5f, 0.5f));
                Destroy(btn.transform.Find("Label")?.gameObject);
                cards.Add((item, btn));
                // Catalog order decides which card is first, the focus fallback below.
                if (first == null) first = btn;
            }

            // Navigation is wired only after every card exists, because each link indexes
            // neighbouring entries in cards.
            WireNavigation(cols);
            // The previous selection survives a rebuild in its own category; switching category
            // picks the first card, or null when the category is empty, in which case Select just
            // clears selected and leaves the detail panel as it was.
            var sel = selected != null && selected.category == category ? selected : (cards.Count > 0 ? cards[0].item : null);
            Select(sel);
            // Gamepad/keyboard focus starts on the selected card, else the first card.
            var focusBtn = first;
            foreach (var (it, b) in cards) if (it == sel) focusBtn = b;
            // EventSystem.current may be missing, so focus is set only when both it and a card
            // exist.
            if (focusBtn) EventSystem.current?.SetSelectedGameObject(focusBtn.gameObject);
        }

        // Mouse click selects; confirming the already-selected card buys it (matches the detail Buy button).
        // Clicks in the first 0.35s after opening only select ("preview") so opening the Emporium can't spend credits.
        private void PressCard(ShopItem item)
        {
            if (item == null) return;
            if (Time.unscaledTime - openedAt < 0.35f) { Select(item); return; }
            // A gamepad confirm buys at once, but a mouse needs two clicks: the first only
            // selects, the second on the same item buys. Affordability is left to TryBuy, so a
            // short balance plays the deny sound in Buy.
            if (InputHints.UsingGamepad || item == selected)
            {
                Select(item);
                if (!ShopCatalog.Owns(GameManager.Instance.Save, item) && ShopCatalog.Unlocked(GameManager.Instance.Save, item)) Buy();
            }
            else Select(item);
        }

        /// <summary>
        /// Cards are laid out row-major, so card i sits in column i % cols. With cols 4 and 7
        /// cards: card 3 goes right to the buy button (last column), card 6 goes right to it too
        /// (no next card), card 5 goes up to card 1, card 2 goes up to tabs[min(2, 1)], and card 4
        /// has no down link because 8 is past the end.
        /// </summary>
        private void WireNavigation(int cols)
        {
            int n = cards.Count;
            for (int i = 0; i < n; i++)
            {
                var nav = new UnityEngine.UI.Navigation { mode = UnityEngine.UI.Navigation.Mode.Explicit };
                int col = i % cols;
                if (col > 0) nav.selectOnLeft = cards[i - 1].btn;
                nav.selectOnRight = (col < cols - 1 && i + 1 < n) ? (Selectable)cards[i + 1].btn : buyButton;
                nav.selectOnUp = i - cols >= 0 ? (Selectable)cards[i - cols].btn : (tabs?.Count > 0 ? (Selectable)tabs[Mathf.Min(col, tabs.Count - 1)] : null);
                nav.selectOnDown = i + cols < n ? (Selectable)cards[i + cols].btn : null;
                cards[i].btn.navigation = nav;
            }
            // At this point selected still holds the pre-rebuild item; the buy button's left link
            // falls back to the first card, and Select later repoints it.
            var bnav = new UnityEngine.UI.Navigation { mode = UnityEngine.UI.Navigation.Mode.Explicit };
            foreach (var (it, b) in cards) if (it == selected) bnav.selectOnLeft = b;
            if (bnav.selectOnLeft == null && n > 0) bnav.selectOnLeft = cards[0].btn;
            buyButton.navigation = bnav;
        }

        private void Select(ShopItem item)
        {
            // Stored before the null check, so Select(null) clears the selection without touching
            // the panel.
            selected = item;
            if (item == null) return;
            var save = GameManager.Instance.Save;
            bool owned = ShopCatalog.Owns(save, item);

            detailIcon.color = item.color;
            var spr = Icons.Get(item.id);
            // The detail sprite image is created once on first use and reused for every later
            // selection.
            if (detailImg == null) { detailImg = UIFactory.Image("DetailImg", detailIcon.transform, Color.white); detailImg.preserveAspect = true; UIFactory.Stretch(detailImg.rectTransform, 8f); }
            detailImg.sprite = spr; detailImg.enabled = spr != null;
            detailGlyph.text = spr ? "" : item.icon;
            if (spr) detailIcon.color = item.color * new Color(0.35f, 0.35f, 0.35f, 1f);
            detailName.text = item.name;
            detailName.color = item.color;
            detailDesc.text = item.description;
            bool unlocked = ShopCatalog.Unlocked(save, item);
            // Locked items still show their price here; the lock reason is appended to the
            // description below instead.
            detailPrice.text = owned ? "OWNED" : $"{item.price:N0} ¢";
            // Buying is possible only when the item isn't owned, is unlocked and the credits cover
            // the price, matching the label chosen on the next line.
            buyButton.interactable = !owned && unlocked && save.credits >= item.price;
            buyButton.GetComponentInChildren<Text>().text = owned ? "OWNED" : (!unlocked ? "LOCKED" : (save.credits >= item.price ? "BUY" : "NOT ENOUGH CREDITS"));
            // Uses a rich-text colour tag, so the description Text must have rich text on for the
            // tag not to show as characters.
            if (!owned && !unlocked) detailDesc.text = item.description + "\n\n<color=#FFC040>" + ShopCatalog.UnlockText(item) + "</color>";
            // Only the selected card keeps the highlight colour; all others reset to the default
            // card colour.
            foreach (var (it, b) in cards)
                b.GetComponent<Image>().color = it == item ? new Color(0.2f, 0.35f, 0.3f) : new Color(0.12f, 0.12f, 0.25f);

            // Buy button gets a Left link back to the highlighted card
            var bnav = buyButton.navigation;
            foreach (var (it, b) in cards)
                if (it == item) { bnav.mode = UnityEngine.UI.Navigation.Mode.Explicit; bnav.selectOnLeft = b; }
            buyButton.navigation = bnav;

            if (hintText) hintText.text = owned || !unlocked
                ? "Earn Xeno Credits by scoring well in missions. Gadgets appear in your gadget wheel."
                : $"{InputHints.Glyph(HintAction.Confirm)} Buy {item.name}   -   Gadgets appear in your gadget wheel.";
        }

        private void Buy()
        {
            if (selected == null) return;
            var gm = GameManager.Instance;
            // On success the save is written before the rebuild, so the refreshed credits and
            // OWNED labels reflect the stored state; the selection stays because its category is
            // unchanged.
            if (ShopCatalog.TryBuy(gm.Save, selected))
            {
                gm.SaveGame();
                AudioManager.PlayUI("purchase", 0.8f);
                Rumble.Pulse(0.3f, 0.3f, 0.2f);
                Rebuild();
            }
            else AudioManager.PlayUI("ui_deny", 0.6f);
        }

        private void Update()
        {
            if (GameInput.UICancel.WasPressedThisFrame()) Close();
            // Selecting a card with the gamepad or keys previews it in the detail panel. A mouse press
            // focuses its card before the click, so while the button is held and on the frame it is
            // let go, the click selects through PressCard.
            var mouse = UnityEngine.InputSystem.Mouse.current;
            bool pointer = mouse != null && (mouse.leftButton.isPressed || mouse.leftButton.wasReleasedThisFrame);
            var selectedGo = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
            // Gamepad or keyboard focus moving onto another card selects it here; pointer frames
            // are skipped so a mouse press doesn't select first and turn the following click into
            // a buy in PressCard.
            if (selectedGo && !pointer)
                foreach (var (item, btn) in cards)
                    if (btn.gameObject == selectedGo && item != selected) Select(item);
        }

        private void Close()
        {
            AudioManager.PlayUI("ui_back", 0.6f);
            // The callback is copied before destroying the screen and invoked last, so the caller
            // reacts only after the screen's removal has been requested.
            var cb = onClose;
            Destroy(gameObject);
            cb?.Invoke();
        }
    }
}
