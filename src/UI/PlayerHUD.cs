/*
 * Builds the player's heads-up display in code and refreshes it every frame. Init must be called
 * once with the player controller: it caches that object's energy, cloak, interactor and weapon
 * components and the camera, builds the whole canvas, and hooks weapon changes. Update reads those
 * components on unscaled time to drive the energy bar, stealth eye, cloak tint, ammo, aim hint,
 * interaction prompt and toast fade. It then runs the world-anchored markers in a fixed chain: NPC
 * awareness icons, speech bubbles, then mission waypoints. Each marker kind uses a pool that only
 * grows, and entries left unused in a frame are deactivated. Other code reaches the HUD through
 * Instance to push toasts, banners, objectives and visibility.
 */
using System.Collections.Generic;
using System.Text;
using AlienGame.AI;
using AlienGame.Player;
using AlienGame.Stealth;
using AlienGame.Weapons;
using UnityEngine;
using UnityEngine.UI;

namespace AlienGame.UI
{
    public class PlayerHUD : MonoBehaviour
    {
        /// <summary>
        /// Set in Init. OnDestroy clears it only while it still points at this HUD, so a newer HUD
        /// that registered later keeps its reference.
        /// </summary>
        public static PlayerHUD Instance { get; private set; }

        PlayerController pc;
        PlayerEnergy energy;
        Cloak cloak;
        PlayerInteractor interactor;
        WeaponSystem weapons;
        Camera cam;

        Canvas canvas;
        Image crosshair, energyFill, energyBack, cloakOverlay, stealthEye;
        Text aimHint, prompt, weaponName, toast, banner, objectivesText, energyLabel, ammoText;
        Image bannerBg, promptBg;
        CanvasGroup toastGroup;
        /// <summary>
        /// Counts down from ToastTime in Update. Any value above zero means a toast is active,
        /// which is also what CurrentToast reports.
        /// </summary>
        float toastTimer;
        /// <summary>
        /// True when a new toast replaced one that was still visible. The fade-in is then skipped
        /// and the new text appears at full alpha.
        /// </summary>
        bool toastSnap;
        const float ToastTime = 2.6f;

        RectTransform indicatorRoot;
        bool hidden;
        /// <summary>
        /// Awareness markers, one per NPC shown this frame. Entries are added by CreateIndicator
        /// when needed and are never destroyed, only deactivated.
        /// </summary>
        readonly List<(Image bg, Image fill, Text glyph)> indicatorPool = new List<(Image, Image, Text)>();

        /// <summary>
        /// Only read by RefreshObjectives. SetObjectives replaces the whole list reference.
        /// </summary>
        List<ObjectiveView> objectives = new List<ObjectiveView>();

        /// <summary>
        /// Components are fetched before Build, and Build must finish before SetWeapon, because
        /// SetWeapon writes to the weapon texts and images that Build creates. If the player has no
        /// WeaponSystem yet, Update keeps retrying the lookup and subscribes once it appears.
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

            if (weapons)
                weapons.OnEquipped += SetWeapon;
            // Applies the weapon that is already equipped, so the readout is filled in without
            // waiting for the next OnEquipped.
            if (weapons && weapons.Current) SetWeapon(weapons.Current);
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            // Unsubscribes so the weapon system no longer calls SetWeapon on a destroyed HUD.
            if (weapons) weapons.OnEquipped -= SetWeapon;
        }

        Image weaponIcon, weaponIconBg;
        Text wheelHint;
        /// <summary>
        /// Set to 1 on each equip and pulled back to 0 in Update at 4 per second. It scales the
        /// icon backdrop from 1.25 down to 1 over a quarter second.
        /// </summary>
        float weaponPop;

        void SetWeapon(Weapons.WeaponBase w)
        {
            // The icon is turned off when Icons.Get returns null, so a weapon with no sprite shows
            // no blank image. The backdrop is the weapon colour at 30% brightness, for example red
            // (1,0,0) gives (0.3,0,0,0.9).
            weaponName.text = w.DisplayName;
            weaponName.color = w.Color;
            var sprite = Icons.Get(w.Id);
            weaponIcon.sprite = sprite;
            weaponIcon.enabled = sprite != null;
            weaponIconBg.color = new Color(w.Color.r * 0.3f, w.Color.g * 0.3f, w.Color.b * 0.3f, 0.9f);
            weaponPop = 1f;
        }

        void Build()
        {
            // Elements are created back to front: later siblings draw over earlier ones. The
            // full-screen cloak tint therefore sits beneath everything, and the toast, created
            // last, sits on top.
            canvas = UIFactory.CreateCanvas("HUDCanvas", 10, transform);
            var root = canvas.transform;

            // Starts fully transparent. Update fades its alpha toward the cloak target.
            cloakOverlay = UIFactory.Image("CloakOverlay", root, new Color(0.3f, 0.8f, 1f, 0f));
            UIFactory.Stretch(cloakOverlay.rectTransform, 0);

            // Off-screen indicator lives directly under the canvas (entries are placed absolutely).
            indicatorRoot = UIFactory.Stretch(UIFactory.Rect("Indicators", root), 0);

            // Crosshair: a white dot inside a thin ring.
            crosshair = UIFactory.Image("Crosshair", root, new Color(1, 1, 1, 0.85f), UIFactory.RingSprite);
            // Crosshair ring at screen centre, 22 units across, with a 5-unit dot as its child.
            // Update recolours, rescales and hides it.
            UIFactory.Place(crosshair.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(22, 22));
            UIFactory.Place(UIFactory.Image("Dot", crosshair.transform, Color.white, UIFactory.CircleSprite).rectTransform,
                            new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(5, 5));

            // Aim hint, pale green, just below the crosshair.
            aimHint = UIFactory.Text("AimHint", root, "", 24, TextAnchor.UpperCenter, new Color(0.8f, 1f, 0.85f));
            UIFactory.Place(aimHint.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, -26), new Vector2(500, 40),
                            new Vector2(0.5f, 1));

            // Interaction prompt
            promptBg = UIFactory.Panel("PromptBg", root, new Color(0.05f, 0.04f, 0.12f, 0.8f));
            UIFactory.Place(promptBg.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, -110), new Vector2(520, 60));
            prompt = UIFactory.Text("Prompt", promptBg.transform, "", 28, TextAnchor.MiddleCenter, Color.white);
            UIFactory.Stretch(prompt.rectTransform, 6);

            // Energy bar (bottom left) — rounded so it matches the rest of the UI.
            Image energyPanel = UIFactory.Panel("EnergyPanel", root, null);
            UIFactory.Place(energyPanel.rectTransform, new Vector2(0, 0), new Vector2(40, 40), new Vector2(420, 96),
                            new Vector2(0, 0));
            energyLabel = UIFactory.Text("EnergyLabel", energyPanel.transform, "ENERGY", 20, TextAnchor.UpperLeft,
                                  new Color(0.7f, 1f, 0.75f));
            UIFactory.Place(energyLabel.rectTransform, new Vector2(0, 1), new Vector2(18, -8), new Vector2(200, 30),
                            new Vector2(0, 1));

            // The back strip and fill are raycast targets, unlike the icon backdrop, which passes
            // raycast: false.
            energyBack = UIFactory.Image("EnergyBack", energyPanel.transform, new Color(0, 0, 0, 0.5f), UIFactory.RoundSprite, raycast: true);
            UIFactory.Place(energyBack.rectTransform, new Vector2(0, 0), new Vector2(18, 16), new Vector2(384, 30),
                            new Vector2(0, 0));
            energyFill = UIFactory.Image("EnergyFill", energyBack.transform, UIFactory.AlienGreen, UIFactory.RoundSprite, raycast: true);
            // The fill stretches across the whole back strip with a 3-unit inset. Update moves
            // only anchorMax.x to the energy fraction, so the fill's width tracks energy from the
            // left edge.
            energyFill.rectTransform.anchorMin = new Vector2(0, 0);
            energyFill.rectTransform.anchorMax = new Vector2(1, 1);
            energyFill.rectTransform.pivot = new Vector2(0, 0.5f);
            energyFill.rectTransform.offsetMin = new Vector2(3, 3);
            energyFill.rectTransform.offsetMax = new Vector2(-3, -3);

            // Stealth eye
            stealthEye = UIFactory.Image("StealthEye", energyPanel.transform, Color.white, UIFactory.CircleSprite);
            UIFactory.Place(stealthEye.rectTransform, new Vector2(1, 1), new Vector2(-18, -10), new Vector2(26, 26),
                            new Vector2(1, 1));

            // Weapon readout — name, a bold right-aligned ammo count above it, and the wheel
            // hint below (so the number reads as the stat it is, not run-on text).
            weaponName = UIFactory.Text("Weapon", root, "", 34, TextAnchor.LowerRight, Color.white);
            UIFactory.Place(weaponName.rectTransform, new Vector2(1, 0), new Vector2(-170, 70), new Vector2(500, 50),
                            new Vector2(1, 0));

            // Weapon icon in circle at bottom right
            weaponIconBg = UIFactory.Image("WeaponIconBg", root, new Color(0.1f, 0.1f, 0.2f, 0.9f), UIFactory.CircleSprite, raycast: false);
            // Anchored at the bottom-right corner. Update scales this rect for the equip pop, and
            // its child icon scales with it.
            UIFactory.Place(weaponIconBg.rectTransform, new Vector2(1, 0), new Vector2(-40, 36), new Vector2(116, 116), new Vector2(1, 0));
            weaponIcon = UIFactory.Image("WeaponIcon", weaponIconBg.transform, Color.white);
            weaponIcon.preserveAspect = true;
            UIFactory.Stretch(weaponIcon.rectTransform, 10);

            weaponName.fontStyle = FontStyle.Bold;

            // Stays empty unless the current weapon is an EarthlingPistol. Update clears it for
            // other weapons.
            ammoText = UIFactory.Text("Ammo", root, "", 44, TextAnchor.LowerRight, Color.white);
            UIFactory.Place(ammoText.rectTransform, new Vector2(1, 0), new Vector2(-170, 118), new Vector2(500, 60),
                            new Vector2(1, 0));
            ammoText.fontStyle = FontStyle.Bold;

            // Filled by Update from input-hint glyphs, so the text follows whatever
            // InputHints.Glyph returns.
            wheelHint = UIFactory.Text("WheelHint", root, "", 20, TextAnchor.LowerRight, new Color(1, 1, 1, 0.75f));
            UIFactory.Place(wheelHint.rectTransform, new Vector2(1, 0), new Vector2(-170, 40), new Vector2(500, 30),
                            new Vector2(1, 0));

            // Objectives
            objectivesText = UIFactory.Text("Objectives", root, "", 26, TextAnchor.UpperLeft, Color.white);
            UIFactory.Place(objectivesText.rectTransform, new Vector2(0, 1), new Vector2(40, -36), new Vector2(620, 400),
                            new Vector2(0, 1));

            // Banner
            bannerBg = UIFactory.Panel("BannerBg", root, new Color(0.5f, 0.05f, 0.05f, 0.85f));
            UIFactory.Place(bannerBg.rectTransform, new Vector2(0.5f, 1), new Vector2(0, -30), new Vector2(640, 64),
                            new Vector2(0.5f, 1));
            banner = UIFactory.Text("Banner", bannerBg.transform, "", 32, TextAnchor.MiddleCenter, Color.white);
            UIFactory.Stretch(banner.rectTransform, 6);
            banner.fontStyle = FontStyle.Bold;
            // Hidden until SetBanner receives non-empty text.
            bannerBg.gameObject.SetActive(false);

            // Toast
            toast = UIFactory.Text("Toast", root, "", 36, TextAnchor.MiddleCenter, UIFactory.AlienGreen);
            UIFactory.Place(toast.rectTransform, new Vector2(0.5f, 0.72f), Vector2.zero, new Vector2(1200, 60));
            toast.fontStyle = FontStyle.Bold;
            // The toast fades through this group's alpha, not through the text colour. It starts
            // invisible until ShowToast arms the timer.
            toastGroup = toast.gameObject.AddComponent<CanvasGroup>();
            toastGroup.alpha = 0;
        }

        /// <summary>Show a temporary message.</summary>
        public void ShowToast(string text)
        {
            // Empty text is ignored, and so is any call made before Build has created the toast or
            // after it is gone. In those cases the timer and sound are left untouched.
            if (string.IsNullOrEmpty(text) || !toast) return;
            // Example: a second toast arrives 1 second into the first. The timer is at 1.6 and
            // alpha is 1, so snap is true and the new text shows at full alpha with no fade-in.
            // The timer then restarts at the full 2.6 seconds.
            toastSnap = toastTimer > 0f && toastGroup.alpha > 0.05f;
            toast.text = text;
            toastTimer = ToastTime;
            Audio.AudioManager.PlayUI("ui_toast", 0.5f);
        }

        /// <summary>
        /// Null when no toast is counting down, even if the text component still holds old text.
        /// </summary>
        public string CurrentToast => toastTimer > 0f && toast ? toast.text : null;

        /// <summary>Push the current objective list into the HUD.</summary>
        public void SetObjectives(List<ObjectiveView> list)
        {
            // The list is stored by reference, and RefreshObjectives runs only from here. Changes
            // made to the list afterwards appear only after the next SetObjectives call.
            objectives = list;
            RefreshObjectives();
        }

        public void SetBanner(string text, Color? color = null)
        {
            // Null or empty text hides the banner. Otherwise the text is set and the backdrop gets
            // the given colour, or the same dark red that Build uses.
            bool show = !string.IsNullOrEmpty(text);
            bannerBg.gameObject.SetActive(show);
            if (show)
            {
                banner.text = text;
                bannerBg.color = color ?? new Color(0.5f, 0.05f, 0.05f, 0.85f);
            }
        }

        public bool Hidden => hidden;

        public void SetHidden(bool hide)
        {
            hidden = hide;
            // Disabling the canvas hides every element at once. While hidden, Update returns
            // early, so the toast timer freezes and markers keep their last state until the HUD is
            // shown again.
            canvas.enabled = !hide;
        }

        /// <summary>
        /// Rebuilds the objectives block as Unity rich text under a green MISSION header. A done
        /// objective gets a green [X] and greyed text; failing that, a failed one gets a red [!];
        /// anything else gets an empty box. A bonus objective, whatever its state, is wrapped in
        /// italics with a yellow "Bonus:" prefix.
        /// </summary>
        void RefreshObjectives()
        {
            var sb = new StringBuilder();
            sb.Append("<b><color=#7CFF8A>MISSION</color></b>\n");
            foreach (var o in objectives)
            {
                string box = o.done ? "<color=#7CFF8A>[X]</color>" : o.failed ? "<color=#FF6666>[!]</color>" : "[  ]";
                string text = o.done ? $"<color=#A0A0A0>{o.text}</color>" : o.text;
                if (o.bonus) text = $"<i><color=#FFD866>Bonus:</color> {text}</i>";
                sb.Append(box + " " + text + "\n");
            }
            objectivesText.text = sb.ToString();
        }

        void Update()
        {
            // Nothing animates while hidden or before Init has set the controller.
            if (hidden || pc == null) return;
            // Unscaled time keeps the fades and the equip pop moving even when timeScale is
            // lowered or zero.
            float dt = Time.unscaledDeltaTime;

            if (weapons == null)
            {
                weapons = pc.GetComponent<WeaponSystem>();
                if (weapons)
                {
                    weapons.OnEquipped += SetWeapon;
                    if (weapons.Current) SetWeapon(weapons.Current);
                }
            }
            // The hint text is rebuilt every 15th frame rather than every frame. It is also
            // rebuilt on any frame where it is empty, such as the first, so it never starts blank.
            if (Time.frameCount % 15 == 0 || wheelHint.text.Length == 0)
                wheelHint.text = Core.InputHints.Glyph(Core.HintAction.Wheel) + " Gadget wheel   "
                               + Core.InputHints.Glyph(Core.HintAction.Cloak) + " Cloak   "
                               + Core.InputHints.Glyph(Core.HintAction.Crouch) + " Sneak";
            weaponPop = Mathf.MoveTowards(weaponPop, 0f, dt * 4f);
            weaponIconBg.rectTransform.localScale = Vector3.one * (1f + weaponPop * 0.25f);
            // While the current weapon is not Ready, the icon's alpha rises with CooldownProgress
            // from 0.35 to 1. For example, progress 0.5 gives 0.675.
            bool cooling = weapons && weapons.Current && !weapons.Current.Ready;
            weaponIcon.color = cooling ? new Color(1f, 1f, 1f, 0.35f + 0.65f * weapons.Current.CooldownProgress) : Color.white;

            // Energy
            float norm = energy ? energy.Normalized : 1f;
            // The minimum of 0.02 keeps a sliver of the bar visible at zero energy. With no
            // PlayerEnergy the bar reads full, and a norm of 0.5 fills the left half of the strip.
            energyFill.rectTransform.anchorMax = new Vector2(Mathf.Max(0.02f, norm), 1f);
            // The bar flashes the danger colour for 0.4 seconds after energy's LastFailTime.
            // Starved takes priority over the cyan cloak tint, which takes priority over the
            // default green.
            bool starved = energy && Time.time - energy.LastFailTime < 0.4f;
            energyFill.color = starved ? UIFactory.Danger : (cloak && cloak.IsActive ? UIFactory.AlienCyan : UIFactory.AlienGreen);

            // Stealth eye
            var self = StealthTarget.Player;
            // With no StealthTarget.Player, visibility counts as 1. At 0 the eye is green at scale
            // 0.7; at 1 it is red-orange at scale 1.2; 0.5 lands halfway in both colour and size.
            float vis = self ? self.Visibility : 1f;
            stealthEye.color = Color.Lerp(new Color(0.3f, 0.9f, 0.4f), new Color(1f, 0.35f, 0.25f), vis);
            stealthEye.rectTransform.localScale = Vector3.one * (0.7f + vis * 0.5f);

            // Cloak overlay
            float targetAlpha = cloak && cloak.IsActive ? 0.12f + Mathf.Sin(Time.time * 3f) * 0.02f : 0f;
            var c = cloakOverlay.color;
            cloakOverlay.color = new Color(c.r, c.g, c.b, Mathf.MoveTowards(c.a, targetAlpha, dt));

            // Weapon readout
            if (weapons && weapons.Current is Weapons.EarthlingPistol pistol)
            {
                // Integer division sets the low-ammo threshold. With MagSize 12, three rounds or
                // fewer turns the count amber. An empty magazine or a reload turns it red, and a
                // reload replaces the count with RELOADING....
                float urgency = pistol.Ammo <= pistol.MagSize / 4 ? 1f : 0f;
                ammoText.text = pistol.Reloading ? "<size=30>RELOADING...</size>"
                                                 : $"{pistol.Ammo}<size=26> / {pistol.MagSize}</size>";
                ammoText.color = pistol.Ammo == 0 || pistol.Reloading ? new Color(1f, 0.4f, 0.35f)
                                   : Color.Lerp(Color.white, new Color(1f, 0.75f, 0.3f), urgency);
            }
            else if (ammoText.text.Length > 0) ammoText.text = "";

            // A non-null aim hint tints the crosshair in the weapon colour and enlarges it to 1.3.
            // With no hint the crosshair is white at scale 1 and the hint text is empty.
            var aim = weapons && weapons.Current ? weapons.Current.AimHint : null;
            aimHint.text = aim ?? "";
            crosshair.color = aim != null ? weapons.Current.Color : new Color(1, 1, 1, 0.8f);
            crosshair.rectTransform.localScale = Vector3.one * (aim != null ? 1.3f : 1f);

            // Interaction prompt
            bool wheelOpen = weapons && weapons.WheelOpen;
            // The crosshair is hidden while the gadget wheel is open or Spectator is active. The
            // interaction prompt is also suppressed while the wheel is open.
            crosshair.enabled = !wheelOpen && !Spectator.Active;
            if (interactor && interactor.Current != null && !wheelOpen)
            {
                promptBg.gameObject.SetActive(true);
                // An available interaction shows the Interact glyph before the prompt. An
                // unavailable one shows the prompt alone in grey with no glyph.
                prompt.text = interactor.CurrentAvailable
                    ? Core.InputHints.Glyph(Core.HintAction.Interact) + " " + interactor.CurrentPrompt
                    : $"<color=#888888>{interactor.CurrentPrompt}</color>";
            }
            else
            {
                promptBg.gameObject.SetActive(false);
            }

            // Toast fade
            if (toastTimer > 0f)
            {
                toastTimer -= dt;
                // Fade-in and fade-out each take a quarter second, and the lower of the two wins.
                // For example, 0.1 seconds after a fresh toast the timer is 2.5, fade-in is 0.4
                // and fade-out is 10, so alpha is 0.4. A snapped toast starts at 1.
                float fadeIn = toastSnap ? 1f : (ToastTime - toastTimer) * 4f;
                toastGroup.alpha = Mathf.Clamp01(Mathf.Min(toastTimer * 4f, fadeIn));
            }
            else toastGroup.alpha = 0f;

            UpdateIndicators();
        }

        /// <summary>
        /// Places one awareness marker per active NPC that is disabled with a glyph, alerted, or
        /// suspicious; all other NPCs get none. Without a camera no markers are placed, and the
        /// whole pool is deactivated below.
        /// </summary>
        void UpdateIndicators()
        {
            int used = 0;
            if (cam)
            {
                foreach (var p in NPCPerception.All)
                {
                    if (!p || !p.isActiveAndEnabled) continue;
                    string glyph;
                    Color color;
                    float fill;
                    // The first match wins. Disabled NPCs show their own glyph, or nothing if
                    // DisabledGlyph is null. Alerted shows a red "!" with a full ring. Otherwise,
                    // suspicion above 0.02 or any non-Unaware state shows a "?" that fills with
                    // Suspicion.
                    if (p.IsDisabled)
                    {
                        if (p.DisabledGlyph == null) continue;
                        glyph = p.DisabledGlyph; color = p.DisabledColor; fill = 1f;
                    }
                    else if (p.State == AwarenessState.Alerted)
                    {
                        glyph = "!"; color = UIFactory.Danger; fill = 1f;
                    }
                    else if (p.Suspicion > 0.02f || p.State != AwarenessState.Unaware)
                    {
                        glyph = "?"; color = UIFactory.Warning; fill = p.Suspicion;
                    }
                    else continue;

                    Vector3 worldPt = p.HeadPosition + Vector3.up * 0.55f;
                    Vector3 sp = cam.WorldToScreenPoint(worldPt);
                    // A negative z means the point is behind the camera. X is mirrored and y is
                    // forced to -100, so after clamping the marker sits on the bottom margin, on
                    // the side the NPC lies toward.
                    bool behind = sp.z < 0;
                    var res = canvas.GetComponent<RectTransform>().sizeDelta;
                    // Screen pixels are converted to canvas units through the canvas rect's size.
                    // For example, x 960 on a 1920-pixel screen with a canvas 1600 wide gives 800.
                    Vector2 pos = new Vector2(sp.x / Screen.width * res.x, sp.y / Screen.height * res.y);
                    if (behind) pos = new Vector2(res.x - pos.x, -100);
                    float pad = 60;
                    // Off-screen status is decided before clamping. Clamping then pins the marker
                    // inside a 60-unit margin, and off-screen markers get a fixed scale.
                    bool clamped = behind || pos.x < pad || pos.x > res.x - pad || pos.y < pad || pos.y > res.y - pad;
                    pos.x = Mathf.Clamp(pos.x, pad, res.x - pad);
                    pos.y = Mathf.Clamp(pos.y, pad, res.y - pad);

                    // The pool grows only when this frame needs more entries than ever before.
                    if (used >= indicatorPool.Count) indicatorPool.Add(CreateIndicator());
                    var indEntry = indicatorPool[used++];
                    indEntry.bg.gameObject.SetActive(true);
                    indEntry.bg.rectTransform.anchoredPosition = pos;
                    float dist = Vector3.Distance(cam.transform.position, worldPt);
                    // On-screen scale is 8 divided by distance, kept between 0.55 and 1.25. At 4 m
                    // the raw value is 2 and clamps to 1.25, at 10 m it is 0.8, and at 20 m it
                    // clamps to 0.55. An alerted "!" then pulses up to 15% larger.
                    float scale = clamped ? 0.8f : Mathf.Clamp(8f / Mathf.Max(dist, 1f), 0.55f, 1.25f);
                    if (glyph == "!") scale *= 1f + Mathf.Abs(Mathf.Sin(Time.time * 8f)) * 0.15f;
                    indEntry.bg.rectTransform.localScale = Vector3.one * scale;
                    indEntry.fill.fillAmount = fill;
                    indEntry.fill.color = color;
                    indEntry.glyph.text = glyph;
                    // The filled ring appears only for "?" and "!", with white text over it. A
                    // disabled glyph draws in its own colour with no ring.
                    indEntry.glyph.color = glyph == "?" || glyph == "!" ? Color.white : color;
                    indEntry.fill.enabled = glyph == "?" || glyph == "!";
                }
            }
            // Leftover entries from busier frames are hidden. Speech bubbles and waypoints are
            // then updated in the same pass, both on the same indicator root.
            for (int i = used; i < indicatorPool.Count; i++) indicatorPool[i].bg.gameObject.SetActive(false);
            UpdateSpeech();
            UpdateWaypoints();
        }

        readonly List<(Image, Text)> waypointPool = new List<(Image, Text)>();

        (Image diamond, Text label) WaypointSlot(int i)
        {
            // Returns pool slot i, creating as many entries as needed to reach it. Each entry is a
            // round sprite rotated 45 degrees plus an outlined label whose top edge is its pivot,
            // both anchored at the canvas's bottom-left corner.
            while (waypointPool.Count <= i)
            {
                var d = UIFactory.Image("Waypoint", indicatorRoot, Color.white, UIFactory.RoundSprite, raycast: true);
                d.rectTransform.anchorMin = d.rectTransform.anchorMax = Vector2.zero;
                d.rectTransform.sizeDelta = new Vector2(34, 34);
                d.rectTransform.localRotation = Quaternion.Euler(0, 0, 45);
                var t = UIFactory.Text("WaypointLabel", indicatorRoot, "", 24, TextAnchor.UpperCenter, Color.white);
                t.rectTransform.anchorMin = t.rectTransform.anchorMax = Vector2.zero;
                t.rectTransform.sizeDelta = new Vector2(460, 64);
                t.rectTransform.pivot = new Vector2(0.5f, 1f);
                t.gameObject.AddComponent<Outline>().effectColor = new Color(0, 0, 0, 0.75f);
                waypointPool.Add((d, t));
            }
            return waypointPool[i];
        }

        void UpdateWaypoints()
        {
            // One counter serves both guides and fixed waypoints, so the two kinds share a single
            // pool and leftover slots are hidden once at the end.
            int used = 0;
            // Ensure runs before Enabled is read. When guides are disabled, neither loop runs and
            // every slot is hidden.
            Missions.MissionGuides.Ensure();
            bool guides = Missions.MissionGuides.Enabled;
            if (cam && guides)
            {
                var res = canvas.GetComponent<RectTransform>().sizeDelta;
                const float pad = 70;
                // The larger bottom margin keeps guide markers above the bottom-corner HUD panels.
                const float bottomPad = 110;

                foreach (var g in Missions.MissionGuides.Current)
                {
                    var guide = g;
                    Vector3 sp = cam.WorldToScreenPoint(guide.position + Vector3.up * 2.9f);
                    bool behind = sp.z < 0;
                    Vector2 pos = new Vector2(sp.x / Screen.width * res.x, sp.y / Screen.height * res.y);
                    // A target behind the camera has its x mirrored and y set to 0, which the
                    // clamp lifts to the 110-unit bottom margin.
                    if (behind) pos = new Vector2(res.x - pos.x, 0);
                    bool clamped = behind || pos.x < pad || pos.x > res.x - pad || pos.y < bottomPad || pos.y > res.y - pad;
                    pos.x = Mathf.Clamp(pos.x, pad, res.x - pad);
                    pos.y = Mathf.Clamp(pos.y, bottomPad, res.y - pad);
                    // Guides that AlphaAt fades to 0.01 or below are skipped before a slot is
                    // taken, so they use no pool entry.
                    float alpha = Missions.MissionGuides.AlphaAt(guide.position);
                    if (alpha <= 0.01f) continue;
                    var (diamond, text) = WaypointSlot(used++);
                    float dist = Vector3.Distance(cam.transform.position, guide.position);
                    // Diamond alpha pulses between 0.6 and 1.0 of the guide's alpha. Bonus guides
                    // get a smaller diamond and smaller text.
                    float pulse = (0.8f + Mathf.Sin(Time.time * 4f) * 0.2f) * alpha;
                    diamond.gameObject.SetActive(true); text.gameObject.SetActive(true);
                    diamond.color = new Color(guide.color.r, guide.color.g, guide.color.b, pulse);
                    float size = guide.bonus ? 22 : 28;
                    diamond.rectTransform.sizeDelta = new Vector2(size, size);
                    diamond.rectTransform.anchoredPosition = pos;
                    // Off-screen markers become arrows pointing the way.
                    Vector2 dir = (pos - res * 0.5f).normalized;
                    diamond.rectTransform.localRotation = clamped
                        ? Quaternion.Euler(0, 0, Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg - 45f)
                        : Quaternion.Euler(0, 0, 45);
                    text.rectTransform.anchoredPosition = pos + new Vector2(0, -22f);
                    text.fontSize = guide.bonus ? 19 : 22;
                    text.text = $"<b>{guide.label}</b>\n{Mathf.RoundToInt(dist)}m";
                    // The label is the guide colour blended 35% of the way from white. For
                    // example, a red (1,0,0) guide gives (1,0.65,0.65), at 95% of the guide's
                    // alpha.
                    text.color = new Color(Mathf.Lerp(1f, guide.color.r, 0.35f), Mathf.Lerp(1f, guide.color.g, 0.35f), Mathf.Lerp(1f, guide.color.b, 0.35f), 0.95f * alpha);
                }

                // Fixed mission sites get a plain, fixed-size marker.
                foreach (var wp in Missions.MissionWaypoint.All)
                {
                    // Fixed waypoints are skipped when null or when Visibility is 0.01 or below.
                    // They use their own 80/120 margins and are never rotated into arrows.
                    if (!wp) continue;
                    float alpha = wp.Visibility;
                    if (alpha <= 0.01f) continue;
                    Vector3 worldPt = wp.transform.position + Vector3.up * 2f;
                    Vector3 sp = cam.WorldToScreenPoint(worldPt);
                    bool behind = sp.z < 0;
                    Vector2 pos = new Vector2(sp.x / Screen.width * res.x, sp.y / Screen.height * res.y);
                    if (behind) pos = new Vector2(res.x - pos.x, 0);
                    pos.x = Mathf.Clamp(pos.x, 80f, res.x - 80f);
                    pos.y = Mathf.Clamp(pos.y, 120f, res.y - 80f);
                    var (diamond, text) = WaypointSlot(used++);
                    // Size, rotation and font are reset on every use, because the same slot may
                    // have held a rotated, resized guide marker on an earlier frame.
                    diamond.rectTransform.sizeDelta = new Vector2(34, 34);
                    diamond.rectTransform.localRotation = Quaternion.Euler(0, 0, 45);
                    text.fontSize = 24;
                    float dist = Vector3.Distance(cam.transform.position, wp.transform.position);
                    diamond.gameObject.SetActive(true); text.gameObject.SetActive(true);
                    // Alpha pulses between 0.5 and 1.0 of the waypoint's Visibility. The label is
                    // plain white at that visibility.
                    diamond.color = new Color(wp.color.r, wp.color.g, wp.color.b, alpha * (0.75f + Mathf.Sin(Time.time * 4f) * 0.25f));
                    diamond.rectTransform.anchoredPosition = pos;
                    text.rectTransform.anchoredPosition = pos + new Vector2(0, -26f);
                    text.text = $"<b>{wp.label}</b>\n{Mathf.RoundToInt(dist)}m";
                    text.color = new Color(1f, 1f, 1f, alpha);
                }
            }
            // Slots not claimed by either loop this frame are hidden, both the diamond and its
            // label.
            for (int i = used; i < waypointPool.Count; i++)
            {
                waypointPool[i].Item1.gameObject.SetActive(false);
                waypointPool[i].Item2.gameObject.SetActive(false);
            }
        }

        readonly List<(Image bg, Text text)> speechPool = new List<(Image, Text)>();
        /// <summary>
        /// Remembers each perception's NPCBrain lookup, including a missing one, so GetComponent
        /// runs once per NPC rather than every frame.
        /// </summary>
        readonly Dictionary<NPCPerception, NPCBrain> brainCache = new Dictionary<NPCPerception, NPCBrain>();

        void UpdateSpeech()
        {
            // Draws a speech bubble above each NPC whose brain has non-empty Speech. The NPC must
            // be within 22 m, in front of the camera, and, beyond 6 m, not hidden behind a sight
            // blocker.
            int used = 0;
            if (cam)
            {
                var res = canvas.GetComponent<RectTransform>().sizeDelta;
                foreach (var p in NPCPerception.All)
                {
                    if (!p || !p.isActiveAndEnabled) continue;
                    if (!brainCache.TryGetValue(p, out var brain))
                    {
                        brain = p.GetComponent<NPCBrain>();
                        brainCache[p] = brain;
                    }
                    if (!brain || string.IsNullOrEmpty(brain.Speech)) continue;

                    Vector3 worldPt = p.HeadPosition + Vector3.up * 0.95f;
                    float dist = Vector3.Distance(cam.transform.position, worldPt);
                    if (dist > 22f) continue;
                    Vector3 sp = cam.WorldToScreenPoint(worldPt);
                    if (sp.z < 0) continue;
                    // The linecast runs only past 6 m. Nearer NPCs always show their bubble even
                    // through geometry, and trigger colliders never block it.
                    if (dist > 6f && Physics.Linecast(cam.transform.position, worldPt, Core.Layers.SightBlockers,
                                                       QueryTriggerInteraction.Ignore)) continue;

                    if (used >= speechPool.Count)
                    {
                        var bg = UIFactory.Panel("Speech", indicatorRoot, new Color(1, 1, 1, 0.92f));
                        bg.rectTransform.anchorMin = bg.rectTransform.anchorMax = Vector2.zero;
                        // With the pivot at bottom-centre, the bubble grows upward from the point
                        // above the NPC's head.
                        bg.rectTransform.pivot = new Vector2(0.5f, 0);
                        var txt = UIFactory.Text("Text", bg.transform, "", 24, TextAnchor.MiddleCenter,
                                                 new Color(0.10f, 0.08f, 0.15f));
                        Object.Destroy(txt.GetComponent<Shadow>());
                        UIFactory.Stretch(txt.rectTransform, 10);
                        speechPool.Add((bg, txt));
                    }
                    var entry = speechPool[used++];
                    entry.bg.gameObject.SetActive(true);
                    entry.text.text = brain.Speech;
                    // Width is about 13 units per character plus 40, kept between 120 and 520. For
                    // example, 20 characters gives 300 and 60 characters clamps to 520. Text over
                    // 36 characters gets the taller two-line height.
                    float width = Mathf.Clamp(brain.Speech.Length * 13f + 40f, 120f, 520f);
                    float height = brain.Speech.Length > 36 ? 84f : 50f;
                    entry.bg.rectTransform.sizeDelta = new Vector2(width, height);
                    entry.bg.rectTransform.anchoredPosition = new Vector2(sp.x / Screen.width * res.x,
                                                                          sp.y / Screen.height * res.y);
                    // Scale is 7 divided by distance, kept between 0.6 and 1.1. For example, 5 m
                    // gives 1.1 and 14 m gives 0.6.
                    entry.bg.rectTransform.localScale = Vector3.one * Mathf.Clamp(7f / Mathf.Max(dist, 1f), 0.6f, 1.1f);
                    bool shout = IsShout(brain.Speech);
                    // Shouted lines get a pinkish backdrop. Because bubbles are pooled, the colour
                    // is set every frame to clear any earlier tint.
                    entry.bg.color = shout ? new Color(1f, 0.85f, 0.8f, 0.95f) : new Color(1, 1, 1, 0.92f);
                }
            }
            for (int i = used; i < speechPool.Count; i++) speechPool[i].bg.gameObject.SetActive(false);
        }

        static bool IsShout(string s)
        {
            // A line counts as a shout only if it has no lowercase letters and at least one '!'.
            // For example, "HEY!" is a shout, while "Hey!", "HEY" and the empty string are not.
            bool exclaim = false;
            foreach (char ch in s)
            {
                if (char.IsLower(ch)) return false;
                if (ch == '!') exclaim = true;
            }
            return exclaim;
        }

        (Image bg, Image fill, Text glyph) CreateIndicator()
        {
            // Each marker is a dark 56-unit circle with a vertical fill inside it that rises from
            // the bottom as the fill amount grows, plus a bold glyph drawn over the fill.
            // UpdateIndicators sets the fill amount, the colours and which parts are shown.
            var bg = UIFactory.Image("Indicator", indicatorRoot, new Color(0, 0, 0, 0.55f), UIFactory.CircleSprite);
            bg.rectTransform.anchorMin = bg.rectTransform.anchorMax = Vector2.zero;
            bg.rectTransform.sizeDelta = new Vector2(56, 56);
            var fill = UIFactory.Image("Fill", bg.transform, UIFactory.Warning, UIFactory.CircleSprite);
            fill.type = Image.Type.Filled;
            fill.fillMethod = Image.FillMethod.Vertical;
            fill.fillOrigin = (int)Image.OriginVertical.Bottom;
            UIFactory.Stretch(fill.rectTransform, 4);
            var glyph = UIFactory.Text("Glyph", bg.transform, "?", 40, TextAnchor.MiddleCenter, Color.white);
            UIFactory.Stretch(glyph.rectTransform, 0);
            glyph.fontStyle = FontStyle.Bold;
            return (bg, fill, glyph);
        }
    }
}
