/*
 * Builds and runs the title screen entirely in code. Start closes any leftover network session,
 * takes input focus, creates a canvas and calls BuildMain for the button column. Every sub-screen
 * hides the menu root; the menu comes back through BuildMain, either passed as a close callback or
 * called after the current overlay is destroyed. Full-screen overlays (message, multiplayer,
 * credits) share the one overlay field, which Update also closes on UI cancel. The busy flag is
 * shared by the online host and join handlers, the Back button and Update, so the panel stays open
 * while a network call is awaited.
 */
using UnityEngine;
using UnityEngine.UI;
using AlienGame.Core;
using AlienGame.Save;
using AlienGame.Net;

namespace AlienGame.UI
{
    /// <summary>Title screen with shop, settings. Works in single or online play.</summary>
    public class MainMenu : MonoBehaviour
    {
        private Canvas canvas;
        /// <summary>
        /// Recreated by BuildMain; sub-screens only deactivate it, and BuildMain destroys the old
        /// one when they close.
        /// </summary>
        private RectTransform menuRoot;
        private Text creditsText;
        /// <summary>
        /// Holds whichever dim overlay is currently open; Back, OK and the cancel input in Update
        /// destroy it.
        /// </summary>
        private GameObject overlay;
        /// <summary>
        /// Created by OpenMultiplayer; SaveName reads nameField, so the network handlers only work
        /// once that panel exists.
        /// </summary>
        private InputField nameField, codeField, ipField;
        private Text mpStatus;
        /// <summary>
        /// True while an online host or join request is awaited; it blocks repeat requests, the
        /// Back button and cancel.
        /// </summary>
        private bool busy;

        private void Start()
        {
            // Coming back from a multiplayer game: drop the old session cleanly first.
            if (Net.Net.Active) NetBootstrap.Shutdown();
            // Resets the focus stack left by the previous scene before this menu registers; every
            // path into a game pops it again.
            InputFocus.Clear();
            InputFocus.Push(this, false);
            canvas = UIFactory.CreateCanvas("MainMenuCanvas", 30, transform);
            Audio.AudioManager.PlayMusic("title");
            BuildMain();
            string note = GameManager.Instance.PendingTitleMessage;
            if (!string.IsNullOrEmpty(note))
            {
                // Cleared before showing so the note appears once and does not return when the
                // menu is rebuilt.
                GameManager.Instance.PendingTitleMessage = null;
                ShowMessage(note);
            }
        }

        private void BuildMain()
        {
            // Without this, each return from a sub-screen would stack another full copy of the
            // menu.
            if (menuRoot) Destroy(menuRoot.gameObject);
            menuRoot = UIFactory.Stretch(UIFactory.Rect("Menu", canvas.transform));
            var save = GameManager.Instance.Save;

            // Logo
            var logo = UIFactory.Text("LogoShadow", menuRoot, "TAKE ME TO\nYOUR LAWN", 112, TextAnchor.UpperLeft, new Color(0.1f, 0.3f, 0.1f, 0.8f));
            // The shadow sits 6 px right and 6 px down from the green logo (126,-86 against
            // 120,-80) and is created first, so it draws behind it.
            UIFactory.Place(logo.rectTransform, new Vector2(0, 1), new Vector2(126, -86), new Vector2(1400, 340), new Vector2(0, 1));
            logo.fontStyle = FontStyle.Bold;
            var logo2 = UIFactory.Text("Logo", menuRoot, "TAKE ME TO\nYOUR LAWN", 112, TextAnchor.UpperLeft, UIFactory.AlienGreen);
            UIFactory.Place(logo2.rectTransform, new Vector2(0, 1), new Vector2(120, -80), new Vector2(1400, 340), new Vector2(0, 1));
            logo2.fontStyle = FontStyle.Bold; logo2.lineSpacing = 0.85f; logo.lineSpacing = 0.85f;
            var tagline = UIFactory.Text("Tag", menuRoot, "An Alien Invasion in 10 Easy Steps", 34, TextAnchor.UpperLeft, new Color(0.85f, 0.9f, 1f));
            UIFactory.Place(tagline.rectTransform, new Vector2(0, 1), new Vector2(126, -372), new Vector2(1000, 50), new Vector2(0, 1));

            // Any completed mission or a seen tutorial changes the first label to CONTINUE; the
            // action is Play either way.
            bool hasProgress = save.missions.Exists(m => m.completed) || save.seenTutorial;
            // Labels and actions are parallel arrays matched by index; SETTINGS opens tab 0 and
            // CONTROLS opens tab 2 of the same settings menu.
            string[] labels = { hasProgress ? "CONTINUE INVASION" : "BEGIN INVASION", "MULTIPLAYER (CO-OP)", "GADGET SHOP", "WARDROBE", "SETTINGS", "CONTROLS", "CREDITS", "QUIT" };
            System.Action[] actions = { Play, OpenMultiplayer, OpenShop, OpenWardrobe, () => OpenSettings(0), () => OpenSettings(2), ShowCredits, Quit };
            Button first = null;
            for (int i = 0; i < labels.Length; i++)
            {
                int idx = i;
                var b = UIFactory.Button("Btn_" + i, menuRoot, labels[i], actions[idx],
                    i == 0 ? new Color(0.2f, 0.7f, 0.35f, 0.95f) : new Color(0.12f, 0.14f, 0.28f, 0.92f), 34);
                // Buttons are anchored bottom-left and step down 66 px: button 0 sits at y 560,
                // QUIT (i = 7) at 98.
                UIFactory.Place(b.GetComponent<RectTransform>(), new Vector2(0, 0), new Vector2(120, 560 - i * 66), new Vector2(540, 58), new Vector2(0, 0));
                b.GetComponentInChildren<Text>().alignment = TextAnchor.MiddleLeft;
                // Pads the left-aligned label 30 px in from the button edge.
                b.GetComponentInChildren<Text>().rectTransform.offsetMin = new Vector2(30, 0);
                if (first == null) first = b;
            }

            // Credits/progress corner
            creditsText = UIFactory.Text("Credits", menuRoot, $"{save.credits:N0} ¢  Xeno Credits", 32, TextAnchor.UpperRight, UIFactory.Warning);
            UIFactory.Place(creditsText.rectTransform, new Vector2(1, 1), new Vector2(-50, -40), new Vector2(700, 50), new Vector2(1, 1));
            // Each completed mission counts as 10 percent, so 3 completed missions show "Earth
            // conquered: 30%".
            int done = save.missions.FindAll(m => m.completed).Count;
            var prog = UIFactory.Text("Progress", menuRoot, $"Earth conquered: {done * 10}%", 26, TextAnchor.UpperRight, new Color(0.7f, 1f, 0.75f));
            UIFactory.Place(prog.rectTransform, new Vector2(1, 1), new Vector2(-50, -90), new Vector2(700, 40), new Vector2(1, 1));
            var ver = UIFactory.Text("Version", menuRoot, $"v{Application.version}  -  Xbox controller supported", 20, TextAnchor.LowerRight, new Color(1, 1, 1, 0.4f));
            UIFactory.Place(ver.rectTransform, new Vector2(1, 0), new Vector2(-40, 30), new Vector2(800, 30), new Vector2(1, 0));

            // Selecting the first button gives controller navigation a starting point.
            UnityEngine.EventSystems.EventSystem.current?.SetSelectedGameObject(first.gameObject);
        }

        private void Play()
        {
            // Focus is released before the scene change. If the local host fails, a warning is
            // logged and the hub still loads, so play continues offline.
            InputFocus.Pop(this);
            if (!NetBootstrap.StartSinglePlayer())
                Debug.LogWarning("[MainMenu] Local host failed, playing fully offline: " + NetBootstrap.LastError);
            GameManager.Instance.LoadScene("Hub_UFO", new Color(0.6f, 1f, 0.6f), 0.8f);
        }

        private void OpenWardrobe()
        {
            // BuildMain is the close callback; it replaces this hidden root with a fresh one.
            menuRoot.gameObject.SetActive(false);
            CosmeticShopScreen.Open(canvas.transform, BuildMain);
        }

        // ------------------------------------------------------------------ Messages

        private void ShowMessage(string msg)
        {
            menuRoot.gameObject.SetActive(false);
            var dim = UIFactory.Image("MsgDim", canvas.transform, new Color(0, 0, 0.03f, 0.75f));
            UIFactory.Stretch(dim.rectTransform);
            // Blocks clicks from reaching anything behind the dimmed message.
            dim.raycastTarget = true;
            // Registering the dim here lets Update dismiss the message with the cancel input, just
            // like OK.
            overlay = dim.gameObject;
            var t = UIFactory.Text("Msg", dim.transform, msg, 34, TextAnchor.MiddleCenter, Color.white);
            UIFactory.Place(t.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, 60), new Vector2(1200, 300));
            var b = UIFactory.Button("OK", dim.transform, "OK", () => { Destroy(overlay); BuildMain(); }, new Color(0.2f, 0.6f, 0.35f, 0.95f));
            UIFactory.Place(b.GetComponent<RectTransform>(), new Vector2(0.5f, 0.5f), new Vector2(0, -140), new Vector2(260, 66));
            UnityEngine.EventSystems.EventSystem.current?.SetSelectedGameObject(b.gameObject);
        }

        // ------------------------------------------------------------------ Multiplayer

        private void OpenMultiplayer()
        {
            menuRoot.gameObject.SetActive(false);
            var save = GameManager.Instance.Save;

            var dim = UIFactory.Image("MpDim", canvas.transform, new Color(0, 0, 0.03f, 0.7f));
            UIFactory.Stretch(dim.rectTransform);
            dim.raycastTarget = true;
            overlay = dim.gameObject;

            var panel = UIFactory.Place(UIFactory.Panel("MpPanel", dim.transform, new Color(0.05f, 0.05f, 0.13f, 0.97f)).rectTransform,
                new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1100, 860));

            var header = UIFactory.Text("Title", panel, "CO-OP INVASION", 52, TextAnchor.UpperCenter, UIFactory.AlienGreen);
            header.fontStyle = FontStyle.Bold;
            UIFactory.Place(header.rectTransform, new Vector2(0.5f, 1), new Vector2(0, -24), new Vector2(900, 64), new Vector2(0.5f, 1));

            var intro = UIFactory.Text("Sub", panel, "Up to 5 aliens. Missions get harder (and more fun) with more players!", 24, TextAnchor.UpperCenter, new Color(0.85f, 0.9f, 1f));
            UIFactory.Place(intro.rectTransform, new Vector2(0.5f, 1), new Vector2(0, -92), new Vector2(1000, 40), new Vector2(0.5f, 1));

            Label(panel, "YOUR ALIEN NAME", -150);
            // Prefilled from the saved name; SaveName writes the edited value back before any host
            // or join attempt.
            nameField = UIFactory.Input("Name", panel, "Commander Zib", save.settings.playerName, 32, 16);
            UIFactory.Place(nameField.GetComponent<RectTransform>(), new Vector2(0.5f, 1), new Vector2(0, -205), new Vector2(700, 64), new Vector2(0.5f, 1));

            // Host / Join by code
            var host = UIFactory.Button("Host", panel, "HOST ONLINE GAME  (get a code)", () => HostOnline(), new Color(0.2f, 0.7f, 0.35f, 0.95f));
            UIFactory.Place(host.GetComponent<RectTransform>(), new Vector2(0.5f, 1), new Vector2(0, -300), new Vector2(700, 70), new Vector2(0.5f, 1));

            Label(panel, "JOIN A FRIEND'S GAME", -400);
            codeField = UIFactory.Input("Code", panel, "ENTER CODE", save.lastJoinCode, 40, 8);
            // Only letters and digits can be typed; JoinOnline also trims and upper-cases the
            // code.
            codeField.characterValidation = InputField.CharacterValidation.Alphanumeric;
            UIFactory.Place(codeField.GetComponent<RectTransform>(), new Vector2(0.5f, 1), new Vector2(-170, -455), new Vector2(360, 70), new Vector2(0.5f, 1));
            var join = UIFactory.Button("Join", panel, "JOIN", () => JoinOnline(), new Color(0.2f, 0.45f, 0.8f, 0.95f));
            UIFactory.Place(join.GetComponent<RectTransform>(), new Vector2(0.5f, 1), new Vector2(190, -455), new Vector2(320, 70), new Vector2(0.5f, 1));

            Label(panel, "SAME WI-FI / LAN (no internet needed)", -560);
            var lanHost = UIFactory.Button("LanHost", panel, "HOST ON LAN", () => LanHost(), new Color(0.15f, 0.2f, 0.35f, 0.95f), 26);
            UIFactory.Place(lanHost.GetComponent<RectTransform>(), new Vector2(0.5f, 1), new Vector2(-250, -612), new Vector2(300, 62), new Vector2(0.5f, 1));
            ipField = UIFactory.Input("Ip", panel, "Host IP e.g. 192.168.1.20", "", 26, 40);
            UIFactory.Place(ipField.GetComponent<RectTransform>(), new Vector2(0.5f, 1), new Vector2(90, -612), new Vector2(340, 62), new Vector2(0.5f, 1));
            var lanJoin = UIFactory.Button("LanJoin", panel, "JOIN LAN", () => LanJoin(), new Color(0.15f, 0.2f, 0.35f, 0.95f), 26);
            UIFactory.Place(lanJoin.GetComponent<RectTransform>(), new Vector2(0.5f, 1), new Vector2(370, -612), new Vector2(200, 62), new Vector2(0.5f, 1));

            mpStatus = UIFactory.Text("Status", panel, "", 26, TextAnchor.MiddleCenter, UIFactory.Warning);
            UIFactory.Place(mpStatus.rectTransform, new Vector2(0.5f, 0), new Vector2(0, 130), new Vector2(1000, 70));

            // Ignored while a host or join is pending, matching the check in Update.
            var back = UIFactory.Button("Back", panel, "BACK", () => { if (busy) return; Destroy(overlay); BuildMain(); }, new Color(0.55f, 0.2f, 0.25f, 0.95f));
            UIFactory.Place(back.GetComponent<RectTransform>(), new Vector2(0.5f, 0), new Vector2(0, 40), new Vector2(300, 66), new Vector2(0.5f, 0));

            // Host is preselected so a controller user lands on the main action.
            UnityEngine.EventSystems.EventSystem.current?.SetSelectedGameObject(host.gameObject);
        }

        /// <summary>
        /// y is measured from the top of the panel; the text sits on the bottom of its 40 px box.
        /// </summary>
        private static void Label(RectTransform panel, string text, float y)
        {
            var t = UIFactory.Text("L_" + text, panel, text, 24, TextAnchor.LowerCenter, new Color(0.6f, 1f, 0.7f));
            UIFactory.Place(t.rectTransform, new Vector2(0.5f, 1), new Vector2(0, y), new Vector2(900, 40), new Vector2(0.5f, 1));
        }

        /// <summary>
        /// A blank or whitespace name falls back to "Alien", otherwise it is trimmed ("  Zib "
        /// becomes "Zib"), and the save is written straight away.
        /// </summary>
        private void SaveName() { GameManager.Instance.Save.settings.playerName = string.IsNullOrWhiteSpace(nameField.text) ? "Alien" : nameField.text.Trim(); GameManager.Instance.SaveGame(); }

        private async void HostOnline()
        {
            // async void: busy is set before the await, so further presses are ignored until the
            // relay answers.
            if (busy) return;
            busy = true; SaveName(); mpStatus.text = "Contacting the mothership relay...";
            string code = await NetBootstrap.HostOnline(GameManager.Instance.Save.settings.playerName);
            busy = false;
            // A null code means hosting failed; LastError is shown, or a generic line if it is
            // null, and busy has already been cleared so the user can retry or go back.
            if (code == null) { mpStatus.text = NetBootstrap.LastError ?? "Could not host."; return; }
            // The code is shown and then the hub scene loads.
            mpStatus.text = "Your code: " + code;
            EnterLobby();
        }

        private async void JoinOnline()
        {
            if (busy) return;
            busy = true; SaveName();
            // Null-safe normalisation, e.g. " ab12cd " becomes "AB12CD", which is also remembered
            // as lastJoinCode to prefill the field next time.
            string code = (codeField.text ?? "").Trim().ToUpperInvariant();
            GameManager.Instance.Save.lastJoinCode = code;
            mpStatus.text = "Joining " + code + "...";
            bool ok = await NetBootstrap.JoinOnline(code);
            busy = false;
            // On success no scene is loaded here.
            if (ok) InputFocus.Pop(this); // about to switch scenes; lobby will claim it
            // After the await this component or the status text may already be destroyed, and
            // Unity's overloaded null check catches that before the status is written.
            if (!this || !mpStatus) return;
            mpStatus.text = ok ? "Joined! Beaming aboard..." : NetBootstrap.LastError ?? "Could not join.";
        }

        private void LanHost()
        {
            SaveName();
            // Listens on all local interfaces. The call is synchronous, so busy is not used; on
            // failure the error stays on the panel.
            if (!NetBootstrap.StartLanHost("0.0.0.0")) { mpStatus.text = NetBootstrap.LastError; return; }
            EnterLobby();
        }

        private void LanJoin()
        {
            SaveName();
            // The typed IP is passed as entered. On success focus is released and no scene is
            // loaded from here.
            if (!NetBootstrap.StartLanClient(ipField.text)) { mpStatus.text = NetBootstrap.LastError; return; }
            mpStatus.text = "Connecting...";
            InputFocus.Pop(this);
        }

        private void EnterLobby()
        {
            // Shared by online and LAN hosting: release focus, then load the hub with the green
            // fade.
            InputFocus.Pop(this);
            GameManager.Instance.LoadScene("Hub_UFO", new Color(0.6f, 1f, 0.6f), 0.8f);
        }

        private void OpenShop()
        {
            menuRoot.gameObject.SetActive(false);
            ShopScreen.Open(canvas.transform, BuildMain);
        }

        private void OpenSettings(int tab)
        {
            menuRoot.gameObject.SetActive(false);
            var s = SettingsMenu.Open(canvas.transform, BuildMain);
            // The settings menu opens on tab 0 by default, so only other tabs need an explicit
            // switch.
            if (tab != 0) s.ShowTab(tab);
        }

        private void ShowCredits()
        {
            menuRoot.gameObject.SetActive(false);
            var dim = UIFactory.Image("CreditsDim", canvas.transform, new Color(0, 0, 0.03f, 0.75f));
            UIFactory.Stretch(dim.rectTransform);
            // Blocks clicks from reaching the hidden menu, and storing the dim in overlay below
            // lets cancel close the credits too.
            dim.raycastTarget = true;
            overlay = dim.gameObject;
            var t = UIFactory.Text("CreditsText", dim.transform,
                "<b><color=#7CFF8A>TAKE ME TO YOUR LAWN</color></b>\n\n" +
                "<size=44><b>Game created by Jordan P. Sample</b></size>\n\n" +
                "Built with Unity 6  -  3D models made in Blender\n" +
                "Additional sound effects: Kenney (kenney.nl), CC0  -  Font: Fredoka (SIL Open Font License)\n\n" +
                "No humans were permanently harmed.\nSeveral were mildly inconvenienced.",
                32, TextAnchor.MiddleCenter, Color.white);
            // The text fills the screen with a 100 px inset; the tags inside the string use rich
            // text.
            UIFactory.Stretch(t.rectTransform, 100);
            var b = UIFactory.Button("Back", dim.transform, "BACK", () => { Destroy(overlay); BuildMain(); }, new Color(0.55f, 0.2f, 0.25f, 0.95f));
            UIFactory.Place(b.GetComponent<RectTransform>(), new Vector2(0.5f, 0), new Vector2(0, 80), new Vector2(300, 66), new Vector2(0.5f, 0));
            UnityEngine.EventSystems.EventSystem.current?.SetSelectedGameObject(b.gameObject);
        }

        private void Quit()
        {
            // Progress is written before the application exits.
            GameManager.Instance.SaveGame();
            Application.Quit();
        }

        private void Update()
        {
            // Only overlays stored in overlay close this way; shop, wardrobe and settings screens
            // handle their own closing and call BuildMain themselves.
            if (overlay && !busy && GameInput.UICancel.WasPressedThisFrame())
            {
                Destroy(overlay);
                BuildMain();
            }
        }
    }
}
