/*
 * Shared building blocks for the quick puzzle minigames: per-frame input checks, small UI chores
 * and procedural art built only from UIFactory images. Line is the primitive most drawings reduce
 * to. Arrow, Alien and Human each make a centered root RectTransform and stack circles and lines
 * under it, so later children draw over earlier ones. Pips and SetPips work as a pair: the first
 * builds the strike dots and the second recolors them as strikes are used. QuickDirInput is the
 * one stateful piece, keeping a per-instance stick latch so each gamepad stick push yields one
 * direction.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.UI;

namespace AlienGame.Minigames
{
    /// <summary>Shared input/UI/art helpers for the fast puzzle games.</summary>
    public static class QuickKit
    {
        /// <summary>
        /// Shared feedback tints; QuickLaserBounce uses Good to light its receiver dish on a hit.
        /// </summary>
        public static readonly Color Good = new Color(0.45f, 1f, 0.55f);
        public static readonly Color Bad = new Color(1f, 0.35f, 0.35f);

        /// <summary>
        /// Unit steps in the same up, right, down, left order as Poll's codes and Arrow's dir, with
        /// +y as up.
        /// </summary>
        public static readonly Vector2Int[] Dirs =
        { new Vector2Int(0, 1), new Vector2Int(1, 0), new Vector2Int(0, -1), new Vector2Int(-1, 0) };

        public static bool ConfirmPressed()
        {
            // Either device may be absent, so each is null-checked before its buttons are read; a
            // press on any listed key or the gamepad south button counts only on the frame it goes
            // down.
            var kb = UnityEngine.InputSystem.Keyboard.current;
            var gp = UnityEngine.InputSystem.Gamepad.current;
            return (kb != null && (kb.spaceKey.wasPressedThisFrame || kb.enterKey.wasPressedThisFrame
                   || kb.numpadEnterKey.wasPressedThisFrame)) || (gp != null && gp.buttonSouth.wasPressedThisFrame);
        }

        /// <summary>Mouse keeps hover-highlighting forever; once keyboard/gamepad is the active
        /// method, drop selection so the last-hovered button doesn't wear a ghost focus box.</summary>
        public static void ClearSelectionOf(params Selectable[] buttons)
        {
            var es = UnityEngine.EventSystems.EventSystem.current;
            // Nothing to clear if no EventSystem exists or nothing is selected.
            if (es == null || es.currentSelectedGameObject == null) return;
            // Only clears when the current selection is one of the given buttons, so focus held by
            // some other control is left alone; null entries are skipped and the loop stops at the
            // first match.
            foreach (var s in buttons)
                if (s != null && es.currentSelectedGameObject == s.gameObject) { es.SetSelectedGameObject(null); return; }
        }

        /// <summary>Disabled buttons keep the same white chrome as armed ones.</summary>
        public static Button SolidWhenDisabled(Button b)
        {
            // ColorBlock is a struct, so the block must be copied, edited and assigned back for
            // the change to stick; returning b lets callers wrap a freshly built button inline.
            var c = b.colors; c.disabledColor = Color.white; b.colors = c; return b;
        }

        /// <summary>Updates the panel's built-in "Instructions" text.</summary>
        public static void SetInstructions(RectTransform panel, string text)
        {
            // Transform.Find with a plain name looks only at direct children, so the Instructions
            // text must sit right under the panel; a null panel or a missing child makes this a
            // no-op.
            var t = panel != null ? panel.Find("Instructions") : null;
            if (t != null) t.GetComponent<Text>().text = text;
        }

        /// <summary>Solve-attempt indicator: n red dots (strikes).</summary>
        public static Image[] Pips(RectTransform parent, int n, Vector2 pos, Image[] old)
        {
            // Destroys the previous set before building a new one, so callers pass their last
            // array back in to avoid stacking duplicate dots.
            if (old != null) foreach (var o in old) if (o) UnityEngine.Object.Destroy(o.gameObject);
            var pips = new Image[n];
            for (int i = 0; i < n; i++)
            {
                // Every pip starts dim (alpha 0.2); SetPips raises the ones in use to full alpha.
                pips[i] = UIFactory.Image("Strike" + i, parent, new Color(1f, 0.3f, 0.3f, 0.2f), UIFactory.CircleSprite);
                // Pips are spaced 36 px apart and centered on pos: for n = 4 the x offsets are (i
                // - 1.5) * 36, giving -54, -18, 18 and 54.
                UIFactory.Place(pips[i].rectTransform, new Vector2(0.5f, 0.5f),
                    pos + new Vector2((i - (n - 1) / 2f) * 36f, 0), new Vector2(24f, 24f));
            }
            return pips;
        }

        public static void SetPips(Image[] pips, int used)
        {
            if (pips == null) return;
            // The first used pips get full alpha and the rest stay dim; for 3 pips and used = 2,
            // pips 0 and 1 are solid and pip 2 is faint. Destroyed entries are skipped.
            for (int i = 0; i < pips.Length; i++)
                if (pips[i]) pips[i].color = new Color(1f, 0.3f, 0.3f, i < used ? 1f : 0.2f);
        }

        /// <summary>A line between two local points, built from a rotated rounded-rect image
        /// (UI has no line primitive worth using).</summary>
        public static Image Line(Transform parent, Vector2 a, Vector2 b, float width, Color color)
        {
            var img = UIFactory.Image("Line", parent, color, UIFactory.RoundSprite, raycast: true);
            // Raises the pixels-per-unit multiplier on the round sprite so thin lines keep short
            // rounded ends.
            img.pixelsPerUnitMultiplier = 4f;
            SetLine(img.rectTransform, a, b, width);
            return img;
        }

        public static void SetLine(RectTransform rt, Vector2 a, Vector2 b, float width)
        {
            // The line is one rectangle centered between a and b and turned to match their
            // direction; for a = (0,0), b = (30,40), width 6 it sits at (15,20), is 56 by 6, and
            // is rotated atan2(40,30), about 53.13 degrees.
            var d = b - a;
            // Center anchors and pivot make anchoredPosition the midpoint in the parent's local
            // space and make the rotation turn about that midpoint.
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = (a + b) * 0.5f;
            rt.sizeDelta = new Vector2(d.magnitude + width, width); // overlap so round caps meet
            rt.localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
        }

        public static Image Circle(Transform parent, Vector2 pos, Vector2 size, Color color, string name = "Circle")
        {
            var img = UIFactory.Image(name, parent, color, UIFactory.CircleSprite);
            UIFactory.Place(img.rectTransform, new Vector2(0.5f, 0.5f), pos, size);
            return img;
        }

        /// <summary>Arrow marker made of a shaft and two head strokes, rotated by dir.</summary>
        public static RectTransform Arrow(Transform parent, Vector2 pos, float size, int dir, Color color)
        {
            // Root is a size-by-size square, so all stroke coordinates below are fractions of size
            // around its center.
            var root = UIFactory.Place(UIFactory.Rect("Arrow", parent), new Vector2(0.5f, 0.5f), pos,
                new Vector2(size, size));
            // The arrow is drawn pointing up, and each dir step turns it 90 degrees clockwise: 0
            // up, 1 right, 2 down, 3 left, matching QuickDirInput codes.
            root.localRotation = Quaternion.Euler(0, 0, -90f * dir);
            // Stroke thickness is 16% of the arrow size.
            float t = size * 0.16f;
            Line(root, new Vector2(0, -size * 0.36f), new Vector2(0, size * 0.28f), t, color);       // shaft
            Line(root, new Vector2(0, size * 0.36f), new Vector2(-size * 0.26f, size * 0.1f), t, color); // head
            Line(root, new Vector2(0, size * 0.36f), new Vector2(size * 0.26f, size * 0.1f), t, color);
            return root;
        }

        public static void Recolor(RectTransform root, Color c)
        {
            // GetComponentsInChildren also returns the root's own Image if it has one, and by
            // default skips inactive children.
            foreach (var im in root.GetComponentsInChildren<Image>()) im.color = c;
        }

        /// <summary>
        /// Appearance settings read by Alien; eyes and eyeScale are normalized there rather than
        /// here.
        /// </summary>
        public struct AlienLook
        {
            public Color body;
            public int eyes;           // 1..3
            public bool antennae;
            public bool smile;
            public float eyeScale;     // <= 0 means default size
            public float tilt;
        }

        public static RectTransform Alien(Transform parent, Vector2 pos, float size, AlienLook look)
        {
            var root = UIFactory.Place(UIFactory.Rect("Alien", parent), new Vector2(0.5f, 0.5f), pos,
                new Vector2(size, size));
            // Tilt spins the whole figure, antennae and all, about its center.
            root.localRotation = Quaternion.Euler(0, 0, look.tilt);
            if (look.antennae)
            {
                // Antennae are drawn before the head so the head covers their bases. Multiplying a
                // Color by 0.85 also scales alpha, so the stalks are a darker, slightly more
                // transparent body color.
                Line(root, new Vector2(-size * 0.14f, size * 0.2f), new Vector2(-size * 0.26f, size * 0.44f), size * 0.05f, look.body * 0.85f);
                Line(root, new Vector2(size * 0.14f, size * 0.2f), new Vector2(size * 0.26f, size * 0.44f), size * 0.05f, look.body * 0.85f);
                Circle(root, new Vector2(-size * 0.26f, size * 0.44f), Vector2.one * size * 0.12f, new Color(1f, 0.9f, 0.3f));
                Circle(root, new Vector2(size * 0.26f, size * 0.44f), Vector2.one * size * 0.12f, new Color(1f, 0.9f, 0.3f));
            }
            var head = Circle(root, new Vector2(0, -size * 0.04f), new Vector2(size * 0.78f, size * 0.74f), look.body, "Head");
            // The chin shadow is the body color at 75% brightness with 35% alpha; it is a child of
            // the head, so its position is relative to the head's center.
            var shade = new Color(look.body.r * 0.75f, look.body.g * 0.75f, look.body.b * 0.75f);
            Circle(head.transform, new Vector2(0, -size * 0.2f), new Vector2(size * 0.5f, size * 0.12f), new Color(shade.r, shade.g, shade.b, 0.35f), "Chin");
            // Out-of-range eye counts are clamped, so 0 draws one eye and 5 draws three.
            int eyes = Mathf.Clamp(look.eyes, 1, 3);
            // A non-positive eyeScale means 1, and any scale is floored at 0.4 so eyes never
            // vanish.
            float es = Mathf.Max(0.4f, look.eyeScale > 0 ? look.eyeScale : 1f);
            for (int i = 0; i < eyes; i++)
            {
                // Eyes are spread evenly around center: with size 100 and two eyes x is -12 and
                // 12; with three eyes the spacing drops to 0.21 * size, giving -21, 0 and 21, and
                // the eyes shrink to 85%.
                float x = (i - (eyes - 1) / 2f) * size * (eyes == 3 ? 0.21f : 0.24f);
                var eye = Circle(root, new Vector2(x, size * 0.0f),
                    new Vector2(size * 0.17f, size * 0.24f) * es * (eyes == 3 ? 0.85f : 1f), new Color(0.05f, 0.05f, 0.08f), "Eye");
                // The glint is a child of the eye, so it sits up and right of the eye's center and
                // scales with es.
                Circle(eye.transform, new Vector2(size * 0.025f, size * 0.04f) * es, Vector2.one * size * 0.06f * es, Color.white, "Glint");
            }
            if (look.smile)
            {
                Line(root, new Vector2(-size * 0.11f, -size * 0.2f), new Vector2(0, -size * 0.25f), size * 0.045f, new Color(0.1f, 0.1f, 0.12f));
                Line(root, new Vector2(0, -size * 0.25f), new Vector2(size * 0.11f, -size * 0.2f), size * 0.045f, new Color(0.1f, 0.1f, 0.12f));
            }
            return root;
        }

        /// <summary>Tiny top-down human, optionally holding a camera.</summary>
        public static RectTransform Human(Transform parent, Vector2 pos, float size, bool camera, Color shirt)
        {
            var root = UIFactory.Place(UIFactory.Rect("Human", parent), new Vector2(0.5f, 0.5f), pos,
                new Vector2(size, size));
            // Sibling order sets draw order: body first, then head, then hair on top of the head's
            // crown.
            var body = UIFactory.Image("Body", root, shirt, UIFactory.RoundSprite, raycast: true);
            UIFactory.Place(body.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, -size * 0.36f),
                new Vector2(size * 0.7f, size * 0.32f));
            Circle(root, new Vector2(0, size * 0.06f), new Vector2(size * 0.5f, size * 0.56f), new Color(1f, 0.8f, 0.62f), "Head");
            var hair = UIFactory.Image("Hair", root, new Color(0.35f, 0.22f, 0.1f), UIFactory.RoundSprite, raycast: true);
            UIFactory.Place(hair.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, size * 0.3f),
                new Vector2(size * 0.5f, size * 0.16f));
            // With a camera, the camera body covers the face, so the eyes are drawn only in the
            // else branch.
            if (camera)
            {
                var cam = UIFactory.Image("Camera", root, new Color(0.2f, 0.2f, 0.24f), UIFactory.RoundSprite, raycast: true);
                cam.pixelsPerUnitMultiplier = 3f;
                UIFactory.Place(cam.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, size * 0.04f),
                    new Vector2(size * 0.62f, size * 0.32f));
                Circle(cam.transform, Vector2.zero, Vector2.one * size * 0.22f, new Color(0.45f, 0.75f, 1f), "Lens");
                Circle(cam.transform, new Vector2(size * 0.22f, size * 0.1f), Vector2.one * size * 0.08f, new Color(1f, 0.95f, 0.6f), "Flash");
            }
            else
            {
                Circle(root, new Vector2(-size * 0.1f, size * 0.08f), Vector2.one * size * 0.07f, new Color(0.1f, 0.1f, 0.1f), "Eye");
                Circle(root, new Vector2(size * 0.1f, size * 0.08f), Vector2.one * size * 0.07f, new Color(0.1f, 0.1f, 0.1f), "Eye");
            }
            return root;
        }

        /// <summary>
        /// In-place Fisher-Yates shuffle driven by UnityEngine.Random, so results follow that
        /// generator's global state.
        /// </summary>
        public static void Shuffle<T>(IList<T> list)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                // Range's integer upper bound is exclusive, so i + 1 lets j equal i and an element
                // may stay put.
                int j = UnityEngine.Random.Range(0, i + 1);
                var t = list[i]; list[i] = list[j]; list[j] = t;
            }
        }
    }

    /// <summary>Edge-triggered 4-way direction input (arrows/WASD/dpad) with stick debounce.</summary>
    public class QuickDirInput
    {
        /// <summary>
        /// Latched once the stick passes the fire threshold; cleared only when the stick returns
        /// near center.
        /// </summary>
        bool stickHeld;

        /// <summary>0 up, 1 right, 2 down, 3 left, -1 none.</summary>
        public int Poll()
        {
            // Keyboard is checked first and up beats right, down and left, so if several keys go
            // down on the same frame only one code is returned.
            var kb = UnityEngine.InputSystem.Keyboard.current;
            if (kb != null)
            {
                if (kb.upArrowKey.wasPressedThisFrame || kb.wKey.wasPressedThisFrame) return 0;
                if (kb.rightArrowKey.wasPressedThisFrame || kb.dKey.wasPressedThisFrame) return 1;
                if (kb.downArrowKey.wasPressedThisFrame || kb.sKey.wasPressedThisFrame) return 2;
                if (kb.leftArrowKey.wasPressedThisFrame || kb.aKey.wasPressedThisFrame) return 3;
            }
            var gp = UnityEngine.InputSystem.Gamepad.current;
            // With no gamepad connected, the stick latch is left unchanged.
            if (gp == null) return -1;
            if (gp.dpad.up.wasPressedThisFrame) return 0;
            if (gp.dpad.right.wasPressedThisFrame) return 1;
            if (gp.dpad.down.wasPressedThisFrame) return 2;
            if (gp.dpad.left.wasPressedThisFrame) return 3;
            var s = gp.leftStick.ReadValue();
            // Hysteresis: below 0.35 magnitude counts as released, and a new direction needs at
            // least 0.7, so a stick drifting between the two neither fires nor re-arms.
            if (s.magnitude < 0.35f) { stickHeld = false; return -1; }
            // One push fires once: while latched, even a full deflection returns -1 until the
            // stick falls back under 0.35.
            if (stickHeld || s.magnitude < 0.7f) return -1;
            stickHeld = true;
            // The dominant axis picks the direction, and exact diagonals fall to the vertical
            // axis; for stick (0.5, 0.6), magnitude about 0.78, the result is 0 (up).
            return Mathf.Abs(s.x) > Mathf.Abs(s.y) ? (s.x > 0 ? 1 : 3) : (s.y > 0 ? 0 : 2);
        }
    }
}
