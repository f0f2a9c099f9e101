/*
 * Builds and runs a full-screen settings overlay with five tabbed pages whose controls edit the
 * live save's settings in place. The static Open method creates the menu under a canvas, and Build
 * lays out the backdrop, panel, tab strip, page area and Back button before showing the first tab.
 * ShowTab clears the page area and rebuilds one page from the current values in S. Most widget
 * callbacks write into S and then call Apply, so the game reflects each change at once. Update
 * switches tabs from keyboard or gamepad and closes on cancel, and Close saves the game before
 * destroying the menu and running the onClose callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using AlienGame.Core;
using AlienGame.Save;

namespace AlienGame.UI
{
    /// <summary>Full settings screen. Edit values and leave, it saves.</summary>
    public class SettingsMenu : MonoBehaviour
    {
        /// <summary>
        /// Parenting with worldPositionStays false keeps the RectTransform in canvas-local layout.
        /// The callback is only stored here; Close runs it after the menu is destroyed, and a null
        /// callback is skipped.
        /// </summary>
        public static SettingsMenu Open(Transform canvas, Action onClose)
        {
            var go = new GameObject("SettingsMenu", typeof(RectTransform));
            go.transform.SetParent(canvas, false);
            var m = go.AddComponent<SettingsMenu>(); m.onClose = onClose; m.Build();
            return m;
        }

        private Action onClose;
        private RectTransform root, pageArea;
        private List<Button> tabs = new List<Button>();
        /// <summary>
        /// Index into TabNames, from 0 to 4. Update steps it forward or back with wraparound.
        /// </summary>
        private int currentTab = 0;
        /// <summary>
        /// Zero is keyboard and mouse, one is controller. It lives on the component so the choice
        /// survives the full rebuild that ShowTab(2) does when a sub-tab is clicked.
        /// </summary>
        private int controlsSub = 0;
        private static readonly string[] TabNames = { "GRAPHICS", "AUDIO", "CONTROLS", "GAMEPLAY", "DEV" };
        /// <summary>
        /// Each access goes through GameManager.Instance, so every read and write hits the current
        /// save's settings object. GameManager.Instance must exist while the menu is open.
        /// </summary>
        private GameSettings S => GameManager.Instance.Save.settings;

        private void Build()
        {
            root = (RectTransform)transform;
            UIFactory.Stretch(root);
            var dim = UIFactory.Image("Dim", root, new Color(0f, 0f, 0.03f, 0.6f));
            UIFactory.Stretch(dim.rectTransform);
            // With raycastTarget on, the full-screen dim image catches pointer clicks so UI behind
            // the menu cannot be clicked.
            dim.raycastTarget = true;

            var panel = UIFactory.Panel("Panel", root, new Color(0.05f, 0.05f, 0.12f, 0.97f));
            var panelRT = UIFactory.Place(panel.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero,
                new Vector2(1280, 900));

            var title = UIFactory.Text("Title", panelRT, "SETTINGS", 52, TextAnchor.UpperLeft, UIFactory.AlienGreen);
            title.fontStyle = FontStyle.Bold;
            UIFactory.Place(title.rectTransform, new Vector2(0, 1), new Vector2(40, -24), new Vector2(600, 70), new Vector2(0, 1));

            // tabs
            var tabHolder = UIFactory.Rect("TabHolder", panelRT);
            tabHolder.anchorMin = new Vector2(0, 1); tabHolder.anchorMax = new Vector2(1, 1);
            tabHolder.pivot = new Vector2(0.5f, 1);
            // Gives a 70-pixel band from 100 to 170 pixels below the panel top, inset 40 pixels on
            // each side.
            tabHolder.offsetMin = new Vector2(40, -170); tabHolder.offsetMax = new Vector2(-40, -100);
            // Each tab button calls ShowTab with its own index. The returned list is kept so
            // SetTabColors can highlight the active tab.
            tabs = Widgets.Tabs(tabHolder, TabNames, ShowTab, 64);

            pageArea = UIFactory.Rect("Pages", panelRT);
            pageArea.anchorMin = Vector2.zero; pageArea.anchorMax = Vector2.one;
            // The page area fills the panel except 110 pixels at the bottom for Back and the hint,
            // and 185 pixels at the top for the title and tabs.
            pageArea.offsetMin = new Vector2(40, 110); pageArea.offsetMax = new Vector2(-40, -185);

            // bottom
            var back = UIFactory.Button("Back", panelRT, "BACK", Close, new Color(0.55f, 0.2f, 0.25f, 0.95f), 30);
            UIFactory.Place(back.GetComponent<RectTransform>(), new Vector2(0.5f, 0), new Vector2(0, 30), new Vector2(320, 64), new Vector2(0.5f, 0));
            var hint = UIFactory.Text("Hint", panelRT, "[Q]/[E] or [LB]/[RB] switch tabs   -   [ESC]/(B) back", 20,
                TextAnchor.LowerRight, new Color(1, 1, 1, 0.45f));
            UIFactory.Place(hint.rectTransform, new Vector2(1, 0), new Vector2(-30, 44), new Vector2(700, 30), new Vector2(1, 0));

            ShowTab(0);
        }

        public void ShowTab(int i)
        {
            currentTab = i;
            Widgets.SetTabColors(tabs, i);
            // Unity defers Destroy to the end of the frame, so old children still exist for the
            // rest of this call. The new page is built alongside them, and focus selection is
            // delayed by Invoke.
            foreach (Transform c in pageArea) Destroy(c.gameObject);
            // An index outside 0 to 4 leaves the page area empty.
            switch (i)
            {
                case 0: BuildGraphics(); break;
                case 1: BuildAudio(); break;
                case 2: BuildControls(); break;
                case 3: BuildGameplay(); break;
                case 4: BuildDev(); break;
            }
            // give gamepad/keyboard focus to the first option so navigation works
            Invoke(nameof(SelectFirst), 0.02f);
        }

        private void SelectFirst()
        {
            // GetComponentsInChildren returns components in hierarchy order, so this picks the
            // first interactable option on the page. Scrollbars are skipped, and so is the
            // disabled mic meter.
            var s = pageArea.GetComponentsInChildren<Selectable>().FirstOrDefault(x => x.interactable && !(x is Scrollbar));
            if (s && EventSystem.current) EventSystem.current.SetSelectedGameObject(s.gameObject);
        }

        private void Apply() { GameManager.Instance.ApplySettings(); }
        /// <summary>
        /// Preset index 4 means custom. Only shadows, anti-aliasing, render scale and bloom call
        /// this; the other graphics toggles leave the preset as it is.
        /// </summary>
        private void MarkCustom() { if (S.qualityPreset != 4) S.qualityPreset = 4; }

        // ------------------------------------------------------------ Graphics
        private void BuildGraphics()
        {
            var sv = Widgets.ScrollList("Graphics", pageArea);

            Widgets.Header(sv, "Quality");
            // Indices below 4 copy a preset's values into S. Choosing 4 only marks the preset as
            // custom. ShowTab(0) rebuilds the page so the other widgets show the values the preset
            // just set.
            Widgets.Choice(sv, "Quality Preset", GraphicsApplier.PresetNames, S.qualityPreset, i =>
            {
                if (i < 4) GraphicsApplier.ApplyPreset(S, i); else S.qualityPreset = 4;
                Apply(); ShowTab(0);
            });

            Widgets.Toggle(sv, "Realistic Lighting (PBR, reflections, ambient occlusion)", S.realisticLighting, v => { S.realisticLighting = v; Apply(); });
            Widgets.Toggle(sv, "Cel Shading (cartoon lighting)", S.celShading, v => { S.celShading = v; Apply(); });
            Widgets.Toggle(sv, "Cartoon Outlines", S.outlines, v => { S.outlines = v; Apply(); });
            Widgets.Toggle(sv, "Simplified Textures (flat colors)", S.simplifiedTextures, v => { S.simplifiedTextures = v; Apply(); });
            Widgets.Choice(sv, "Shadows", GraphicsApplier.ShadowNames, S.shadowQuality, i => { S.shadowQuality = i; MarkCustom(); Apply(); });
            Widgets.Choice(sv, "Anti-Aliasing", GraphicsApplier.AANames, S.antiAliasing, i => { S.antiAliasing = i; MarkCustom(); Apply(); });
            // Range 0.5 to 1.5 in steps of 0.05, shown as a percent; for example, 0.75 shows as
            // "75%".
            Widgets.Slider(sv, "Render Scale", 0.5f, 1.5f, S.renderScale, v => $"{Mathf.RoundToInt(v * 100)}%", v => { S.renderScale = v; MarkCustom(); Apply(); }, 0.05f);
            Widgets.Toggle(sv, "Bloom (glow)", S.bloom, v => { S.bloom = v; MarkCustom(); Apply(); });
            Widgets.Toggle(sv, "Vignette", S.vignette, v => { S.vignette = v; Apply(); });
            // Any value at or below 0.001 shows as "Off" rather than "0%".
            Widgets.Slider(sv, "Motion Blur", 0f, 1f, S.motionBlur, v => v <= 0.001f ? "Off" : $"{Mathf.RoundToInt(v * 100)}%", v => { S.motionBlur = v; Apply(); }, 0.1f);

            Widgets.Header(sv, "Display");
            // Distinct merges modes that differ only in refresh rate into one width and height
            // pair.
            var resolutions = Screen.resolutions.Select(r => new Vector2Int(r.width, r.height)).Distinct().ToList();
            var resNames = new List<string> { "Native" };
            resNames.AddRange(resolutions.Select(r => $"{r.x} x {r.y}"));
            // Slot 0 is "Native", so a match at list index i gives choice index i + 1. For
            // example, a saved 1920x1080 at resolutions[2] gives resIdx 3. A saved size that no
            // mode matches shows as Native.
            int resIdx = 0;
            for (int i = 0; i < resolutions.Count; i++)
                if (resolutions[i].x == S.resolutionWidth && resolutions[i].y == S.resolutionHeight) resIdx = i + 1;
            Widgets.Choice(sv, "Resolution", resNames.ToArray(), resIdx, i =>
            {
                // Native is stored as a width and height of zero. Resolution and window mode do
                // not call Apply; they only take effect through the Apply Display Changes row.
                if (i == 0) { S.resolutionWidth = 0; S.resolutionHeight = 0; }
                else { S.resolutionWidth = resolutions[i - 1].x; S.resolutionHeight = resolutions[i - 1].y; }
            });
            Widgets.Choice(sv, "Window Mode", GraphicsApplier.WindowModeNames, S.windowMode, i => S.windowMode = i);
            Widgets.ActionRow(sv, "Apply Display Changes", () => GraphicsApplier.ApplyDisplay(S));
            Widgets.Toggle(sv, "V-Sync", S.vsync, v => { S.vsync = v; Apply(); });
            // A cap of 0 stands for an unlimited frame rate.
            int[] caps = { 30, 60, 120, 144, 165, 240, 0 };
            string[] capNames = caps.Select(c => c == 0 ? "Unlimited" : c.ToString()).ToArray();
            // IndexOf returns -1 for a saved cap not in the list, and Max clamps it to 0. For
            // example, a saved 75 shows as "30", but S keeps 75 until the player picks a value.
            Widgets.Choice(sv, "Frame Rate Cap (V-Sync off)", capNames, Mathf.Max(0, Array.IndexOf(caps, S.frameRateCap)),
                i => { S.frameRateCap = caps[i]; Apply(); });
            Widgets.Slider(sv, "Field of View", 60f, 110f, S.fieldOfView, v => $"{Mathf.RoundToInt(v)}°", v => { S.fieldOfView = v; Apply(); }, 1f);
            Widgets.Toggle(sv, "Show FPS", S.showFps, v => { S.showFps = v; Apply(); });
        }

        // ------------------------------------------------------------ Audio
        private void BuildAudio()
        {
            var sv = Widgets.ScrollList("Audio", pageArea);
            Widgets.Header(sv, "Volume");
            // Shared label for the 0-to-1 volume sliders: 0.5 shows as "50%".
            System.Func<float, string> p = v => $"{Mathf.RoundToInt(v * 100)}%";
            Widgets.Slider(sv, "Master", 0f, 1f, S.masterVolume, p, v => { S.masterVolume = v; Apply(); });
            Widgets.Slider(sv, "Music", 0f, 1f, S.musicVolume, p, v => { S.musicVolume = v; Apply(); });
            // Plays a sample after each change so the player hears the new effects level.
            Widgets.Slider(sv, "Sound Effects", 0f, 1f, S.sfxVolume, p, v => { S.sfxVolume = v; Apply(); Audio.AudioManager.PlayUI("zap", 0.5f); });
            Widgets.Slider(sv, "Dialogue (voices, screams, barks)", 0f, 1f, S.dialogueVolume, p, v => { S.dialogueVolume = v; Apply(); });

            // A non-empty status string is appended to the section header in brackets.
            var net = Net.VoiceChat.Status;
            Widgets.Header(sv, string.IsNullOrEmpty(net) ? "Co-op Voice Chat" : "Co-op Voice Chat  (" + net + ")");
            Widgets.Choice(sv, "Microphone", Net.VoiceChat.ModeNames, S.voiceMode, i => { S.voiceMode = i; Net.VoiceChat.ApplySettings(); });
            var mics = Net.VoiceChat.InputDeviceNames();
            // An empty saved device gives 0. A saved name not in the list gives IndexOf -1, which
            // is clamped to 0.
            int micIdx = string.IsNullOrEmpty(S.voiceInputDevice) ? 0 : Math.Max(0, Array.IndexOf(mics, S.voiceInputDevice));
            // Microphone test — tick it, then speak: the meter shows your input (and, in option 2, you
            // hear yourself) so you can see whether the mic actually works.
            var micTest = sv.gameObject.AddComponent<MicTest>();
            // Both choice callbacks capture this local. A device change re-applies the current
            // test mode so a running test switches to the new microphone. MicTest sits on the
            // scroll list object, so it is destroyed with the page.
            int micTestMode = 0;
            Widgets.Choice(sv, "Microphone Device", mics, micIdx, i => { Net.VoiceChat.SetInputDevice(mics[i]); if (micTest.Running) micTest.SetMode(micTestMode); });
            Widgets.Choice(sv, "Microphone Test", new[] { "Off", "Level meter", "Meter + hear yourself" }, 0, i => { micTestMode = i; micTest.SetMode(i); });
            // Display-only slider with a no-op callback and a step of 0. Levels at or below 0.02
            // show "-".
            micTest.meter = Widgets.Slider(sv, "Mic Level", 0f, 1f, 0f,
                v => v > 0.02f ? Mathf.RoundToInt(v * 100) + "%" : "-", _ => { }, 0f);
            micTest.meter.interactable = false;
            // Takes the first Text found under the meter's parent row and hands it to MicTest.
            micTest.status = micTest.meter.transform.parent.GetComponentInChildren<Text>();
            // Voice volume goes through VoiceChat.ApplySettings instead of the general Apply.
            Widgets.Slider(sv, "Crew Voice Volume", 0f, 1f, S.voiceVolume, p, v => { S.voiceVolume = v; Net.VoiceChat.ApplySettings(); });
        }

        // ------------------------------------------------------------ Controls
        private void BuildControls()
        {
            // Keyboard / Controller sub-tabs
            var subHolder = UIFactory.Rect("SubTabs", pageArea);
            subHolder.anchorMin = new Vector2(0, 1); subHolder.anchorMax = new Vector2(1, 1);
            subHolder.pivot = new Vector2(0.5f, 1);
            // With stretched horizontal anchors, a width of -300 makes the strip 300 pixels
            // narrower than the page area. It is 54 pixels tall.
            subHolder.sizeDelta = new Vector2(-300, 54);
            // Clicking a sub-tab stores the choice and rebuilds the whole Controls tab, so only
            // one list exists at a time.
            var subs = Widgets.Tabs(subHolder, new[] { "KEYBOARD & MOUSE", "XBOX CONTROLLER" }, i => { controlsSub = i; ShowTab(2); }, 54);
            Widgets.SetTabColors(subs, controlsSub);

            var list = UIFactory.Rect("Area", pageArea);
            list.anchorMin = Vector2.zero; list.anchorMax = Vector2.one;
            // The list area leaves 66 pixels at the top for the sub-tab strip.
            list.offsetMin = Vector2.zero; list.offsetMax = new Vector2(0, -66);
            var sv = Widgets.ScrollList("Controls", list);

            if (controlsSub == 0)
            {
                Widgets.Header(sv, "Mouse");
                // Range 0.1 to 3 in steps of 0.05, shown with two decimals, such as "1.25".
                Widgets.Slider(sv, "Mouse Sensitivity", 0.1f, 3f, S.mouseSensitivity, v => v.ToString("0.00"), v => { S.mouseSensitivity = v; Apply(); }, 0.05f);
                Widgets.Toggle(sv, "Invert Y", S.invertY, v => { S.invertY = v; Apply(); });

                Widgets.Header(sv, "Bindings");
                Widgets.BindingRow(sv, "Move", "W A S D");
                Widgets.BindingRow(sv, "Look", "MOUSE");
                Widgets.BindingRow(sv, "Use gadget", "LEFT CLICK");
                Widgets.BindingRow(sv, "Gadget alt (beam up / throw / command)", "RIGHT CLICK");
                Widgets.BindingRow(sv, "Gadget wheel (hold)", "TAB / Q");
                Widgets.BindingRow(sv, "Quick-select gadget", "1 - 8 / SCROLL");
                Widgets.BindingRow(sv, "Interact", "E");
                Widgets.BindingRow(sv, "Cloak", "F");
                Widgets.BindingRow(sv, "Sneak (crouch)", "CTRL / C");
                Widgets.BindingRow(sv, "Sprint (loud!)", "SHIFT");
                Widgets.BindingRow(sv, "Jump / hold to hover", "SPACE");
                Widgets.BindingRow(sv, "First / third person view", "V");
                Widgets.BindingRow(sv, "Pause", "ESC");
            }
            else
            {
                // Read once when the page is built, so the header only updates when the page is
                // rebuilt.
                var pad = Gamepad.current;
                Widgets.Header(sv, pad != null ? "Controller connected: " + pad.displayName : "No controller detected - plug in an Xbox controller");
                Widgets.Slider(sv, "Look Sensitivity", 0.2f, 3f, S.controllerSensitivity, v => v.ToString("0.00"), v => { S.controllerSensitivity = v; Apply(); }, 0.05f);
                Widgets.Toggle(sv, "Invert Y", S.controllerInvertY, v => { S.controllerInvertY = v; Apply(); });
                Widgets.Slider(sv, "Aim Assist", 0f, 1f, S.aimAssist, v => v <= 0.001f ? "Off" : $"{Mathf.RoundToInt(v * 100)}%", v => { S.aimAssist = v; Apply(); }, 0.1f);
                // Turning vibration on fires a short pulse as feedback; turning it off does not.
                Widgets.Toggle(sv, "Vibration", S.vibration, v => { S.vibration = v; Apply(); if (v) Rumble.Pulse(0.4f, 0.4f, 0.25f); });

                Widgets.Header(sv, "Xbox Layout");
                // Face-button colours passed to the A, B, X and Y binding rows.
                Color A = new Color(0.25f, 0.65f, 0.25f), B = new Color(0.75f, 0.2f, 0.2f), X = new Color(0.2f, 0.4f, 0.85f), Y = new Color(0.85f, 0.7f, 0.15f);
                Widgets.BindingRow(sv, "Move", "LEFT STICK");
                Widgets.BindingRow(sv, "Look", "RIGHT STICK");
                Widgets.BindingRow(sv, "Use gadget", "RT");
                Widgets.BindingRow(sv, "Gadget alt (beam up / throw / command)", "LT");
                Widgets.BindingRow(sv, "Gadget wheel (hold + right stick)", "RB");
                Widgets.BindingRow(sv, "Jump / hold to hover", "A", A);
                Widgets.BindingRow(sv, "Sneak (crouch)", "B", B);
                Widgets.BindingRow(sv, "Interact", "X", X);
                Widgets.BindingRow(sv, "Cloak", "Y", Y);
                Widgets.BindingRow(sv, "Sprint", "L3 (click left stick)");
                Widgets.BindingRow(sv, "First / third person view", "VIEW");
                Widgets.BindingRow(sv, "Pause", "MENU");
                Widgets.BindingRow(sv, "Menus: navigate / select / back", "D-PAD / A / B");
            }
        }

        // ------------------------------------------------------------ Dev
        private void BuildDev()
        {
            var sv = Widgets.ScrollList("Dev", pageArea);
            // These toggles call SaveGame instead of Apply, so each change is saved the moment it
            // is made.
            Widgets.Header(sv, "Developer cheats (host's settings apply in co-op)");
            Widgets.Toggle(sv, "Disable police (calls never go through)", S.devNoPolice, v => { S.devNoPolice = v; GameManager.Instance.SaveGame(); });
            Widgets.Toggle(sv, "Nobody runs away (they cower in place)", S.devNoFlee, v => { S.devNoFlee = v; GameManager.Instance.SaveGame(); });
            Widgets.Toggle(sv, "Freeze everyone (no moving, seeing or hearing)", S.devFreezeNPCs, v => {
                S.devFreezeNPCs = v; GameManager.Instance.SaveGame();
            });
            Widgets.Toggle(sv, "Flight (Jump = up, Crouch = down, Sprint = fast)", S.devFly, v => { S.devFly = v; GameManager.Instance.SaveGame(); });
            Widgets.Toggle(sv, "Noclip (walk through walls, not the floor)", S.devNoclip, v => { S.devNoclip = v; GameManager.Instance.SaveGame(); });
        }

        // ------------------------------------------------------------ Gameplay
        private void BuildGameplay()
        {
            var sv = Widgets.ScrollList("Gameplay", pageArea);
            Widgets.Header(sv, "Comfort");
            Widgets.Toggle(sv, "Hand Bob", S.cameraBob, v => { S.cameraBob = v; Apply(); });
            Widgets.Toggle(sv, "Head Bob & Lean (camera motion when walking)", S.headBob, v => { S.headBob = v; Apply(); });
            Widgets.Choice(sv, "Camera View (V / View button)", new[] { "First Person", "Third Person" },
                S.thirdPerson ? 1 : 0, i => { S.thirdPerson = i == 1;
                    if (Player.CameraMode.Instance) Player.CameraMode.Instance.Set(i == 1, false); });

            Widgets.Header(sv, "Save Data");
            Widgets.ActionRow(sv, "Reset Campaign Progress (keeps settings)", () =>
            {
                // ResetProgress(false) is called before the confirmation text is added. The text
                // is stretched over the page area and removed on the next tab rebuild.
                GameManager.Instance.ResetProgress(false);
                UIFactory.Stretch(UIFactory.Text("Done", pageArea, "Progress reset.", 26, TextAnchor.LowerCenter, UIFactory.Warning).rectTransform);
            }, new Color(0.6f, 0.2f, 0.2f, 0.95f));
        }

        // ------------------------------------------------------------ navigation
        private void Update()
        {
            var gp = Gamepad.current;
            var kb = Keyboard.current;
            // Keyboard.current and Gamepad.current can be null, so each device is checked before
            // it is read.
            bool prev = (gp != null && gp.leftShoulder.wasPressedThisFrame) || (kb != null && kb.qKey.wasPressedThisFrame);
            bool next = (gp != null && gp.rightShoulder.wasPressedThisFrame) || (kb != null && kb.eKey.wasPressedThisFrame);
            // Adding Length - 1 before the modulo avoids a negative index: from tab 0, (0 + 5 - 1)
            // % 5 = 4, which is DEV. If previous and next are both pressed in one frame, both run
            // and the menu ends on the same tab.
            if (prev) ShowTab((currentTab + TabNames.Length - 1) % TabNames.Length);
            if (next) ShowTab((currentTab + 1) % TabNames.Length);
            // Cancel takes the same path as the Back button.
            if (GameInput.UICancel.WasPressedThisFrame()) Close();
        }

        private void Close()
        {
            // Saving comes first so every edit made in the menu is kept. The component still works
            // after Destroy, because Unity removes the object at the end of the frame, so onClose
            // runs next.
            GameManager.Instance.SaveGame();
            Audio.AudioManager.PlayUI("ui_back", 0.6f);
            Destroy(gameObject);
            onClose?.Invoke();
        }
    }
}
