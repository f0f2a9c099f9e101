/*
 * Builds and runs an in-game crew list overlay entirely from code. Open creates the object and
 * calls Build, which lays out the fixed parts and then has Rebuild create one row per networked
 * player with mute, friend and kick controls. Update polls a Signature string every frame and
 * rebuilds the whole list when it changes, so handlers that change player, mute, friend or kick
 * state get a refreshed list either directly or on the next frame. Kicking takes two presses,
 * tracked in confirmKick, and Close destroys the panel before invoking the caller's callback.
 */
using System;
using System.Collections.Generic;
using System.Text;
using AlienGame.Core;
using AlienGame.Net;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlienGame.UI
{
    public class CrewPanel : MonoBehaviour
    {
        /// <summary>
        /// OwnerClientId of the player whose KICK has been pressed once; ulong.MaxValue means no
        /// kick is armed. It is part of Signature, so arming or clearing it changes the signature.
        /// </summary>
        ulong confirmKick = ulong.MaxValue;

        Action onClose;
        RectTransform list;
        Text status;
        /// <summary>
        /// Signature at the last Rebuild; Update compares against it to detect changes.
        /// </summary>
        string signature;
        /// <summary>
        /// Set while a friend request is awaited, so further ADD FRIEND clicks are ignored until it
        /// returns.
        /// </summary>
        bool busy;

        public static CrewPanel Open(Transform canvas, Action onClose)
        {
            var go = new GameObject("CrewPanel", typeof(RectTransform));
            go.transform.SetParent(canvas, false);
            var p = go.AddComponent<CrewPanel>();
            p.onClose = onClose;
            p.Build();
            return p;
        }

        void Build()
        {
            var full = UIFactory.Stretch((RectTransform)transform);
            // A raycast-blocking full-screen dim keeps clicks from reaching UI behind the panel.
            var dim = UIFactory.Image("Dim", full, new Color(0f, 0f, 0.03f, 0.75f));
            UIFactory.Stretch(dim.rectTransform);
            dim.raycastTarget = true;

            var panel = UIFactory.Panel("Panel", full, new Color(0.05f, 0.05f, 0.13f, 0.97f));
            var pr = UIFactory.Place(panel.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1240, 820));

            var title = UIFactory.Text("Title", pr, "CREW", 52, TextAnchor.UpperLeft, UIFactory.AlienGreen);
            title.fontStyle = FontStyle.Bold;
            UIFactory.Place(title.rectTransform, new Vector2(0, 1), new Vector2(40, -24), new Vector2(600, 64), new Vector2(0, 1));

            // Hosts see whether the game is public or private, online clients see ONLINE GAME, and
            // every other mode is labelled LAN.
            string sub = NetBootstrap.Mode == SessionMode.OnlineHost || NetBootstrap.Mode == SessionMode.OnlineClient
                ? (NetBootstrap.Mode == SessionMode.OnlineHost
                    ? (NetBootstrap.IsPublic ? "PUBLIC GAME" : "PRIVATE GAME")
                    : "ONLINE GAME")
                : "LAN GAME";
            var subT = UIFactory.Text("Sub", pr, sub + "   -   code " + NetGame.CurrentCode, 26, TextAnchor.UpperRight, UIFactory.Warning);
            UIFactory.Place(subT.rectTransform, new Vector2(1, 1), new Vector2(-40, -40), new Vector2(700, 40), new Vector2(1, 1));

            list = UIFactory.Rect("List", pr);
            list.anchorMin = new Vector2(0, 0);
            list.anchorMax = new Vector2(1, 1);
            // The insets leave 170 px at the bottom for the status line and BACK button and 110 px
            // at the top for the title.
            list.offsetMin = new Vector2(40, 170);
            list.offsetMax = new Vector2(-40, -110);
            var layout = list.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 10;
            layout.childForceExpandHeight = false;
            // With forced expansion off, each row takes the 84 px preferred height from its
            // LayoutElement.
            layout.childControlHeight = true;
            layout.childControlWidth = true;

            status = UIFactory.Text("Status", pr, "", 24, TextAnchor.MiddleCenter, UIFactory.Warning);
            UIFactory.Place(status.rectTransform, new Vector2(0.5f, 0), new Vector2(0, 120), new Vector2(1100, 40));

            var back = UIFactory.Button("Back", pr, "BACK", Close, new Color(0.55f, 0.2f, 0.25f, 0.95f), 30);
            var r = back.GetComponent<RectTransform>();
            UIFactory.Place(r, new Vector2(0.5f, 0), new Vector2(0, 34), new Vector2(300, 66), new Vector2(0.5f, 0));

            Rebuild();
        }

        string Signature()
        {
            // Only friend and outgoing counts are included, so a friends change that keeps both
            // counts equal does not trigger a rebuild.
            var sb = new StringBuilder(confirmKick.ToString());
            foreach (var pl in Net.Net.Players)
            {
                if (!pl) continue;
                sb.Append('|').Append(pl.OwnerClientId).Append(pl.PlayerName.Value).Append(pl.AccountName.Value)
                    .Append(VoiceChat.IsMuted(pl.PlayerName.Value.ToString()));
            }
            sb.Append(AccountService.Friends.Count).Append(AccountService.Outgoing.Count);
            return sb.ToString();
        }

        void Rebuild()
        {
            signature = Signature();
            // The selected control is remembered as "name@parentName", for example "B_1@Row_3", so
            // the button in the same slot of the same player's row can be reselected after the
            // rows are recreated.
            var cur = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
            string keep = cur ? cur.name + "@" + cur.transform.parent.name : null;

            foreach (Transform ch in list) Destroy(ch.gameObject);

            bool server = Net.Net.IsServer;
            Button first = null, focus = null;

            foreach (var pl in Net.Net.Players)
            {
                if (!pl) continue;
                string name = pl.PlayerName.Value.ToString();
                string account = pl.AccountName.Value.ToString();
                bool me = pl.IsOwner;
                // The host is identified as client id 0.
                bool isHost = pl.OwnerClientId == 0;

                var row = UIFactory.Panel("Row_" + pl.OwnerClientId, list,
                    new Color(1, 1, 1, me ? 0.1f : 0.06f)).rectTransform;
                row.gameObject.AddComponent<LayoutElement>().preferredHeight = 84;

                var dot = UIFactory.Image("Dot", row, pl.SkinColor.Value, UIFactory.RoundSprite);
                UIFactory.Place(dot.rectTransform, new Vector2(0, 0.5f), new Vector2(20, 0), new Vector2(30, 30), new Vector2(0, 0.5f));

                string label = name + (isHost ? "  <size=20><color=#FFD866>HOST</color></size>" : "")
                    + (me ? "  <size=20><color=#7CFF8A>YOU</color></size>" : "");
                var t = UIFactory.Text("Name", row, label, 30, TextAnchor.UpperLeft, Color.white);
                UIFactory.Place(t.rectTransform, new Vector2(0, 1), new Vector2(66, -8), new Vector2(560, 40), new Vector2(0, 1));

                string acct = string.IsNullOrEmpty(account) ? "no account" : "@" + account;
                var a = UIFactory.Text("Account", row, acct, 20, TextAnchor.UpperLeft, new Color(0.7f, 0.8f, 1f));
                UIFactory.Place(a.rectTransform, new Vector2(0, 1), new Vector2(66, -48), new Vector2(560, 28), new Vector2(0, 1));

                if (!me)
                {
                    // Slots count buttons from the right edge: slot 0 sits at -14 px, slot 1 at
                    // -210, slot 2 at -406.
                    int slot = 0;
                    bool muted = VoiceChat.IsMuted(name);
                    var mute = Btn(row, muted ? "UNMUTE" : "MUTE",
                        muted ? new Color(0.55f, 0.35f, 0.1f, 0.95f) : new Color(0.2f, 0.25f, 0.45f, 0.95f),
                        slot++, () =>
                    {
                        // Reads the current mute state instead of the captured muted value, so the
                        // toggle is correct even if the state changed since the row was built.
                        VoiceChat.SetMuted(name, !VoiceChat.IsMuted(name));
                        status.text = VoiceChat.IsMuted(name) ? "Muted " + name + " (voice and chat, just for you)." : "Unmuted " + name + ".";
                        Rebuild();
                    });
                    // The first other player's mute button is the fallback focus when nothing
                    // better is kept.
                    if (first == null) first = mute;
                    if (keep == (mute.name + "@" + row.name)) focus = mute;

                    if (!string.IsNullOrEmpty(account))
                    {
                        // When signed out, ADD FRIEND only shows a sign-in hint.
                        if (!AccountService.SignedIn)
                        {
                            Btn(row, "ADD FRIEND", new Color(0.2f, 0.4f, 0.65f, 0.95f), slot++, () =>
                                status.text = "Sign in from FRIENDS & INVITES to add friends.");
                        }
                        else if (AccountService.IsFriend(account))
                        {
                            Tag(row, "FRIENDS", slot++);
                        }
                        else if (AccountService.IsRequested(account))
                        {
                            Tag(row, "REQUESTED", slot++);
                        }
                        else
                        {
                            var add = Btn(row, "ADD FRIEND", new Color(0.2f, 0.5f, 0.8f, 0.95f), slot++,
                                () => AddFriend(account));
                            if (keep == (add.name + "@" + row.name)) focus = add;
                        }
                    }

                    if (server)
                    {
                        bool confirm = confirmKick == pl.OwnerClientId;
                        var kick = Btn(row, confirm ? "CONFIRM KICK" : "KICK",
                            new Color(0.6f, 0.15f, 0.18f, 0.95f), slot++, () =>
                        {
                            // The first press arms this player and rebuilds to show CONFIRM KICK;
                            // arming another player moves the confirmation to them. A second press
                            // clears the arming and kicks.
                            if (confirmKick != pl.OwnerClientId)
                            {
                                confirmKick = pl.OwnerClientId;
                                status.text = "Press again to remove " + name + " from this game.";
                                Rebuild();
                                return;
                            }
                            confirmKick = ulong.MaxValue;
                            NetBootstrap.Kick(pl.OwnerClientId);
                            // No Rebuild here; the changed confirmKick and player list alter
                            // Signature, so Update rebuilds.
                            status.text = name + " was removed. They can't rejoin this game.";
                        });
                        // The armed kick button takes focus, so confirming is a second press of
                        // the same input.
                        if (keep == (kick.name + "@" + row.name) || confirm) focus = kick;
                    }
                }
            }

            // The hint shows when the player list holds at most one entry.
            if (Net.Net.Players.Count <= 1)
            {
                var hint = UIFactory.Text("Alone", list,
                    "Nobody else is aboard yet. Share your code or invite friends from FRIENDS & INVITES.",
                    24, TextAnchor.MiddleCenter, new Color(1, 1, 1, 0.6f));
                hint.gameObject.AddComponent<LayoutElement>().preferredHeight = 80;
            }

            // Focus goes to the kept or armed button first, then the first mute button, and
            // otherwise to the last Button found under the panel.
            var target = focus != null ? focus : first;
            if (target) EventSystem.current?.SetSelectedGameObject(target.gameObject);
            else
            {
                var buttons = GetComponentsInChildren<Button>();
                EventSystem.current?.SetSelectedGameObject(buttons[buttons.Length - 1].gameObject);
            }
        }

        /// <summary>
        /// Buttons are anchored to the row's right edge and stepped left by 196 px per slot (184 px
        /// wide plus a 12 px gap).
        /// </summary>
        static Button Btn(RectTransform row, string label, Color c, int slot, Action onClick)
        {
            var b = UIFactory.Button("B_" + slot, row, label, onClick, c, 22);
            var r = b.GetComponent<RectTransform>();
            UIFactory.Place(r, new Vector2(1, 0.5f), new Vector2(-14 - slot * 196, 0), new Vector2(184, 56), new Vector2(1, 0.5f));
            return b;
        }

        /// <summary>
        /// A tag uses the same slot geometry as a button so labels and buttons line up in columns.
        /// </summary>
        static void Tag(RectTransform row, string label, int slot)
        {
            var t = UIFactory.Text("T_" + slot, row, label, 22, TextAnchor.MiddleCenter, UIFactory.AlienGreen);
            UIFactory.Place(t.rectTransform, new Vector2(1, 0.5f), new Vector2(-14 - slot * 196, 0), new Vector2(184, 56), new Vector2(1, 0.5f));
        }

        /// <summary>
        /// After the await, busy is reset first and then the `!this` check stops here if the panel
        /// was destroyed while waiting, so no destroyed UI is touched.
        /// </summary>
        async void AddFriend(string account)
        {
            if (busy) return;
            busy = true;
            status.text = "Sending a friend request to " + account + "...";
            // Only the message from the returned tuple is used; it is shown as-is.
            var (_, m) = await AccountService.AddFriend(account);
            busy = false;
            if (!this) return;
            status.text = m;
            Rebuild();
        }

        void Update()
        {
            // Returning after Close skips the signature check on a panel already queued for
            // destruction.
            if (GameInput.UICancel.WasPressedThisFrame()) { Close(); return; }
            if (Signature() != signature) Rebuild();
        }

        void Close()
        {
            Audio.AudioManager.PlayUI("ui_back", 0.6f);
            // The callback is copied before Destroy and invoked afterwards, so the caller runs
            // with the panel already queued for removal.
            var cb = onClose;
            Destroy(gameObject);
            cb?.Invoke();
        }
    }
}
