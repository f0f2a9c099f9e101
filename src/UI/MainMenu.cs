/*
 * Builds and runs the title screen in code through UIFactory. It shows a column of menu buttons,
 * full-screen dimmed overlays for messages, credits, the update notice and the co-op setup card,
 * and hand-offs to separate shop, wardrobe, settings, friends and lobby-browser screens. One
 * overlay at a time is tracked in overlay. Opening one hides menuRoot, and closing one destroys it
 * and calls BuildMain to rebuild the menu from the current save and account state. Multiplayer
 * actions go through NetBootstrap, with the busy flag keeping the asynchronous host and join calls
 * from overlapping. The paths that load a scene or start a connection pop this component from
 * InputFocus first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.Net;
using AlienGame.Save;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlienGame.UI
{
    public class MainMenu : MonoBehaviour
    {
        /// <summary>
        /// Canvas created in Start. Every menu tree, overlay and sub-screen is parented under it.
        /// </summary>
        Canvas canvas;
        /// <summary>
        /// Root of the main button column and header texts. It is replaced on each BuildMain. Its
        /// active state tells CheckForUpdate and OnAccountChanged whether the bare main menu is
        /// showing.
        /// </summary>
        RectTransform menuRoot;
        Text creditsText;
        /// <summary>
        /// The dimmed full-screen layer currently open (update, message, credits or multiplayer
        /// card), or null. Update's Cancel handling, OnAccountChanged and CheckForUpdate all test
        /// it, so each overlay builder must assign it.
        /// </summary>
        GameObject overlay;

        public const string TutorialScene = "Tutorial";

        /// <summary>
        /// These multiplayer-card widgets and mpStatus are only assigned by OpenMultiplayer. The
        /// host/join handlers that read them assume that card has been built.
        /// </summary>
        InputField nameField;
        InputField codeField;
        InputField ipField;
        Text mpStatus;
        /// <summary>
        /// Set while a NetBootstrap host or join is awaited. It blocks a second request, the BACK
        /// button and Cancel until the call returns.
        /// </summary>
        bool busy;

        void Start()
        {
            // Coming back to the title from a session tears down any live network state before the
            // menu is rebuilt.
            if (Net.Net.Active) NetBootstrap.Shutdown();
            // The focus stack is reset and this menu pushed as its only owner. The leaving paths
            // below pop it again.
            InputFocus.Clear();
            InputFocus.Push(this);
            canvas = UIFactory.CreateCanvas("MainMenuCanvas", 30, transform);

            AudioManager.PlayMusic("title");

            BuildMain();
            // A pending invite wins over a pending message. The join code is cleared before the
            // test so it is used at most once. The message is only cleared on the branch that
            // shows it.
            string msg = GameManager.Instance.PendingTitleMessage;
            string invite = GameManager.Instance.PendingJoinCode;
            GameManager.Instance.PendingJoinCode = null;
            if (!string.IsNullOrEmpty(invite)) JoinFromInvite(invite);
            else if (!string.IsNullOrEmpty(msg))
            {
                GameManager.Instance.PendingTitleMessage = null;
                ShowMessage(msg);
            }
            // Unsubscribed in OnDestroy, so the static event does not keep calling into a
            // destroyed menu.
            AccountService.Changed += OnAccountChanged;
            StartCoroutine(CheckForUpdate());
        }

        /// <summary>
        /// Waits for the version fetch, then holds the update notice until the plain main menu is
        /// showing, and only then displays it.
        /// </summary>
        IEnumerator CheckForUpdate()
        {
            yield return UpdateCheck.Fetch();
            if (!UpdateCheck.UpdateAvailable || UpdateCheck.Dismissed) yield break; // once per session

            // The `this` test uses Unity's destroyed-object check, so the loop ends if the menu is
            // torn down, for example by a scene load, while it waits.
            while (this && (overlay != null || menuRoot == null || !menuRoot.gameObject.activeInHierarchy))
                yield return null; // don't pop it up over a sub-menu
            if (this) ShowUpdate(UpdateCheck.Latest);
        }

        /// <summary>
        /// Marks the notice as dismissed up front, so a later CheckForUpdate in the same session
        /// exits early even if the player leaves without pressing a button.
        /// </summary>
        void ShowUpdate(string latest)
        {
            UpdateCheck.Dismissed = true;
            menuRoot.gameObject.SetActive(false);
            var dim = UIFactory.Image("UpdateDim", canvas.transform, new Color(0, 0, 0.03f, 0.75f));
            UIFactory.Stretch(dim.rectTransform);
            // A raycast-target full-screen image swallows clicks, so nothing behind the dim layer
            // can be pressed while the notice is up.
            dim.raycastTarget = true;
            overlay = dim.gameObject;

            var panel = UIFactory.Place(UIFactory.Panel("UpdatePanel", dim.transform, new Color(0.05f, 0.05f, 0.13f, 0.97f)).rectTransform,
                new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1000, 460));

            var title = UIFactory.Text("Title", panel, "UPDATE AVAILABLE!", 56, TextAnchor.UpperCenter, UIFactory.AlienGreen);
            title.fontStyle = FontStyle.Bold;
            UIFactory.Place(title.rectTransform, new Vector2(0.5f, 1), new Vector2(0, -36), new Vector2(900, 70), new Vector2(0.5f, 1));

            var body = UIFactory.Text("Body", panel,
                $"You're playing v{UpdateCheck.CurrentVersion}. Version <b>v{latest}</b> is out now on\ninvasion-site.example with new levels, fixes and more.\n" +
                $"<size=24><color=#AABBDD>Co-op works best when everyone is on the same version.</color></size>",
                30, TextAnchor.MiddleCenter, Color.white);
            UIFactory.Place(body.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, 20), new Vector2(920, 180));

            var go = UIFactory.Button("GoToSite", panel, "GO TO WEBSITE", () =>
            {
                Application.OpenURL("https://invasion-site.example");
                Dismiss();
            }, new Color(0.2f, 0.65f, 0.35f, 0.95f), 30);
            UIFactory.Place(go.GetComponent<RectTransform>(), new Vector2(0.5f, 0), new Vector2(-190, 50), new Vector2(340, 74), new Vector2(0.5f, 0));
            var no = UIFactory.Button("Dismiss", panel, "DISMISS", Dismiss, new Color(0.3f, 0.3f, 0.42f, 0.95f), 30);
            UIFactory.Place(no.GetComponent<RectTransform>(), new Vector2(0.5f, 0), new Vector2(190, 50), new Vector2(340, 74), new Vector2(0.5f, 0));
            // Explicit left/right links give controller navigation exactly two stops between the
            // buttons.
            go.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnRight = no };
            no.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnLeft = go };
            EventSystem.current?.SetSelectedGameObject(go.gameObject);

            string shot = UpdateCheck.Arg("-update-shot"); // QA hook: prove this renders, then exit
            if (shot != null) StartCoroutine(ShotAndQuit(shot));
        }

        /// <summary>
        /// Realtime waits are used so the delays still pass when Time.timeScale is zero. The 1.5 s
        /// delay lets the panel render before the capture, and the 1 s delay gives the file time to
        /// be written before quitting.
        /// </summary>
        static IEnumerator ShotAndQuit(string path)
        {
            yield return new WaitForSecondsRealtime(1.5f);
            ScreenCapture.CaptureScreenshot(path);
            yield return new WaitForSecondsRealtime(1);
            Application.Quit();
        }

        void OnDestroy() => AccountService.Changed -= OnAccountChanged;

        /// <summary>
        /// Rebuilds only when the bare main menu is up. Sub-screens hide menuRoot and overlays set
        /// overlay, and both rebuild through their own close paths, so the new labels still show
        /// afterwards.
        /// </summary>
        void OnAccountChanged()
        {
            if (this && menuRoot != null && menuRoot.gameObject.activeSelf && overlay == null) BuildMain();
        }

        /// <summary>
        /// Adds the online count and a highlighted pending count only when each is above zero. For
        /// example, 2 online and 1 pending gives "FRIENDS  (2 online)  +1", with the +1 coloured.
        /// With 0 and 0 it is plain "FRIENDS".
        /// </summary>
        static string FriendsLabel()
        {
            if (!AccountService.SignedIn) return "FRIENDS";
            int online = AccountService.FriendsOnline, pending = AccountService.PendingRequests;
            return "FRIENDS" + (online > 0 ? $"  ({online} online)" : "") + (pending > 0 ? $"  <color=#FFD866>+{pending}</color>" : "");
        }

        /// <summary>
        /// Destroys any previous tree and recreates the whole menu. This lets every close path call
        /// it to pick up changed credits, progress or sign-in state.
        /// </summary>
        void BuildMain()
        {
            if (menuRoot) Destroy(menuRoot.gameObject);
            menuRoot = UIFactory.Stretch(UIFactory.Rect("Menu", canvas.transform));
            var save = GameManager.Instance.Save;

            // Logo with a manual drop shadow.
            var logoShadow = UIFactory.Text("LogoShadow", menuRoot, "TAKE ME TO\nYOUR LAWN", 112, TextAnchor.UpperLeft, new Color(0.1f, 0.3f, 0.1f, 0.8f));
            // The shadow is created before the logo so it draws behind it, offset 6 px right and 6
            // px down (126,-86 against 120,-80).
            UIFactory.Place(logoShadow.rectTransform, new Vector2(0, 1), new Vector2(126, -86), new Vector2(1400, 340), new Vector2(0, 1));
            logoShadow.fontStyle = FontStyle.Bold;
            var logo = UIFactory.Text("Logo", menuRoot, "TAKE ME TO\nYOUR LAWN", 112, TextAnchor.UpperLeft, UIFactory.AlienGreen);
            UIFactory.Place(logo.rectTransform, new Vector2(0, 1), new Vector2(120, -80), new Vector2(1400, 340), new Vector2(0, 1));
            logo.fontStyle = FontStyle.Bold;
            logo.lineSpacing = 0.85f;
            logoShadow.lineSpacing = 0.85f;

            var tag = UIFactory.Text("Tag", menuRoot, "An Alien Invasion in 10 Easy Steps", 34, TextAnchor.UpperLeft, new Color(0.85f, 0.9f, 1f));
            UIFactory.Place(tag.rectTransform, new Vector2(0, 1), new Vector2(126, -372), new Vector2(1000, 50), new Vector2(0, 1));

            // The first button reads CONTINUE once any mission is completed or the tutorial has
            // been seen.
            bool started = save.missions.Exists(m => m.completed) || save.seenTutorial;
            string[] labels = { started ? "CONTINUE INVASION" : "BEGIN INVASION", "TUTORIAL", "MULTIPLAYER (CO-OP)", FriendsLabel(),
                                "GADGET SHOP", "WARDROBE", "SETTINGS", "CONTROLS", "CREDITS", "QUIT" };
            // Parallel to labels: index i of one must match index i of the other, so add, remove
            // or reorder entries in both together. CONTROLS opens Settings on tab 2.
            Action[] actions = { Play, OpenTutorial, OpenMultiplayer, OpenFriends, OpenShop, OpenWardrobe,
                                 () => OpenSettings(0), () => OpenSettings(2), ShowCredits, Quit };

            Button first = null;
            for (int i = 0; i < labels.Length; i++)
            {
                var b = UIFactory.Button("Btn_" + i, menuRoot, labels[i], actions[i],
                    i == 0 ? new Color(0.2f, 0.7f, 0.35f, 0.95f) : new Color(0.12f, 0.14f, 0.28f, 0.92f), 32);
                // Buttons stack down from the bottom-left anchor in 57 px steps: i = 0 sits at y
                // 596 and i = 9 (QUIT) at 596 - 513 = 83.
                UIFactory.Place(b.GetComponent<RectTransform>(), new Vector2(0, 0), new Vector2(120, 596 - i * 57), new Vector2(560, 50), new Vector2(0, 0));
                b.GetComponentInChildren<Text>().alignment = TextAnchor.MiddleLeft;
                // Left-aligns the label with a 30 px inset from the button's left edge.
                b.GetComponentInChildren<Text>().rectTransform.offsetMin = new Vector2(30, 0);
                if (first == null) first = b;
            }

            // N0 adds group separators with no decimals under the current culture, for example
            // 12345 shows as "12,345".
            creditsText = UIFactory.Text("Credits", menuRoot, $"{save.credits:N0} ¢  Xeno Credits", 32, TextAnchor.UpperRight, UIFactory.Warning);
            UIFactory.Place(creditsText.rectTransform, new Vector2(1, 1), new Vector2(-50, -40), new Vector2(700, 50), new Vector2(1, 1));

            // Counts the catalog entries the save reports as completed.
            int cleared = Missions.MissionCatalog.All.FindAll(m => save.IsCompleted(m.id)).Count;
            // Each cleared main Earth mission adds 10%. For example, 4 cleared shows "40%".
            var prog = UIFactory.Text("Progress", menuRoot, $"Earth conquered: {cleared * 10}%", 26, TextAnchor.UpperRight, new Color(0.7f, 1f, 0.75f));
            UIFactory.Place(prog.rectTransform, new Vector2(1, 1), new Vector2(-50, -90), new Vector2(700, 40), new Vector2(1, 1));

            var acct = UIFactory.Text("Account", menuRoot,
                AccountService.SignedIn ? "Signed in as " + AccountService.Username : "Not signed in  -  FRIENDS to sign in",
                22, TextAnchor.UpperRight, new Color(0.75f, 0.85f, 1f, 0.85f));
            UIFactory.Place(acct.rectTransform, new Vector2(1, 1), new Vector2(-50, -132), new Vector2(700, 34), new Vector2(1, 1));

            var ver = UIFactory.Text("Version", menuRoot, "v" + Application.version + "  -  Xbox controller supported", 20, TextAnchor.LowerRight, new Color(1, 1, 1, 0.4f));
            UIFactory.Place(ver.rectTransform, new Vector2(1, 0), new Vector2(-40, 30), new Vector2(800, 30), new Vector2(1, 0));

            // Selecting the first button gives controller users a starting point. `first` is set
            // on the first pass of the loop.
            EventSystem.current?.SetSelectedGameObject(first.gameObject);
        }

        /// <summary>
        /// If the local host cannot start, the warning is logged and the hub loads anyway.
        /// </summary>
        void Play()
        {
            InputFocus.Pop(this);
            if (!NetBootstrap.StartSinglePlayer())
                Debug.LogWarning("[MainMenu] Local host failed, playing fully offline: " + NetBootstrap.LastError);
            GameManager.Instance.LoadScene("Hub_UFO", new Color(0.6f, 1f, 0.6f), 0.8f);
        }

        void OpenTutorial()
        {
            InputFocus.Pop(this);
            GameManager.Instance.LoadScene(TutorialScene, new Color(0.45f, 0.95f, 1f), 0.8f);
        }

        /// <summary>
        /// Hides the menu while the wardrobe is open. The close callback rebuilds it.
        /// </summary>
        void OpenWardrobe()
        {
            menuRoot.gameObject.SetActive(false);
            CosmeticShopScreen.Open(canvas.transform, () => BuildMain());
        }

        /// <summary>
        /// The OK button destroys the overlay and rebuilds the menu, which is the same close path
        /// Cancel takes in Update.
        /// </summary>
        void ShowMessage(string msg)
        {
            menuRoot.gameObject.SetActive(false);
            var dim = UIFactory.Image("MsgDim", canvas.transform, new Color(0, 0, 0.03f, 0.75f));
            UIFactory.Stretch(dim.rectTransform);
            dim.raycastTarget = true;
            overlay = dim.gameObject;
            var txt = UIFactory.Text("Msg", dim.transform, msg, 34, TextAnchor.MiddleCenter, Color.white);
            UIFactory.Place(txt.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, 60), new Vector2(1200, 300));
            var ok = UIFactory.Button("OK", dim.transform, "OK", () => { Destroy(overlay); BuildMain(); }, new Color(0.2f, 0.6f, 0.35f, 0.95f), 30);
            UIFactory.Place(ok.GetComponent<RectTransform>(), new Vector2(0.5f, 0.5f), new Vector2(0, -140), new Vector2(260, 66));
            EventSystem.current?.SetSelectedGameObject(ok.gameObject);
        }

        // ---------------------------------------------------------------- Multiplayer screen

        void OpenMultiplayer()
        {
            // The card is an overlay, so Cancel in Update can close it. OpenBrowser hides it
            // rather than destroying it.
            menuRoot.gameObject.SetActive(false);
            var save = GameManager.Instance.Save;

            var dim = UIFactory.Image("MpDim", canvas.transform, new Color(0, 0, 0.03f, 0.7f));
            UIFactory.Stretch(dim.rectTransform);
            dim.raycastTarget = true;
            overlay = dim.gameObject;

            var panel = UIFactory.Place(
                UIFactory.Panel("MpPanel", dim.transform, new Color(0.05f, 0.05f, 0.13f, 0.97f)).rectTransform,
                new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1100, 940));

            var title = UIFactory.Text("Title", panel, "CO-OP INVASION", 52, TextAnchor.UpperCenter, UIFactory.AlienGreen);
            title.fontStyle = FontStyle.Bold;
            UIFactory.Place(title.rectTransform, new Vector2(0.5f, 1), new Vector2(0, -24), new Vector2(900, 64), new Vector2(0.5f, 1));
            var sub = UIFactory.Text("Sub", panel, "Up to 5 aliens. Missions get harder (and more fun) with more players!", 24, TextAnchor.UpperCenter, new Color(0.85f, 0.9f, 1f));
            UIFactory.Place(sub.rectTransform, new Vector2(0.5f, 1), new Vector2(0, -92), new Vector2(1000, 40), new Vector2(0.5f, 1));

            Label(panel, "YOUR ALIEN NAME", -150);
            nameField = UIFactory.Input("Name", panel, "Commander Zib", save.settings.playerName, 32, 16);
            UIFactory.Place(nameField.GetComponent<RectTransform>(), new Vector2(0.5f, 1), new Vector2(0, -205), new Vector2(700, 64), new Vector2(0.5f, 1));

            // Online play (matchmaking service)
            Label(panel, "HOST AN ONLINE GAME", -290);
            var hostPub = UIFactory.Button("HostPublic", panel, "HOST PUBLIC GAME", () => HostOnline(true), new Color(0.2f, 0.7f, 0.35f, 0.95f), 28);
            UIFactory.Place(hostPub.GetComponent<RectTransform>(), new Vector2(0.5f, 1), new Vector2(-185, -340), new Vector2(350, 70), new Vector2(0.5f, 1));
            var hostPriv = UIFactory.Button("HostPrivate", panel, "HOST PRIVATE GAME", () => HostOnline(false), new Color(0.18f, 0.5f, 0.32f, 0.95f), 28);
            UIFactory.Place(hostPriv.GetComponent<RectTransform>(), new Vector2(0.5f, 1), new Vector2(185, -340), new Vector2(350, 70), new Vector2(0.5f, 1));
            var hint = UIFactory.Text("HostHint", panel, "Public games show up in everyone's PUBLIC GAMES list. Private games need your code or a friend invite.", 20, TextAnchor.UpperCenter, new Color(1, 1, 1, 0.55f));
            UIFactory.Place(hint.rectTransform, new Vector2(0.5f, 1), new Vector2(0, -418), new Vector2(1000, 30), new Vector2(0.5f, 1));

            Label(panel, "JOIN A GAME", -470);
            var browse = UIFactory.Button("Browse", panel, "BROWSE PUBLIC GAMES", OpenBrowser, new Color(0.2f, 0.45f, 0.8f, 0.95f), 26);
            UIFactory.Place(browse.GetComponent<RectTransform>(), new Vector2(0.5f, 1), new Vector2(-185, -520), new Vector2(350, 70), new Vector2(0.5f, 1));

            codeField = UIFactory.Input("Code", panel, "CODE", save.lastJoinCode, 34, 8);
            // Alphanumeric validation keeps spaces and punctuation out of the field. JoinOnline
            // still trims and upper-cases the text.
            codeField.characterValidation = InputField.CharacterValidation.Alphanumeric;
            UIFactory.Place(codeField.GetComponent<RectTransform>(), new Vector2(0.5f, 1), new Vector2(110, -520), new Vector2(230, 70), new Vector2(0.5f, 1));
            var joinBtn = UIFactory.Button("Join", panel, "JOIN CODE", JoinOnline, new Color(0.2f, 0.45f, 0.8f, 0.95f), 24);
            UIFactory.Place(joinBtn.GetComponent<RectTransform>(), new Vector2(0.5f, 1), new Vector2(295, -520), new Vector2(130, 70), new Vector2(0.5f, 1));

            // LAN — no internet needed
            Label(panel, "SAME WI-FI / LAN (no internet needed)", -620);
            var lanHost = UIFactory.Button("LanHost", panel, "HOST ON LAN", LanHost, new Color(0.15f, 0.2f, 0.35f, 0.95f), 26);
            UIFactory.Place(lanHost.GetComponent<RectTransform>(), new Vector2(0.5f, 1), new Vector2(-250, -672), new Vector2(300, 62), new Vector2(0.5f, 1));
            ipField = UIFactory.Input("Ip", panel, "Host IP e.g. 192.168.1.20", "", 26, 40);
            UIFactory.Place(ipField.GetComponent<RectTransform>(), new Vector2(0.5f, 1), new Vector2(90, -672), new Vector2(340, 62), new Vector2(0.5f, 1));
            var lanJoin = UIFactory.Button("LanJoin", panel, "JOIN LAN", LanJoin, new Color(0.15f, 0.2f, 0.35f, 0.95f), 26);
            UIFactory.Place(lanJoin.GetComponent<RectTransform>(), new Vector2(0.5f, 1), new Vector2(370, -672), new Vector2(200, 62), new Vector2(0.5f, 1));

            mpStatus = UIFactory.Text("Status", panel, "", 26, TextAnchor.MiddleCenter, UIFactory.Warning);
            UIFactory.Place(mpStatus.rectTransform, new Vector2(0.5f, 0), new Vector2(0, 130), new Vector2(1000, 70));

            // BACK does nothing while a host or join is in flight, so the status text and fields
            // it touches afterwards still exist.
            var back = UIFactory.Button("Back", panel, "BACK", () => { if (busy) return; Destroy(overlay); BuildMain(); }, new Color(0.55f, 0.2f, 0.25f, 0.95f), 30);
            UIFactory.Place(back.GetComponent<RectTransform>(), new Vector2(0.5f, 0), new Vector2(0, 40), new Vector2(300, 66), new Vector2(0.5f, 0));

            EventSystem.current?.SetSelectedGameObject(hostPub.gameObject);
        }

        /// <summary>
        /// Adds a centred section heading whose y is measured down from the top of the panel.
        /// </summary>
        static void Label(RectTransform panel, string text, float y)
        {
            var t = UIFactory.Text("L_" + text, panel, text, 24, TextAnchor.LowerCenter, new Color(0.6f, 1f, 0.7f));
            UIFactory.Place(t.rectTransform, new Vector2(0.5f, 1), new Vector2(0, y), new Vector2(900, 40), new Vector2(0.5f, 1));
        }

        void SaveName()
        {
            // A blank or whitespace-only name becomes "Alien". Any other name is trimmed, so "
            // Zib " is saved as "Zib". The save is written at once, before any network call uses
            // the name.
            GameManager.Instance.Save.settings.playerName = string.IsNullOrWhiteSpace(nameField.text) ? "Alien" : nameField.text.Trim();
            GameManager.Instance.SaveGame();
        }

        /// <summary>
        /// async void keeps the button callback signature. A null code from NetBootstrap means
        /// failure, and LastError (or a fixed fallback) is shown instead.
        /// </summary>
        async void HostOnline(bool isPublic)
        {
            if (busy) return;
            busy = true;
            SaveName();
            mpStatus.text = isPublic ? "Opening a public game..." : "Contacting the mothership relay...";
            string code = await NetBootstrap.HostOnline(GameManager.Instance.Save.settings.playerName, isPublic);
            busy = false;
            if (code == null) { mpStatus.text = NetBootstrap.LastError ?? "Could not host."; return; }
            mpStatus.text = "Your code: " + code;
            EnterLobby();
        }

        /// <summary>
        /// Normalises the typed code, so " ab12cd " becomes "AB12CD", and stores it as lastJoinCode
        /// to pre-fill the field next time.
        /// </summary>
        async void JoinOnline()
        {
            if (busy) return;
            busy = true;
            SaveName();
            string code = (codeField.text ?? "").Trim().ToUpperInvariant();
            GameManager.Instance.Save.lastJoinCode = code;
            mpStatus.text = "Joining " + code + "...";
            bool ok = await NetBootstrap.JoinOnline(code);
            busy = false;
            // Focus is popped on success before the `this` check, so it is released even if the
            // join already destroyed this menu.
            if (ok) InputFocus.Pop(this);
            // A successful join can leave the scene while the await is pending. The Unity null
            // test stops the status write on a destroyed object.
            if (this == null || mpStatus == null) return; // navigated away mid-join
            mpStatus.text = ok ? "Joined! Beaming aboard..." : NetBootstrap.LastError ?? "Could not join.";
        }

        // -------------------------------------------------------- Browser & invites

        LobbyBrowser browser;

        /// <summary>
        /// The multiplayer card is hidden rather than destroyed, so the browser's close callback
        /// can show it again with the fields intact. JoinPublic is handed over as the browser's
        /// join action.
        /// </summary>
        void OpenBrowser()
        {
            if (busy) return;
            SaveName();
            overlay.SetActive(false);
            browser = LobbyBrowser.Open(canvas.transform, () => { browser = null; if (overlay) overlay.SetActive(true); }, JoinPublic);
        }

        /// <summary>
        /// Follows the same busy, pop and destroyed-check order as JoinOnline, but reports progress
        /// in the browser instead of the card.
        /// </summary>
        async void JoinPublic(string sessionId, string name)
        {
            if (busy) return;
            busy = true;
            if (browser) browser.SetStatus("Joining " + name + "...");
            bool ok = await NetBootstrap.JoinById(sessionId);
            busy = false;
            if (ok) InputFocus.Pop(this);
            if (this == null) return;
            if (browser) browser.SetStatus(ok ? "Joined! Beaming aboard..." : NetBootstrap.LastError ?? "Could not join.");
        }

        /// Accepting a friend's game: open the multiplayer card with their code entered and join it.
        public void JoinFromInvite(string code)
        {
            // A pending request keeps the invite from being accepted, and it is dropped silently.
            if (busy) return;
            if (browser) Destroy(browser.gameObject);
            if (overlay) Destroy(overlay);
            browser = null;
            // The card is rebuilt from scratch so codeField exists before it is filled and
            // JoinOnline reads it.
            OpenMultiplayer();
            codeField.text = code;
            JoinOnline();
        }

        FriendsScreen friends;

        /// <summary>
        /// The friends screen rebuilds the menu on close, which also refreshes the FRIENDS label
        /// counts.
        /// </summary>
        void OpenFriends()
        {
            menuRoot.gameObject.SetActive(false);
            friends = FriendsScreen.Open(canvas.transform, () => { friends = null; BuildMain(); });
        }

        void LanHost()
        {
            SaveName();
            if (!NetBootstrap.StartLanHost("0.0.0.0")) { mpStatus.text = NetBootstrap.LastError; return; }
            EnterLobby();
        }

        void LanJoin()
        {
            SaveName();
            // The typed address is passed on as entered. Focus is only popped once the client has
            // started.
            if (!NetBootstrap.StartLanClient(ipField.text)) { mpStatus.text = NetBootstrap.LastError; return; }
            mpStatus.text = "Connecting...";
            InputFocus.Pop(this);
        }

        /// <summary>
        /// Shared by online and LAN hosting: release input focus, then load the same hub scene Play
        /// uses.
        /// </summary>
        void EnterLobby()
        {
            InputFocus.Pop(this);
            GameManager.Instance.LoadScene("Hub_UFO", new Color(0.6f, 1f, 0.6f), 0.8f);
        }

        void OpenShop()
        {
            menuRoot.gameObject.SetActive(false);
            ShopScreen.Open(canvas.transform, () => BuildMain());
        }

        /// <summary>Open Settings on a specific tab.</summary>
        void OpenSettings(int tab)
        {
            menuRoot.gameObject.SetActive(false);
            var s = SettingsMenu.Open(canvas.transform, () => BuildMain());
            if (tab != 0) s.ShowTab(tab);
        }

        /// <summary>
        /// Uses the same dim-layer pattern as ShowMessage, so Cancel and BACK both return to a
        /// rebuilt menu.
        /// </summary>
        void ShowCredits()
        {
            menuRoot.gameObject.SetActive(false);
            var dim = UIFactory.Image("CreditsDim", canvas.transform, new Color(0, 0, 0.03f, 0.75f));
            UIFactory.Stretch(dim.rectTransform);
            dim.raycastTarget = true;
            overlay = dim.gameObject;
            var txt = UIFactory.Text("CreditsText", dim.transform,
                "<b><color=#7CFF8A>TAKE ME TO YOUR LAWN</color></b>\n\n" +
                "<size=44><b>Game created by Jordan T. Rivers</b></size>\n\n" +
                "Built with Unity 6  -  3D models made in Blender\n" +
                "Additional sound effects: Kenney (kenney.nl), CC0  -  Font: Fredoka (SIL Open Font License)\n\n" +
                "No humans were permanently harmed.\nSeveral were mildly inconvenienced.", 32, TextAnchor.MiddleCenter, Color.white);
            UIFactory.Stretch(txt.rectTransform, 100);
            var back = UIFactory.Button("Back", dim.transform, "BACK", () => { Destroy(overlay); BuildMain(); }, new Color(0.55f, 0.2f, 0.25f, 0.95f), 30);
            UIFactory.Place(back.GetComponent<RectTransform>(), new Vector2(0.5f, 0), new Vector2(0, 80), new Vector2(300, 66), new Vector2(0.5f, 0));
            EventSystem.current?.SetSelectedGameObject(back.gameObject);
        }

        void Quit()
        {
            // Saves before quitting. Application.Quit does nothing in the editor, so the save
            // still runs there.
            GameManager.Instance.SaveGame();
            Application.Quit();
        }

        void Update()
        {
            // Cancel closes the open overlay. The lobby browser handles Cancel itself, hence the guard.
            if (overlay && overlay.activeSelf && !busy && browser == null && GameInput.UICancel.WasPressedThisFrame())
            {
                // overlay keeps pointing at the destroyed object. Unity's null check treats it as
                // null afterwards, which is what OnAccountChanged and CheckForUpdate rely on.
                Destroy(overlay);
                BuildMain();
            }
        }

        /// <summary>
        /// Shared by both update-notice buttons. overlay is cleared explicitly here so the rebuilt
        /// menu counts as uncovered straight away.
        /// </summary>
        void Dismiss()
        {
            UpdateCheck.Dismissed = true;
            Destroy(overlay);
            overlay = null;
            BuildMain();
        }
    }
}
