/*
 * Builds and runs a full-screen friends dialog in code: a sign-in form when signed out, or, when
 * signed in, two scrollable panes of requests, recent co-op players and friends with per-row
 * actions, plus a modal sheet for gifting credits. Open builds the fixed frame once, builds the
 * body, then subscribes to AccountService.Changed; each change is compared against a string
 * signature of everything shown, and only a differing signature triggers a rebuild. Each network
 * action runs in an async void handler that sets the shared busy flag, awaits the service, clears
 * the flag, stops if the component was destroyed meanwhile, and writes the outcome to the status
 * line. Update handles the cancel key and starts a friend-list refresh every six seconds while
 * signed in.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.Net;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlienGame.UI
{
    /// <summary>
    /// Friends list + account login. Sign in with a username and password,
    /// add friends by username, and see who's online - co-op crewmates appear under RECENTLY
    /// PLAYED WITH.
    ///
    /// The list rebuilds whenever <see cref="AccountService.Changed"/> fires, so an incoming
    /// request or a presence change shows up without reopening the screen - and the text fields
    /// are carried across a rebuild so composing an add is never interrupted.
    /// </summary>
    public class FriendsScreen : MonoBehaviour
    {
        /// <summary>
        /// Invoked by Close after destruction is scheduled, so the caller can restore whatever
        /// screen opened this one.
        /// </summary>
        private Action onClose;
        private RectTransform panel;
        private RectTransform body;
        private Text status;
        /// <summary>
        /// Set for the whole duration of any awaited service call; every action handler returns
        /// early while it is set, so at most one request runs at a time, and OnChanged and Update
        /// also hold off.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Unscaled time after which Update may start the next friend-list refresh; zero at start,
        /// so the first Update after opening refreshes right away.
        /// </summary>
        private float refreshAt;
        /// <summary>
        /// Username whose REMOVE button has been clicked once and now reads SURE?; null when no
        /// removal is armed.
        /// </summary>
        private string confirmRemove;
        /// <summary>
        /// Signature captured at the last Rebuild, so OnChanged can skip rebuilds when nothing
        /// visible has changed.
        /// </summary>
        private string builtSignature;
        /// <summary>
        /// userField and passField belong to the signed-out form and addField to the signed-in one;
        /// each is replaced whenever its form is rebuilt.
        /// </summary>
        private InputField userField, passField, addField;

        /// <summary>
        /// Order matters: BuildFrame creates panel and status before Rebuild parents the body to
        /// them, and the Changed handler is attached only after the first build exists. A refresh
        /// starts at once if already signed in.
        /// </summary>
        public static FriendsScreen Open(Transform canvas, Action onClose = null)
        {
            var go = new GameObject("FriendsScreen", typeof(RectTransform));
            go.transform.SetParent(canvas, false);
            var screen = go.AddComponent<FriendsScreen>();
            screen.onClose = onClose;
            screen.BuildFrame();
            screen.Rebuild();
            AccountService.Changed += screen.OnChanged;
            if (AccountService.SignedIn) screen.Refresh();
            return screen;
        }

        /// <summary>
        /// Detaches from the static event; without this, AccountService would keep invoking a
        /// destroyed screen.
        /// </summary>
        private void OnDestroy() => AccountService.Changed -= OnChanged;

        private void OnChanged()
        {
            // The `this` check covers Unity's destroyed-object state. Rebuilds are skipped while
            // busy, because Act, DoAdd and SignOut rebuild themselves once their call returns, and
            // while the gift sheet is open, so the sheet is not disturbed mid-edit.
            if (this && !busy && !giftPanel && Signature() != builtSignature) Rebuild();
        }

        /// <summary>Everything the list shows, so we only rebuild when it actually changes.</summary>
        private string Signature()
        {
            // Concatenates the username, each friend's name, online flag, status and join code,
            // the incoming and outgoing request names, the recent players and the shareable code
            // with its flag. Any difference in any of these produces a different string, so a
            // presence flip such as online False to True forces a rebuild.
            var sb = new StringBuilder(AccountService.SignedIn ? AccountService.Username : "-");
            foreach (var f in AccountService.Friends) sb.Append('|').Append(f.username).Append(f.online).Append(f.status).Append(f.joinCode);
            sb.Append("|in:").Append(string.Join(",", AccountService.Incoming))
                .Append("|out:").Append(string.Join(",", AccountService.Outgoing));
            sb.Append("|r:").Append(string.Join(",", GameManager.Instance.Save.recentPlayers))
               .Append("|c:").Append(AccountService.ShareableCode(out bool open)).Append(open);
            return sb.ToString();
        }

        // ---- Build ------------------------------------------------------

        private void BuildFrame()
        {
            // Stretches this root over the whole canvas so the dim layer below can take raycasts
            // and block clicks to whatever lies behind the dialog.
            var full = UIFactory.Stretch((RectTransform)transform);
            var dim = UIFactory.Image("Dim", full, new Color(0, 0, 0.03f, 0.75f));
            UIFactory.Stretch(dim.rectTransform);
            dim.raycastTarget = true;

            // Fixed 1400 by 920 panel centred on the canvas; the list panes built later are sized
            // to fit inside this width.
            panel = UIFactory.Place(UIFactory.Panel("Panel", full, new Color(0.05f, 0.05f, 0.13f, 0.97f)).rectTransform,
                new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1400, 920));

            var title = UIFactory.Text("Title", panel, "FRIENDS", 52, TextAnchor.UpperLeft, UIFactory.AlienGreen);
            title.fontStyle = FontStyle.Bold;
            UIFactory.Place(title.rectTransform, new Vector2(0, 1), new Vector2(40, -24), new Vector2(600, 64), new Vector2(0, 1));

            status = UIFactory.Text("Status", panel, "", 24, TextAnchor.MiddleCenter, UIFactory.Warning);
            // Sits 112 units above the panel bottom, in the band the body leaves free, between the
            // Back button and the lists.
            UIFactory.Place(status.rectTransform, new Vector2(0.5f, 0), new Vector2(0, 112), new Vector2(1300, 40));

            UIFactory.Place(UIFactory.Button("Back", panel, "BACK", Close, new Color(0.55f, 0.2f, 0.25f, 0.95f), 30)
                .GetComponent<RectTransform>(), new Vector2(0.5f, 0), new Vector2(0, 30), new Vector2(300, 66), new Vector2(0.5f, 0));
        }

        /// <summary>(Re)build the body for the current sign-in state, carrying the fields across.</summary>
        private void Rebuild()
        {
            // Recorded before building, so a Changed event fired during the build compares against
            // the state this build reflects.
            builtSignature = Signature();
            // Read before Destroy; Unity destroys objects at the end of the frame, so the old
            // field's text and selection are still readable here.
            var addText = addField ? addField.text : "";
            bool addFocused = addField && EventSystem.current
                && EventSystem.current.currentSelectedGameObject == addField.gameObject;

            if (body) Destroy(body.gameObject);
            body = UIFactory.Rect("Body", panel);
            body.anchorMin = Vector2.zero;
            body.anchorMax = Vector2.one;
            // Leaves 160 units at the bottom for the status line and Back button, and 100 at the
            // top for the title.
            body.offsetMin = new Vector2(0, 160);
            body.offsetMax = new Vector2(0, -100);

            if (AccountService.SignedIn) BuildFriends();
            else BuildSignIn();

            // The gift backing is a child of panel, so a freshly created body would otherwise draw
            // over it.
            if (giftPanel)
                giftPanel.parent.SetAsLastSibling();   // keep the gift sheet above the list we just rebuilt

            // Only the signed-in body recreates addField; when signed out it still points at the
            // old field that is being destroyed, so restoring is skipped.
            if (addField && AccountService.SignedIn)
            {
                addField.text = addText;
                if (addFocused) EventSystem.current.SetSelectedGameObject(addField.gameObject);
            }
        }

        // ---- Signed out -------------------------------------------------

        private void BuildSignIn()
        {
            var info = UIFactory.Text("Info", body,
                "Sign in to add friends, see who's online and invite them to your co-op games.\n" +
                "<size=22>Accounts are free. Usernames are unique: 3-16 letters, numbers or underscores. " +
                "Single-player, LAN and join codes work without an account.</size>",
                28, TextAnchor.UpperCenter, new Color(0.85f, 0.9f, 1f));
            UIFactory.Place(info.rectTransform, new Vector2(0.5f, 1), new Vector2(0, -10), new Vector2(1200, 110), new Vector2(0.5f, 1));

            Label(body, "USERNAME", new Vector2(0, -150));
            userField = UIFactory.Input("User", body, "username", AccountService.Username, 32, 16);
            // Built-in validation is turned off so the callback below alone decides: it returns
            // the character for letters, digits and underscore and returns '\0' to reject anything
            // else.
            userField.characterValidation = InputField.CharacterValidation.None;
            userField.onValidateInput += (t, i, c) => char.IsLetterOrDigit(c) || c == '_' ? c : '\0';
            UIFactory.Place(userField.GetComponent<RectTransform>(), new Vector2(0.5f, 1), new Vector2(0, -200), new Vector2(600, 64), new Vector2(0.5f, 1));

            Label(body, "PASSWORD", new Vector2(0, -290));
            passField = UIFactory.Input("Pass", body, "password (6+ characters)", "", 32, 72);
            passField.contentType = InputField.ContentType.Password;
            UIFactory.Place(passField.GetComponent<RectTransform>(), new Vector2(0.5f, 1), new Vector2(0, -340), new Vector2(600, 64), new Vector2(0.5f, 1));

            UIFactory.Place(UIFactory.Button("SignIn", body, "SIGN IN", () => DoSignIn(false),
                new Color(0.2f, 0.7f, 0.35f, 0.95f), 30).GetComponent<RectTransform>(),
                new Vector2(0.5f, 1), new Vector2(-160, -440), new Vector2(300, 70), new Vector2(0.5f, 1));
            UIFactory.Place(UIFactory.Button("Create", body, "CREATE ACCOUNT", () => DoSignIn(true),
                new Color(0.2f, 0.45f, 0.8f, 0.95f), 28).GetComponent<RectTransform>(),
                new Vector2(0.5f, 1), new Vector2(160, -440), new Vector2(300, 70), new Vector2(0.5f, 1));

            UnityEngine.EventSystems.EventSystem.current?.SetSelectedGameObject(userField.gameObject);
        }

        /// <summary>
        /// create picks Register or Login; both return null on success or an error string, which is
        /// shown and leaves the form in place. On success the rebuild swaps in the signed-in body.
        /// </summary>
        private async void DoSignIn(bool create)
        {
            if (busy) return;
            busy = true;
            status.text = create ? "Creating your account..." : "Signing in...";
            string err = create
                ? await AccountService.Register(userField.text, passField.text)
                : await AccountService.Login(userField.text, passField.text);
            busy = false;
            // The screen may have been closed during the await; touching its fields then would
            // fail.
            if (!this) return;
            if (err != null) { status.text = err; return; }
            status.text = create ? $"Welcome aboard, {AccountService.Username}!" : $"Signed in as {AccountService.Username}.";
            Rebuild();
        }

        // ---- Signed in --------------------------------------------------

        private void BuildFriends()
        {
            // Positioned at y +70 above the body's top edge, in the title band beside FRIENDS.
            UIFactory.Place(UIFactory.Text("Who", body, $"Signed in as <b>{AccountService.Username}</b>", 26,
                TextAnchor.MiddleRight, new Color(0.85f, 0.9f, 1f)).rectTransform,
                new Vector2(1, 1), new Vector2(-250, 70), new Vector2(600, 40), new Vector2(1, 1));
            UIFactory.Place(UIFactory.Button("SignOut", body, "SIGN OUT", SignOut,
                new Color(0.3f, 0.18f, 0.25f, 0.95f), 22).GetComponent<RectTransform>(),
                new Vector2(1, 1), new Vector2(-40, 74), new Vector2(190, 46), new Vector2(1, 1));

            Label(body, "ADD A FRIEND BY USERNAME", new Vector2(-370, 0), 600);
            addField = UIFactory.Input("Add", body, "username", "", 30, 16);
            addField.onValidateInput += (t, i, c) => char.IsLetterOrDigit(c) || c == '_' ? c : '\0';
            UIFactory.Place(addField.GetComponent<RectTransform>(), new Vector2(0.5f, 1), new Vector2(-460, -46), new Vector2(400, 62), new Vector2(0.5f, 1));
            // Reads addField.text when clicked, not when built, so it sends whatever is typed at
            // that moment.
            UIFactory.Place(UIFactory.Button("AddBtn", body, "ADD", () => DoAdd(addField.text),
                new Color(0.2f, 0.7f, 0.35f, 0.95f), 28).GetComponent<RectTransform>(),
                new Vector2(0.5f, 1), new Vector2(-170, -46), new Vector2(160, 62), new Vector2(0.5f, 1));

            // Incoming pinned above a scrollable list - so a long list can never hide a request.
            var listPane = List(body, new Vector2(40, 0), new Vector2(620, 0), -130);
            if (AccountService.Incoming.Count > 0)
            {
                Header(listPane, $"FRIEND REQUESTS ({AccountService.Incoming.Count})");
                foreach (var n in AccountService.Incoming)
                {
                    var row = Row(listPane, n, "wants to be friends", new Color(1f, 0.85f, 0.3f));
                    // n is the loop variable; C# foreach gives each iteration its own copy, so
                    // each button acts on its own row's name.
                    RowButton(row, "ACCEPT", new Color(0.2f, 0.7f, 0.35f, 0.95f), 0, () => Act(() => AccountService.Accept(n), $"You and {n} are now friends!"));
                    // Decline passes a null success text, so Act clears the status line instead of
                    // printing a message.
                    RowButton(row, "DECLINE", new Color(0.45f, 0.2f, 0.25f, 0.95f), 1, () => Act(() => AccountService.Decline(n), null));
                }
            }
            if (AccountService.Outgoing.Count > 0)
            {
                Header(listPane, "WAITING FOR THEM TO ACCEPT");
                foreach (var n in AccountService.Outgoing)
                    RowButton(Row(listPane, n, "request sent", new Color(0.7f, 0.75f, 0.9f)), "CANCEL", new Color(0.3f, 0.2f, 0.28f, 0.95f), 0,
                        () => Act(() => AccountService.Decline(n), null));
            }

            // --- Recently played with: co-op-only, no share code needed ---
            var recents = new List<string>();
            // Drops crewmates who are already friends or who have sent an incoming request, the
            // latter matched case-insensitively; those who were sent a request stay and are marked
            // pending below.
            foreach (var n in GameManager.Instance.Save.recentPlayers)
                if (!AccountService.IsFriend(n) && !AccountService.Incoming.Exists(x => string.Equals(x, n, StringComparison.OrdinalIgnoreCase)))
                    recents.Add(n);

            Header(listPane, "RECENTLY PLAYED WITH");
            if (recents.Count == 0)
                Note(listPane, "Crewmates with accounts show up here after you play co-op together.");

            foreach (var n in recents)
            {
                bool pending = AccountService.IsRequested(n);
                var row = Row(listPane, n, pending ? "request sent" : "co-op crewmate", new Color(0.7f, 0.85f, 1f));
                // Pending crewmates get no button, so a second request cannot be sent from this
                // row.
                if (!pending) RowButton(row, "ADD FRIEND", new Color(0.2f, 0.5f, 0.8f, 0.95f), 0, () => DoAdd(n));
            }

            // --- Your friends --- (its own scrollable pane, down the right)
            var friends = AccountService.Friends;
            int online = friends.FindAll(f => f.online).Count;
            // The friends pane spans x 700 to 1360 and starts at the body's top, taller than the
            // left pane.
            var friendPane = List(body, new Vector2(700, 0), new Vector2(660, 0), 0);
            Header(friendPane, $"FRIENDS  -  {online} ONLINE / {friends.Count}");
            if (friends.Count == 0)
                Note(friendPane, "No friends yet. Add someone by username, or friend your co-op crew from the pause menu.");

            // canInvite is filled by ShareableCode and gates the INVITE buttons and the hint note
            // below.
            string myCode = AccountService.ShareableCode(out bool canInvite);
            foreach (var fr in friends)
            {
                var row = Row(friendPane, fr.username, fr.online ? fr.status : "Offline",
                    fr.online ? UIFactory.AlienGreen : new Color(0.55f, 0.55f, 0.65f), online: fr.online);
                // Buttons fill slots from the right edge, each slot 128 units further left. A
                // friend who is online, can be invited and has a join code gets INVITE, JOIN,
                // GIFT, REMOVE in slots 0 to 3, with INVITE rightmost.
                int slot = 0;
                // A friend whose join code equals ours is already in our game, so neither INVITE
                // nor JOIN is offered; an empty code never counts as a match.
                bool sameGame = fr.joinCode == myCode && !string.IsNullOrEmpty(fr.joinCode);
                if (fr.online && canInvite && !sameGame)
                    RowButton(row, "INVITE", new Color(0.2f, 0.7f, 0.35f, 0.95f), slot++, () => DoInvite(fr.username));
                if (fr.online && !string.IsNullOrEmpty(fr.joinCode) && !sameGame)
                    RowButton(row, "JOIN", new Color(0.2f, 0.45f, 0.8f, 0.95f), slot++, () => { Close(); InvitePopup.JoinByCode(fr.joinCode); });
                RowButton(row, "GIFT", new Color(0.55f, 0.35f, 0.8f, 0.95f), slot++, () => OpenGift(fr.username));

                // Two-click removal: the first click arms this friend and rebuilds so the label
                // turns to SURE?, the second click disarms and removes. Arming another friend
                // moves the confirmation to that one.
                bool armed = confirmRemove == fr.username;
                RowButton(row, armed ? "SURE?" : "REMOVE", new Color(0.4f, 0.16f, 0.2f, 0.95f), slot++, () =>
                {
                    if (confirmRemove != fr.username) { confirmRemove = fr.username; Rebuild(); return; }
                    confirmRemove = null;
                    Act(() => AccountService.Remove(fr.username), $"Removed {fr.username}.");
                });
            }
            if (!canInvite)
                Note(friendPane, "<size=20>Host or join an ONLINE co-op game to invite friends. Friends in a co-op game show a JOIN button.</size>");

            // Gives keyboard and gamepad navigation a starting point when nothing holds selection.
            if (EventSystem.current && !EventSystem.current.currentSelectedGameObject)
                EventSystem.current.SetSelectedGameObject(addField.gameObject);
        }

        // ---- Gifting Xeno Credits --------------------------------------

        private RectTransform giftPanel;
        /// <summary>
        /// giftTo and giftAmount hold the recipient and amount of the open sheet; giftPanel is
        /// non-null only while the sheet exists, and other code uses that as the open-sheet test.
        /// </summary>
        private string giftTo;
        private int giftAmount;
        private Text giftAmountText, giftPurse;

        private void OpenGift(string name)
        {
            if (busy) return;
            // Removes any sheet already open so only one exists.
            CloseGift();
            giftTo = name;
            int purse = GameManager.Instance.Save.credits;
            // Start on the MINIMUM gift, not 100% of the purse - you always have to deliberately
            // raise it.
            giftAmount = Mathf.Clamp(1000, 0, purse);

            var backing = UIFactory.Image("GiftDim", panel, new Color(0f, 0.01f, 0.03f, 0.88f));
            // giftPanel first points at the dim backing for sizing, then is reassigned to the
            // inner box below, so from then on giftPanel.parent is the backing that CloseGift
            // destroys.
            giftPanel = backing.rectTransform;
            // Anchors from -1 to 2 stretch the backing to three times the panel's size, so it dims
            // beyond the panel edges.
            giftPanel.anchorMin = new Vector2(-1, -1); giftPanel.anchorMax = new Vector2(2, 2);
            giftPanel.offsetMin = giftPanel.offsetMax = Vector2.zero;

            // A glow behind the sheet, so it reads as its own dialog and not just more list content.
            var box = UIFactory.Panel("GiftPanel", giftPanel, new Color(0.08f, 0.06f, 0.15f, 1f)).rectTransform;
            UIFactory.Place(box, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(900, 470));
            var glow = UIFactory.Image("GiftGlow", giftPanel, new Color(0.7f, 0.5f, 1f, 0.8f), UIFactory.RoundSprite, true);
            UIFactory.Place(glow.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(910, 480));
            // Moved to the first child of the backing so it draws before the box, which was
            // created earlier.
            glow.transform.SetSiblingIndex(0);            // behind the sheet
            // Decorative only; switching off raycasts keeps it from catching clicks around the
            // box.
            glow.raycastTarget = false;
            giftPanel = box;

            var title = UIFactory.Text("GiftTitle", giftPanel, $"GIFT XENO CREDITS TO <b>{name}</b>", 34,
                TextAnchor.UpperCenter, new Color(1f, 0.85f, 0.35f));
            UIFactory.Place(title.rectTransform, new Vector2(0.5f, 1), new Vector2(0, -24), new Vector2(860, 50), new Vector2(0.5f, 1));

            giftPurse = UIFactory.Text("Purse", giftPanel, "", 22, TextAnchor.UpperCenter, new Color(0.8f, 1f, 0.85f));
            UIFactory.Place(giftPurse.rectTransform, new Vector2(0.5f, 1), new Vector2(0, -80), new Vector2(860, 30), new Vector2(0.5f, 1));

            giftAmountText = UIFactory.Text("Amount", giftPanel, "", 64, TextAnchor.MiddleCenter, Color.white);
            giftAmountText.fontStyle = FontStyle.Bold;
            UIFactory.Place(giftAmountText.rectTransform, new Vector2(0.5f, 1), new Vector2(0, -120), new Vector2(860, 90), new Vector2(0.5f, 1));

            int[] steps = { -10000, -1000, -100, 100, 1000, 10000 };
            var stepButtons = new List<Button>();
            for (int i = 0; i < steps.Length; i++)
            {
                // Copied into a local for each step so every button's lambda captures its own
                // delta.
                int d = steps[i];
                var b = UIFactory.Button("Step" + d, giftPanel, (d > 0 ? "+" : "-") + Mathf.Abs(d).ToString("N0"),
                    () => StepGift(d), d > 0 ? new Color(0.2f, 0.55f, 0.35f, 0.95f) : new Color(0.45f, 0.22f, 0.28f, 0.95f), 24);
                // Six 128-wide buttons placed 140 apart from x -350, so the row spans -350 to +350
                // around the centre.
                UIFactory.Place(b.GetComponent<RectTransform>(), new Vector2(0.5f, 1), new Vector2(-350 + i * 140, -250), new Vector2(128, 58), new Vector2(0.5f, 1));
                stepButtons.Add(b);
            }

            var send = UIFactory.Button("Send", giftPanel, "SEND GIFT", DoGift, new Color(0.55f, 0.35f, 0.8f, 0.95f), 30);
            UIFactory.Place(send.GetComponent<RectTransform>(), new Vector2(0.5f, 0), new Vector2(-150, 34), new Vector2(280, 70), new Vector2(0.5f, 0));
            var cancel = UIFactory.Button("Cancel", giftPanel, "CANCEL", CloseGift, new Color(0.3f, 0.2f, 0.28f, 0.95f), 26);
            UIFactory.Place(cancel.GetComponent<RectTransform>(), new Vector2(0.5f, 0), new Vector2(150, 34), new Vector2(280, 70), new Vector2(0.5f, 0));

            // Steps link left/right in one row; the first three drop to SEND, the rest to CANCEL.
            for (int i = 0; i < stepButtons.Count; i++)
                stepButtons[i].navigation = new Navigation { mode = Navigation.Mode.Explicit,
                    selectOnLeft = i > 0 ? stepButtons[i - 1] : null,
                    selectOnRight = i < stepButtons.Count - 1 ? stepButtons[i + 1] : null,
                    selectOnDown = i < 3 ? send : cancel };
            // Up from SEND goes to the -100 button (index 2) and up from CANCEL to +100 (index 3),
            // mirroring the down links from the step row.
            send.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnRight = cancel, selectOnUp = stepButtons[2] };
            cancel.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnLeft = send, selectOnUp = stepButtons[3] };
            // Start on +1,000.
            EventSystem.current?.SetSelectedGameObject(stepButtons[4].gameObject);

            RefreshGift();
            AudioManager.PlayUI("ui_tick", 0.5f);
        }

        /// <summary>
        /// Clamps to the current purse on every step. With a purse of 2500 and 1000 chosen: +1,000
        /// gives 2000, +10,000 gives 2500, -10,000 gives 0.
        /// </summary>
        private void StepGift(int delta)
        {
            int purse = GameManager.Instance.Save.credits;
            giftAmount = Mathf.Clamp(giftAmount + delta, 0, purse);
            RefreshGift();
            AudioManager.PlayUI("ui_tick", 0.4f);
        }

        /// <summary>
        /// Returns early when no sheet is open, since the texts it writes belong to the sheet.
        /// </summary>
        private void RefreshGift()
        {
            if (!giftPanel) return;
            int purse = GameManager.Instance.Save.credits;
            giftAmountText.text = $"{giftAmount:N0} ¢";
            // The after value is purse minus amount, for example 2500 - 1000 = 1500.
            giftPurse.text = $"Your purse: {purse:N0} ¢   -   after the gift: {purse - giftAmount:N0} ¢";
        }

        private void CloseGift()
        {
            // Destroying the backing removes the glow and box with it.
            if (giftPanel) Destroy(giftPanel.parent.gameObject);  // parent is the dim backing
            giftPanel = null;
        }

        private async void DoGift()
        {
            // Returns if no recipient has been chosen; a zero amount is refused before any call is
            // made.
            if (busy || string.IsNullOrEmpty(giftTo)) return;
            if (giftAmount <= 0) { status.text = "Pick an amount to send."; return; }
            busy = true;
            status.text = $"Sending {giftAmount:N0} credits to {giftTo}...";
            var (ok, message) = await AccountService.SendGift(giftTo, giftAmount);
            busy = false;
            if (!this) return;
            status.text = message;
            // On success the sheet closes and the list rebuilds; on failure the sheet stays open
            // and the message shows on the status line.
            if (ok) { CloseGift(); Rebuild(); }
        }

        /// <summary>Test hook: open the gift sheet for a given recipient.</summary>
        public void QAOpenGift(string name) => OpenGift(name);
        /// <summary>Test hook: fire the live gift call directly.</summary>
        public static Task<(bool ok, string message)> GiftForTest(string to, int amount) => AccountService.SendGift(to, amount);

        private async void DoAdd(string name)
        {
            // Blank or whitespace names are ignored without a message.
            if (busy || string.IsNullOrWhiteSpace(name)) return;
            busy = true;
            status.text = "Sending friend request...";
            var (ok, message) = await AccountService.AddFriend(name);
            busy = false;
            if (!this) return;
            status.text = message;
            // The typed name is kept on failure so it can be corrected; a successful request
            // clears it.
            if (ok && addField) addField.text = "";
            // Rebuilds in either case, so the new outgoing request or the cleared field shows.
            Rebuild();
        }

        private async void DoInvite(string name)
        {
            if (busy) return;
            busy = true;
            status.text = $"Inviting {name}...";
            string err = await AccountService.Invite(name);
            busy = false;
            if (!this) return;
            // A null result counts as success; invites change nothing in the list, so no rebuild
            // follows.
            status.text = err ?? $"Invite sent to {name}! It lasts 2 minutes.";
        }

        /// <summary>
        /// Shared wrapper for list actions that return an error string or null. The status gets the
        /// error, else the success text, else empty, and the list always rebuilds, so an accepted
        /// or removed name moves immediately.
        /// </summary>
        private async void Act(Func<Task<string>> call, string success)
        {
            if (busy) return;
            busy = true;
            string err = await call();
            busy = false;
            if (!this) return;
            status.text = err ?? success ?? "";
            Rebuild();
        }

        private async void SignOut()
        {
            if (busy) return;
            busy = true;
            await AccountService.Logout();
            busy = false;
            // No error is checked; once the screen still exists, the rebuild shows the sign-in
            // form if the service reports signed out.
            if (!this) return;
            status.text = "Signed out.";
            Rebuild();
        }

        /// <summary>
        /// Sets the next refresh time before awaiting, so Update cannot start a second refresh
        /// while this one is in flight; unscaled time keeps it ticking while the game is paused.
        /// Only errors are shown; new data reaches the list through the Changed event.
        /// </summary>
        private async Task Refresh()
        {
            refreshAt = Time.unscaledTime + 6f;
            string err = await AccountService.RefreshFriends();
            if (this && err != null && status) status.text = err;
        }

        // ---- Layout helpers ----------------------------------------------

        private static void Label(RectTransform parent, string text, Vector2 pos, float width = 900)
        {
            // The text doubles as the object name, so each label gets a distinct name.
            var t = UIFactory.Text("L_" + text, parent, text, 22, TextAnchor.LowerCenter, new Color(0.6f, 1f, 0.7f));
            UIFactory.Place(t.rectTransform, new Vector2(0.5f, 1), pos, new Vector2(width, 34), new Vector2(0.5f, 1));
        }

        /// <summary>A scrollable vertical list (clipped, wheel/drag scrolling) - so a long
        /// friend list never runs off the bottom of the dialog.</summary>
        private static RectTransform List(RectTransform parent, Vector2 leftTop, Vector2 width, float topOffset)
        {
            // Anchored to the left edge and stretched vertically. leftTop.x sets the left offset,
            // width.x the width, and topOffset the distance down from the parent's top; for
            // example 40, 620 and -130 give a pane from x 40 to 660 starting 130 below the top.
            var list = UIFactory.Rect("ListView", parent);
            list.anchorMin = new Vector2(0, 0);
            list.anchorMax = new Vector2(0, 1);
            list.pivot = new Vector2(0, 1);
            list.offsetMin = new Vector2(leftTop.x, 0);
            list.offsetMax = new Vector2(leftTop.x + width.x, topOffset);
            // Nearly transparent, so the viewport is covered without visibly tinting it.
            list.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0.01f);   // masking graphic
            list.gameObject.AddComponent<RectMask2D>();
            var scroll = list.gameObject.AddComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.scrollSensitivity = 40;
            // Clamped stops the content at its ends instead of letting it overshoot and bounce.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.viewport = list;

            var content = UIFactory.Rect("Content", list);
            content.anchorMin = new Vector2(0, 1);
            content.anchorMax = new Vector2(1, 1);
            content.pivot = new Vector2(0.5f, 1);
            content.offsetMin = content.offsetMax = Vector2.zero;
            // The layout group sizes each child from its LayoutElement preferred height, and the
            // fitter grows the content to their total, which is how the ScrollRect knows how far
            // it can scroll.
            var vlg = content.gameObject.AddComponent<VerticalLayoutGroup>();
            vlg.spacing = 8f;
            vlg.childForceExpandHeight = false;
            vlg.childControlHeight = true;
            vlg.childControlWidth = true;
            content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            scroll.content = content;
            // Handed the ScrollRect it works on.
            list.gameObject.AddComponent<ScrollToSelected>().scroll = scroll;
            return content;
        }

        /// <summary>A section header inside a scrollable list (preferred height so the layout holds).</summary>
        private static void Header(RectTransform list, string text)
        {
            var t = UIFactory.Text("H_" + text, list, text, 24, TextAnchor.LowerLeft, new Color(0.6f, 1f, 0.7f));
            t.fontStyle = FontStyle.Bold;
            // Without an explicit preferred height the layout group could collapse or stretch this
            // text.
            t.gameObject.AddComponent<LayoutElement>().preferredHeight = 44;
        }

        private static void Note(RectTransform list, string text)
        {
            var t = UIFactory.Text("Note", list, text, 22, TextAnchor.UpperLeft, new Color(1, 1, 1, 0.55f));
            // 64 units gives room for two wrapped lines of size 22 text.
            t.gameObject.AddComponent<LayoutElement>().preferredHeight = 64;   // wraps to two lines
        }

        /// <summary>
        /// 76-unit row: a status dot at left, the name on top, and a smaller subtitle under it in
        /// subColor; online colours the dot green.
        /// </summary>
        private static RectTransform Row(RectTransform list, string name, string sub, Color subColor, bool online = false)
        {
            var row = UIFactory.Panel("Row_" + name, list, new Color(1, 1, 1, 0.06f)).rectTransform;
            row.gameObject.AddComponent<LayoutElement>().preferredHeight = 76;
            var dot = UIFactory.Image("Dot", row, online ? UIFactory.AlienGreen : new Color(0.4f, 0.4f, 0.5f), UIFactory.RoundSprite);
            UIFactory.Place(dot.rectTransform, new Vector2(0, 0.5f), new Vector2(18, 0), new Vector2(16, 16), new Vector2(0, 0.5f));
            var n = UIFactory.Text("Name", row, name, 28, TextAnchor.UpperLeft, Color.white);
            UIFactory.Place(n.rectTransform, new Vector2(0, 1), new Vector2(46, -8), new Vector2(330, 36), new Vector2(0, 1));
            var s = UIFactory.Text("Sub", row, sub, 18, TextAnchor.UpperLeft, subColor);
            UIFactory.Place(s.rectTransform, new Vector2(0, 1), new Vector2(46, -44), new Vector2(360, 26), new Vector2(0, 1));
            return row;
        }

        private static void RowButton(RectTransform row, string label, Color color, int slot, Action onClick)
        {
            var b = UIFactory.Button("B_" + label, row, label, onClick, color, 20);
            // Anchored to the row's right edge with a right pivot; slot 0 sits 12 in, and each
            // further slot moves 128 left, which is the 118 button width plus a 10 gap.
            UIFactory.Place(b.GetComponent<RectTransform>(), new Vector2(1, 0.5f), new Vector2(-12 - slot * 128, 0),
                new Vector2(118, 52), new Vector2(1, 0.5f));
        }

        private void Update()
        {
            // While the sheet is open, cancel closes only the sheet, and the periodic refresh and
            // screen cancel are skipped.
            if (giftPanel)
            {
                if (!busy && GameInput.UICancel.WasPressedThisFrame()) CloseGift();
                return;
            }
            // Cancel is ignored while busy, so the screen stays open until the pending call
            // finishes.
            if (!busy && GameInput.UICancel.WasPressedThisFrame()) { Close(); return; }
            // Refresh is started without awaiting; refreshAt, which it sets at once, keeps further
            // calls from stacking.
            if (AccountService.SignedIn && !busy && Time.unscaledTime > refreshAt) Refresh();
        }

        private void Close()
        {
            AudioManager.PlayUI("ui_back", 0.6f);
            // The callback is taken before destruction is scheduled and invoked right after.
            var cb = onClose;
            Destroy(gameObject);
            cb?.Invoke();
        }
    }
}
