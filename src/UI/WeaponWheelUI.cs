/*
 * Builds a radial weapon selector on its own canvas and tracks which slot a virtual cursor points
 * at. Init creates one slot per entry of WeaponSystem.SlotOrder, laid out clockwise from the top,
 * and must run before Open, Close or Update, since they all use the canvas, group and slots it
 * creates. Open shows the canvas and preselects the current weapon. Each Update adds mouse and
 * right-stick motion to a clamped cursor, hovers the slot whose direction best matches it, and
 * refreshes scales, ring colours and the centre text. Close starts the fade-out and returns the
 * hovered slot's weapon, which is null when nothing or a locked slot is hovered.
 */
using System.Collections.Generic;
using AlienGame.Audio;
using AlienGame.Weapons;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace AlienGame.UI
{
    /// <summary>
    /// Weapon wheel: a circle of icon slots with a cursor that moves inside the ring.
    /// Open to show it; Close returns the hovered weapon to equip.
    /// </summary>
    public class WeaponWheelUI : MonoBehaviour
    {
        /// <summary>
        /// Per-slot state: the SlotOrder id, the weapon (null when system.Get found none, which the
        /// wheel treats as locked), its images, and a unit direction from the centre used both for
        /// placement and for hover matching.
        /// </summary>
        class Slot
        {
            public string id;
            public WeaponBase weapon;
            public Image bg;
            public Image ring;
            public Text icon;
            public Vector2 dir;
        }

        private WeaponSystem system;
        private Canvas canvas;
        private CanvasGroup group;
        private Text titleText;
        private Text descText;
        private Image pointer;
        private readonly List<Slot> slots = new List<Slot>();
        /// <summary>
        /// Cursor offset in wheel units, clamped to length 120; the pointer is drawn at 1.2 times
        /// this, so it reaches at most 144 from the centre.
        /// </summary>
        private Vector2 virtualCursor;
        /// <summary>
        /// Can point at a locked slot, whose weapon is null.
        /// </summary>
        private Slot hovered;
        /// <summary>
        /// Fade level from 0 (hidden) to 1 (shown), driven toward isOpen each frame.
        /// </summary>
        private float openAmount;
        private bool isOpen;

        public void Init(WeaponSystem ws)
        {
            system = ws;
            canvas = UIFactory.CreateCanvas("WeaponWheelCanvas", 50, transform);
            group = canvas.gameObject.AddComponent<CanvasGroup>();
            group.alpha = 0;
            // Starts invisible and never blocks raycasts, so the wheel does not catch clicks even
            // while shown.
            group.blocksRaycasts = false;

            // Dim backdrop.
            var dim = UIFactory.Image("Dim", canvas.transform, new Color(0.02f, 0, 0.08f, 0.45f));
            UIFactory.Stretch(dim.rectTransform);

            var wheel = UIFactory.Rect("Center", canvas.transform);
            UIFactory.Place(wheel, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(900, 900));
            var disc = UIFactory.Image("Disc", wheel, new Color(0.08f, 0.05f, 0.2f, 0.75f), UIFactory.RingSprite);
            UIFactory.Place(disc.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(760, 760));

            int count = WeaponSystem.SlotOrder.Length;
            float radius = 290f;
            for (int i = 0; i < count; i++)
            {
                // Angles step clockwise from 90 degrees; with 8 entries the step is 45, so slot 0
                // sits at the top and slot 2 at 0 degrees, on the right.
                float angle = 90f - i * (360f / count); // Start at top.
                Vector2 dir = new Vector2(Mathf.Cos(angle * Mathf.Deg2Rad), Mathf.Sin(angle * Mathf.Deg2Rad));
                string id = WeaponSystem.SlotOrder[i];
                WeaponBase w = system.Get(id);
                // Locked slots fall back to grey for their background and ring.
                Color c = w ? w.Color : new Color(0.35f, 0.35f, 0.4f);

                var slot = new Slot { id = id, weapon = w, dir = dir };
                slot.bg = UIFactory.Image("Slot_" + id, wheel, new Color(c.r * 0.25f, c.g * 0.25f, c.b * 0.25f, 0.95f), UIFactory.CircleSprite);
                // Each slot's centre sits 290 units from the wheel centre along its direction.
                UIFactory.Place(slot.bg.rectTransform, new Vector2(0.5f, 0.5f), dir * radius, new Vector2(150, 150));
                slot.ring = UIFactory.Image("Ring", slot.bg.transform, c, UIFactory.RingSprite);
                UIFactory.Stretch(slot.ring.rectTransform, -6f);

                // Unique artwork? Show it, with the glyph pulled smaller to frame it.
                Sprite art = Icons.Get(w ? id : "locked");
                // Locked slots look up the "locked" art instead; when it exists it is drawn at
                // 0.45 alpha and inset 30 instead of 14.
                if (art)
                {
                    var artImg = UIFactory.Image("IconImg", slot.bg.transform,
                        w ? Color.white : new Color(1, 1, 1, 0.45f), art);
                    artImg.preserveAspect = true;
                    UIFactory.Stretch(artImg.rectTransform, w ? 14f : 30f);
                    // An empty, clear text is still created so slot.icon is never null for the
                    // Stretch below.
                    slot.icon = UIFactory.Text("Icon", slot.bg.transform, "", 10, TextAnchor.MiddleCenter, Color.clear);
                }
                else
                {
                    slot.icon = UIFactory.Text("Icon", slot.bg.transform, w ? w.Icon : "?",
                        w ? 46 : 54, TextAnchor.MiddleCenter, w ? Color.white : new Color(1, 1, 1, 0.35f));
                    slot.icon.fontStyle = FontStyle.Bold;
                }
                UIFactory.Stretch(slot.icon.rectTransform);

                // Key number badge.
                if (w)
                {
                    var badge = UIFactory.Image("NumBadge", slot.bg.transform, new Color(0.08f, 0.06f, 0.15f, 0.95f), UIFactory.CircleSprite);
                    UIFactory.Place(badge.rectTransform, new Vector2(0.85f, 0.15f), Vector2.zero, new Vector2(40, 40), new Vector2(0.5f, 0.5f));
                    // The badge shows the weapon's 1-based position in system.Weapons, which need
                    // not match its SlotOrder index.
                    var num = UIFactory.Text("Num", badge.transform, (system.Weapons.IndexOf(w) + 1).ToString(), 24, TextAnchor.MiddleCenter, Color.white);
                    UIFactory.Stretch(num.rectTransform);
                }

                slots.Add(slot);
            }

            // Center info.
            titleText = UIFactory.Text("Title", wheel, "", 44, TextAnchor.MiddleCenter, Color.white);
            UIFactory.Place(titleText.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, 50), new Vector2(400, 60));
            titleText.fontStyle = FontStyle.Bold;
            descText = UIFactory.Text("Desc", wheel, "", 24, TextAnchor.UpperCenter, new Color(0.85f, 0.95f, 1f));
            UIFactory.Place(descText.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, 12), new Vector2(340, 160), new Vector2(0.5f, 1f));

            // Pointer — small glowing cursor inside the wheel.
            pointer = UIFactory.Image("Pointer", wheel, new Color(0.6f, 1f, 0.7f, 0.9f), UIFactory.CircleSprite);
            UIFactory.Place(pointer.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(22, 22));

            // Stays inactive until Open.
            canvas.gameObject.SetActive(false);
        }

        public void Open()
        {
            isOpen = true;
            // With no matching current weapon, the cursor stays centred and nothing is hovered.
            virtualCursor = Vector2.zero;
            hovered = null;
            canvas.gameObject.SetActive(true);
            foreach (var s in slots)
                if (s.weapon && s.weapon == system.Current)
                {
                    hovered = s;
                    // Puts the cursor 60 units out along that slot, past the 35-unit dead zone, so
                    // the next Update keeps the same slot hovered.
                    virtualCursor = s.dir * 60f;
                }
        }

        /// <summary>Close and return the weapon to equip (or null to keep current).</summary>
        public WeaponBase Close()
        {
            isOpen = false;
            var pick = hovered != null ? hovered.weapon : null;
            // The deny sound plays only for a hovered locked slot, not when nothing is hovered.
            if (pick == null && hovered != null)
                AudioManager.PlayUI("ui_deny", 0.4f);
            return pick;
        }

        private void Update()
        {
            // Animate visibility.
            openAmount = Mathf.MoveTowards(openAmount, isOpen ? 1f : 0f, Time.unscaledDeltaTime * 8f);
            group.alpha = openAmount;
            canvas.transform.localScale = Vector3.one;
            // Once fully faded out after Close, the canvas is deactivated.
            if (openAmount <= 0 && !isOpen)
            {
                if (canvas.gameObject.activeSelf) canvas.gameObject.SetActive(false);
                return;
            }
            // During the fade-out, input, hover and text stay frozen.
            if (!isOpen) return;

            // Virtual cursor: mouse motion + right stick.
            Vector2 mouse = Vector2.zero;
            if (Mouse.current != null) mouse += Mouse.current.delta.ReadValue();
            if (Gamepad.current != null) mouse += Gamepad.current.rightStick.ReadValue() * 25f;
            virtualCursor += mouse;
            // Clamped so the cursor cannot drift far beyond the ring; it is a sum of motion, not a
            // screen position.
            virtualCursor = Vector2.ClampMagnitude(virtualCursor, 120f);
            pointer.rectTransform.anchoredPosition = virtualCursor * 1.2f;

            // Hover = nearest slot to cursor direction (must be past a dead zone).
            Slot newHover = hovered;
            // Inside the 35-unit dead zone the previous hover is kept, not cleared.
            if (virtualCursor.magnitude > 35f)
            {
                // Starts below -1, the smallest dot product of unit vectors, so some slot is
                // always chosen; a cursor pointing right gives dot 1 for the right slot and 0 for
                // the top one.
                float best = -2f;
                Vector2 d = virtualCursor.normalized;
                foreach (var s in slots)
                {
                    float dot = Vector2.Dot(d, s.dir);
                    if (dot > best) { best = dot; newHover = s; }
                }
            }
            // The tick sound plays only when the hovered slot changes.
            if (newHover != hovered)
            {
                hovered = newHover;
                AudioManager.PlayUI("ui_tick", 0.35f);
            }

            foreach (var s in slots)
            {
                bool h = s == hovered;
                float target = h ? 1.22f : 1f;
                var rt = s.bg.rectTransform;
                // Eases each slot's scale toward 1.22 when hovered and 1 otherwise, frame-rate
                // scaled by unscaled delta time.
                rt.localScale = Vector3.one * Mathf.Lerp(rt.localScale.x, target, Time.unscaledDeltaTime * 14f);
                s.ring.color = s.weapon ? (h ? Color.white : s.weapon.Color) : new Color(0.4f, 0.4f, 0.45f, h ? 0.9f : 0.5f);
            }

            // With nothing hovered, the centre text keeps its last content, which is empty at
            // first.
            if (hovered != null)
            {
                if (hovered.weapon)
                {
                    titleText.text = hovered.weapon.DisplayName;
                    titleText.color = hovered.weapon.Color;
                    descText.text = hovered.weapon.Description;
                }
                else
                {
                    titleText.text = "LOCKED";
                    titleText.color = new Color(0.6f, 0.6f, 0.65f);
                    // Locked slots show different text depending on WeaponSystem.IsImplemented for
                    // the slot id.
                    descText.text = WeaponSystem.IsImplemented(hovered.id)
                        ? "Complete more missions to unlock."
                        : "Prototype in development at the mothership lab.";
                }
            }
        }
    }
}
