/*
 * Draws the multiplayer crew list, one row per teammate, from each NetPlayer's synced name, skin,
 * health and life values. Init must run first, since it builds the canvas and list that LateUpdate
 * uses. Each LateUpdate, ShouldShow decides visibility, then up to eight remote players get a row
 * from GetRow, which builds it on first use, and UpdateRow fills it. Leftover rows are hidden and
 * unbound. Rows cache what they last displayed, so text and colors change only when the synced
 * values change, and TryGetRow exposes a row's contents to other code.
 */
using AlienGame.Core;
using AlienGame.Missions;
using AlienGame.Net;
using AlienGame.Player;
using Unity.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace AlienGame.UI
{
    /// <summary>
    /// The crew panel: every teammate's name, a colored swatch (their suit), a health bar with a trailing ghost, and their state
    /// (DOWN / DEAD / SPECTATING). Live from NetPlayer's synced vars. Shown in multiplayer while you have control, are spectating or are dead;
    /// hidden with the HUD and once the mission has ended.
    /// </summary>
    public class TeamPanel : MonoBehaviour
    {
        /// <summary>
        /// One screen slot. The shown* fields hold what is currently displayed, and their start
        /// values are sentinels meant to differ from real data so the first UpdateRow writes
        /// everything.
        /// </summary>
        private class Row
        {
            public RectTransform root;
            public Image bg, swatch, barBack, barFill, barGhost;
            public Text name, state;
            public NetPlayer player;
            public Color shownSkin = new Color(-1, 0, 0, 0);
            public FixedString32Bytes shownName;
            public int shownState = -1;
            /// <summary>
            /// Displayed bar fractions (0..1), eased toward the health target rather than set
            /// directly.
            /// </summary>
            public float fill = 1f, ghost = 1f;
        }

        private const int MaxRows = 8;
        private const float RowH = 46f;
        private const float Width = 250f;

        /// <summary>
        /// Indexed by screen position, not by player, so a slot can hold a different teammate once
        /// players join or leave.
        /// </summary>
        private readonly Row[] rows = new Row[MaxRows];
        private PlayerController pc;
        private Canvas canvas;
        private RectTransform list;
        /// <summary>
        /// Number of rows filled this frame; rows at this index and above get hidden.
        /// </summary>
        private int used;

        public static TeamPanel Instance { get; private set; }

        void Awake() { Instance = this; }
        void OnDestroy() { if (Instance == this) Instance = null; }

        public void Init(PlayerController controller)
        {
            pc = controller;

            // Sort order 9; the raycaster is turned off so the panel never intercepts clicks.
            canvas = UIFactory.CreateCanvas("TeamPanelCanvas", 9, transform);
            var gr = canvas.GetComponent<GraphicRaycaster>();
            if (gr) gr.enabled = false;
            list = UIFactory.Rect("Crew", canvas.transform);
            // Anchored at right-middle with a top-right pivot, so rows stack downward starting 150
            // px above center and 28 px in from the right edge.
            UIFactory.Place(list, new Vector2(1f, 0.5f), new Vector2(-28f, 150f), new Vector2(Width, RowH), new Vector2(1f, 1f));

            canvas.enabled = false;
        }

        // rows are built lazily (first time that screen slot is used), so empty lobbies cost nothing

        private Row GetRow(int i)
        {
            if (rows[i] != null) return rows[i];
            var r = new Row();
            r.root = UIFactory.Rect("Mate", list);
            // Rows are spaced RowH + 6 = 52 px apart; for example, row 2 starts at y = -104.
            UIFactory.Place(r.root, new Vector2(0, 1), new Vector2(0, -i * (RowH + 6f)), new Vector2(Width, RowH), new Vector2(0, 1));

            r.bg = UIFactory.Image("Bg", r.root, new Color(0.04f, 0.03f, 0.1f, 0.62f), UIFactory.RoundSprite);
            UIFactory.Stretch(r.bg.rectTransform, 0f);
            r.bg.raycastTarget = false;

            r.swatch = UIFactory.Image("Skin", r.root, Color.white, UIFactory.CircleSprite, false);
            UIFactory.Place(r.swatch.rectTransform, new Vector2(0, 0.5f), new Vector2(10f, 0), new Vector2(26f, 26f), new Vector2(0, 0.5f));
            r.swatch.raycastTarget = false;

            r.name = UIFactory.Text("Name", r.root, "", 19, TextAnchor.MiddleLeft, Color.white);
            UIFactory.Place(r.name.rectTransform, new Vector2(0, 1), new Vector2(44f, -3f), new Vector2(198f, 22f), new Vector2(0, 1));
            r.name.fontStyle = FontStyle.Bold;
            r.name.raycastTarget = false;

            r.state = UIFactory.Text("State", r.root, "", 15, TextAnchor.MiddleRight, new Color(1f, 0.4f, 0.35f));
            UIFactory.Place(r.state.rectTransform, new Vector2(1, 1), new Vector2(-8f, -3f), new Vector2(120f, 22f), new Vector2(1, 1));
            r.state.fontStyle = FontStyle.Bold;
            r.state.raycastTarget = false;

            r.barBack = UIFactory.Image("BarBack", r.root, new Color(0, 0, 0, 0.55f), UIFactory.RoundSprite);
            UIFactory.Place(r.barBack.rectTransform, new Vector2(0, 0), new Vector2(44f, 7f), new Vector2(196f, 12f), new Vector2(0, 0));
            r.barBack.raycastTarget = false;
            r.barGhost = UIFactory.Image("Ghost", r.barBack.transform, new Color(1f, 0.85f, 0.85f, 0.7f), null, false);
            r.barGhost.rectTransform.anchorMin = Vector2.zero; r.barGhost.rectTransform.anchorMax = Vector2.one;
            r.barGhost.rectTransform.offsetMin = new Vector2(2f, 2f); r.barGhost.rectTransform.offsetMax = new Vector2(-2f, -2f);
            r.barGhost.raycastTarget = false;
            r.barFill = UIFactory.Image("Fill", r.barBack.transform, new Color(0.35f, 1f, 0.45f), null, false);
            r.barFill.rectTransform.anchorMin = Vector2.zero; r.barFill.rectTransform.anchorMax = Vector2.one;
            r.barFill.rectTransform.offsetMin = new Vector2(2f, 2f); r.barFill.rectTransform.offsetMax = new Vector2(-2f, -2f);
            r.barFill.raycastTarget = false;

            rows[i] = r;
            return r;
        }

        private bool ShouldShow()
        {
            // The HUD-hidden and mission-ended checks come before the focus, spectating and dead
            // checks, so they override them.
            if (!pc || !Net.Net.IsMultiplayer) return false;
            var hud = PlayerHUD.Instance;
            if (hud && hud.Hidden) return false;
            var mc = MissionController.Instance;
            if (mc && mc.Ended) return false;
            if (InputFocus.PlayerHasFocus || Spectator.Active) return true;
            var local = PlayerHealth.Local;
            return local && local.Dead; // dead: keep showing, so you can still see who's left up
        }

        void LateUpdate()
        {
            used = 0;
            var show = ShouldShow();

            if (show)
            {
                foreach (var p in Net.Net.Players)
                {
                    if (used >= MaxRows) break;
                    // Skips the local player (IsOwner) and entries that are missing or not
                    // spawned; any teammate past the eighth is dropped.
                    if (!p || !p.IsSpawned || p.IsOwner) continue;
                    UpdateRow(GetRow(used++), p);
                }
            }

            // The canvas also stays off when no teammate qualifies, for example when you are alone
            // in a session.
            show &= used > 0;
            if (canvas.enabled != show) canvas.enabled = show;
            // Rows beyond used are hidden and their player cleared, so TryGetRow cannot report a
            // player who has left.
            for (int i = used; i < MaxRows; i++)
                if (rows[i] != null && rows[i].root.gameObject.activeSelf)
                {
                    rows[i].root.gameObject.SetActive(false);
                    rows[i].player = null;
                }
        }

        private void UpdateRow(Row r, NetPlayer p)
        {
            if (!r.root.gameObject.activeSelf) r.root.gameObject.SetActive(true);

            // A different player now owns this slot: reset the caches and set both bars to full,
            // so the previous player's values don't animate into the new row.
            if (r.player != p)
            {
                r.player = p;
                r.shownName = default; r.shownSkin = new Color(-1, 0, 0, 0); r.shownState = -1;
                r.fill = r.ghost = 1f;
            }

            var skin = p.SkinColor.Value;
            // Name text and colors are rebuilt only when the skin or name changes.
            if (skin != r.shownSkin || !r.shownName.Equals(p.PlayerName.Value))
            {
                r.shownSkin = skin; r.shownName = p.PlayerName.Value;
                r.name.text = r.shownName.ToString();
                r.swatch.color = skin;
                // Name color is the skin blended 55% toward white; pure red (1,0,0) gives
                // (1,0.55,0.55).
                r.name.color = Color.Lerp(skin, Color.white, 0.55f);
            }

            var max = p.MaxHealth.Value;
            // A max health of 0.5 or below is treated as unknown, and the bar is hidden.
            bool hasHp = max > 0.5f;

            // state text + row tint
            int state = p.Life.Value == 2 ? 3 : (p.Downed.Value ? 1 : (p.Life.Value == 1 ? 2 : 0));
            // Life 2 maps to 3 (SPECTATING) ahead of Downed, which maps to 1 (DOWN), ahead of Life
            // 1, which maps to 2 (DEAD); anything else is 0 and shows no text.
            if (state != r.shownState)
            {
                r.shownState = state;
                r.state.text = state == 3 ? "SPECTATING" : (state == 2 ? "DEAD" : (state == 1 ? "DOWN" : ""));
                // Every non-zero state uses the reddish background.
                r.bg.color = state == 0 ? new Color(0.04f, 0.03f, 0.1f, 0.62f) : new Color(0.25f, 0.03f, 0.05f, 0.7f);
            }

            // health bar: fill trails the reported value, the ghost trails further behind
            float dt = Time.unscaledDeltaTime;
            // Alive with a known max gives health/max, clamped (30/120 = 0.25). Alive with an
            // unknown max gives 1. Any other state gives 0, so the bar drains.
            float target = hasHp && state == 0 ? Mathf.Clamp01(p.Health.Value / max) : (state == 0 ? 1f : 0f);
            // Unscaled time keeps the bar moving when the time scale changes. At 2.5 per second,
            // going from 1 to 0.25 takes 0.3 s.
            r.fill = Mathf.MoveTowards(r.fill, target, dt * 2.5f);
            // The ghost snaps up on a heal but drains at only 0.6 per second, so a 0.75 gap closes
            // in 1.25 s.
            r.ghost = r.ghost < r.fill ? r.fill : Mathf.MoveTowards(r.ghost, r.fill, dt * 0.6f);

            bool showBar = hasHp;
            // Showing or hiding the bar also moves the name and state text between -3 and -12 px.
            if (r.barBack.gameObject.activeSelf != showBar)
            {
                r.barBack.gameObject.SetActive(showBar);
                r.name.rectTransform.anchoredPosition = new Vector2(44f, showBar ? -3f : -12f);
                r.state.rectTransform.anchoredPosition = new Vector2(-8f, showBar ? -3f : -12f);
            }
            if (showBar)
            {
                // Width comes from anchorMax.x inside the 2 px inset, with a floor of 0.001
                // instead of 0.
                r.barFill.rectTransform.anchorMax = new Vector2(Mathf.Max(0.001f, r.fill), 1f);
                r.barGhost.rectTransform.anchorMax = new Vector2(Mathf.Max(0.001f, r.ghost), 1f);
                // Color thresholds use the eased fill, not raw health: red below 0.3, amber below
                // 0.6, otherwise green.
                r.barFill.color = r.fill < 0.3f ? new Color(1f, 0.35f, 0.3f) : (r.fill < 0.6f ? new Color(1f, 0.8f, 0.3f) : new Color(0.35f, 1f, 0.45f));
            }

            // a downed/dead/spectating crewmate's suit swatch dims a touch
            float mult = state == 0 ? 1f : 0.75f;
            r.swatch.color = new Color(skin.r * mult, skin.g * mult, skin.b * mult, 1f);
        }

        /// <summary>The health fraction (0..1, or -1 if unknown) and short state ("DOWN"/"DEAD"/"SPECTATING"/"") shown for this teammate.</summary>
        public bool TryGetRow(NetPlayer p, out float healthFraction, out string state)
        {
            // Defaults so that a false return leaves 0 and null.
            healthFraction = 0f; state = null;
            for (int i = 0; i < MaxRows; i++)
            {
                var r = rows[i];
                if (r != null && r.player == p && r.root.gameObject.activeSelf)
                {
                    var max = p.MaxHealth.Value;
                    // Read live from the synced values, not the eased bar; -1 when max is unknown.
                    healthFraction = max > 0.5f ? Mathf.Clamp01(p.Health.Value / max) : -1f;
                    state = r.state.text;
                    // A row can be found while the panel is hidden; then this returns false but
                    // the outputs are still filled.
                    return canvas.enabled;
                }
            }
            return false;
        }
    }
}
