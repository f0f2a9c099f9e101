/*
 * Draws the boss fight's screen overlay on its own canvas: a health bar with a lagging trail and
 * shield tint, a status line chosen from the boss stage, a health strip for whatever the camera
 * aims at, and pulsing ring markers over current targets. Create parents the HUD under the arena
 * and builds every widget once. After that, Update reads boss, arena and player state each frame
 * and only resizes, recolours, moves or toggles those widgets. Marker widgets are pooled and
 * reused, and the pool grows to the largest number of targets seen so far.
 */
using System.Collections.Generic;
using AlienGame.Core;
using AlienGame.Missions;
using AlienGame.Player;
using AlienGame.UI;
using AlienGame.Weapons;
using UnityEngine;
using UnityEngine.UI;

namespace AlienGame.Boss.Mower
{
    /// <summary>Boss health bar + per-stage goal text + “shoot this!” markers for the Mownarch 9000.</summary>
    public class MowerHUD : MonoBehaviour
    {
        /// <summary>
        /// Supplies the boss, valves and start time; assigned in Create before the first Update,
        /// which reads it every frame.
        /// </summary>
        MowerArena arena;
        Canvas canvas;
        Image bossFill, bossTrail, shieldTint, hoverBg, hoverFill;
        Text bossName, bossStatus, hoverName;

        /// <summary>
        /// Parenting under the arena ties the HUD's lifetime to the arena's.
        /// </summary>
        public static MowerHUD Create(MowerArena arena)
        {
            var go = new GameObject("MowerHUD");
            var hud = go.AddComponent<MowerHUD>();
            go.transform.SetParent(arena.transform, false);
            hud.arena = arena;
            hud.Build();
            return hud;
        }

        void Build()
        {
            canvas = UIFactory.CreateCanvas("MowerCanvas", 8, transform); // above the player HUD
            // The bar background is pinned to the top centre, 74 px down and 1000 by 36 px; the
            // three bars below are its children.
            var barBg = UIFactory.Image("BossBarBg", canvas.transform, new Color(0.04f, 0.06f, 0.03f, 0.88f),
                UIFactory.RoundSprite);
            UIFactory.Place(barBg.rectTransform, new Vector2(0.5f, 1f), new Vector2(0, -74), new Vector2(1000, 36),
                new Vector2(0.5f, 1f));
            barBg.raycastTarget = false;
            // Creation order sets draw order among siblings: the pale trail is drawn first, the
            // red fill over it, and the translucent shield tint on top of both.
            bossTrail = Bar(barBg.rectTransform, new Color(1f, 0.95f, 0.8f, 0.55f));
            bossFill = Bar(barBg.rectTransform, new Color(0.95f, 0.18f, 0.12f));
            shieldTint = Bar(barBg.rectTransform, new Color(0.35f, 0.75f, 1f, 0.5f));
            // dividers at the phase boundaries
            foreach (float f in new[] { 0.33f, 0.66f })
            {
                var notch = UIFactory.Image("Notch", barBg.rectTransform, new Color(1, 1, 1, 0.8f));
                // Anchors at x = f that span the full height, plus a 3 px width, give a thin
                // vertical line at 33% and 66% of the bar.
                notch.rectTransform.anchorMin = new Vector2(f, 0);
                notch.rectTransform.anchorMax = new Vector2(f, 1);
                notch.rectTransform.sizeDelta = new Vector2(3, 0);
                notch.rectTransform.anchoredPosition = Vector2.zero;
                notch.raycastTarget = false;
            }
            bossName = UIFactory.Text("BossName", canvas.transform, "MOWNARCH 9000  <size=18><color=#CFEFB8>SUPREME GROUNDSKEEPER OF GARDENIA</color></size>", 32,
                TextAnchor.LowerCenter, new Color(1f, 0.9f, 0.55f));
            bossName.fontStyle = FontStyle.Bold;
            UIFactory.Place(bossName.rectTransform, new Vector2(0.5f, 1f), new Vector2(0, -22), new Vector2(1000, 48),
                new Vector2(0.5f, 1f));
            // Starts empty and is rewritten from Status on every visible frame.
            bossStatus = UIFactory.Text("BossStatus", canvas.transform, "", 23, TextAnchor.UpperCenter, Color.white);
            UIFactory.Place(bossStatus.rectTransform, new Vector2(0.5f, 1f), new Vector2(0, -114), new Vector2(1300, 32),
                new Vector2(0.5f, 1f));

            // hover strip: sits right under the crosshair, only while aiming at something with a health display
            hoverBg = UIFactory.Image("HoverBg", canvas.transform, new Color(0.04f, 0.06f, 0.03f, 0.82f),
                UIFactory.RoundSprite);
            UIFactory.Place(hoverBg.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, -60), new Vector2(220, 16));
            hoverBg.raycastTarget = false;
            // Reuses Bar but with a 3 px inset, to fit the thinner 16 px strip.
            hoverFill = Bar(hoverBg.rectTransform, new Color(1f, 0.6f, 0.2f));
            hoverFill.rectTransform.offsetMin = new Vector2(3, 3);
            hoverFill.rectTransform.offsetMax = new Vector2(-3, -3);
            hoverName = UIFactory.Text("HoverName", canvas.transform, "", 18, TextAnchor.LowerCenter, Color.white);
            UIFactory.Place(hoverName.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, -38), new Vector2(420, 24));
        }

        /// <summary>
        /// Creates an image stretched over its parent with a 4 px inset on every side. Callers show
        /// a fraction by moving anchorMax.x, and the fixed offsets keep the inset at both ends.
        /// </summary>
        static Image Bar(RectTransform parent, Color c)
        {
            var img = UIFactory.Image("Fill", parent, c);
            img.rectTransform.anchorMin = Vector2.zero;
            img.rectTransform.anchorMax = Vector2.one;
            img.rectTransform.offsetMin = new Vector2(4, 4);
            img.rectTransform.offsetMax = new Vector2(-4, -4);
            img.raycastTarget = false;
            return img;
        }

        /// <summary>
        /// Pooled ring and label pairs. The pool only grows, and entries beyond the current target
        /// count are disabled rather than destroyed.
        /// </summary>
        readonly List<(Image img, Text txt)> markers = new List<(Image img, Text txt)>();

        // delayed bossFill that keeps trailing momentarily after a hit
        float trail = 1f;

        /// <summary>
        /// Reused every frame, so collecting targets allocates no new lists.
        /// </summary>
        readonly List<(Vector3 pos, string label)> markerPoints = new List<(Vector3 pos, string label)>();
        readonly List<MowerWeakPoint> weakPoints = new List<MowerWeakPoint>();
        /// <summary>
        /// The canvas shows only after the fight has started, while the mission has not ended, and
        /// while the player either has input focus or is dead, so other focus owners hide it.
        /// </summary>
        void Update()
        {
            var boss = arena ? arena.boss : null;
            var mission = MissionController.Instance;
            var pl = PlayerHealth.Local;
            canvas.enabled = arena && arena.StartedAt > 0f && !(mission && mission.Ended)
                             && (InputFocus.PlayerHasFocus || (pl && pl.Dead));
            if (!canvas.enabled || !boss) return;
            // Guards against a zero max health; the fraction sets the fill width through
            // anchorMax.
            float frac = boss.MaxHealth > 0 ? Mathf.Clamp01(boss.Health / boss.MaxHealth) : 0;
            bossFill.rectTransform.anchorMax = new Vector2(frac, 1);
            // the ghost bar drains toward the real value, faster after a big chunk was shot off
            trail = Mathf.MoveTowards(trail, frac, Time.deltaTime * (trail > frac + 0.05f ? 0.25f : 0.08f));
            // Example: a hit from 1.0 to 0.7 drains the trail at 0.25 per second down to 0.75,
            // which takes one second, then at 0.08 per second for the last 0.05, about 0.6 s. If
            // health rises above the trail, the trail jumps up at once instead of lagging.
            if (trail < frac) trail = frac;
            bossTrail.rectTransform.anchorMax = new Vector2(trail, 1);
            shieldTint.enabled = boss.Shielded;
            // gold flashing while stunned = open season for full damage
            bossFill.color = boss.Stunned
                ? Color.Lerp(new Color(0.95f, 0.18f, 0.12f), new Color(1f, 0.9f, 0.2f),
                    Mathf.PingPong(Time.time * 4f, 1f))
                : new Color(0.95f, 0.18f, 0.12f);
            bossStatus.text = Status(boss);
            // These run only while the canvas is visible and the boss exists; otherwise the hover
            // strip and markers keep their last state under the disabled canvas.
            UpdateHover();
            UpdateMarkers(boss);
        }

        /// <summary>
        /// Dead is checked first, so it wins over every stage. The stun prefix is added only in the
        /// three damage phases, and any stage not listed yields an empty line.
        /// </summary>
        string Status(MowerBoss b)
        {
            if (b.Dead) return "<color=#7CFF8A>DECOMMISSIONED!</color>";
            string stun = b.Stunned ? "<color=#FFE066>STUNNED - BONUS DAMAGE!</color>  " : "";
            switch (b.Stage)
            {
                case MowerStage.P1:
                    return stun + (b.GrilleOpen
                        ? "PHASE 1/3  -  <color=#FFB347>RADIATOR OPEN: BURN IT!</color>"
                        : "PHASE 1/3  -  wait for the radiator grille to open (it vents after attacks)");
                case MowerStage.Shield1:
                    // Counts valves that still exist and are alive; destroyed objects fail the
                    // Unity null check and are skipped.
                    int valvesLeft = 0;
                    foreach (var v in arena.valves) if (v && v.Alive) valvesLeft++;
                    return $"<color=#88DDFF>SPRINKLER DOME! Melt the WATER MAINS ({valvesLeft} left)</color>";
                case MowerStage.P2:
                    return stun + (b.GrilleOpen || b.Stunned
                        ? "PHASE 2/3  -  <color=#9CFF5A>TANKS GLOWING: burn them</color> (or the <color=#FFB347>RADIATOR</color>)!"
                        : "PHASE 2/3  -  its weed-killer tanks glow when it vents or sprays");
                case MowerStage.Shield2:
                    int wLeft = 0;
                    // Bits 0 to 3 of WheelMask are read as wheels still standing, so a mask of
                    // 0b1011 gives 3 left.
                    for (int i = 0; i < 4; i++) if ((b.WheelMask & (1 << i)) != 0) wLeft++;
                    return $"<color=#FFD24A>ARMOUR LOCKED! Blow out its WHEELS ({wLeft} left)</color>";
                case MowerStage.P3:
                    return stun + (b.Frenzy ? "<color=#FF5050>FRENZY!</color>  " : "PHASE 3/3  -  ") +
                           "<color=#FFB347>burn the exposed ENGINE</color>";
            }
            return "";
        }

        void UpdateHover()
        {
            // Casts a sphere of radius 0.25 up to 80 units along the camera's forward against the
            // aim layers, ignoring triggers. GetComponentInParent lets a hit on any child collider
            // find the owning health display.
            IHealthDisplay hover = null;
            var pc = PlayerController.Instance;
            var cam = pc ? pc.mainCamera : null;
            if (cam && Physics.SphereCast(cam.transform.position, 0.25f, cam.transform.forward, out var hit, 80f,
                    Layers.AimMask, QueryTriggerInteraction.Ignore))
                hover = hit.collider.GetComponentInParent<IHealthDisplay>();
            // Hidden when nothing is hit, when the hit has no health display, or when that display
            // turns ShowHealth off.
            bool show = hover is { ShowHealth: true };
            hoverBg.enabled = hoverFill.enabled = hoverName.enabled = show;
            if (!show) return;
            float f = Mathf.Clamp01(hover.HealthFraction);
            hoverFill.rectTransform.anchorMax = new Vector2(f, 1);
            // Ceiling rounding keeps any remaining health above 0%: a fraction of 0.004 reads 1%.
            hoverName.text = $"{hover.HealthName}  {Mathf.CeilToInt(f * 100)}%";
        }

        /// <summary>
        /// Gathers target points, namely exposed weak points on the boss's active children plus
        /// live water mains during the first shield stage, then lays pooled markers over their
        /// screen positions.
        /// </summary>
        void UpdateMarkers(MowerBoss b)
        {
            var pc = PlayerController.Instance;
            var cam = pc ? pc.mainCamera : null;
            var points = markerPoints;
            points.Clear();
            // With no camera or a dead boss the list stays empty, so every pooled marker is hidden
            // below and the camera is never dereferenced.
            if (cam && !b.Dead)
            {
                // This overload collects only active components and replaces the list's previous
                // contents.
                b.GetComponentsInChildren(false, weakPoints);
                foreach (var wp in weakPoints)
                    if (wp.Exposed)
                        points.Add((wp.AimPoint, wp.kind == MowerWeakPoint.Kind.Wheel ? "WHEEL" : "WEAK POINT"));
                if (b.Stage == MowerStage.Shield1) // show where each water main is
                    foreach (var v in arena.valves)
                        if (v && v.Alive)
                            points.Add((v.transform.position + Vector3.up * 3f, "WATER MAIN"));
            }

            // Grows the pool until there is one marker per point, each with a ring image and a
            // bold outlined label.
            while (markers.Count < points.Count)
            {
                var img = UIFactory.Image("Marker", canvas.transform, new Color(1, 0.85f, 0.2f, 0.9f),
                    UIFactory.RingSprite);
                img.raycastTarget = false;
                var txt = UIFactory.Text("MarkerLabel", canvas.transform, "", 19, TextAnchor.MiddleCenter,
                    new Color(1f, 0.92f, 0.35f));
                txt.fontStyle = FontStyle.Bold;
                var outline = txt.gameObject.AddComponent<Outline>();
                outline.effectColor = new Color(0, 0, 0, 0.85f);
                outline.effectDistance = new Vector2(1.5f, -1.5f);
                markers.Add((img, txt));
            }

            var rt = (RectTransform)canvas.transform;
            float pulse = 1f + Mathf.Sin(Time.time * 8f) * 0.15f;
            for (int i = 0; i < markers.Count; i++)
            {
                var (img, txt) = markers[i];
                bool show = i < points.Count;
                // Screen z is the distance in front of the camera; points behind it or within 0.5
                // units fail the check and are hidden.
                Vector3 sp = show ? cam.WorldToScreenPoint(points[i].pos) : Vector3.zero;
                show = show && sp.z > 0.5f;
                img.enabled = txt.enabled = show;
                if (!show) continue;
                // No camera is passed, so the screen point is mapped directly into the canvas
                // rectangle's local space.
                RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, sp, null, out var local);
                // The ring shrinks with distance: 900 / 10 gives 90 px at 10 units, 45 px at 20,
                // and the 34 px floor from about 26.5 units on. The pulse then scales it between
                // 0.85 and 1.15.
                float size = Mathf.Clamp(900f / sp.z, 34f, 90f) * pulse;
                img.rectTransform.anchorMin = img.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                img.rectTransform.sizeDelta = new Vector2(size, size);
                img.rectTransform.anchoredPosition = local;
                txt.text = points[i].label;
                txt.rectTransform.anchorMin = txt.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                txt.rectTransform.sizeDelta = new Vector2(220, 26);
                // The label sits above the ring, half the ring size plus 12 px up from its centre.
                txt.rectTransform.anchoredPosition = local + new Vector2(0, size * 0.5f + 12f);
            }
        }
    }
}
