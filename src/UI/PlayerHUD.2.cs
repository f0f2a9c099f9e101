/*
 * Builds the player's in-game overlay in code and refreshes it every frame from components found
 * on the player object. Init caches the player's energy, cloak, interactor, weapon system and
 * camera, calls Build to create the fixed widgets, and hooks SetWeapon to weapon changes. Update
 * then reads those components and global registries. It calls UpdateIndicators, which in turn runs
 * UpdateSpeech and UpdateWaypoints, to place pooled markers over NPCs and mission waypoints.
 * Toasts, objectives and the banner are pushed in from outside through ShowToast, SetObjectives
 * and SetBanner. Pooled widgets are created on demand and deactivated rather than destroyed when
 * fewer are needed.
 */
using System.Collections.Generic;
using System.Text;
using AlienGame.AI;
using AlienGame.Core;
using AlienGame.Player;
using AlienGame.Stealth;
using AlienGame.Weapons;
using UnityEngine;
using UnityEngine.UI;

namespace AlienGame.UI
{
    /// <summary>In-game overlay: crosshair, energy, stealth eye, cloak vignette,
    /// interaction prompts, NPC awareness indicators, weapon display, toasts.</summary>
    public class PlayerHUD : MonoBehaviour
    {
        /// <summary>
        /// Set in Init rather than on creation, so it stays null until Init runs. OnDestroy clears
        /// it only when this object still holds it, so destroying an older HUD does not unset a
        /// newer one.
        /// </summary>
        public static PlayerHUD Instance { get; private set; }

        /// <summary>
        /// First in, first out: Update shows one queued toast at a time, each for 2.6 unscaled
        /// seconds.
        /// </summary>
        private readonly Queue<string> toastQueue = new Queue<string>();
        /// <summary>
        /// One entry per NPC awareness marker shown in a frame. It only grows, and entries past the
        /// count used in a frame are hidden.
        /// </summary>
        private readonly List<(Image box, Image fill, Text glyph)> indicatorPool = new List<(Image, Image, Text)>();
        /// <summary>
        /// Stores the caller's list reference. Later edits to that list appear only when
        /// SetObjectives is called again, because only SetObjectives triggers a refresh.
        /// </summary>
        private List<ObjectiveView> objectives = new List<ObjectiveView>();

        private PlayerController pc;
        private PlayerEnergy energy;
        private Cloak cloak;
        private PlayerInteractor interactor;
        private WeaponSystem weapons;
        private Camera cam;

        private Canvas canvas;
        private Image crosshair, energyFill, energyBack, cloakOverlay, stealthEye;
        private Text aimHint, prompt, weaponName, toast, banner, objectivesText, energyLabel;
        private Image bannerBg, promptBg;
        private CanvasGroup toastGroup;
        /// <summary>
        /// Counts down from 2.6 in unscaled seconds, and a toast is on screen while it is positive.
        /// </summary>
        private float toastTimer;
        private RectTransform indicatorRoot;
        /// <summary>
        /// While true, Update returns at once, so every widget keeps its last values and queued
        /// toasts wait.
        /// </summary>
        private bool hidden;
        private Image weaponIcon, weaponIconBg;
        private Text wheelHint;
        /// <summary>
        /// Set to 1 on each weapon change and eased to 0 at 4 per second. This scales the icon
        /// background from 1.25 back to 1 over a quarter second.
        /// </summary>
        private float weaponPop;

        /// <summary>
        /// Must run before the HUD does anything: until pc is set, Update returns immediately.
        /// Energy, cloak and interactor may be missing and are null-checked where used.
        /// </summary>
        public void Init(PlayerController controller)
        {
            Instance = this;
            pc = controller;
            energy = pc.GetComponent<PlayerEnergy>();
            cloak = pc.GetComponent<Cloak>();
            interactor = pc.GetComponent<PlayerInteractor>();
            weapons = pc.GetComponent<WeaponSystem>();
            cam = pc.mainCamera;
            Build();
            // If no WeaponSystem is found here, Update keeps looking for one each frame and
            // subscribes once it appears.
            if (weapons != null) weapons.OnEquipped += SetWeapon;
            // Shows a weapon that was already equipped before the subscription was made.
            if (weapons != null && weapons.Current != null) SetWeapon(weapons.Current);
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Expects a non-null weapon. A null icon hides the image but keeps the tinted background.
        /// Example: weapon colour (1, 0.5, 0) gives a background of (0.3, 0.15, 0, 0.9).
        /// </summary>
        private void SetWeapon(WeaponBase w)
        {
            weaponName.text = w.DisplayName;
            weaponName.color = w.Color;
            var icon = Icons.Get(w.Id);
            weaponIcon.sprite = icon;
            weaponIcon.enabled = icon != null;
            weaponIconBg.color = new Color(w.Color.r * 0.3f, w.Color.g * 0.3f, w.Color.b * 0.3f, 0.9f);
            weaponPop = 1f;
        }

        // ------------------------------------------------------------ building

        private void Build()
        {
            // Every widget is a child of this canvas, so SetHidden can hide the whole HUD by
            // disabling it. Later siblings draw on top, which makes creation order the layering
            // order.
            canvas = UIFactory.CreateCanvas("HUDCanvas", 10, transform);
            var t = canvas.transform;

            // Created first so it sits beneath everything else. It starts fully transparent, and
            // Update fades its alpha.
            cloakOverlay = UIFactory.Image("CloakOverlay", t, new Color(0.3f, 0.8f, 1f, 0f));
            UIFactory.Stretch(cloakOverlay.rectTransform, 0f);

            // Parent for the pooled NPC markers, speech bubbles and waypoints, created early so
            // they draw under the crosshair, prompt and bars.
            indicatorRoot = UIFactory.Stretch(UIFactory.Rect("Indicators", t), 0f);

            // crosshair
            crosshair = UIFactory.Image("Crosshair", t, new Color(1, 1, 1, 0.85f), UIFactory.RingSprite);
            UIFactory.Place(crosshair.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(22, 22));
            var dot = UIFactory.Image("Dot", crosshair.transform, Color.white, UIFactory.CircleSprite);
            UIFactory.Place(dot.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(5, 5));

            aimHint = UIFactory.Text("AimHint", t, "", 24, TextAnchor.UpperCenter, new Color(0.8f, 1f, 0.85f));
            UIFactory.Place(aimHint.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, -26), new Vector2(500, 40), new Vector2(0.5f, 1f));

            // interaction prompt
            promptBg = UIFactory.Panel("PromptBg", t, new Color(0.05f, 0.04f, 0.12f, 0.8f));
            UIFactory.Place(promptBg.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, -110), new Vector2(520, 60));
            prompt = UIFactory.Text("Prompt", promptBg.transform, "", 28, TextAnchor.MiddleCenter);
            UIFactory.Stretch(prompt.rectTransform, 6f);

            // energy bar
            var barPanel = UIFactory.Panel("EnergyPanel", t);
            UIFactory.Place(barPanel.rectTransform, new Vector2(0, 0), new Vector2(40, 40), new Vector2(420, 96), new Vector2(0, 0));
            energyLabel = UIFactory.Text("EnergyLabel", barPanel.transform, "ENERGY", 20, TextAnchor.UpperLeft, new Color(0.7f, 1f, 0.75f));
            UIFactory.Place(energyLabel.rectTransform, new Vector2(0, 1), new Vector2(18, -8), new Vector2(200, 30), new Vector2(0, 1));
            energyBack = UIFactory.Image("EnergyBack", barPanel.transform, new Color(0, 0, 0, 0.5f), UIFactory.RoundSprite, true);
            UIFactory.Place(energyBack.rectTransform, new Vector2(0, 0), new Vector2(18, 16), new Vector2(384, 30), new Vector2(0, 0));
            energyFill = UIFactory.Image("EnergyFill", energyBack.transform, UIFactory.AlienGreen, UIFactory.RoundSprite, true);
            // The fill stretches over the full back with a 3-pixel inset. Update shrinks it from
            // the right by moving anchorMax.x, and the left pivot keeps its left edge fixed.
            energyFill.rectTransform.anchorMin = new Vector2(0f, 0f);
            energyFill.rectTransform.anchorMax = new Vector2(1f, 1f);
            energyFill.rectTransform.pivot = new Vector2(0f, 0.5f);
            energyFill.rectTransform.offsetMin = new Vector2(3f, 3f);
            energyFill.rectTransform.offsetMax = new Vector2(-3f, -3f);
            stealthEye = UIFactory.Image("StealthEye", barPanel.transform, Color.white, UIFactory.CircleSprite);
            UIFactory.Place(stealthEye.rectTransform, new Vector2(1f, 1f), new Vector2(-18, -10), new Vector2(26, 26), new Vector2(1f, 1f));

            // weapon name
            weaponName = UIFactory.Text("Weapon", t, "", 34, TextAnchor.LowerRight);
            UIFactory.Place(weaponName.rectTransform, new Vector2(1f, 0f), new Vector2(-170f, 70f), new Vector2(500, 50), new Vector2(1f, 0f));

            // weapon icon in bottom right
            weaponIconBg = UIFactory.Image("WeaponIconBg", t, new Color(0.1f, 0.1f, 0.2f, 0.9f), UIFactory.CircleSprite);
            UIFactory.Place(weaponIconBg.rectTransform, new Vector2(1f, 0f), new Vector2(-40f, 36f), new Vector2(116, 116), new Vector2(1f, 0f));
            weaponIcon = UIFactory.Image("WeaponIcon", weaponIconBg.transform, Color.white);
            weaponIcon.preserveAspect = true;
            UIFactory.Stretch(weaponIcon.rectTransform, 10f);
            weaponName.fontStyle = FontStyle.Bold;

            wheelHint = UIFactory.Text("WheelHint", t, "", 20, TextAnchor.LowerRight, new Color(1f, 1f, 1f, 0.75f));
            UIFactory.Place(wheelHint.rectTransform, new Vector2(1f, 0f), new Vector2(-170f, 40), new Vector2(500, 30), new Vector2(1f, 0f));

            // objectives
            objectivesText = UIFactory.Text("Objectives", t, "", 26, TextAnchor.UpperLeft);
            UIFactory.Place(objectivesText.rectTransform, new Vector2(0, 1), new Vector2(40, -36), new Vector2(620, 400), new Vector2(0, 1));

            // banner
            bannerBg = UIFactory.Panel("BannerBg", t, new Color(0.5f, 0.05f, 0.05f, 0.85f));
            UIFactory.Place(bannerBg.rectTransform, new Vector2(0.5f, 1f), new Vector2(0, -30), new Vector2(640, 64), new Vector2(0.5f, 1f));
            banner = UIFactory.Text("Banner", bannerBg.transform, "", 32, TextAnchor.MiddleCenter);
            UIFactory.Stretch(banner.rectTransform, 6f);
            banner.fontStyle = FontStyle.Bold;
            // Stays hidden until SetBanner receives non-empty text.
            bannerBg.gameObject.SetActive(false);

            // toast
            toast = UIFactory.Text("Toast", t, "", 36, TextAnchor.MiddleCenter, UIFactory.AlienGreen);
            UIFactory.Place(toast.rectTransform, new Vector2(0.5f, 0.72f), Vector2.zero, new Vector2(1200, 60));
            toast.fontStyle = FontStyle.Bold;
            // The CanvasGroup lets Update fade the toast in and out. Alpha starts at 0 so nothing
            // shows before the first toast.
            toastGroup = toast.gameObject.AddComponent<CanvasGroup>();
            toastGroup.alpha = 0f;
        }

        /// <summary>
        /// Duplicate texts are queued separately. Nothing appears until a later unhidden Update
        /// dequeues the text.
        /// </summary>
        public void ShowToast(string text) => toastQueue.Enqueue(text);

        public void SetObjectives(List<ObjectiveView> list)
        {
            objectives = list;
            RefreshObjectives();
        }

        /// <summary>
        /// Null or empty text hides the banner. When no colour is given it falls back to the same
        /// dark red that Build uses.
        /// </summary>
        public void SetBanner(string text, Color? color = null)
        {
            bool on = !string.IsNullOrEmpty(text);
            bannerBg.gameObject.SetActive(on);
            if (on)
            {
                banner.text = text;
                bannerBg.color = color ?? new Color(0.5f, 0.05f, 0.05f, 0.85f);
            }
        }

        /// <summary>
        /// Only the canvas is toggled. The setters still write into widgets while hidden, so those
        /// values show once the HUD is unhidden.
        /// </summary>
        public void SetHidden(bool hide)
        {
            hidden = hide;
            canvas.enabled = !hide;
        }

        /// <summary>
        /// Renders the list as rich text under a fixed header. Done takes precedence over failed
        /// when choosing the box. Example: a bonus objective "Find key", neither done nor failed,
        /// renders as "[  ] &lt;i&gt;&lt;color=#FFD866&gt;Bonus:&lt;/color&gt; Find key&lt;/i&gt;".
        /// </summary>
        private void RefreshObjectives()
        {
            var sb = new StringBuilder();
            sb.Append("<b><color=#7CFF8A>MISSION</color></b>\n");
            foreach (var o in objectives)
            {
                string box = o.done ? "<color=#7CFF8A>[X]</color>" : (o.failed ? "<color=#FF6666>[!]</color>" : "[  ]");
                string line = o.done ? $"<color=#A0A0A0>{o.text}</color>" : o.text;
                if (o.bonus) line = $"<i><color=#FFD866>Bonus:</color> {line}</i>";
                sb.Append($"{box} {line}\n");
            }

            objectivesText.text = sb.ToString();
        }

        private void Update()
        {
            if (hidden || pc == null) return;
            // Unscaled time keeps fades, pops and the toast timer moving while Time.timeScale is
            // slowed or zero. The sine pulses below use scaled Time.time instead.
            float dt = Time.unscaledDeltaTime;

            // Catches a WeaponSystem added after Init, subscribing once and syncing the display.
            if (weapons == null)
            {
                weapons = pc.GetComponent<WeaponSystem>();
                if (weapons != null)
                {
                    weapons.OnEquipped += SetWeapon;
                    if (weapons.Current != null) SetWeapon(weapons.Current);
                }
            }

            // Rebuilt every frame, so it reflects whatever glyphs InputHints returns at that
            // moment.
            wheelHint.text = $"{InputHints.Glyph(HintAction.Wheel)} Gadget wheel   {InputHints.Glyph(HintAction.Cloak)} Cloak   {InputHints.Glyph(HintAction.Crouch)} Sneak";

            weaponPop = Mathf.MoveTowards(weaponPop, 0f, dt * 4f);
            weaponIconBg.rectTransform.localScale = Vector3.one * (1f + weaponPop * 0.25f);
            // While the current weapon is not Ready, its icon alpha rises from 0.35 to 1 with
            // cooldown progress. Example: progress 0.5 gives alpha 0.675.
            bool cd = weapons != null && weapons.Current != null && !weapons.Current.Ready;
            weaponIcon.color = cd ? new Color(1, 1, 1, 0.35f + 0.65f * weapons.Current.CooldownProgress) : Color.white;

            // energy
            float norm = energy != null ? energy.Normalized : 1f;
            // A missing PlayerEnergy shows a full bar. The 0.02 floor keeps a sliver visible at
            // empty. Example: Normalized 0.5 sets anchorMax.x to 0.5, so the fill covers the left
            // half minus its insets.
            energyFill.rectTransform.anchorMax = new Vector2(Mathf.Max(0.02f, norm), 1f);
            // The bar flashes the danger colour for 0.4 seconds after a recorded failure.
            // Otherwise it is cyan while the cloak is active and green when it is not.
            bool flash = energy != null && Time.time - energy.LastFailTime < 0.4f;
            energyFill.color = flash ? UIFactory.Danger : (cloak != null && cloak.IsActive ? UIFactory.AlienCyan : UIFactory.AlienGreen);

            // stealth eye
            var target = StealthTarget.Player;
            // With no stealth target the eye reads as fully visible. Color.Lerp clamps the factor,
            // but the scale does not: it runs from 0.7 at visibility 0 to 1.2 at 1.
            float vis = target ? target.Visibility : 1f;
            stealthEye.color = Color.Lerp(new Color(0.3f, 0.9f, 0.4f), new Color(1f, 0.35f, 0.25f), vis);
            stealthEye.rectTransform.localScale = Vector3.one * (0.7f + vis * 0.5f);

            // cloak vignette
            float target2 = cloak != null && cloak.IsActive ? 0.12f + Mathf.Sin(Time.time * 3f) * 0.02f : 0f;
            var c = cloakOverlay.color;
            cloakOverlay.color = new Color(c.r, c.g, c.b, Mathf.MoveTowards(c.a, target2, dt));

            // aim hint & crosshair
            string hint = weapons != null && weapons.Current != null ? weapons.Current.AimHint : null;
            aimHint.text = hint ?? "";
            crosshair.color = hint != null ? weapons.Current.Color : new Color(1, 1, 1, 0.8f);
            crosshair.rectTransform.localScale = Vector3.one * (hint != null ? 1.3f : 1f);
            // An open wheel hides both the crosshair and the interaction prompt.
            bool wheel = weapons != null && weapons.WheelOpen;
            crosshair.enabled = !wheel;

            // prompt
            if (interactor != null && interactor.Current != null && !wheel)
            {
                promptBg.gameObject.SetActive(true);
                prompt.text = interactor.CurrentAvailable
                    ? $"{InputHints.Glyph(HintAction.Interact)} {interactor.CurrentPrompt}"
                    : $"<color=#888888>{interactor.CurrentPrompt}</color>";
            }
            else promptBg.gameObject.SetActive(false);

            // toast queue
            if (toastTimer > 0f)
            {
                toastTimer -= dt;
                toastGroup.alpha = Mathf.Clamp01(Mathf.Min(toastTimer, 2.6f - toastTimer) * 4f);
            }
            else if (toastQueue.Count > 0)
            {
                // A toast is dequeued only on the frame after the previous timer reaches zero, so
                // consecutive toasts are separated by a single frame.
                toast.text = toastQueue.Dequeue();
                toastTimer = 2.6f;
                // Plays once per toast, when it is dequeued.
                Audio.AudioManager.PlayUI("ui_toast", 0.5f);
            }
            else
            {
                toastGroup.alpha = 0f;
            }

            UpdateIndicators();
        }

        /// <summary>
        /// Caches each perception's brain lookup, including a null result, so GetComponent runs at
        /// most once per NPC. Entries are not removed in this class.
        /// </summary>
        private readonly Dictionary<NPCPerception, NPCBrain> brainCache = new Dictionary<NPCPerception, NPCBrain>();
        private readonly List<(Image box, Text text)> speechPool = new List<(Image, Text)>();

        /// <summary>
        /// Chooses one marker per NPC with the priority disabled, then alerted, then suspicious,
        /// and skips NPCs that are unaware with suspicion at or below 0.02. It also drives the
        /// speech and waypoint passes that share indicatorRoot.
        /// </summary>
        private void UpdateIndicators()
        {
            int used = 0;
            if (cam != null)
            {
                foreach (var p in NPCPerception.All)
                {
                    if (p == null || !p.isActiveAndEnabled) continue;

                    string glyph;
                    Color col;
                    float fill;
                    if (p.IsDisabled)
                    {
                        // A disabled NPC with no glyph gets no marker at all.
                        if (p.DisabledGlyph == null) continue;
                        glyph = p.DisabledGlyph;
                        col = p.DisabledColor;
                        fill = 1f;
                    }
                    else if (p.State == AwarenessState.Alerted)
                    {
                        glyph = "!"; col = UIFactory.Danger; fill = 1f;
                    }
                    else if (p.Suspicion > 0.02f || p.State != AwarenessState.Unaware)
                    {
                        glyph = "?"; col = UIFactory.Warning; fill = p.Suspicion;
                    }
                    else continue;

                    var world = p.HeadPosition + Vector3.up * 0.55f;
                    var sp = cam.WorldToScreenPoint(world);
                    bool behind = sp.z < 0f;
                    var canvasSize = canvas.GetComponent<RectTransform>().sizeDelta;
                    // Scales screen pixels to canvas units. Example: on a 1920-wide screen with a
                    // 1280-wide canvas, x 960 maps to 640.
                    var pos = new Vector2(sp.x / Screen.width * canvasSize.x, sp.y / Screen.height * canvasSize.y);
                    // For points behind the camera, x is mirrored and y is pushed below the
                    // canvas, so the clamp below pins the marker to the bottom edge.
                    if (behind) pos = new Vector2(canvasSize.x - pos.x, -100f);

                    float margin = 60f;
                    // Measured before clamping. Markers flagged off screen use a fixed 0.8 scale
                    // instead of one based on distance.
                    bool offScreen = behind || pos.x < margin || pos.x > canvasSize.x - margin || pos.y < margin || pos.y > canvasSize.y - margin;
                    pos.x = Mathf.Clamp(pos.x, margin, canvasSize.x - margin);
                    pos.y = Mathf.Clamp(pos.y, margin, canvasSize.y - margin);

                    if (used >= indicatorPool.Count) indicatorPool.Add(CreateIndicator());
                    var (box, fillImg, glyphText) = indicatorPool[used++];
                    box.gameObject.SetActive(true);
                    box.rectTransform.anchoredPosition = pos;
                    float dist = Vector3.Distance(cam.transform.position, world);
                    // Scale is 8 divided by distance, clamped to 0.55..1.25. Example: 4 units
                    // gives 1.25, 10 gives 0.8, and 20 gives 0.4, which clamps to 0.55.
                    float baseScale = offScreen ? 0.8f : Mathf.Clamp(8f / Mathf.Max(dist, 1f), 0.55f, 1.25f);

                    // Alerted NPCs get a pulsing icon so the alert reads instantly.
                    if (glyph == "!")
                    {
                        float punch = 1f + Mathf.Abs(Mathf.Sin(Time.time * 8f)) * 0.15f;
                        baseScale *= punch;
                    }
                    box.rectTransform.localScale = Vector3.one * baseScale;
                    fillImg.fillAmount = fill;
                    fillImg.color = col;
                    glyphText.text = glyph;
                    // A disabled NPC's glyph shows in its own colour with no fill. The "?" and "!"
                    // glyphs are white over a fill in the state colour.
                    glyphText.color = (glyph == "?" || glyph == "!") ? Color.white : col;
                    fillImg.enabled = glyph == "?" || glyph == "!";
                }
            }

            // Hides pool entries this frame did not use.
            for (int i = used; i < indicatorPool.Count; i++) indicatorPool[i].box.gameObject.SetActive(false);
            UpdateSpeech();
            UpdateWaypoints();
        }

        // ------------------------------------------------- objective waypoints

        private readonly List<(Image icon, Text label)> waypointPool = new List<(Image, Text)>();

        /// <summary>Diamond markers with label and distance over active mission
        /// objectives. Off-screen waypoints are clamped to the screen edge.</summary>
        private void UpdateWaypoints()
        {
            // Waypoints with Visibility at or below 0.01 are skipped. Otherwise Visibility acts as
            // the alpha of both the icon and its label.
            int used = 0;
            if (cam != null)
            {
                var canvasSize = canvas.GetComponent<RectTransform>().sizeDelta;
                foreach (var wp in Missions.MissionWaypoint.All)
                {
                    if (wp == null) continue;
                    float vis = wp.Visibility;
                    if (vis <= 0.01f) continue;

                    // The icon is drawn 2 units above the waypoint, but the distance shown is
                    // measured to its base.
                    var world = wp.transform.position + Vector3.up * 2.0f;
                    var sp = cam.WorldToScreenPoint(world);
                    bool behind = sp.z < 0f;
                    var pos = new Vector2(sp.x / Screen.width * canvasSize.x, sp.y / Screen.height * canvasSize.y);
                    // Behind the camera, x is mirrored and y set to 0, so the clamp pins the
                    // marker to the bottom band.
                    if (behind) pos = new Vector2(canvasSize.x - pos.x, 0f);

                    float margin = 80f;
                    pos.x = Mathf.Clamp(pos.x, margin, canvasSize.x - margin);
                    // The bottom limit is 120, higher than the 80 margin on the other edges.
                    pos.y = Mathf.Clamp(pos.y, 120f, canvasSize.y - margin);

                    if (used >= waypointPool.Count)
                    {
                        var icon = UIFactory.Image("Waypoint", indicatorRoot, Color.white, UIFactory.RoundSprite, true);
                        // Bottom-left anchors make anchoredPosition equal the canvas coordinates
                        // computed above.
                        icon.rectTransform.anchorMin = icon.rectTransform.anchorMax = Vector2.zero;
                        icon.rectTransform.sizeDelta = new Vector2(34, 34);
                        icon.rectTransform.localRotation = Quaternion.Euler(0, 0, 45); // diamond
                        var label = UIFactory.Text("WaypointLabel", indicatorRoot, "", 24, TextAnchor.UpperCenter, Color.white);
                        label.rectTransform.anchorMin = label.rectTransform.anchorMax = Vector2.zero;
                        label.rectTransform.sizeDelta = new Vector2(420, 60);
                        label.rectTransform.pivot = new Vector2(0.5f, 1f);
                        waypointPool.Add((icon, label));
                    }

                    var (wicon, wlabel) = waypointPool[used++];
                    float dist = Vector3.Distance(cam.transform.position, wp.transform.position);
                    wicon.gameObject.SetActive(true);
                    wlabel.gameObject.SetActive(true);

                    // Multiplies alpha by a value between 0.5 and 1 that oscillates with scaled
                    // time.
                    float bobble = 0.75f + Mathf.Sin(Time.time * 4f) * 0.25f;
                    wicon.color = new Color(wp.color.r, wp.color.g, wp.color.b, vis * bobble);
                    wicon.rectTransform.anchoredPosition = pos;
                    wlabel.rectTransform.anchoredPosition = pos + new Vector2(0f, -26f);
                    // Distance is rounded to a whole number. Example: 12.6 shows as "13m".
                    wlabel.text = $"<b>{wp.label}</b>\n{Mathf.RoundToInt(dist)}m";
                    wlabel.color = new Color(1, 1, 1, vis);
                }
            }

            for (int i = used; i < waypointPool.Count; i++)
            {
                waypointPool[i].icon.gameObject.SetActive(false);
                waypointPool[i].label.gameObject.SetActive(false);
            }
        }

        // --------------------------------------------------- environmental lines

        /// <summary>Speech bubbles above nearby NPCs; hidden beyond range, behind
        /// the camera, or when occluded at more than a short distance.</summary>
        private void UpdateSpeech()
        {
            // A bubble appears only for NPCs whose brain has non-empty Speech, that are within 22
            // units, and that are in front of the camera. Beyond 6 units, the line of sight must
            // also be clear of SightBlockers.
            int used = 0;
            if (cam != null)
            {
                var canvasSize = canvas.GetComponent<RectTransform>().sizeDelta;
                foreach (var p in NPCPerception.All)
                {
                    if (p == null || !p.isActiveAndEnabled) continue;
                    if (!brainCache.TryGetValue(p, out var brain))
                    {
                        brain = p.GetComponent<NPCBrain>();
                        brainCache[p] = brain;
                    }
                    if (brain == null || string.IsNullOrEmpty(brain.Speech)) continue;

                    var world = p.HeadPosition + Vector3.up * 0.95f;
                    float dist = Vector3.Distance(cam.transform.position, world);
                    if (dist > 22f) continue;
                    var sp = cam.WorldToScreenPoint(world);
                    if (sp.z < 0f) continue;
                    // Within 6 units the bubble shows even when something blocks the view.
                    if (dist > 6f && Physics.Linecast(cam.transform.position, world, Layers.SightBlockers, QueryTriggerInteraction.Ignore)) continue;

                    if (used >= speechPool.Count)
                    {
                        var box = UIFactory.Panel("Speech", indicatorRoot, new Color(1f, 1f, 1f, 0.92f));
                        box.rectTransform.anchorMin = box.rectTransform.anchorMax = Vector2.zero;
                        box.rectTransform.pivot = new Vector2(0.5f, 0f);
                        var txt = UIFactory.Text("Text", box.transform, "", 24, TextAnchor.MiddleCenter, new Color(0.1f, 0.08f, 0.15f));
                        // UIFactory gives every Text a drop shadow, which looks wrong on dark text.
                        Destroy(txt.GetComponent<Shadow>());
                        UIFactory.Stretch(txt.rectTransform, 10f);
                        speechPool.Add((box, txt));
                    }
                    var (sbox, stxt) = speechPool[used++];
                    sbox.gameObject.SetActive(true);
                    stxt.text = brain.Speech;
                    // Width is 13 per character plus 40, clamped to 120..520. Example: 20
                    // characters give 300, 5 give 105, which clamps to 120, and 40 give 560, which
                    // clamps to 520.
                    float w = Mathf.Clamp(brain.Speech.Length * 13f + 40f, 120f, 520f);
                    float h = brain.Speech.Length > 36 ? 84f : 50f; // two lines
                    sbox.rectTransform.sizeDelta = new Vector2(w, h);
                    // The bottom-centre pivot places the bubble above the projected head point.
                    // The position is not clamped to the screen.
                    sbox.rectTransform.anchoredPosition = new Vector2(sp.x / Screen.width * canvasSize.x, sp.y / Screen.height * canvasSize.y);
                    // Scale is 7 divided by distance, clamped to 0.6..1.1. Example: 10 units gives
                    // 0.7.
                    sbox.rectTransform.localScale = Vector3.one * Mathf.Clamp(7f / Mathf.Max(dist, 1f), 0.6f, 1.1f);

                    // All-caps lines with "!" get a warning tint.
                    bool shout = brain.Speech.ToUpper() == brain.Speech && brain.Speech.Contains("!");
                    sbox.color = shout ? new Color(1f, 0.85f, 0.8f, 0.95f) : new Color(1f, 1f, 1f, 0.92f);
                }
            }
            for (int i = used; i < speechPool.Count; i++) speechPool[i].box.gameObject.SetActive(false);
        }

        /// <summary>
        /// Builds one NPC marker: a dark circle, an inner circle filled upward from the bottom by
        /// fillAmount, and a bold glyph on top. Anchors at the bottom-left make anchoredPosition
        /// use canvas coordinates.
        /// </summary>
        private (Image, Image, Text) CreateIndicator()
        {
            var box = UIFactory.Image("Indicator", indicatorRoot, new Color(0, 0, 0, 0.55f), UIFactory.CircleSprite);
            box.rectTransform.anchorMin = box.rectTransform.anchorMax = Vector2.zero;
            box.rectTransform.sizeDelta = new Vector2(56, 56);
            var fill = UIFactory.Image("Fill", box.transform, UIFactory.Warning, UIFactory.CircleSprite);
            fill.type = Image.Type.Filled;
            fill.fillMethod = Image.FillMethod.Vertical;
            fill.fillOrigin = (int)Image.OriginVertical.Bottom;
            UIFactory.Stretch(fill.rectTransform, 4f);
            var glyph = UIFactory.Text("Glyph", box.transform, "?", 40, TextAnchor.MiddleCenter);
            UIFactory.Stretch(glyph.rectTransform, 0f);
            glyph.fontStyle = FontStyle.Bold;
            return (box, fill, glyph);
        }
    }

    /// <summary>
    /// Plain data for one objective line. When both done and failed are set, RefreshObjectives
    /// renders it as done.
    /// </summary>
    public class ObjectiveView
    {
        public string text;
        public bool done, failed, bonus;
    }
}
