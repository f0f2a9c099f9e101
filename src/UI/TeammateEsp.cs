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
    /// Teammate markers: for every other crew member, a diamond pip in their suit color over their head with their name and distance,
    /// or an edge arrow when they're off-screen or behind you (settings toggle). Markers fade with distance and show DOWN / DEAD / SPECTATING.
    /// While a teammate is hidden behind scenery, their avatar gets a see-through tint in their suit color. Self excluded.
    /// </summary>
    public class TeammateEsp : MonoBehaviour
    {
        private const int MaxSlots = 8;
        private const float Margin = 56f;

        private class Slot
        {
            public RectTransform root;
            public Image pip, arrow;
            public Text label, info;
            public CanvasGroup group;
            public NetPlayer player;
            public FixedString32Bytes name;
            /// <summary>
            /// r = -1 matches no real colour, so the first comparison forces the label, pip and
            /// arrow colours to be written.
            /// </summary>
            public Color skin = new Color(-1, 0, 0, 0);
            public int shownDist = -1;
            public int shownState = -1;
            public bool occluded;
            public float alpha;
            public float xray;       // our x-ray ghost intensity for this teammate (0..)
            public float nextRay;     // when to recast the two occlusion rays (a few times a second; not every frame for all crew)
        }

        /// <summary>
        /// A snapshot of one slot for other code. pos is in canvas units, measured from the
        /// bottom-left corner.
        /// </summary>
        public struct MarkerInfo
        {
            public NetPlayer player;
            public bool onScreen;
            public bool occluded;
            public float alpha;
            public float distance;
            public Vector2 pos;
            public string label;
        }

        private readonly Slot[] slots = new Slot[MaxSlots];
        private PlayerController pc;
        private Canvas canvas;
        private RectTransform canvasRect;
        private int used;
        private static readonly Color DownColor = new Color(1f, 0.38f, 0.32f);
        /// <summary>
        /// Shared "0m".."999m" strings, so a changing distance never builds a new string.
        /// </summary>
        private static string[] distStrings;

        public static TeammateEsp Instance { get; private set; }

        public static bool Enabled
        {
            // Markers count as on when there is no GameManager or no save loaded.
            get { var gm = GameManager.Instance; return !gm || gm.Save == null || gm.Save.settings.teammateMarkers; }
        }

        void Awake() { Instance = this; }
        void OnDestroy() { if (Instance == this) Instance = null; }

        public void Init(PlayerController controller)
        {
            pc = controller;

            canvas = UIFactory.CreateCanvas("TeammateEspCanvas", 9, transform);
            var gr = canvas.GetComponent<GraphicRaycaster>();
            if (gr) gr.enabled = false;
            canvasRect = canvas.GetComponent<RectTransform>();

            if (distStrings == null)
            {
                // 1000 entries; any distance that rounds to 999 or more shows "999m" through the
                // clamp below.
                distStrings = new string[1000];
                for (int i = 0; i < distStrings.Length; i++) distStrings[i] = i + "m";
            }

            canvas.enabled = false;
        }

        // markers are built lazily (first time that team slot is used), so the HUD costs nothing in quiet lobbies

        private Slot GetSlot(int i)
        {
            if (slots[i] != null) return slots[i];
            var s = new Slot();
            s.root = UIFactory.Rect("Teammate", canvas.transform);
            // Anchoring at bottom-left makes anchoredPosition equal to the canvas position that
            // posOnScreen is computed in.
            s.root.anchorMin = s.root.anchorMax = Vector2.zero;
            s.root.sizeDelta = new Vector2(10f, 10f);
            // The CanvasGroup fades the whole marker at once through s.alpha.
            s.group = s.root.gameObject.AddComponent<CanvasGroup>();
            s.group.blocksRaycasts = false;
            s.group.interactable = false;

            s.pip = UIFactory.Image("Pip", s.root, Color.white, UIFactory.RoundSprite);
            UIFactory.Place(s.pip.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(18f, 18f));
            s.pip.rectTransform.localRotation = Quaternion.Euler(0, 0, 45f); // a tiny diamond
            s.pip.raycastTarget = false;
            var core = UIFactory.Image("Core", s.pip.transform, new Color(0f, 0f, 0f, 0.55f), UIFactory.RoundSprite);
            UIFactory.Stretch(core.rectTransform, 5f);
            core.raycastTarget = false;

            s.arrow = UIFactory.Image("Arrow", s.root, Color.white, UIFactory.RoundSprite);
            UIFactory.Place(s.arrow.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(16f, 16f));
            s.arrow.raycastTarget = false;

            s.label = UIFactory.Text("Name", s.root, "", 21, TextAnchor.LowerCenter, Color.white);
            UIFactory.Place(s.label.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, 11f), new Vector2(320f, 26f), new Vector2(0.5f, 0));
            s.label.fontStyle = FontStyle.Bold;
            s.label.raycastTarget = false;
            s.label.gameObject.AddComponent<Outline>().effectColor = new Color(0f, 0f, 0f, 0.8f);

            s.info = UIFactory.Text("Info", s.root, "", 16, TextAnchor.LowerCenter, new Color(1f, 1f, 1f, 0.85f));
            UIFactory.Place(s.info.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, 35f), new Vector2(240f, 22f), new Vector2(0.5f, 0));
            s.info.raycastTarget = false;
            s.info.gameObject.AddComponent<Outline>().effectColor = new Color(0f, 0f, 0f, 0.8f);

            slots[i] = s;
            return s;
        }

        private bool ShouldShow()
        {
            if (!pc || !pc.mainCamera || !Net.Net.IsMultiplayer || !Enabled) return false;
            var hud = PlayerHUD.Instance;
            if (hud && hud.Hidden) return false;
            var mc = MissionController.Instance;
            if (mc && mc.Ended) return false;
            if (InputFocus.PlayerHasFocus || Spectator.Active) return true;
            var local = PlayerHealth.Local;
            return local && local.Dead; // dead: keep the markers so you can still see your friends
        }

        void LateUpdate()
        {
            var show = ShouldShow();
            if (canvas.enabled != show) canvas.enabled = show;
            used = 0;

            if (show) UpdateMarkers();

            // Slots not filled this frame are hidden and their x-ray tint is cleared. Once player
            // is null, later frames skip the Set call.
            for (int i = used; i < MaxSlots; i++)
            {
                var s = slots[i];
                if (s == null) continue;
                if (s.root.gameObject.activeSelf) s.root.gameObject.SetActive(false);
                // dont leave our x-ray ghost on someone after they leave/disconnect
                if (s.player && s.player.Avatar && s.player.Avatar.Xray) s.player.Avatar.Xray.Set(s.skin, 0f);
                s.player = null; s.xray = 0f;
            }
        }

        private void UpdateMarkers()
        {
            var cam = pc.mainCamera;
            var camPos = cam.transform.position;
            var size = canvasRect.sizeDelta;
            float dt = Time.unscaledDeltaTime;
            var specTarget = Spectator.Active && Spectator.Instance ? Spectator.Instance.Target : null;

            foreach (var p in Net.Net.Players)
            {
                if (used >= MaxSlots) break;
                if (!p || !p.IsSpawned || p.IsOwner) continue;
                var av = p.Avatar;
                // Players with no active avatar do not use up a slot.
                if (!av || !av.gameObject.activeInHierarchy) continue;

                var s = GetSlot(used++);
                if (s.player != p)
                {
                    if (s.player && s.player.Avatar && s.player.Avatar.Xray) s.player.Avatar.Xray.Set(s.skin, 0f); // who we were ghosting fades back
                    s.player = p;
                    s.shownDist = -1; s.shownState = -1;
                    s.alpha = 0f; s.xray = 0f; s.nextRay = 0f;
                    s.name = default;
                    s.skin = new Color(-1, 0, 0, 0);
                }
                if (!s.root.gameObject.activeSelf) s.root.gameObject.SetActive(true);

                var skin = p.SkinColor.Value;
                if (skin != s.skin || !s.name.Equals(p.PlayerName.Value))
                {
                    s.skin = skin; s.name = p.PlayerName.Value;
                    s.label.text = s.name.ToString();
                    var c = Color.Lerp(skin, Color.white, 0.35f);
                    s.label.color = c; s.pip.color = c; s.arrow.color = c;
                    s.shownState = -1;
                }

                var pos = p.transform.position;
                // The marker sits 2.65 above the player's root, but distance is measured to the
                // root itself.
                var head = pos + Vector3.up * 2.65f;
                float dist = Vector3.Distance(camPos, pos);

                // occlusion: recast a few times a second, not every frame for all crew
                // — "occluded" = sight blockers between us and both points up the body; triggers don't block.
                if (Time.unscaledTime >= s.nextRay)
                {
                    // used has already been incremented, so slot 0 waits 0.16s and slot 7 waits
                    // 0.23s. The differing intervals keep recasts spread out.
                    s.nextRay = Time.unscaledTime + 0.15f + used * 0.01f; // stagger so they don't all recast on the same frame
                    // A player counts as occluded only when both rays, at 1.1 and 1.75 up the
                    // body, are blocked. Seeing either point counts as visible.
                    s.occluded = Physics.Linecast(camPos, pos + Vector3.up * 1.1f, Layers.SightBlockers, QueryTriggerInteraction.Ignore)
                                 && Physics.Linecast(camPos, pos + Vector3.up * 1.75f, Layers.SightBlockers, QueryTriggerInteraction.Ignore);
                }
                bool occl = s.occluded;
                Vector3 sp = cam.WorldToScreenPoint(head);
                bool behind = sp.z < 0f;
                // Screen pixels are scaled to canvas units: on a 1920-pixel screen with a
                // 1280-wide canvas, x=960 maps to 640.
                Vector2 posOnScreen = new Vector2(sp.x / Screen.width * size.x, sp.y / Screen.height * size.y);
                if (behind) posOnScreen = new Vector2(size.x - posOnScreen.x, -size.y); // opposite edge: clamp pins it to where you turn

                // The marker goes to the edge when the player is behind you or within 56 units of
                // any border.
                bool edge = behind || posOnScreen.x < Margin || posOnScreen.x > size.x - Margin || posOnScreen.y < Margin || posOnScreen.y > size.y - Margin;
                if (edge)
                {
                    Vector2 c = size * 0.5f;
                    Vector2 d = posOnScreen - c;
                    if (d.sqrMagnitude < 1f) d = Vector2.down; // looking straight at someone: send the arrow to the bottom edge
                    // k shrinks d until it reaches the nearer inset border. On a 1920×1080 canvas
                    // with d=(2000,0), k=904/2000 and x lands at 1864.
                    float k = Mathf.Min(
                        (c.x - Margin) / Mathf.Max(Mathf.Abs(d.x), 0.001f),
                        (c.y - Margin) / Mathf.Max(Mathf.Abs(d.y), 0.001f));
                    posOnScreen = c + d * k;
                }

                bool down = p.IsDown;
                float target;
                if (p == specTarget) target = 0f;                           // you're already looking where they are
                else if (edge) target = dist < 4f ? 0.35f : 0.9f;           // off-screen: edge arrow, dimmer when they're right next to you
                else if (occl) target = 1f;                                 // behind cover: full marker so you can find them
                else target = Mathf.Lerp(0.12f, 0.95f, Mathf.InverseLerp(9f, 24f, dist)); // faint when close, fuller further away
                // A downed marker shows at least 0.75 unless it is hidden outright (the player you
                // are spectating).
                if (down && target > 0f) target = Mathf.Max(target, 0.75f);

                // Alpha fades 3 per second (0 to 1 in about 0.33s). A newly bound slot starts at 0
                // and fades in.
                s.alpha = Mathf.MoveTowards(s.alpha, target, dt * 3f);
                s.group.alpha = s.alpha;
                s.root.anchoredPosition = posOnScreen;
                // On screen, scale goes from 1.05 at 6m or less to 0.75 at 60m or more. Edge
                // arrows stay at 0.85.
                float scale = edge ? 0.85f : Mathf.Lerp(1.05f, 0.75f, Mathf.InverseLerp(6f, 60f, dist));
                s.root.localScale = new Vector3(scale, scale, 1f);
                s.pip.enabled = !edge;
                s.arrow.enabled = edge;
                if (edge)
                {
                    Vector2 dir = (posOnScreen - size * 0.5f).normalized;
                    // Subtracting 45° turns a corner of the square sprite to face along dir; the
                    // arrow then sits 14 units out from the marker centre.
                    s.arrow.rectTransform.localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg - 45f);
                    s.arrow.rectTransform.anchoredPosition = dir * 14f;
                }

                // The codes are 0 up, 1 down-or-dead and 2 spectating. They are only nonzero while
                // IsDown is set.
                int st = down ? (p.Life.Value == 2 ? 2 : 1) : 0;
                if (st != s.shownState)
                {
                    s.shownState = st;
                    s.info.text = st == 2 ? "SPECTATING" : (st == 1 ? (p.Downed.Value ? "DOWN" : "DEAD") : "");
                    s.info.color = st == 0 ? new Color(1f, 1f, 1f, 0.85f) : DownColor;
                    // Forces the distance text to be rewritten once the teammate is up again,
                    // since the status text replaced it.
                    s.shownDist = -1;
                }
                if (st == 0)
                {
                    int di = Mathf.Clamp(Mathf.RoundToInt(dist), 0, distStrings.Length - 1);
                    if (di != s.shownDist)
                    {
                        s.shownDist = di;
                        s.info.text = distStrings[di];
                    }
                }

                // see-through tint: while they're hidden behind scenery (and in front of you), fade in a silhouette in their suit color
                var xray = av.Xray;
                if (xray)
                {
                    // Tint only while occluded, in front of the camera and not the player you are
                    // spectating: 0.6 strength when up, 0.35 when down.
                    float wantXray = s.occluded && !behind && p != specTarget ? (down ? 0.35f : 0.6f) : 0f;
                    s.xray = Mathf.MoveTowards(s.xray, wantXray, dt * 3f);
                    // Set runs every frame, including at zero strength. A downed player's tint is
                    // half their suit colour, half DownColor.
                    xray.Set(down ? Color.Lerp(skin, DownColor, 0.5f) : skin, s.xray);
                }
            }
        }

        /// <summary>The current marker for a teammate. Returns false if they've got no marker.</summary>
        public bool TryGetMarker(NetPlayer p, out MarkerInfo info)
        {
            info = default;
            for (int i = 0; i < MaxSlots; i++)
            {
                var s = slots[i];
                if (s != null && s.player == p && s.root.gameObject.activeSelf)
                {
                    info.player = p;
                    // The pip only shows for a non-edge marker, so onScreen means the player is
                    // not shown at the edge.
                    info.onScreen = s.pip.enabled;
                    info.occluded = s.occluded;
                    info.alpha = s.alpha;
                    info.pos = s.root.anchoredPosition;
                    // Distance is recomputed live from the camera, not taken from the last update.
                    info.distance = pc && pc.mainCamera ? Vector3.Distance(pc.mainCamera.transform.position, p.transform.position) : 0f;
                    info.label = s.label.text + " " + s.info.text;
                    // If the canvas is hidden, the out values are still filled but the result is
                    // false.
                    return canvas.enabled;
                }
            }
            return false;
        }
    }
}
