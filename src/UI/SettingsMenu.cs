/*
 * Builds and runs a settings overlay on a UI canvas. Open creates the object and calls Build,
 * which lays out a dimming backdrop, panel, tab strip, page area, back button and hint, then shows
 * the first tab. ShowTab clears the page area and rebuilds one page from the shared settings
 * object S. Most widget callbacks write straight into S, then call Apply or SaveGame. Update polls
 * Q/E and the shoulder buttons to cycle tabs and the cancel action to close. Close saves, destroys
 * the menu and then runs the caller's callback.
 */
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.Net;
using AlienGame.Player;
using AlienGame.Save;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace AlienGame.UI
{
    public class SettingsMenu : MonoBehaviour
    {
        /// <summary>
        /// Set only by Open. Close copies it and invokes it after the menu object is destroyed.
        /// </summary>
        private Action onClose;
        private RectTransform root;
        private RectTransform pageArea;
        /// <summary>
        /// Tab buttons from Widgets.Tabs. Their Count sets the wraparound in Update and the upper
        /// bound checked in ShowTab.
        /// </summary>
        private List<Button> tabs;
        private int currentTab;
        /// <summary>
        /// Controls sub-page: 0 is keyboard and mouse, any other value is controller. It is a
        /// field, so it survives the full page rebuild that a sub-tab click triggers.
        /// </summary>
        private int controlsSub;

        /// <summary>
        /// Recomputed on every read: the fifth DEV tab appears only when AccountService.IsAdmin is
        /// true. Build reads it once, so the tab count stays fixed while this menu lives.
        /// </summary>
        private static string[] TabNames
        {
            get
            {
                if (!AccountService.IsAdmin)
                    return new[] { "GRAPHICS", "AUDIO", "CONTROLS", "GAMEPLAY" };
                return new[] { "GRAPHICS", "AUDIO", "CONTROLS", "GAMEPLAY", "DEV" };
            }
        }

        /// <summary>
        /// Re-reads GameManager.Instance.Save.settings on each access. Code such as S.qualityPreset
        /// = 4 compiles, so GameSettings is a reference type and these assignments change the
        /// object held by the save.
        /// </summary>
        private GameSettings S => GameManager.Instance.Save.settings;

        /// <summary>
        /// Entry point for showing the menu. It parents a new RectTransform object with
        /// worldPositionStays false, so the canvas-local layout applies, stores the callback and
        /// builds the UI before returning the component.
        /// </summary>
        public static SettingsMenu Open(Transform canvas, Action onClose)
        {
            GameObject go = new GameObject("SettingsMenu", typeof(RectTransform));
            go.transform.SetParent(canvas, false);
            SettingsMenu menu = go.AddComponent<SettingsMenu>();
            menu.onClose = onClose;
            menu.Build();
            return menu;
        }

        /// <summary>
        /// The order matters: tabs and pageArea must exist before the final ShowTab(0), because
        /// ShowTab reads both.
        /// </summary>
        private void Build()
        {
            root = (RectTransform)transform;
            UIFactory.Stretch(root, 0f);

            Image dim = UIFactory.Image("Dim", root, new Color(0f, 0f, 0.03f, 0.6f), null, false);
            UIFactory.Stretch(dim.rectTransform, 0f);
            // A full-screen raycast target under the panel catches pointer clicks, so UI behind
            // the menu cannot be clicked while it is open.
            dim.raycastTarget = true;

            RectTransform panel = UIFactory.Place(
                UIFactory.Panel("Panel", root, new Color(0.05f, 0.05f, 0.12f, 0.97f)).rectTransform,
                new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1280f, 900f), null);

            Text title = UIFactory.Text("Title", panel, "SETTINGS", 52, TextAnchor.UpperLeft, UIFactory.AlienGreen);
            title.fontStyle = FontStyle.Bold;
            UIFactory.Place(title.rectTransform, new Vector2(0f, 1f), new Vector2(40f, -24f), new Vector2(600f, 70f), new Vector2(0f, 1f));

            // The tab strip is anchored to the panel's top edge and stretched horizontally with
            // 40-pixel side insets. It spans from 100 to 170 pixels below the top.
            RectTransform tabHolder = UIFactory.Rect("TabHolder", panel);
            tabHolder.anchorMin = new Vector2(0f, 1f);
            tabHolder.anchorMax = new Vector2(1f, 1f);
            tabHolder.pivot = new Vector2(0.5f, 1f);
            tabHolder.offsetMin = new Vector2(40f, -170f);
            tabHolder.offsetMax = new Vector2(-40f, -100f);
            tabs = Widgets.Tabs(tabHolder, TabNames, ShowTab, 64f);

            // Pages fill the panel minus 185 pixels at the top, just below the tab strip. At the
            // bottom they leave 110 pixels, which clears the Back button's 30-pixel offset plus
            // its 64-pixel height.
            pageArea = UIFactory.Rect("Pages", panel);
            pageArea.anchorMin = Vector2.zero;
            pageArea.anchorMax = Vector2.one;
            pageArea.offsetMin = new Vector2(40f, 110f);
            pageArea.offsetMax = new Vector2(-40f, -185f);

            UIFactory.Place(
                UIFactory.Button("Back", panel, "BACK", Close, new Color(0.55f, 0.2f, 0.25f, 0.95f), 30).GetComponent<RectTransform>(),
                new Vector2(0.5f, 0f), new Vector2(0f, 30f), new Vector2(320f, 64f), new Vector2(0.5f, 0f));

            UIFactory.Place(
                UIFactory.Text("Hint", panel, "[Q]/[E] or [LB]/[RB] switch tabs   -   [ESC]/(B) back", 20, TextAnchor.LowerRight, new Color(1f, 1f, 1f, 0.45f)).rectTransform,
                new Vector2(1f, 0f), new Vector2(-30f, 44f), new Vector2(700f, 30f), new Vector2(1f, 0f));

            ShowTab(0);
        }

        /// <summary>
        /// Indexes at or above the tab count fall back to 0. Each call rebuilds the page from
        /// current settings, so widgets show whatever S holds at that moment.
        /// </summary>
        public void ShowTab(int i)
        {
            if (i >= tabs.Count)
                i = 0;
            currentTab = i;
            Widgets.SetTabColors(tabs, i);

            // Destroy is deferred until the end of the frame, so the old widgets still exist right
            // after this loop.
            foreach (Transform child in pageArea)
                Destroy(child.gameObject);

            switch (i)
            {
                case 0: BuildGraphics(); break;
                case 1: BuildAudio(); break;
                case 2: BuildControls(); break;
                case 3: BuildGameplay(); break;
                case 4:
                    // The admin check is repeated here, so index 4 builds nothing for non-admins
                    // even if it is requested directly.
                    if (AccountService.IsAdmin)
                        BuildDev();
                    break;
            }

            // Selection is delayed because the old page's widgets, whose destruction is deferred,
            // would still be found by an immediate search.
            Invoke("SelectFirst", 0.02f);
        }

        /// <summary>
        /// Selects the first interactable control on the new page, skipping scrollbars, so keyboard
        /// and gamepad navigation starts on a real setting. The implicit bool checks also reject
        /// destroyed objects.
        /// </summary>
        private void SelectFirst()
        {
            Selectable first = pageArea.GetComponentsInChildren<Selectable>()
                .FirstOrDefault(s => s.interactable && !(s is Scrollbar));
            if (first && EventSystem.current)
                EventSystem.current.SetSelectedGameObject(first.gameObject);
        }

        private void Apply()
        {
            GameManager.Instance.ApplySettings();
        }

        /// <summary>
        /// Preset index 4 is the custom slot. Only shadows, anti-aliasing, render scale and bloom
        /// call this. Toggles such as cel shading or vignette leave the preset unchanged.
        /// </summary>
        private void MarkCustom()
        {
            if (S.qualityPreset != 4)
                S.qualityPreset = 4;
        }

        /// <summary>
        /// Turns a 0-1 style fraction into a rounded label. For example, 0.75 gives "75%" and a
        /// render scale of 1.5 gives "150%".
        /// </summary>
        private static string Percent(float v)
        {
            return string.Format("{0}%", Mathf.RoundToInt(v * 100f));
        }

        private void BuildGraphics()
        {
            RectTransform list = Widgets.ScrollList("Graphics", pageArea);

            Widgets.Header(list, "Quality");
            Widgets.Choice(list, "Quality Preset", GraphicsApplier.PresetNames, S.qualityPreset, i =>
            {
                // Presets 0 to 3 overwrite several settings through ApplyPreset. Picking the
                // custom entry only sets the index. The page is then rebuilt, so the other
                // graphics widgets show the values the preset wrote.
                if (i < 4)
                    GraphicsApplier.ApplyPreset(S, i);
                else
                    S.qualityPreset = 4;
                Apply();
                ShowTab(0);
            });
            Widgets.Choice(list, "Realistic Graphics", GraphicsApplier.RealisticNames, GraphicsApplier.RealisticTier(S), i =>
            {
                // Tier 0 turns both flags off, tier 1 turns on realistic lighting only, and tier 2
                // also turns on ultra graphics.
                S.realisticLighting = i > 0;
                S.ultraGraphics = i == 2;
                Apply();
            });
            Widgets.Toggle(list, "Cel Shading (cartoon lighting)", S.celShading, v => { S.celShading = v; Apply(); });
            Widgets.Toggle(list, "Cartoon Outlines", S.outlines, v => { S.outlines = v; Apply(); });
            Widgets.Toggle(list, "Simplified Textures (flat world surfaces; cosmetics keep their patterns)", S.simplifiedTextures, v => { S.simplifiedTextures = v; Apply(); });
            Widgets.Choice(list, "Shadows", GraphicsApplier.ShadowNames, S.shadowQuality, i => { S.shadowQuality = i; MarkCustom(); Apply(); });
            Widgets.Choice(list, "Anti-Aliasing", GraphicsApplier.AANames, S.antiAliasing, i => { S.antiAliasing = i; MarkCustom(); Apply(); });
            Widgets.Slider(list, "Render Scale", 0.5f, 1.5f, S.renderScale, Percent, v => { S.renderScale = v; MarkCustom(); Apply(); }, 0.05f);
            Widgets.Toggle(list, "Bloom (glow)", S.bloom, v => { S.bloom = v; MarkCustom(); Apply(); });
            Widgets.Toggle(list, "Vignette", S.vignette, v => { S.vignette = v; Apply(); });
            // Values at or below 0.001 display as "Off", which allows for the slider landing near
            // zero.
            Widgets.Slider(list, "Motion Blur", 0f, 1f, S.motionBlur, v => v <= 0.001f ? "Off" : Percent(v), v => { S.motionBlur = v; Apply(); }, 0.1f);

            Widgets.Header(list, "Display");
            // Screen.resolutions can list the same size more than once (for example, at different
            // refresh rates). Reducing each entry to width and height and then calling Distinct
            // leaves one entry per size.
            List<Vector2Int> resolutions = Screen.resolutions
                .Select(r => new Vector2Int(r.width, r.height))
                .Distinct()
                .ToList();
            List<string> resolutionNames = new List<string> { "Native" };
            resolutionNames.AddRange(resolutions.Select(r => string.Format("{0} x {1}", r.x, r.y)));
            // Index 0 is "Native", so list entries are offset by one. If the saved size is
            // 1920x1080 and it is the third distinct size (k = 2), the choice starts at 3. A saved
            // size that matches nothing, including 0x0, stays on Native.
            int resolutionIndex = 0;
            for (int k = 0; k < resolutions.Count; k++)
            {
                if (resolutions[k].x == S.resolutionWidth && resolutions[k].y == S.resolutionHeight)
                    resolutionIndex = k + 1;
            }
            Widgets.Choice(list, "Resolution", resolutionNames.ToArray(), resolutionIndex, i =>
            {
                // A width and height of 0 stand for native. The resolution and window mode choices
                // do not call Apply; they only take effect through the Apply Display Changes row.
                if (i == 0)
                {
                    S.resolutionWidth = 0;
                    S.resolutionHeight = 0;
                    return;
                }
                S.resolutionWidth = resolutions[i - 1].x;
                S.resolutionHeight = resolutions[i - 1].y;
            });
            Widgets.Choice(list, "Window Mode", GraphicsApplier.WindowModeNames, S.windowMode, i => { S.windowMode = i; });
            Widgets.ActionRow(list, "Apply Display Changes", () => GraphicsApplier.ApplyDisplay(S), null);
            Widgets.Toggle(list, "V-Sync", S.vsync, v => { S.vsync = v; Apply(); });

            // A cap of 0 means unlimited. A saved cap that is not in the list gives IndexOf -1,
            // which Max clamps to 0, so the choice shows "30" while the stored value stays
            // unchanged until the user picks another entry.
            int[] caps = { 30, 60, 120, 144, 165, 240, 0 };
            string[] capNames = caps.Select(c => c == 0 ? "Unlimited" : c.ToString()).ToArray();
            Widgets.Choice(list, "Frame Rate Cap (V-Sync off)", capNames, Mathf.Max(0, Array.IndexOf(caps, S.frameRateCap)), i =>
            {
                S.frameRateCap = caps[i];
                Apply();
            });
            Widgets.Slider(list, "Field of View", 60f, 110f, S.fieldOfView, v => string.Format("{0}°", Mathf.RoundToInt(v)), v => { S.fieldOfView = v; Apply(); }, 1f);
            Widgets.Toggle(list, "Show FPS", S.showFps, v => { S.showFps = v; Apply(); });
        }

        private void BuildAudio()
        {
            RectTransform list = Widgets.ScrollList("Audio", pageArea);
            // One delegate is shared by every volume slider's label.
            Func<float, string> pct = Percent;

            Widgets.Header(list, "Volume");
            Widgets.Slider(list, "Master", 0f, 1f, S.masterVolume, pct, v => { S.masterVolume = v; Apply(); }, 0.05f);
            Widgets.Slider(list, "Music", 0f, 1f, S.musicVolume, pct, v => { S.musicVolume = v; Apply(); }, 0.05f);
            Widgets.Slider(list, "Sound Effects", 0f, 1f, S.sfxVolume, pct, v =>
            {
                S.sfxVolume = v;
                Apply();
                // Plays a sample sound after each change, so the user hears the new effects
                // volume.
                AudioManager.PlayUI("zap", 0.5f);
            }, 0.05f);
            Widgets.Slider(list, "Dialogue (voices, screams, barks)", 0f, 1f, S.dialogueVolume, pct, v => { S.dialogueVolume = v; Apply(); }, 0.05f);

            string status = VoiceChat.Status;
            Widgets.Header(list, string.IsNullOrEmpty(status) ? "Co-op Voice Chat" : "Co-op Voice Chat  (" + status + ")");
            Widgets.Choice(list, "Microphone", VoiceChat.ModeNames, S.voiceMode, i =>
            {
                S.voiceMode = i;
                VoiceChat.ApplySettings();
            });

            string[] mics = VoiceChat.InputDeviceNames();
            // An empty saved device selects the first listed name. An unknown name gives IndexOf
            // -1, which is clamped to 0 as well.
            int micIndex = string.IsNullOrEmpty(S.voiceInputDevice) ? 0 : Math.Max(0, Array.IndexOf(mics, S.voiceInputDevice));
            // The tester is attached to the scroll list, so it is destroyed along with the page
            // when tabs change.
            MicTest micTest = list.gameObject.AddComponent<MicTest>();
            // Captured by both callbacks. Changing the device while a test runs restarts the test
            // in the mode last chosen.
            int micTestMode = 0;
            Widgets.Choice(list, "Microphone Device", mics, micIndex, i =>
            {
                VoiceChat.SetInputDevice(mics[i]);
                if (micTest.Running)
                    micTest.SetMode(micTestMode);
            });
            Widgets.Choice(list, "Microphone Test", new[] { "Off", "Level meter", "Meter + hear yourself" }, 0, i =>
            {
                micTestMode = i;
                micTest.SetMode(i);
            });
            // A read-only level display: it has a step of 0 and a no-op callback, and it shows "-"
            // at or below 2%. The tester writes its value.
            micTest.meter = Widgets.Slider(list, "Mic Level", 0f, 1f, 0f,
                v => v > 0.02f ? Mathf.RoundToInt(v * 100f) + "%" : "-",
                _ => { }, 0f);
            micTest.meter.interactable = false;
            // Hands the tester the first Text found under the meter's parent row.
            micTest.status = micTest.meter.transform.parent.GetComponentInChildren<Text>();

            Widgets.Slider(list, "Crew Voice Volume", 0f, 1f, S.voiceVolume, pct, v =>
            {
                S.voiceVolume = v;
                // Voice volume is applied through VoiceChat.ApplySettings rather than the general
                // Apply.
                VoiceChat.ApplySettings();
            }, 0.05f);
        }

        /// <summary>
        /// Sub-tabs sit on a 54-pixel strip across the top of the page, inset 150 pixels on each
        /// side by the negative width. A sub-tab click stores its index and rebuilds the whole
        /// Controls tab.
        /// </summary>
        private void BuildControls()
        {
            RectTransform subTabs = UIFactory.Rect("SubTabs", pageArea);
            subTabs.anchorMin = new Vector2(0f, 1f);
            subTabs.anchorMax = new Vector2(1f, 1f);
            subTabs.pivot = new Vector2(0.5f, 1f);
            subTabs.sizeDelta = new Vector2(-300f, 54f);
            Widgets.SetTabColors(Widgets.Tabs(subTabs, new[] { "KEYBOARD & MOUSE", "XBOX CONTROLLER" }, i =>
            {
                controlsSub = i;
                ShowTab(2);
            }, 54f), controlsSub);

            RectTransform area = UIFactory.Rect("Area", pageArea);
            area.anchorMin = Vector2.zero;
            area.anchorMax = Vector2.one;
            area.offsetMin = Vector2.zero;
            // Leaves 66 pixels at the top for the sub-tab strip.
            area.offsetMax = new Vector2(0f, -66f);
            RectTransform list = Widgets.ScrollList("Controls", area);

            // Keyboard and mouse page. It returns early, so the controller widgets below are built
            // only when controlsSub is not 0. Binding rows pass null and only display fixed
            // labels.
            if (controlsSub == 0)
            {
                Widgets.Header(list, "Mouse");
                Widgets.Slider(list, "Mouse Sensitivity", 0.1f, 3f, S.mouseSensitivity, v => v.ToString("0.00"), v => { S.mouseSensitivity = v; Apply(); }, 0.05f);
                Widgets.Toggle(list, "Invert Y", S.invertY, v => { S.invertY = v; Apply(); });

                Widgets.Header(list, "Bindings");
                Widgets.BindingRow(list, "Move", "W A S D", null);
                Widgets.BindingRow(list, "Look", "MOUSE", null);
                Widgets.BindingRow(list, "Use gadget", "LEFT CLICK", null);
                Widgets.BindingRow(list, "Gadget alt (beam up / throw / command)", "RIGHT CLICK", null);
                Widgets.BindingRow(list, "Gadget wheel (hold)", "TAB / Q", null);
                Widgets.BindingRow(list, "Quick-select gadget", "1 - 8 / SCROLL", null);
                Widgets.BindingRow(list, "Interact", "E", null);
                Widgets.BindingRow(list, "Cloak", "F", null);
                Widgets.BindingRow(list, "Sneak (crouch)", "CTRL / C", null);
                Widgets.BindingRow(list, "Sprint (loud!)", "SHIFT", null);
                Widgets.BindingRow(list, "Jump / hold to hover", "SPACE", null);
                Widgets.BindingRow(list, "First / third person view", "V", null);
                Widgets.BindingRow(list, "Pause", "ESC", null);
                return;
            }

            // The header text depends on whether a gamepad is present when the page is built. It
            // is not refreshed later.
            bool connected = Gamepad.current != null;
            Widgets.Header(list, connected
                ? "Controller connected: " + Gamepad.current.displayName
                : "No controller detected - plug in an Xbox controller");
            Widgets.Slider(list, "Look Sensitivity", 0.2f, 3f, S.controllerSensitivity, v => v.ToString("0.00"), v => { S.controllerSensitivity = v; Apply(); }, 0.05f);
            Widgets.Toggle(list, "Invert Y", S.controllerInvertY, v => { S.controllerInvertY = v; Apply(); });
            Widgets.Slider(list, "Aim Assist", 0f, 1f, S.aimAssist, v => v <= 0.001f ? "Off" : Percent(v), v => { S.aimAssist = v; Apply(); }, 0.1f);
            Widgets.Toggle(list, "Vibration", S.vibration, v =>
            {
                S.vibration = v;
                Apply();
                // A short rumble confirms the setting, and only when vibration is turned on.
                if (v)
                    Rumble.Pulse(0.4f, 0.4f, 0.25f);
            });

            Widgets.Header(list, "Xbox Layout");
            // Colors for the face-button labels A, B, X and Y.
            Color green = new Color(0.25f, 0.65f, 0.25f);
            Color red = new Color(0.75f, 0.2f, 0.2f);
            Color blue = new Color(0.2f, 0.4f, 0.85f);
            Color yellow = new Color(0.85f, 0.7f, 0.15f);
            Widgets.BindingRow(list, "Move", "LEFT STICK", null);
            Widgets.BindingRow(list, "Look", "RIGHT STICK", null);
            Widgets.BindingRow(list, "Use gadget", "RT", null);
            Widgets.BindingRow(list, "Gadget alt (beam up / throw / command)", "LT", null);
            Widgets.BindingRow(list, "Gadget wheel (hold + right stick)", "RB", null);
            Widgets.BindingRow(list, "Jump / hold to hover", "A", green);
            Widgets.BindingRow(list, "Sneak (crouch)", "B", red);
            Widgets.BindingRow(list, "Interact", "X", blue);
            Widgets.BindingRow(list, "Cloak", "Y", yellow);
            Widgets.BindingRow(list, "Sprint", "L3 (click left stick)", null);
            Widgets.BindingRow(list, "First / third person view", "VIEW", null);
            Widgets.BindingRow(list, "Pause", "MENU", null);
            Widgets.BindingRow(list, "Menus: navigate / select / back", "D-PAD / A / B", null);
        }

        /// <summary>
        /// Dev toggles call SaveGame instead of Apply, so they are only written to the save here.
        /// </summary>
        private void BuildDev()
        {
            RectTransform list = Widgets.ScrollList("Dev", pageArea);

            Widgets.Header(list, "Developer cheats (host's settings apply in co-op)");
            Widgets.Toggle(list, "Disable police (calls never go through)", S.devNoPolice, v => { S.devNoPolice = v; GameManager.Instance.SaveGame(); });
            Widgets.Toggle(list, "Nobody runs away (they cower in place)", S.devNoFlee, v => { S.devNoFlee = v; GameManager.Instance.SaveGame(); });
            Widgets.Toggle(list, "Freeze everyone (no moving, seeing or hearing)", S.devFreezeNPCs, v => { S.devFreezeNPCs = v; GameManager.Instance.SaveGame(); });
            Widgets.Toggle(list, "Flight (Jump = up, Crouch = down, Sprint = fast)", S.devFly, v => { S.devFly = v; GameManager.Instance.SaveGame(); });
            Widgets.Toggle(list, "Noclip (walk through walls, not the floor)", S.devNoclip, v => { S.devNoclip = v; GameManager.Instance.SaveGame(); });
            Widgets.Toggle(list, "Unlock all levels (globe, Deep Space, Moon, Infinite Mode)", S.devUnlockLevels, v => { S.devUnlockLevels = v; GameManager.Instance.SaveGame(); });

            Widgets.Header(list, "Unlocks (this machine's save only, permanent)");
            // Declared first so the click lambdas can reach the buttons that the ActionRow calls
            // return. The null checks cover a click arriving before assignment.
            Button cosmeticsBtn = null;
            Button gadgetsBtn = null;
            cosmeticsBtn = Widgets.ActionRow(list, "Unlock all cosmetics", () =>
            {
                int unlocked = DevUnlocks.AllCosmetics(GameManager.Instance.Save);
                GameManager.Instance.SaveGame();
                AudioManager.PlayUI("purchase", 0.6f);
                if (cosmeticsBtn)
                    cosmeticsBtn.GetComponentInChildren<Text>().text = string.Format("Unlock all cosmetics   ({0} unlocked)", unlocked);
            }, new Color(0.45f, 0.3f, 0.6f, 0.9f));
            gadgetsBtn = Widgets.ActionRow(list, "Unlock all gadgets + upgrades", () =>
            {
                int unlocked = DevUnlocks.AllGadgets(GameManager.Instance.Save);
                GameManager.Instance.SaveGame();
                AudioManager.PlayUI("purchase", 0.6f);
                if (gadgetsBtn)
                    gadgetsBtn.GetComponentInChildren<Text>().text = string.Format("Unlock all gadgets + upgrades   ({0} unlocked)", unlocked);
            }, new Color(0.3f, 0.45f, 0.6f, 0.9f));

            Widgets.Header(list, "Your Xeno Credits (this machine's save only)");
            Button addBtn = null;
            Button removeBtn = null;

            // Rewrites both credit button labels from the saved total, for example "+1,000 credits
            // (you have 12,000 ¢)".
            void RefreshCredits()
            {
                int credits = GameManager.Instance.Save.credits;
                if (addBtn)
                    addBtn.GetComponentInChildren<Text>().text = string.Format("+1,000 credits   (you have {0:N0} ¢)", credits);
                if (removeBtn)
                    removeBtn.GetComponentInChildren<Text>().text = string.Format("-1,000 credits   (you have {0:N0} ¢)", credits);
            }

            void ChangeCredits(int delta)
            {
                SaveData save = GameManager.Instance.Save;
                // Credits cannot drop below 0. With 400 credits, a -1000 change leaves 0.
                save.credits = Mathf.Max(0, save.credits + delta);
                GameManager.Instance.SaveGame();
                AudioManager.PlayUI(delta > 0 ? "purchase" : "ui_back", 0.6f);
                RefreshCredits();
            }

            addBtn = Widgets.ActionRow(list, "+1,000 credits", () => ChangeCredits(1000), new Color(0.2f, 0.55f, 0.3f, 0.9f));
            removeBtn = Widgets.ActionRow(list, "-1,000 credits", () => ChangeCredits(-1000), new Color(0.55f, 0.25f, 0.25f, 0.9f));
            // Fills in the balance labels when the page first appears, since the rows were created
            // with plain text.
            RefreshCredits();
        }

        private void BuildGameplay()
        {
            RectTransform list = Widgets.ScrollList("Gameplay", pageArea);

            Widgets.Header(list, "Guidance");
            // Guidance toggles only save and do not call Apply.
            Widgets.Toggle(list, "Mission Guides (markers fade in as you get close)", S.missionGuides, v =>
            {
                S.missionGuides = v;
                GameManager.Instance.SaveGame();
            });
            Widgets.Toggle(list, "Teammate Markers (co-op: see your crew through walls)", S.teammateMarkers, v =>
            {
                S.teammateMarkers = v;
                GameManager.Instance.SaveGame();
            });

            Widgets.Header(list, "Comfort");
            Widgets.Toggle(list, "Hand Bob", S.cameraBob, v => { S.cameraBob = v; Apply(); });
            Widgets.Toggle(list, "Head Bob & Lean (camera motion when walking)", S.headBob, v => { S.headBob = v; Apply(); });
            Widgets.Choice(list, "Camera View (V / View button)", new[] { "First Person", "Third Person" }, S.thirdPerson ? 1 : 0, i =>
            {
                S.thirdPerson = i == 1;
                // The camera is switched immediately only when a CameraMode instance exists.
                // Otherwise only the saved flag changes.
                if (CameraMode.Instance)
                    CameraMode.Instance.Set(i == 1, false);
            });

            Widgets.Header(list, "Save Data");
            Widgets.ActionRow(list, "Reset Campaign Progress (keeps settings)", () =>
            {
                GameManager.Instance.ResetProgress(false);
                // The confirmation text is added to pageArea, so the next ShowTab clears it.
                UIFactory.Stretch(UIFactory.Text("Done", pageArea, "Progress reset.", 26, TextAnchor.LowerCenter, UIFactory.Warning).rectTransform, 0f);
            }, new Color(0.6f, 0.2f, 0.2f, 0.95f));
        }

        /// <summary>
        /// Runs every frame while the menu exists. Both devices are null-checked, because either
        /// may be absent.
        /// </summary>
        private void Update()
        {
            Keyboard keyboard = Keyboard.current;
            Gamepad pad = Gamepad.current;
            bool prev = (pad != null && pad.leftShoulder.wasPressedThisFrame) || (keyboard != null && keyboard.qKey.wasPressedThisFrame);
            bool next = (pad != null && pad.rightShoulder.wasPressedThisFrame) || (keyboard != null && keyboard.eKey.wasPressedThisFrame);

            // Adding the tab count before the modulo keeps the result non-negative. From tab 0
            // with 5 tabs, (0 + 5 - 1) % 5 gives 4, the last tab.
            if (prev)
                ShowTab((currentTab + tabs.Count - 1) % tabs.Count);
            if (next)
                ShowTab((currentTab + 1) % tabs.Count);
            if (GameInput.UICancel.WasPressedThisFrame())
                Close();
        }

        /// <summary>
        /// Saves on close, because most settings callbacks only call Apply.
        /// </summary>
        private void Close()
        {
            GameManager.Instance.SaveGame();
            AudioManager.PlayUI("ui_back", 0.6f);
            // The callback is copied first, so it still runs after this object is destroyed.
            // Destroy is deferred, so the callback runs while the object still exists for the rest
            // of this frame.
            Action callback = onClose;
            Destroy(gameObject);
            callback?.Invoke();
        }
    }
}
