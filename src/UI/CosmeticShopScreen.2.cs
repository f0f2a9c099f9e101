/*
 * Builds a full-screen wardrobe UI in code when Open is called, then Rebuild refills the grid for
 * the current tab from the Cosmetics catalogue and the save data. Choosing an item calls Select,
 * which only changes the try-on fields and the preview; a second confirm runs DoAction, which buys
 * if needed and then Equip writes the save, saves the game, pushes the look to the local networked
 * player and rebuilds. Skin colours use their own two-step flow in PickColor, where the first pick
 * of an unowned colour arms a purchase and a second pick of the same colour buys it. Close removes
 * the preview and the screen before running the caller's callback.
 */
using System;
using System.Collections.Generic;
using AlienGame.Core;
using AlienGame.Audio;
using AlienGame.Net;
using AlienGame.Save;
using AlienGame.Player;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlienGame.UI
{
    /// <summary>The wardrobe: a big live preview of the player on the left, a tabbed grid of purchasable items on the right, and a detail panel with price + equip. Everything you buy here is visible to other players in co-op (equipped cosmetics replicate).</summary>
    public class CosmeticShopScreen : MonoBehaviour
    {
        /// <summary>
        /// Reads GameManager.Instance.Save on every access, so each write below goes straight into
        /// the live save data and there is no separate copy to commit.
        /// </summary>
        SaveData S => GameManager.Instance.Save;
        /// <summary>
        /// Run by Close only after the screen's destruction has been requested.
        /// </summary>
        Action onClose;

        AvatarPreview preview;
        RectTransform grid;
        ScrollRect scroll;
        Text countText;
        const float ScrollbarW = 16f;
        /// <summary>
        /// The tab the grid was last built for; it is null until the first Rebuild, so the first
        /// build always resets the scroll position.
        /// </summary>
        Tab? builtTab;

        // Room for the scrollbar beside the swatch grid
        const float GridW = 916f;
        Text creditsText, detailName, detailPrice;
        Button actionButton;
        List<Button> tabs;
        Tab tab = Tab.Hats;
        /// <summary>
        /// selected is the item shown in the detail panel; focusPicked marks an item that was
        /// selected because navigation focus moved onto its card, so that Press treats the next
        /// press on it as a plain selection.
        /// </summary>
        CosmeticItem selected, focusPicked;

        /// <summary>
        /// What the preview wears; seeded from the equipped values, changed by Select without
        /// saving, and written back only by Equip.
        /// </summary>
        string tryHat, tryGlasses, tryOutfit, tryFace;
        /// <summary>
        /// Name of an unowned skin that has been previewed once and is waiting for a second pick to
        /// buy it; null means nothing is armed.
        /// </summary>
        string pendingSkin;
        Color pendingColor;

        enum Tab { Hats, Glasses, Outfits, Faces, Colors }

        Color trySkin;

        /// <summary>
        /// Each grid button paired with the object it stands for: a CosmeticItem on item tabs or
        /// the skin Color on the skin tab. The "(none)" button is never added, so it can never be
        /// matched as the selected card.
        /// </summary>
        readonly List<(object, Button)> cards = new List<(object, Button)>();

        public static CosmeticShopScreen Open(Transform canvas, Action onClose)
        {
            var go = new GameObject("CosmeticShop", typeof(RectTransform));
            go.transform.SetParent(canvas, false);
            var s = go.AddComponent<CosmeticShopScreen>();
            s.onClose = onClose;
            s.Build();
            return s;
        }

        void Build()
        {
            // Seeding the try-on fields from the equipped values makes the preview start out
            // matching the saved look.
            tryHat = S.equippedHat; tryGlasses = S.equippedGlasses; tryOutfit = S.equippedOutfit; tryFace = S.equippedFace;
            trySkin = S.skinColor;
            preview = AvatarPreview.Create();

            var root = UIFactory.Stretch((RectTransform)transform);
            var dim = UIFactory.Image("Dim", root, new Color(0, 0, 0.03f, 0.7f));
            // A raycast-receiving dim layer stops clicks from reaching whatever is behind the
            // shop.
            UIFactory.Stretch(dim.rectTransform); dim.raycastTarget = true;

            var page = UIFactory.Panel("Panel", root, new Color(0.05f, 0.04f, 0.12f, 0.97f));
            var pageRT = UIFactory.Place(page.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1560, 920));

            var title = UIFactory.Text("Title", pageRT, "ALIEN WARDROBE", 52, color: UIFactory.AlienGreen);
            title.fontStyle = FontStyle.Bold;
            UIFactory.Place(title.rectTransform, new Vector2(0, 1), new Vector2(40, -26), new Vector2(800, 64), new Vector2(0, 1));
            creditsText = UIFactory.Text("Credits", pageRT, "", 40, TextAnchor.MiddleRight, UIFactory.Warning);
            UIFactory.Place(creditsText.rectTransform, new Vector2(1, 1), new Vector2(-40, -30), new Vector2(500, 60), new Vector2(1, 1));

            // Preview stage on the left
            var stage = UIFactory.Panel("PreviewFrame", pageRT, new Color(1, 1, 1, 0.05f));
            var stageRT = UIFactory.Place(stage.rectTransform, new Vector2(0, 0), new Vector2(40, 130), new Vector2(520, 680), new Vector2(0, 0));
            var prevGo = new GameObject("Preview", typeof(RectTransform), typeof(RawImage));
            prevGo.transform.SetParent(stageRT, false);
            UIFactory.Stretch((RectTransform)prevGo.transform, 10f);
            prevGo.GetComponent<RawImage>().texture = preview.Texture;
            prevGo.GetComponent<RawImage>().raycastTarget = false;

            // Tabs on the right
            var tabHolder = UIFactory.Rect("TabHolder", pageRT);
            tabHolder.anchorMin = tabHolder.anchorMax = new Vector2(0, 1); tabHolder.pivot = new Vector2(0, 1);
            tabHolder.sizeDelta = new Vector2(940, 64); tabHolder.anchoredPosition = new Vector2(590, -110);
            // The tab index is cast straight to Tab, so the label order must match the enum order,
            // with "SKIN" mapping to Tab.Colors.
            tabs = Widgets.Tabs(tabHolder, new[] { "HATS", "GLASSES", "OUTFITS", "FACES", "SKIN" }, i => { tab = (Tab)i; Rebuild(); });

            // Grid
            var gridView = UIFactory.Rect("GridView", pageRT);
            gridView.anchorMin = new Vector2(0, 0); gridView.anchorMax = new Vector2(0, 1); gridView.pivot = new Vector2(0, 1);
            // Places the view from x 590 to 1506 on the page, spanning from 230 above the bottom
            // edge to 195 below the top edge.
            gridView.offsetMin = new Vector2(590, 230); gridView.offsetMax = new Vector2(590 + GridW, -195);
            var gridViewImg = gridView.gameObject.AddComponent<Image>();
            // A nearly invisible image gives the viewport a raycast surface, so dragging and wheel
            // scrolling also work over the gaps between cards.
            gridViewImg.color = new Color(0, 0, 0, 0.01f);
            gridView.gameObject.AddComponent<RectMask2D>();
            scroll = gridView.gameObject.AddComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.scrollSensitivity = 45f;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.viewport = gridView;
            grid = UIFactory.Rect("Grid", gridView);
            grid.anchorMin = new Vector2(0, 1); grid.anchorMax = new Vector2(1, 1); grid.pivot = new Vector2(0.5f, 1);
            grid.offsetMin = Vector2.zero; grid.offsetMax = Vector2.zero;
            var gl = grid.gameObject.AddComponent<GridLayoutGroup>();
            // Rebuild sets the cell size, spacing and column count again for each tab, so these
            // first values only hold until then.
            gl.cellSize = new Vector2(220, 110); gl.spacing = new Vector2(ScrollbarW, ScrollbarW);
            gl.padding = new RectOffset(0, 0, 2, 6);
            gl.constraint = GridLayoutGroup.Constraint.FixedColumnCount; gl.constraintCount = 4;
            // Letting the grid grow to its preferred height as rows are added is what gives the
            // ScrollRect content taller than the viewport to scroll.
            grid.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            scroll.content = grid;
            gridView.gameObject.AddComponent<ScrollToSelected>().scroll = scroll;
            scroll.verticalScrollbar = MakeScrollbar(pageRT);
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

            // Detail panel
            countText = UIFactory.Text("Count", pageRT, "", 22, TextAnchor.MiddleLeft, new Color(1, 1, 1, 0.55f));
            UIFactory.Place(countText.rectTransform, new Vector2(0, 0), new Vector2(590, 205), new Vector2(400, 30), new Vector2(0, 0.5f));
            detailName = UIFactory.Text("DetailName", pageRT, "", 34, TextAnchor.MiddleLeft, Color.white);
            UIFactory.Place(detailName.rectTransform, new Vector2(0, 0), new Vector2(590, 150), new Vector2(560, 50), new Vector2(0, 0.5f));
            detailPrice = UIFactory.Text("DetailPrice", pageRT, "", 30, TextAnchor.MiddleLeft, UIFactory.Warning);
            UIFactory.Place(detailPrice.rectTransform, new Vector2(0, 0), new Vector2(590, 105), new Vector2(560, 40), new Vector2(0, 0.5f));
            actionButton = UIFactory.Button("Action", pageRT, "EQUIP", DoAction, new Color(0.2f, 0.7f, 0.35f, 0.95f), 32);
            UIFactory.Place(actionButton.GetComponent<RectTransform>(), new Vector2(1, 0), new Vector2(-40, 100), new Vector2(380, 80), new Vector2(1, 0));
            var back = UIFactory.Button("Back", pageRT, "DONE", Close, new Color(0.55f, 0.2f, 0.25f, 0.95f), 30);
            UIFactory.Place(back.GetComponent<RectTransform>(), new Vector2(1, 0), new Vector2(-440, 100), new Vector2(240, 80), new Vector2(1, 0));

            var hint = UIFactory.Text("Hint", pageRT, "Everything you wear is visible to other players in co-op. Scroll the list for more.", 22, TextAnchor.LowerLeft, new Color(1, 1, 1, 0.5f));
            UIFactory.Place(hint.rectTransform, new Vector2(0, 0), new Vector2(40, 40), new Vector2(1000, 40), new Vector2(0, 0));

            Rebuild();
        }

        void Rebuild()
        {
            Widgets.SetTabColors(tabs, (int)tab);
            // Destroy takes effect at the end of the frame, so clearing cards right away keeps the
            // old, dying buttons out of lookups.
            foreach (Transform t in grid) Destroy(t.gameObject);
            cards.Clear();
            creditsText.text = $"{S.credits:N0} ¢";
            Button first = null;

            var layout = grid.GetComponent<GridLayoutGroup>();
            bool colors = tab == Tab.Colors;
            layout.constraintCount = colors ? 8 : 5;
            layout.spacing = colors ? new Vector2(10, 10) : new Vector2(12, 10);
            // Cells fill GridW exactly: 8 skin columns with 7 gaps of 10 give (916 − 70) / 8 =
            // 105.75 wide, and 5 item columns with 4 gaps of 12 give (916 − 48) / 5 = 173.6 wide.
            layout.cellSize = colors ? new Vector2((GridW - 10 * 7) / 8, 58) : new Vector2((GridW - 12 * 4) / 5, 88);
            // The scroll position resets only on a tab change, so equipping or buying, which also
            // rebuild, keep the list where it was.
            if (builtTab != tab) { grid.anchoredPosition = Vector2.zero; builtTab = tab; }

            if (tab == Tab.Colors)
            {
                // Every rebuild of the skin tab, including the one after a purchase, drops any
                // armed purchase.
                pendingSkin = null;
                foreach (var (name, col) in Cosmetics.SkinColors)
                {
                    var c = col;
                    var nm = name;
                    bool owned = Cosmetics.OwnsSkin(S, name);
                    // Whether a skin is worn is decided by comparing colours, not names.
                    bool worn = S.skinColor == col;
                    var fin = Cosmetics.FinishOf(col);
                    // Any finish other than Glow, Metallic or Plain is labelled PATTERN.
                    string finishTag = fin == Cosmetics.SkinFinish.Glow ? "GLOW " :
                                       fin == Cosmetics.SkinFinish.Metallic ? "METAL " :
                                       fin == Cosmetics.SkinFinish.Plain ? "" : "PATTERN ";
                    // Worn skins show WORN, owned skins show their finish name unless it is plain,
                    // and unowned skins show the finish tag followed by the price.
                    string sub = worn ? "<color=#7CFF8A>WORN</color>"
                        : owned ? (finishTag.Length > 0 ? $"<color=#CCDDFF>{finishTag.Trim()}</color>" : "")
                        : $"<color=#CCDDFF>{finishTag}</color><color=#FFD866>{Cosmetics.SkinPriceOf(name)}¢</color>";
                    // Plain, metallic and glow swatches are the skin colour at 75% brightness, for
                    // example (1, 0.8, 0.4) becomes (0.75, 0.6, 0.3).
                    var swatch = new Color(c.r * 0.75f, c.g * 0.75f, c.b * 0.75f, 1f);
                    // Pattern finishes get a fixed representative colour from SwatchFor instead of
                    // the stored colour.
                    if (fin != Cosmetics.SkinFinish.Plain && fin != Cosmetics.SkinFinish.Metallic && fin != Cosmetics.SkinFinish.Glow)
                        swatch = SwatchFor(fin);
                    var b = UIFactory.Button("Swatch_" + name, grid, $"<size=15>{name}</size>" + (sub.Length > 0 ? $"\n<size=13>{sub}</size>" : ""),
                        () => PickColor(nm, c), swatch, 15);
                    cards.Add((col, b));
                    if (first == null) first = b;
                }
                detailName.text = "Pick a skin colour";
                detailPrice.text = "<size=22>Colours 50 ¢  |  Metal 400 ¢  |  Glow 600 ¢  |  Pattern 900 ¢</size>";
                countText.text = $"{Cosmetics.SkinColors.Length} skins";
                // Stays hidden until PickColor arms a purchase for an unowned colour.
                actionButton.gameObject.SetActive(false);
            }
            else
            {
            var slot = SlotOf(tab);
            int owned = 0, total = 0;
            foreach (var it in Cosmetics.Items) if (it.slot == slot) { total++; if (Cosmetics.Owns(S, it)) owned++; }
            countText.text = $"{owned} / {total} owned";

            // small is always true, so item labels use sizes 14 and 17.
            bool small = true;
            // None
            first = UIFactory.Button("None", grid, "(none)", () => { SetTry(slot, ""); Equip(slot, ""); }, new Color(0.15f, 0.15f, 0.25f, 1f), 24);
            foreach (var item in Cosmetics.Items)
            {
                if (item.slot != slot) continue;
                var it = item;
                bool ownIt = Cosmetics.Owns(S, item);
                bool eq = Equipped(slot) == item.id;
                string sub = eq ? "<color=#7CFF8A>EQUIPPED</color>" : ownIt ? "<color=#AACCFF>OWNED</color>" : $"<color=#FFD866>{item.price:N0} ¢</color>";
                string txt = $"{item.name}\n<size={(small ? 14 : 20)}>{sub}</size>";
                var b = UIFactory.Button("Item_" + item.id, grid, txt, () => Press(it), new Color(0.12f, 0.12f, 0.25f, 1f), small ? 17 : 24);
                cards.Add((item, b));
            }
            actionButton.gameObject.SetActive(true);
            // A previous selection is kept only when it belongs to this tab's slot; otherwise the
            // detail panel falls back to its prompt.
            Select(selected != null && selected.slot == slot ? selected : null);
            }
            // selection highlight: whichever card was selected in this tab
            foreach (var (ci, b) in cards)
            {
                // Reference comparison between the card's key and the selected item; skin cards
                // never count as selected.
                bool sel = selected != null && ci == (object)selected && tab != Tab.Colors;
                if (sel) first = b;
            }
            // Giving focus to the selected card, or else the first card, gives gamepad navigation
            // a starting point after every rebuild.
            if (first) EventSystem.current?.SetSelectedGameObject(first.gameObject);
            preview.Apply(trySkin, tryHat, tryGlasses, tryOutfit, tryFace);
        }

        /// <summary>
        /// Any finish not listed here gets a neutral grey.
        /// </summary>
        static Color SwatchFor(Cosmetics.SkinFinish f) => f switch
        {
            Cosmetics.SkinFinish.Galaxy  => new Color(0.25f, 0.12f, 0.45f, 1f),
            Cosmetics.SkinFinish.Scales  => new Color(0.30f, 0.55f, 0.25f, 1f),
            Cosmetics.SkinFinish.Holo    => new Color(0.60f, 0.55f, 0.80f, 1f),
            Cosmetics.SkinFinish.Lava    => new Color(0.60f, 0.20f, 0.05f, 1f),
            Cosmetics.SkinFinish.Leopard => new Color(0.65f, 0.45f, 0.15f, 1f),
            _ => new Color(0.45f, 0.45f, 0.45f, 1f),
        };

        Scrollbar MakeScrollbar(RectTransform panel)
        {
            var barGo = UIFactory.Image("Scrollbar", panel, new Color(1, 1, 1, 0.08f), UIFactory.RoundSprite);
            var bar = barGo.rectTransform;
            bar.anchorMin = new Vector2(0, 0); bar.anchorMax = new Vector2(0, 1); bar.pivot = new Vector2(0, 1);
            // Sits 4 units right of the grid view, from x 1510 to 1526, with the same vertical
            // offsets so it spans the grid's height.
            bar.offsetMin = new Vector2(590 + GridW + 4, 230); bar.offsetMax = new Vector2(590 + GridW + 4 + ScrollbarW, -195);
            var slide = UIFactory.Rect("Sliding", bar);
            UIFactory.Stretch(slide, 2f);
            var handleGo = UIFactory.Image("Handle", slide, new Color(0.45f, 1f, 0.55f, 0.6f), UIFactory.RoundSprite);
            UIFactory.Stretch(handleGo.rectTransform);
            var sb = barGo.gameObject.AddComponent<Scrollbar>();
            sb.direction = Scrollbar.Direction.BottomToTop;
            sb.handleRect = handleGo.rectTransform;
            sb.targetGraphic = handleGo;
            // With navigation off, gamepad movement out of the grid cannot land on the scrollbar.
            var nav = sb.navigation; nav.mode = Navigation.Mode.None; sb.navigation = nav;
            barGo.raycastTarget = true;
            return sb;
        }

        /// <summary>
        /// Tab.Colors falls through to Face, but Rebuild only calls this on item tabs.
        /// </summary>
        static CosmeticSlot SlotOf(Tab t) => t == Tab.Outfits ? CosmeticSlot.Outfit : t == Tab.Glasses ? CosmeticSlot.Glasses : t == Tab.Hats ? CosmeticSlot.Hat : CosmeticSlot.Face;

        /// <summary>
        /// Any slot other than Outfit, Glasses or Hat is read as Face.
        /// </summary>
        string Equipped(CosmeticSlot slot) => slot == CosmeticSlot.Outfit ? S.equippedOutfit : slot == CosmeticSlot.Glasses ? S.equippedGlasses : slot == CosmeticSlot.Hat ? S.equippedHat : S.equippedFace;
        void SetTry(CosmeticSlot slot, string id) { if (slot == CosmeticSlot.Hat) tryHat = id; else if (slot == CosmeticSlot.Glasses) tryGlasses = id; else if (slot == CosmeticSlot.Outfit) tryOutfit = id; else tryFace = id; }

        // Detail panel follows selection; Confirm presses the action button
        void Select(CosmeticItem item)
        {
            selected = item;
            if (item == null)
            {
                // The empty state disables the action button, so DoAction cannot run without a
                // selection through it.
                detailName.text = tab == Tab.Hats ? "Choose a hat" : tab == Tab.Glasses ? "Choose some glasses" : tab == Tab.Outfits ? "Choose an outfit" : "Choose a face";
                detailPrice.text = "Select an item to try it on";
                actionButton.interactable = false;
                actionButton.GetComponentInChildren<Text>().text = "-";
                return;
            }
            // Wear it live
            SetTry(item.slot, item.id);
            preview.Apply(trySkin, tryHat, tryGlasses, tryOutfit, tryFace);
            bool owns = Cosmetics.Owns(S, item);
            bool isEq = Equipped(item.slot) == item.id;
            detailName.text = item.name;
            detailPrice.text = (owns ? (isEq ? "Equipped" : "Owned") : $"{item.price:N0} ¢") + "   -   press " + InputHints.Glyph(HintAction.Confirm) + " again to " + (isEq ? "unequip" : owns ? "equip" : "buy & equip");
            // Unequip and equip are always allowed, but buying needs enough credits, for example
            // 300 credits against a 500 price gives a disabled NOT ENOUGH CREDITS button.
            actionButton.interactable = isEq || owns || S.credits >= item.price;
            actionButton.GetComponentInChildren<Text>().text = isEq ? "UNEQUIP" : owns ? "EQUIP" : S.credits >= item.price ? "BUY & EQUIP" : "NOT ENOUGH CREDITS";
        }

        void Press(CosmeticItem item)
        {
            // A press on the already selected card acts, unless that selection came from focus, in
            // which case the press only confirms the selection and clearing focusPicked lets the
            // next press act.
            if (selected == item && focusPicked != item) DoAction(); else Select(item);
            focusPicked = null;
        }

        void DoAction()
        {
            if (tab == Tab.Colors)
            {
                if (pendingSkin != null) PickColor(pendingSkin, pendingColor);
                return;
            }
            if (selected == null) return;
            bool owns = Cosmetics.Owns(S, selected);
            // Pressing on the equipped item unequips it by equipping an empty id.
            if (Equipped(selected.slot) == selected.id) { Equip(selected.slot, ""); return; }
            if (!owns)
            {
                // A failed purchase plays the deny sound and leaves the slot unchanged.
                if (!Cosmetics.TryBuy(S, selected)) { AudioManager.PlayUI("ui_deny", 0.6f); return; }
                AudioManager.PlayUI("purchase", 0.8f);
            }
            Equip(selected.slot, selected.id);
        }

        void Equip(CosmeticSlot slot, string id)
        {
            // The save fields must be written before SyncNet, which reads them from S, and Rebuild
            // then refreshes labels, credits and the owned count.
            if (slot == CosmeticSlot.Hat) S.equippedHat = id;
            else if (slot == CosmeticSlot.Glasses) S.equippedGlasses = id;
            else if (slot == CosmeticSlot.Outfit) S.equippedOutfit = id;
            else if (slot == CosmeticSlot.Face) S.equippedFace = id;
            SetTry(slot, id);
            GameManager.Instance.SaveGame();
            SyncNet();
            Rebuild();
        }

        void PickColor(string name, Color c)
        {
            // Every pick previews the colour immediately, even before it is bought.
            trySkin = c;
            preview.Apply(trySkin, tryHat, tryGlasses, tryOutfit, tryFace);
            if (!Cosmetics.OwnsSkin(S, name))
            {
                // The first pick of an unowned colour only arms it; picking the same colour again,
                // or pressing the action button, which forwards pendingSkin, reaches the purchase
                // below.
                if (pendingSkin != name)
                {
                    pendingSkin = name;
                    detailName.text = name;
                    int price = Cosmetics.SkinPriceOf(name);
                    detailPrice.text = $"{price} ¢   -   press {InputHints.Glyph(HintAction.Confirm)} again to buy";
                    actionButton.gameObject.SetActive(true);
                    actionButton.interactable = S.credits >= price;
                    actionButton.GetComponentInChildren<Text>().text = S.credits >= price ? $"BUY {price} ¢" : "NOT ENOUGH CREDITS";
                    pendingColor = c;
                    return;
                }
                // A failed skin purchase plays the deny sound and leaves the armed state as it is.
                if (!Cosmetics.TryBuySkin(S, name)) { AudioManager.PlayUI("ui_deny", 0.6f); return; }
                AudioManager.PlayUI("purchase", 0.8f);
            }
            pendingSkin = null;
            S.skinColor = c;
            trySkin = c;
            GameManager.Instance.SaveGame();
            SyncNet();
            preview.Apply(trySkin, tryHat, tryGlasses, tryOutfit, tryFace);
            detailName.text = name;
            // Also recolours the first-person hands when a player exists.
            var hands = PlayerController.Instance ? PlayerController.Instance.GetComponentInChildren<FirstPersonHands>() : null;
            if (hands) hands.SetSkinColor(c);
            // Rebuild hides the action button and overwrites the detail text, so the lines after
            // it set the final panel state again.
            Rebuild();
            actionButton.gameObject.SetActive(false);
            detailName.text = name;
            detailPrice.text = "Now wearing this colour";
        }

        void SyncNet()
        {
            // Local copy; other clients pick these up from the NetworkVariable on spawn/refresh
            var local = Net.Net.LocalPlayer;
            // Without a spawned local networked player there is nothing to push; the save already
            // holds the new look.
            if (local == null || !local.IsSpawned) return;
            local.SkinColor.Value = S.skinColor;
            // Null equipped ids are sent as empty strings.
            local.Hat.Value = S.equippedHat ?? "";
            local.Glasses.Value = S.equippedGlasses ?? "";
            local.Outfit.Value = S.equippedOutfit ?? "";
            local.Face.Value = S.equippedFace ?? "";
        }

        void Update()
        {
            if (GameInput.UICancel.WasPressedThisFrame()) Close();
            var sel = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
            if (sel && tab != Tab.Colors)
            {
                foreach (var (ci, b) in cards)
                    if (b.gameObject == sel && ci is CosmeticItem item && item != selected) { Select(item); focusPicked = item; }
            }
        }

        void Close()
        {
            AudioManager.PlayUI("ui_back", 0.6f);
            // The preview object is destroyed separately from the screen's own object.
            if (preview) Destroy(preview.gameObject);
            // The callback is copied out before the screen is destroyed and runs afterwards, while
            // the object still exists until the end of the frame.
            var cb = onClose;
            Destroy(gameObject);
            cb?.Invoke();
        }
    }
}
