/*
 * Builds a modal wardrobe screen under a given canvas. Open creates the object and calls Build,
 * which lays out the header, a live avatar render, tabs, a scrolling card grid, a details area and
 * the action button, then fills the grid with Rebuild. Clicking a card or swatch only tries it on
 * through the try fields and the preview. A second click on the same card, or the action button,
 * buys it through Cosmetics if needed, writes it into the save data, saves, pushes the wardrobe to
 * the local networked player and calls Rebuild. Rebuild recreates every card, which is how labels
 * and credits refresh after Equip and PickColor.
 */
using System.Collections.Generic;
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.Net;
using AlienGame.Player;
using AlienGame.Save;
using Unity.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlienGame.UI
{
    /// <summary>
    /// Credits shop and avatar dresser. Catalogue data lives in Cosmetics. Equipping anything pushes it to the local NetPlayer so your alien wears it in co-op.
    /// </summary>
    public class CosmeticShopScreen : MonoBehaviour
    {
        /// <summary>
        /// The tab callback casts the clicked index straight to Tab, so this order must match the
        /// label array in Build: HATS, GLASSES, OUTFITS, FACES, SKIN, with Colors shown as SKIN.
        /// </summary>
        enum Tab { Hats, Glasses, Outfits, Faces, Colors }

        System.Action onClose;
        AvatarPreview preview;
        RectTransform grid;
        ScrollRect scroll;
        Text countText;
        const float ScrollbarW = 16f;
        /// <summary>
        /// The tab the grid was last laid out for. It is null until the first Rebuild, so the first
        /// Rebuild always resets the scroll position.
        /// </summary>
        Tab? builtTab;
        /// <summary>
        /// Width of the grid view in pixels. Rebuild derives cell widths from it so that the
        /// columns fill it exactly.
        /// </summary>
        const float GridW = 916f;
        Text creditsText, detailName, detailPrice;
        Button actionButton;
        List<Button> tabs;
        Tab tab;
        /// <summary>
        /// The item awaiting a second click on an item tab. It survives tab switches, but Rebuild
        /// keeps it in the details area only when its slot matches the current tab.
        /// </summary>
        CosmeticItem selected;
        /// <summary>
        /// True after one click on (none). The next click on (none), or the action button, then
        /// takes the slot's item off.
        /// </summary>
        bool noneSelected;
        /// <summary>
        /// Pairs each card with what it shows: a CosmeticItem on item tabs, or the swatch's Color
        /// on the skin tab.
        /// </summary>
        readonly List<(object item, Button card)> cards = new List<(object, Button)>();
        /// <summary>
        /// What the preview wears while browsing. These can differ from the saved equipped values
        /// until a choice is confirmed.
        /// </summary>
        string tryHat, tryGlasses, tryOutfit, tryFace;
        /// <summary>
        /// Name of the skin tried on by a first click and awaiting the second. It is null when
        /// nothing is pending.
        /// </summary>
        string pendingSkin;
        Color pendingColor;
        Color trySkin;

        /// <summary>
        /// Reads GameManager.Instance.Save on every access, so all reads and writes here go to the
        /// current save data.
        /// </summary>
        SaveData S => GameManager.Instance.Save;

        /// <summary>
        /// The component is added and given the callback before Build runs. The screen is returned
        /// so callers can use the QA methods on it.
        /// </summary>
        public static CosmeticShopScreen Open(Transform canvas, System.Action onClose = null)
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
            // Seeds the try fields from what is saved, so the preview starts out showing the
            // outfit currently worn.
            tryHat = S.equippedHat; tryGlasses = S.equippedGlasses; tryOutfit = S.equippedOutfit; tryFace = S.equippedFace; trySkin = S.skinColor;
            preview = AvatarPreview.Create();
            var root = UIFactory.Stretch((RectTransform)transform);
            // A full-screen dim layer.
            var dim = UIFactory.Image("Dim", root, new Color(0, 0, 0.03f, 0.7f));
            // It is a raycast target, so it swallows clicks meant for UI behind the shop.
            UIFactory.Stretch(dim.rectTransform); dim.raycastTarget = true;
            var panel = UIFactory.Place(UIFactory.Panel("Panel", root, new Color(0.05f, 0.04f, 0.12f, 0.97f)).rectTransform,
                new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1560, 920));
            // Header.
            var title = UIFactory.Text("Title", panel, "ALIEN WARDROBE", 52, color: UIFactory.AlienGreen);
            title.fontStyle = FontStyle.Bold;
            UIFactory.Place(title.rectTransform, new Vector2(0, 1), new Vector2(40, -26), new Vector2(800, 64), new Vector2(0, 1));
            creditsText = UIFactory.Text("Credits", panel, "", 40, TextAnchor.UpperRight, UIFactory.Warning);
            UIFactory.Place(creditsText.rectTransform, new Vector2(1, 1), new Vector2(-40, -30), new Vector2(500, 60), new Vector2(1, 1));
            // Preview stage, bottom left.
            var stage = UIFactory.Panel("PreviewFrame", panel, new Color(1, 1, 1, 0.05f)).rectTransform;
            UIFactory.Place(stage, new Vector2(0, 0), new Vector2(40, 130), new Vector2(520, 680), new Vector2(0, 0));
            var rawGo = new GameObject("Preview", typeof(RectTransform), typeof(RawImage));
            rawGo.transform.SetParent(stage, false);
            UIFactory.Stretch((RectTransform)rawGo.transform, 10);
            rawGo.GetComponent<RawImage>().texture = preview.Texture;
            // Keeps the render from intercepting clicks on the stage.
            rawGo.GetComponent<RawImage>().raycastTarget = false;
            // Tabs.
            var tabRect = UIFactory.Rect("TabHolder", panel);
            tabRect.anchorMin = tabRect.anchorMax = new Vector2(0, 1);
            tabRect.pivot = new Vector2(0, 1);
            tabRect.sizeDelta = new Vector2(940, 64);
            tabRect.anchoredPosition = new Vector2(590, -110);
            tabs = Widgets.Tabs(tabRect, new[] { "HATS", "GLASSES", "OUTFITS", "FACES", "SKIN" }, i =>
            {
                // Switching tab drops the (none) state and any pending skin. Rebuild then decides
                // whether the kept selection still applies to the new tab.
                tab = (Tab)i; noneSelected = false; pendingSkin = null; Rebuild();
            }, 64);
            // Grid. Cards are sizeable so names and prices can sit on them.
            // The view ends clear of the panel's bottom row so cards are never drawn under it.
            var view = UIFactory.Rect("GridView", panel);
            var viewGo = view.gameObject;
            view.anchorMin = new Vector2(0, 0);
            view.anchorMax = new Vector2(0, 1);
            view.pivot = new Vector2(0, 1);
            // The view spans x 590 to 1506 (590 + GridW). Its bottom edge sits 230 up and its top
            // edge 195 down. MakeScrollbar uses the same 230 and -195, so the bar is exactly as
            // tall as the view.
            view.offsetMin = new Vector2(590, 230);
            view.offsetMax = new Vector2(590 + GridW, -195);
            // A nearly invisible Image gives the viewport a graphic, so wheel and drag events over
            // gaps between cards still reach the ScrollRect.
            viewGo.AddComponent<Image>().color = new Color(0, 0, 0, 0.01f);
            // Clips cards that have scrolled outside the view.
            viewGo.AddComponent<RectMask2D>();
            scroll = viewGo.AddComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.scrollSensitivity = 45;
            // Clamped keeps the content from being dragged past its ends.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.viewport = view;
            // GridContent.
            grid = UIFactory.Rect("Grid", view);
            // The grid is anchored to the top edge and stretched across the view, with a top
            // pivot. It grows downward as the ContentSizeFitter sets its height to the rows it
            // holds.
            grid.anchorMin = new Vector2(0, 1);
            grid.anchorMax = new Vector2(1, 1);
            grid.pivot = new Vector2(0.5f, 1);
            grid.offsetMin = grid.offsetMax = Vector2.zero;
            var gl = grid.gameObject.AddComponent<GridLayoutGroup>();
            // These are only starting values. Rebuild overwrites cell size, spacing and column
            // count on every call.
            gl.cellSize = new Vector2(220, 110);
            gl.spacing = new Vector2(ScrollbarW, ScrollbarW);
            gl.padding = new RectOffset(0, 0, 2, 6);
            gl.constraint = GridLayoutGroup.Constraint.FixedColumnCount; gl.constraintCount = 4;
            grid.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            scroll.content = grid;
            viewGo.AddComponent<ScrollToSelected>().scroll = scroll;
            // A proper bar you can drag, in a strip along the grid's right edge, visible whenever the catalog is taller than the window.
            scroll.verticalScrollbar = MakeScrollbar(panel);
            // AutoHide hides the bar while all cards fit in the view.
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            // A running count, down by the bar, so you can see you've reached the end.
            countText = UIFactory.Text("Count", panel, "", 22, TextAnchor.MiddleLeft, new Color(1, 1, 1, 0.55f));
            UIFactory.Place(countText.rectTransform, new Vector2(0, 0), new Vector2(590, 205), new Vector2(400, 30), new Vector2(0, 0.5f));
            // Details and the action button.
            detailName = UIFactory.Text("DetailName", panel, "", 34, TextAnchor.MiddleLeft, Color.white);
            UIFactory.Place(detailName.rectTransform, new Vector2(0, 0), new Vector2(590, 150), new Vector2(560, 50), new Vector2(0, 0.5f));
            detailPrice = UIFactory.Text("DetailPrice", panel, "", 30, TextAnchor.MiddleLeft, UIFactory.Warning);
            UIFactory.Place(detailPrice.rectTransform, new Vector2(0, 0), new Vector2(590, 105), new Vector2(560, 40), new Vector2(0, 0.5f));
            actionButton = UIFactory.Button("Action", panel, "EQUIP", DoAction, new Color(0.2f, 0.7f, 0.35f, 0.95f), fontSize: 32);
            UIFactory.Place(actionButton.GetComponent<RectTransform>(), new Vector2(1, 0), new Vector2(-40, 100), new Vector2(380, 80), new Vector2(1, 0));
            var back = UIFactory.Button("Back", panel, "DONE", Close, new Color(0.55f, 0.2f, 0.25f, 0.95f), fontSize: 30);
            UIFactory.Place(back.GetComponent<RectTransform>(), new Vector2(1, 0), new Vector2(-440, 100), new Vector2(240, 80), new Vector2(1, 0));
            var hint = UIFactory.Text("Hint", panel, "Everything you wear is visible to other players in co-op. Scroll the list for more.", 22, TextAnchor.LowerLeft, new Color(1, 1, 1, 0.5f));
            UIFactory.Place(hint.rectTransform, new Vector2(0, 0), new Vector2(40, 40), new Vector2(1000, 40), new Vector2(0, 0));
            Rebuild();
        }

        /// <summary>QA: jump straight to one skin swatch and try it on, so its finish can be screenshotted without scrolling. Lets you see exactly what a buyer gets.</summary>
        public void QAShowSkins(string tryOn)
        {
            // Applies the same resets as clicking the skin tab, then rebuilds.
            tab = Tab.Colors; noneSelected = false; pendingSkin = null; Rebuild();
            // Forces a layout pass so the content height is known before the scroll position is
            // set. A normalized position of 0 means the bottom.
            Canvas.ForceUpdateCanvases();
            if (scroll) scroll.verticalNormalizedPosition = 0f;
            // Every swatch whose name matches gets a first click, which tries it on and leaves it
            // pending. With no match, nothing is tried on.
            foreach (var (hex, col) in Cosmetics.SkinColors)
                if (hex == tryOn) PickColor(hex, col);
        }

        /// <summary>QA: scroll the catalog to the bottom so the last cards can be checked.</summary>
        public void QAScrollToEnd()
        {
            Canvas.ForceUpdateCanvases();
            if (scroll) scroll.verticalNormalizedPosition = 0f;
        }

        /// <summary>
        /// Recreates the grid for the current tab. It also refreshes the credits, count, details
        /// and focus, and reapplies the preview from the try fields.
        /// </summary>
        void Rebuild()
        {
            Widgets.SetTabColors(tabs, (int)tab);
            // Old cards are destroyed and the list is emptied, so the cards list only ever
            // describes the cards built below.
            foreach (Transform t in grid) Destroy(t.gameObject);
            cards.Clear();
            // N0 adds group separators, so 12500 credits reads "12,500 ¢" in an English culture.
            creditsText.text = $"{S.credits:N0} ¢";
            Button first = null;
            var gl = grid.GetComponent<GridLayoutGroup>();
            bool colors = tab == Tab.Colors;
            gl.constraintCount = colors ? 8 : 5;                // Skins pack eight to a row so the catalog has room to grow.
            gl.spacing = colors ? new Vector2(10, 10) : new Vector2(12, 10);
            // On the skin tab, (916 - 7*10) / 8 = 105.75 wide, and 8*105.75 + 7*10 = 916 fills the
            // view exactly. On item tabs, (916 - 4*12) / 5 = 173.6 wide, and 5*173.6 + 4*12 = 916.
            gl.cellSize = colors ? new Vector2((GridW - 7 * 10) / 8f, 58) : new Vector2((GridW - 4 * 12) / 5f, 88);
            // The nullable comparison is true on the first call, while builtTab is still null.
            if (builtTab != tab) { grid.anchoredPosition = Vector2.zero; builtTab = tab; }   // A different column count changes the height, so old scroll positions are meaningless.

            if (tab == Tab.Colors)
            {
                // The skin tab's details text is reset below, so any half-finished skin choice is
                // dropped as well.
                pendingSkin = null;
                // Counts every listed swatch, whether owned or not. This is the total shown as "N
                // skins".
                int owned = 0;
                foreach (var (name, col) in Cosmetics.SkinColors)
                {
                    if (!Cosmetics.ListedSkin(S, name)) continue;
                    owned++;
                    // Copied into locals captured by the click lambda, so each swatch picks its
                    // own name and colour.
                    string hex = name;
                    var local = col;
                    bool owns = Cosmetics.OwnsSkin(S, hex);
                    // Compares colours, not names, so any listed entry with the same colour as the
                    // saved skin also reads WORN.
                    bool wearing = S.skinColor == local;
                    var finish = Cosmetics.FinishOf(local);
                    // Glow, Metallic and Plain have their own labels. Any other finish is labelled
                    // PATTERN.
                    string rar = finish switch { Cosmetics.SkinFinish.Glow => "GLOW ", Cosmetics.SkinFinish.Metallic => "METAL ", Cosmetics.SkinFinish.Plain => "", _ => "PATTERN " };
                    // Precedence is WORN, then REWARD, then the finish label for owned skins, then
                    // finish plus price. An owned plain skin gets no second line.
                    string sub = wearing ? "<color=#7CFF8A>WORN</color>" : (Cosmetics.IsRewardSkin(name) ? "<color=#FFB84D>REWARD</color>" : (owns ? (rar.Length > 0 ? "<color=#CCDDFF>" + rar.Trim() + "</color>" : "") : $"<color=#CCDDFF>{rar}</color><color=#FFD866>{Cosmetics.SkinPriceOf(hex)}¢</color>"));
                    // Swatches show a dimmed tint. Patterned finishes get their own colour and, below, their texture, so a buyer sees what they'd get.
                    Color swatch = new Color(col.r * 0.75f, col.g * 0.75f, col.b * 0.75f, 1f);
                    // Finishes whose enum value is 3 or more are the ones this code treats as
                    // patterned. Both the flat colour and the texture below depend on that test.
                    if ((int)finish >= 3) swatch = SwatchFor(finish);
                    var swatchCard = UIFactory.Button("Swatch_" + name, grid, $"<size=15>{name}</size>" + (sub.Length > 0 ? "\n<size=13>" + sub + "</size>" : ""), () => PickColor(hex, local), swatch, fontSize: 15);
                    // Patterned finishes show their texture behind the label.
                    var tex = (int)finish >= 3 ? CosmeticDresser.OutfitTexture(Cosmetics.FinishTexture(finish)) : null;
                    if (tex)
                    {
                        var pat = new GameObject("Pattern", typeof(RectTransform)).AddComponent<RawImage>();
                        // Making the pattern the first child draws it behind the button's label.
                        pat.transform.SetParent(swatchCard.transform, false); pat.transform.SetAsFirstSibling();
                        UIFactory.Stretch(pat.rectTransform, 4f);
                        // The UV rect samples 1.6 texture widths across the swatch and 0.6 heights
                        // down it.
                        pat.texture = tex; pat.uvRect = new Rect(0f, 0f, 1.6f, 0.6f); pat.raycastTarget = false;
                        // Darkens the button's own graphic, so its tint doesn't wash over the
                        // pattern edges left by the 4 pixel inset.
                        swatchCard.GetComponent<Image>().color = new Color(0.08f, 0.08f, 0.12f, 1f);
                        // Outline the label so it stays readable over the busy pattern.
                        var lbl = swatchCard.GetComponentInChildren<Text>();
                        // The guard keeps a second Outline from being added to a label that
                        // already has one.
                        if (lbl && !lbl.GetComponent<Outline>()) { var o = lbl.gameObject.AddComponent<Outline>(); o.effectColor = new Color(0f, 0f, 0f, 0.9f); o.effectDistance = new Vector2(1.5f, -1.5f); }
                    }
                    // Stores the Color rather than a CosmeticItem, so the highlight loop below
                    // never moves focus away from the first swatch.
                    cards.Add((col, swatchCard));
                    first ??= swatchCard;
                }
                detailName.text = "Pick a skin colour";
                detailPrice.text = "<size=22>Colours 50 ¢  |  Metal 400 ¢  |  Glow 600 ¢  |  Pattern 900 ¢</size>";
                countText.text = $"{owned} skins";
                // Hidden until PickColor shows it for a skin that isn't worn.
                actionButton.gameObject.SetActive(false);
            }
            else
            {
                var slot = SlotOf(tab);
                // Counts listed items in this slot and how many are owned. For example, 12 listed
                // hats with 5 owned reads "5 / 12 owned".
                int total = 0, had = 0; foreach (var al in Cosmetics.Items) if (al.slot == slot && Cosmetics.Listed(S, al)) { total++; if (Cosmetics.Owns(S, al)) had++; }
                countText.text = $"{had} / {total} owned";
                // (none) is always first so you can always take an item off.
                bool small = true;
                // The (none) card is built first, so it takes the first grid cell and is the
                // default focus.
                first = UIFactory.Button("None", grid, "(none)", () => PressNone(slot), new Color(0.15f, 0.15f, 0.25f, 1f), fontSize: 24);
                foreach (var item in Cosmetics.Items)
                {
                    if (item.slot != slot || !Cosmetics.Listed(S, item)) continue;
                    var i = item;
                    bool owns = Cosmetics.Owns(S, item), on = Equipped(slot) == item.id;
                    // Precedence is EQUIPPED, then REWARD, then OWNED, then the price.
                    string sub = on ? "<color=#7CFF8A>EQUIPPED</color>" : (Cosmetics.IsReward(item) ? "<color=#FFB84D>REWARD</color>" : (owns ? "<color=#AACCFF>OWNED</color>" : $"<color=#FFD866>{item.price:N0} ¢</color>"));
                    var card = UIFactory.Button("Item_" + item.id, grid, $"{item.name}\n<size={(small ? 14 : 20)}>{sub}</size>",
                        () => Press(i), new Color(0.12f, 0.12f, 0.25f, 1f), fontSize: small ? 17 : 24);
                    cards.Add((item, card));
                }
                actionButton.gameObject.SetActive(true);
                // Restores the details area. It keeps the (none) preview, or keeps the selection
                // if it belongs to this slot; otherwise Select(null) shows the prompt and disables
                // the button.
                if (noneSelected) ShowNone(slot);
                else Select(selected != null && selected.slot == slot ? selected : null);
            }
            // Put the highlight on the selected card.
            foreach (var (it, card) in cards)
                if (selected != null && it == selected && tab != Tab.Colors) first = card;
            // Focus is set only when there is a card and an EventSystem exists.
            if (first) EventSystem.current?.SetSelectedGameObject(first.gameObject);
            preview.Apply(trySkin, tryHat, tryGlasses, tryOutfit, tryFace);
        }

        /// <summary>A flat indicative colour per patterned finish for the skin swatches.</summary>
        static Color SwatchFor(Cosmetics.SkinFinish f) => f switch
        {
            Cosmetics.SkinFinish.Galaxy => new Color(0.25f, 0.12f, 0.45f, 1f),
            Cosmetics.SkinFinish.Scales => new Color(0.30f, 0.55f, 0.25f, 1f),
            Cosmetics.SkinFinish.Holo => new Color(0.60f, 0.55f, 0.80f, 1f),
            Cosmetics.SkinFinish.Lava => new Color(0.60f, 0.20f, 0.05f, 1f),
            Cosmetics.SkinFinish.Leopard => new Color(0.65f, 0.45f, 0.15f, 1f),
            _ => new Color(0.45f, 0.45f, 0.45f, 1f),
        };

        /// <summary>A drag-able scrollbar in a strip along the grid's right edge.</summary>
        Scrollbar MakeScrollbar(RectTransform panel)
        {
            // This is 1530, the tab row's left edge (590) plus its width (940). The 16 pixel strip
            // runs from 1514 to 1530, just right of the grid view's edge at 1506.
            const float gridRight = 590 + 940;               // Lines up with the tab row's right edge.
            var strip = UIFactory.Image("Scrollbar", panel, new Color(1, 1, 1, 0.08f), UIFactory.RoundSprite, true);
            var sr = strip.rectTransform;
            sr.anchorMin = new Vector2(0, 0); sr.anchorMax = new Vector2(0, 1); sr.pivot = new Vector2(0, 1);
            sr.offsetMin = new Vector2(gridRight - ScrollbarW, 230);
            sr.offsetMax = new Vector2(gridRight, -195);
            // The handle's sliding area is inset 2 pixels inside the strip.
            var slide = UIFactory.Stretch(UIFactory.Rect("Sliding", sr), 2f);
            var handle = UIFactory.Image("Handle", slide, new Color(0.45f, 1f, 0.55f, 0.6f), UIFactory.RoundSprite, true);
            UIFactory.Stretch(handle.rectTransform);
            var bar = strip.gameObject.AddComponent<Scrollbar>();
            // Bottom to top matches the ScrollRect's vertical position, where 0 is the bottom.
            bar.direction = Scrollbar.Direction.BottomToTop;
            bar.handleRect = handle.rectTransform;
            bar.targetGraphic = handle;
            // With no navigation, keyboard or gamepad focus never lands on the bar and moves only
            // between cards and buttons.
            var nav = bar.navigation; nav.mode = Navigation.Mode.None; bar.navigation = nav;
            strip.raycastTarget = true;                      // Grabbable so it scrolls by dragging too, not just by wheel.
            return bar;
        }

        /// <summary>
        /// Colors falls to the default Face. This is only called on item tabs, because Rebuild and
        /// DoAction handle the skin tab first.
        /// </summary>
        static CosmeticSlot SlotOf(Tab t) => t switch { Tab.Outfits => CosmeticSlot.Outfit, Tab.Glasses => CosmeticSlot.Glasses, Tab.Hats => CosmeticSlot.Hat, _ => CosmeticSlot.Face };

        /// <summary>
        /// Returns the saved id for the slot. Callers treat null or empty as wearing nothing.
        /// </summary>
        string Equipped(CosmeticSlot slot) => slot switch
        {
            CosmeticSlot.Outfit => S.equippedOutfit,
            CosmeticSlot.Glasses => S.equippedGlasses,
            CosmeticSlot.Hat => S.equippedHat,
            _ => S.equippedFace,
        };

        /// <summary>
        /// Changes only what the preview shows. Saved data is untouched unless Equip writes it.
        /// </summary>
        void SetTry(CosmeticSlot slot, string id)
        {
            if (slot == CosmeticSlot.Hat) tryHat = id;
            else if (slot == CosmeticSlot.Glasses) tryGlasses = id;
            else if (slot == CosmeticSlot.Outfit) tryOutfit = id;
            else tryFace = id;
        }

        /// <summary>
        /// With null, shows a per-tab prompt and disables the button. Otherwise it tries the item
        /// on and labels the button by state. For example, a 300 ¢ item not owned with 250 credits
        /// gives a disabled NOT ENOUGH CREDITS button.
        /// </summary>
        void Select(CosmeticItem item)
        {
            selected = item;
            if (item != null) noneSelected = false;
            if (item == null)
            {
                detailName.text = tab == Tab.Hats ? "Choose a hat" : tab == Tab.Glasses ? "Choose some glasses" : tab == Tab.Outfits ? "Choose an outfit" : "Choose a face";
                detailPrice.text = "Click an item to try it on, then click it again to buy or equip";
                actionButton.interactable = false;
                actionButton.GetComponentInChildren<Text>().text = "-";
                return;
            }
            SetTry(item.slot, item.id);
            preview.Apply(trySkin, tryHat, tryGlasses, tryOutfit, tryFace);
            bool owns = Cosmetics.Owns(S, item);
            bool on = Equipped(item.slot) == item.id;
            detailName.text = item.name;
            detailPrice.text = (owns ? (on ? "Equipped" : "Owned") : $"{item.price:N0} ¢") + "   -   click again to " + (on ? "unequip" : owns ? "equip" : "buy & equip");
            // Enabled when the action can succeed: taking off a worn item, equipping an owned one,
            // or buying one that is affordable.
            actionButton.interactable = on || owns || S.credits >= item.price;
            actionButton.GetComponentInChildren<Text>().text = on ? "UNEQUIP" : owns ? "EQUIP" : S.credits >= item.price ? "BUY & EQUIP" : "NOT ENOUGH CREDITS";
        }

        /// <summary>Clicking a card selects it and tries it on. Clicking the same card again does the thing, so preview and purchase are two clicks, not a separate tiny button to hit.</summary>
        void Press(CosmeticItem item)
        {
            AudioManager.PlayUI("ui_click", 0.5f);
            // A second click on the same item acts. The test uses reference equality, and
            // noneSelected must be false.
            if (selected == item && !noneSelected) DoAction();
            else Select(item);
        }

        void PressNone(CosmeticSlot slot)
        {
            AudioManager.PlayUI("ui_click", 0.5f);
            // This branch is reached when noneSelected is already true, so it writes an empty id
            // to the save through Equip.
            if (noneSelected) { noneSelected = false; selected = null; Equip(slot, ""); }   // Second click confirms taking it off.
            else { noneSelected = true; selected = null; ShowNone(slot); }
        }

        /// <summary>Previews having nothing on. Doesn't take anything off until you confirm with a second click.</summary>
        void ShowNone(CosmeticSlot slot)
        {
            // Clears the slot in the preview only. Nothing is saved until a second click.
            SetTry(slot, "");
            preview.Apply(trySkin, tryHat, tryGlasses, tryOutfit, tryFace);
            bool wearing = !string.IsNullOrEmpty(Equipped(slot));
            detailName.text = "Nothing"; detailPrice.text = wearing ? "Click (none) again to take it off" : "You're not wearing anything here";
            actionButton.interactable = wearing;
            actionButton.GetComponentInChildren<Text>().text = wearing ? "TAKE OFF" : "-";
        }

        void DoAction()
        {
            // On the skin tab the button only commits the pending swatch. A second PickColor with
            // the same name does the buying or wearing.
            if (tab == Tab.Colors)
            {
                if (pendingSkin != null) PickColor(pendingSkin, pendingColor);   // Button is Wear, so finish what you started.
                return;
            }
            // Goes through PressNone, which with noneSelected set takes the item off.
            if (noneSelected) { PressNone(SlotOf(tab)); return; }
            if (selected == null) return;
            bool owns = Cosmetics.Owns(S, selected);
            // Checked before ownership, so a worn item is taken off rather than bought or equipped
            // again.
            if (Equipped(selected.slot) == selected.id) { Equip(selected.slot, ""); return; }   // Wearing it, so this takes it off.
            if (!owns)
            {
                // If TryBuy fails, the deny sound plays and nothing is equipped.
                if (!Cosmetics.TryBuy(S, selected)) { AudioManager.PlayUI("ui_deny", 0.6f); return; }
                AudioManager.PlayUI("purchase", 0.8f);
            }
            Equip(selected.slot, selected.id);
        }

        /// <summary>
        /// Writes the save before SaveGame and SyncNet, because both read from it. Rebuild runs
        /// last, so card labels and details reflect the change; the selection is kept, so the
        /// button then reads UNEQUIP.
        /// </summary>
        void Equip(CosmeticSlot slot, string id)
        {
            switch (slot)
            {
                case CosmeticSlot.Hat: S.equippedHat = id; break;
                case CosmeticSlot.Glasses: S.equippedGlasses = id; break;
                case CosmeticSlot.Outfit: S.equippedOutfit = id; break;
                case CosmeticSlot.Face: S.equippedFace = id; break;
            }
            SetTry(slot, id);
            GameManager.Instance.SaveGame();
            SyncNet();
            Rebuild();
        }

        /// <summary>Clicking a skin selects it and tries it on; clicking it again buys or wears it.</summary>
        void PickColor(string name, Color c)
        {
            AudioManager.PlayUI("ui_click", 0.5f);
            trySkin = c;                        // Always tint the character live as you browse.
            preview.Apply(trySkin, tryHat, tryGlasses, tryOutfit, tryFace);
            bool owns = Cosmetics.OwnsSkin(S, name);

            // Colour equality, so the current skin is recognised even on a different entry with
            // the same colour.
            if (S.skinColor == c)               // Already worn, so there's nothing to do.
            {
                pendingSkin = null;
                detailName.text = name; detailPrice.text = "You're wearing this colour";
                actionButton.gameObject.SetActive(false);
                return;
            }

            // Pending state is tracked by name, so a click on any other swatch restarts the
            // two-click sequence.
            if (pendingSkin != name)            // New choice: try it on, then ask for the click that commits.
            {
                pendingSkin = name; pendingColor = c;
                detailName.text = name;
                int price = Cosmetics.SkinPriceOf(name);
                actionButton.gameObject.SetActive(true);
                if (owns) { detailPrice.text = "Owned   -   click again to wear it"; actionButton.interactable = true; actionButton.GetComponentInChildren<Text>().text = "WEAR"; }
                else { detailPrice.text = $"{price} ¢   -   click again to buy & wear"; actionButton.interactable = S.credits >= price; actionButton.GetComponentInChildren<Text>().text = S.credits >= price ? $"BUY {price} ¢" : "NOT ENOUGH CREDITS"; }
                return;
            }

            // Second click on the same skin: do it.
            if (!owns)
            {
                // If buying fails, the deny sound plays and the skin stays pending, so another
                // click can try again.
                if (!Cosmetics.TryBuySkin(S, name)) { AudioManager.PlayUI("ui_deny", 0.6f); return; }
                AudioManager.PlayUI("purchase", 0.8f);
            }
            pendingSkin = null;
            // The save is written before SaveGame and SyncNet, which both read S.skinColor.
            S.skinColor = c; trySkin = c;
            GameManager.Instance.SaveGame();
            SyncNet();
            preview.Apply(trySkin, tryHat, tryGlasses, tryOutfit, tryFace);
            detailName.text = name;
            // Our own hands are usually already on screen. Apply to those directly, not the replicated 'Skin' param.
            var ph = PlayerController.Instance ? PlayerController.Instance.GetComponentInChildren<FirstPersonHands>() : null;
            if (ph) ph.SetSkinColor(c);
            Rebuild();                                          // This swatch now reads WORN and the old one no longer does.
            // Rebuild resets the details to the generic skin prompt, so the result is written
            // again after it.
            actionButton.gameObject.SetActive(false);
            detailName.text = name; detailPrice.text = "Now wearing this colour";
        }

        /// <summary>Push the whole wardrobe to the local NetPlayer so co-op partners see it. No-op when there is no spawned local player.</summary>
        void SyncNet()
        {
            var np = Net.Net.LocalPlayer;
            // Returns when there is no local player or it hasn't spawned yet. The save still holds
            // the choice.
            if (np == null || !np.IsSpawned) return;
            np.SkinColor.Value = S.skinColor;
            // Null ids are sent as empty strings.
            np.Hat.Value = new FixedString32Bytes(S.equippedHat ?? "");
            np.Glasses.Value = new FixedString32Bytes(S.equippedGlasses ?? "");
            np.Outfit.Value = new FixedString32Bytes(S.equippedOutfit ?? "");
            np.Face.Value = new FixedString32Bytes(S.equippedFace ?? "");
        }

        /// <summary>
        /// Polls the cancel input every frame while the shop is open.
        /// </summary>
        void Update() { if (GameInput.UICancel.WasPressedThisFrame()) Close(); }

        /// <summary>
        /// Removes the preview whenever this screen is destroyed, not only through Close.
        /// </summary>
        void OnDestroy() { if (preview) Destroy(preview.gameObject); }

        void Close()
        {
            AudioManager.PlayUI("ui_back", 0.6f);
            if (preview) Destroy(preview.gameObject);
            // The callback is read before Destroy and invoked after it. Unity defers the
            // destruction to the end of the frame, so this object still exists while the callback
            // runs.
            var cb = onClose; Destroy(gameObject); cb?.Invoke();
        }
    }
}
