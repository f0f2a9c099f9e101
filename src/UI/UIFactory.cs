/*
 * Builds uGUI elements from code. A font and procedurally generated sprites are cached in static
 * fields on first access and shared by every element. CreateCanvas makes a screen-space canvas and
 * ensures an EventSystem driven by the Input System exists. Layout extension methods position
 * RectTransforms. The Image, Panel, Text, Input and Button factories each create a child
 * GameObject through Rect, then combine the shared sprites, text and layout helpers. Callers must
 * pass a parent that lies under a canvas for anything to render.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;

namespace AlienGame.UI
{
    /// <summary>
    /// Builds the game's UI entirely from code so there are no scene prefabs to maintain.
    /// </summary>
    public static class UIFactory
    {
        private static Font font;
        public static Font Font
        {
            get
            {
                // If both fonts are missing, the field stays null. Every later access then retries
                // both loads, logs an error, and returns null.
                if (font == null) font = Resources.Load<Font>("Fonts/UIFont");
                if (font == null) font = Resources.Load<Font>("Fonts/UIFontBold");
                if (font == null) Debug.LogError("[UI] Missing Resources/Fonts/UIFont");
                return font;
            }
        }

        private static Sprite roundSprite;
        public static Sprite RoundSprite
        {
            get
            {
                // A 64-pixel square with an 18-pixel corner radius. Its 18-pixel border lets
                // Sliced images stretch without distorting the corners.
                if (roundSprite == null) roundSprite = MakeRoundedSprite(64, 18);
                return roundSprite;
            }
        }
        private static Sprite circleSprite, ringSprite;
        public static Sprite CircleSprite
        {
            // An inner fraction of 0 disables the hole, producing a filled disc.
            get { if (circleSprite == null) circleSprite = MakeRingSprite(128, 0f); return circleSprite; }
        }
        public static Sprite RingSprite
        {
            // The hole's radius is 78% of the outer radius, about 50 of the 64 pixels.
            get { if (ringSprite == null) ringSprite = MakeRingSprite(128, 0.78f); return ringSprite; }
        }

        // ------------------------------------------------------------------
        // Sprites (generated once at runtime — no art assets needed)
        // ------------------------------------------------------------------

        private static Sprite MakeRoundedSprite(int size, int radius)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var px = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Clamping the pixel centre into the inner square [radius, size-radius] makes
                    // d zero everywhere except the corners. For pixel (0,0): d ≈ 24.7, so alpha is
                    // 0. For (32,0): d = 17.5, so alpha is 1.
                    float cx = Mathf.Clamp(x + 0.5f, radius, size - radius);
                    float cy = Mathf.Clamp(y + 0.5f, radius, size - radius);
                    float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(cx, cy));
                    // Alpha drops from 1 to 0 across a one-pixel band around the radius, which
                    // antialiases the rounded edge.
                    float a = Mathf.Clamp01(radius - d + 0.5f);
                    px[y * size + x] = new Color32(255, 255, 255, (byte)(a * 255));
                }
            }
            tex.SetPixels32(px);
            tex.Apply();
            // The border equals the radius on all four sides, which is what makes sliced Image
            // types keep the corners intact.
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100, 0,
                SpriteMeshType.FullRect, new Vector4(radius, radius, radius, radius));
        }

        private static Sprite MakeRingSprite(int size, float innerFrac)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[size * size];
            float c = size / 2f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(c, c));
                    // The outer term fades the last pixel before the circle's edge. The inner term
                    // clears everything closer than c*innerFrac. With size 128 and 0.78, a pixel
                    // at d=40 is transparent and one at d=55 is opaque.
                    float outer = Mathf.Clamp01(c - d);
                    float inner = innerFrac > 0 ? Mathf.Clamp01(d - c * innerFrac) : 1f;
                    px[y * size + x] = new Color32(255, 255, 255, (byte)(outer * inner * 255));
                }
            }
            tex.SetPixels32(px);
            tex.Apply();
            // There is no border, so these sprites are meant for Simple images, not Sliced ones.
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
        }

        // ------------------------------------------------------------------
        // Canvas / root element construction
        // ------------------------------------------------------------------

        public static void EnsureEventSystem()
        {
            // Checks the current EventSystem first, then any inactive or non-current one, so a
            // second system is never added.
            if (EventSystem.current != null) return;
            if (Object.FindAnyObjectByType<EventSystem>() != null) return;
            var go = new GameObject("EventSystem", typeof(EventSystem), typeof(InputSystemUIInputModule));
            // The created system persists across scene loads.
            Object.DontDestroyOnLoad(go);
            var m = go.GetComponent<InputSystemUIInputModule>();
            m.AssignDefaultActions();
            // Clicking empty space leaves the current selection in place.
            m.deselectOnBackgroundClick = false;
        }

        /// <summary>Screen-space overlay canvas scaled to 1920x1080.</summary>
        public static Canvas CreateCanvas(string name, int sortingOrder, Transform parent = null)
        {
            EnsureEventSystem();
            var go = new GameObject(name, typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            if (parent) go.transform.SetParent(parent, false);
            var canvas = go.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = sortingOrder;
            var scaler = go.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // Width and height are blended in log space. On a 3840x1080 screen the factors are 2
            // and 1, giving a scale of about 1.41.
            scaler.matchWidthOrHeight = 0.5f;
            return canvas;
        }

        public static RectTransform Rect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            // The cast holds because a GameObject created with a RectTransform has that component
            // in place of a Transform.
            return (RectTransform)go.transform;
        }

        public static RectTransform Stretch(this RectTransform rt, float pad = 0)
        {
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            // Anchors fill the parent and every edge is inset by pad. A pad of 16 leaves 16 units
            // on each side.
            rt.offsetMin = new Vector2(pad, pad); rt.offsetMax = new Vector2(-pad, -pad);
            return rt;
        }

        /// <summary>Stretch and Place as plain functions, for callers that import UIFactory with using static.</summary>
        public static RectTransform Stretch(RectTransform rt) => Stretch(rt, 0);
        /// <summary>
        /// This overload forwards with a null pivot, so the pivot falls back to the anchor.
        /// </summary>
        public static RectTransform Place(RectTransform rt, Vector2 anchor, Vector2 pos, Vector2 size) => Place(rt, anchor, pos, size, null);

        /// <summary>Anchor/pivot + position helper. pos is in canvas units; pivot defaults to anchor point.</summary>
        public static RectTransform Place(this RectTransform rt, Vector2 anchor, Vector2 pos, Vector2 size, Vector2? pivot = null)
        {
            // Min and max anchors are equal, so nothing stretches and sizeDelta is the absolute
            // size. With anchor (1,1), a pos of (-20,-20) puts the top-right corner 20 units in
            // from that corner.
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = pivot ?? anchor;
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            return rt;
        }

        // ------------------------------------------------------------------
        // Element factories
        // ------------------------------------------------------------------

        public static Image Image(string name, Transform parent, Color color, Sprite sprite = null, bool sliced = false, bool raycast = false)
        {
            var rt = Rect(name, parent);
            var img = rt.gameObject.AddComponent<Image>();
            img.color = color;
            img.sprite = sprite;
            // Sliced drawing only works with a bordered sprite such as RoundSprite.
            if (sliced) img.type = UnityEngine.UI.Image.Type.Sliced;
            // Plain images block clicks only when asked to. Input and Button turn this back on for
            // their backgrounds.
            img.raycastTarget = raycast;
            return img;
        }

        /// <summary>
        /// Panels keep the default raycast off, so they do not block clicks to whatever lies
        /// underneath.
        /// </summary>
        public static Image Panel(string name, Transform parent, Color? color = null)
            => Image(name, parent, color ?? PanelDark, RoundSprite, true);

        public static Text Text(string name, Transform parent, string text, int size = 32,
            TextAnchor align = TextAnchor.MiddleCenter, Color? color = null)
        {
            var rt = Rect(name, parent);
            var t = rt.gameObject.AddComponent<Text>();
            t.font = Font;
            t.text = text;
            t.fontSize = size;
            t.alignment = align;
            t.color = color ?? Color.white;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Text wraps at the rect's width and may spill below it rather than being cut off.
            t.verticalOverflow = VerticalWrapMode.Overflow;
            // Labels ignore clicks, so a button's background receives clicks made on its text.
            t.raycastTarget = false;
            t.supportRichText = true;
            var shadow = rt.gameObject.AddComponent<Shadow>();
            shadow.effectColor = new Color(0, 0, 0, 0.6f);
            // A drop shadow 2 units right and 2 units down at 60% black.
            shadow.effectDistance = new Vector2(2, -2);
            return t;
        }

        public static InputField Input(string name, Transform parent, string placeholder, string value,
            int fontSize = 32, int charLimit = 20)
        {
            var bg = Image(name, parent, new Color(0.08f, 0.08f, 0.18f, 1), RoundSprite, true);
            // The background must receive clicks so the field can be focused by pointer.
            bg.raycastTarget = true;
            var field = bg.gameObject.AddComponent<InputField>();

            var txt = Text("Text", bg.transform, "", fontSize, TextAnchor.MiddleLeft);
            // Rich text is off for typed text, so angle-bracket tags the player types stay as
            // literal characters.
            txt.supportRichText = false;
            txt.rectTransform.Stretch(16);
            // Only the typed text loses its shadow; the placeholder keeps one.
            Object.Destroy(txt.GetComponent<Shadow>());
            var ph = Text("Placeholder", bg.transform, placeholder, fontSize, TextAnchor.MiddleLeft, new Color(1, 1, 1, 0.35f));
            ph.rectTransform.Stretch(16);
            ph.fontStyle = FontStyle.Italic;

            field.textComponent = txt;
            field.placeholder = ph;
            field.characterLimit = charLimit;
            // A null starting value becomes an empty field.
            field.text = value ?? "";
            field.targetGraphic = bg;
            // Inputs use the same selection component as buttons, with its arrow turned off.
            bg.gameObject.AddComponent<SelectionFx>().showArrow = false;
            return field;
        }

        /// <summary>Big friendly button.</summary>
        public static Button Button(string name, Transform parent, string label, System.Action onClick,
            Color? color = null, int fontSize = 30)
        {
            var bg = Image(name, parent, color ?? new Color(0.2f, 0.75f, 0.35f, 0.95f), RoundSprite, true);
            bg.raycastTarget = true;
            var btn = bg.gameObject.AddComponent<Button>();
            var colors = btn.colors;
            // These tints are multiplied by colorMultiplier 1.2, so normal is 1.2, highlighted
            // about 1.38, pressed 0.96 and selected 1.32 times the base colour.
            colors.highlightedColor = new Color(1.15f, 1.15f, 1.15f, 1f);
            colors.pressedColor = new Color(0.8f, 0.8f, 0.8f, 1f);
            colors.selectedColor = new Color(1.1f, 1.1f, 1.1f, 1f);
            colors.colorMultiplier = 1.2f;
            btn.colors = colors;
            // A null onClick leaves the button with no listener and no click sound.
            if (onClick != null) btn.onClick.AddListener(() =>
            {
                AlienGame.Audio.AudioManager.PlayUI("ui_click", 0.7f);
                onClick();
            });

            var label_ = Text("Label", bg.transform, label, fontSize, TextAnchor.MiddleCenter);
            // The label fills the button, inset 8 units on each side.
            label_.rectTransform.Stretch(8);

            // Gamepad selection feedback.
            bg.gameObject.AddComponent<SelectionFx>();
            return btn;
        }

        /// <summary>
        /// Shared palette used by callers, for example TitleCard's kicker and underline.
        /// </summary>
        public static readonly Color AlienGreen = new Color(0.45f, 1f, 0.45f);
        public static readonly Color AlienCyan = new Color(0.3f, 0.95f, 1f);
        public static readonly Color PanelDark = new Color(0.05f, 0.04f, 0.12f, 0.88f);
        public static readonly Color Warning = new Color(1f, 0.75f, 0.2f);
        public static readonly Color Danger = new Color(1f, 0.3f, 0.3f);
    }
}
