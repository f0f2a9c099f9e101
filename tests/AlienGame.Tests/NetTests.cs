/*
 * Covers solo, hosted, LAN and joined sessions and the co-op rules, all within one process. Menu
 * buttons are pressed through TestGame, and Ask calls the NetworkManager's approval callback
 * directly with a chosen client id and an install string as payload. That lets approval, kick bans
 * and the player cap be checked without a second client. HostPrivate yields a private hosted hub
 * that several tests start from. Failed joins are judged by the UI text, a None session mode and
 * the scene back at Title.
 */
using System.Linq;
using System.Text;
using AlienGame.Net;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace AlienGame.Tests
{
    /// <summary>Solo, hosted, LAN and joined sessions and the co-op rules that run in one process.</summary>
    public class NetTests
    {
        /// <summary>Fills the shown input field whose object has the given name.</summary>
        internal static void Fill(string name, string text)
        {
            // First throws if no active field carries that name, so a wrong name fails loudly
            // instead of being ignored.
            var field = Object.FindObjectsByType<InputField>(FindObjectsSortMode.None).First(f => f.name == name && f.gameObject.activeInHierarchy);
            field.text = text;
        }

        static NetworkManager.ConnectionApprovalResponse Ask(ulong client, string install)
        {
            var resp = new NetworkManager.ConnectionApprovalResponse();
            // The install string travels UTF-8 encoded as the connection payload; ban checks
            // compare against it.
            NetBootstrap.Manager.ConnectionApprovalCallback(
                new NetworkManager.ConnectionApprovalRequest { ClientNetworkId = client, Payload = Encoding.UTF8.GetBytes(install) }, resp);
            return resp;
        }

        static TestGame HostPrivate()
        {
            var game = new TestGame();
            game.Do("click MULTIPLAYER");
            game.Do("click HOST PRIVATE");
            game.WaitUntil(() => game.Scene() == "Hub_UFO");
            return game;
        }

        [Fact]
        public void SoloIsLoopbackHostThatApprovesOnlyClientZero()
        {
            using var game = new TestGame();
            game.Do("click BEGIN");
            game.WaitUntil(() => game.Scene() == "Hub_UFO");
            Assert.Equal(SessionMode.SinglePlayer, NetBootstrap.Mode);
            Assert.True(NetBootstrap.Manager.IsHost);
            // In solo only the host's own client 0 is connected.
            Assert.Equal(new ulong[] { 0 }, NetBootstrap.Manager.ConnectedClientsIds.ToArray());
            Assert.NotNull(Net.Net.LocalPlayer);
            Assert.NotNull(NetGame.Instance);
            Assert.False(Net.Net.IsMultiplayer);
            // Any other client id is refused with the single-player reason.
            var refused = Ask(1, "someone");
            Assert.False(refused.Approved);
            Assert.Equal("This is a single-player game.", refused.Reason);
        }

        [Fact]
        public void HostingShowsCodeThenHubLobbyPanel()
        {
            using var game = new TestGame();
            game.Do("click MULTIPLAYER");
            game.Do("click HOST PUBLIC");
            // The code is read right after the click, before the hub scene has loaded.
            string code = NetBootstrap.JoinCode;
            Assert.Matches("^[A-Z0-9]{6}$", code);
            Assert.Contains("Your code: " + code, game.Ui());
            Assert.Equal(SessionMode.OnlineHost, NetBootstrap.Mode);
            Assert.True(NetBootstrap.IsPublic);
            game.WaitUntil(() => game.Scene() == "Hub_UFO");
            game.Wait(60);
            game.Do("key Escape");   // the lobby card shows while the mouse is free
            string ui = game.Ui();
            Assert.Contains("== LobbyCanvas", ui);
            // Searches only the text after the lobby canvas header, so the code must appear on the
            // lobby card itself.
            Assert.Contains(code, ui.Substring(ui.IndexOf("== LobbyCanvas")));
            // The host alone counts as one of the five-alien cap.
            Assert.Contains("CREW 1/5", ui);
            Assert.True(Net.Net.IsMultiplayer);
            Assert.True(VoiceChat.Connected);   // crew voice channel joined
        }

        [Fact]
        public void JoinByCodeFindsNoGameAndSaysSo()
        {
            using var game = new TestGame();
            game.Do("click MULTIPLAYER");
            // The lowercase code is uppercased both in the error and in the saved last code.
            Fill("Code", "ab12cd");
            game.Do("click JOIN CODE");
            game.Wait(2);
            Assert.Contains("Could not join: Session not found: AB12CD", game.Ui());
            Assert.Equal("AB12CD", game.Game.Save.lastJoinCode);
            Assert.Equal(SessionMode.None, NetBootstrap.Mode);
            Assert.Equal("Title", game.Scene());
        }

        [Fact]
        public void EmptyCodeAsksForOne()
        {
            using var game = new TestGame();
            game.Do("click MULTIPLAYER");
            // Whitespace only counts as no code.
            Fill("Code", "  ");
            game.Do("click JOIN CODE");
            Assert.Contains("Enter a join code.", game.Ui());
        }

        [Fact]
        public void BrowseListsNoPublicGames()
        {
            using var game = new TestGame();
            game.Do("click MULTIPLAYER");
            game.Do("click BROWSE");
            game.Wait(2);
            string ui = game.Ui();
            Assert.Contains("0 games open", ui);
            Assert.Contains("No public games right now.", ui);
            game.Do("click BACK");
            Assert.Contains("[JOIN CODE]", game.Ui());
        }

        [Fact]
        public void LanJoinFindsNoServerAndReturnsToTitleWithReason()
        {
            using var game = new TestGame();
            game.Do("click MULTIPLAYER");
            game.Do("click JOIN LAN");
            Assert.Equal(SessionMode.LanClient, NetBootstrap.Mode);
            Assert.Contains("Connecting...", game.Ui());
            game.WaitUntil(() => NetBootstrap.Mode == SessionMode.None);
            // After the mode drops to None, 90 frames let the game return to the title and show
            // the error.
            game.Wait(90);
            Assert.Equal("Title", game.Scene());
            string ui = game.Ui();
            Assert.Contains("Failed to connect to server.", ui);
            Assert.Contains("[OK]", ui);
        }

        [Fact]
        public void KickBansInstallForThisHostedGameOnly()
        {
            using var game = HostPrivate();
            Assert.True(Ask(3, "friend-install").Approved);
            // The ban is keyed on the install string, so a new client id with the same install is
            // still refused.
            NetBootstrap.Kick(3);
            var again = Ask(4, "friend-install");
            Assert.False(again.Approved);
            Assert.Equal(NetBootstrap.KickReason, again.Reason);
            Assert.True(Ask(5, "").Approved);          // no install: never banned
            NetBootstrap.Kick(0);                      // the host is never kicked
            Assert.True(NetBootstrap.Manager.IsHost);
            NetBootstrap.StartLanHost();               // a new hosted game forgets the ban
            Assert.True(Ask(6, "friend-install").Approved);
        }

        [Fact]
        public void FullSessionRefusedWithBanWinningOverFull()
        {
            using var game = HostPrivate();
            Assert.True(Ask(1, "a").Approved);
            NetBootstrap.Kick(1);
            // Casts the live id list to pad the session: host 0 plus clients 1–4 makes five.
            var ids = (System.Collections.Generic.List<ulong>)NetBootstrap.Manager.ConnectedClientsIds;
            ids.AddRange(new ulong[] { 1, 2, 3, 4 });
            var full = Ask(5, "b");
            Assert.False(full.Approved);
            Assert.Equal("The mothership is full (5 aliens max).", full.Reason);
            // A banned install gets the kick reason even while the session is full.
            Assert.Equal(NetBootstrap.KickReason, Ask(6, "a").Reason);
        }

        [Fact]
        public void ChatGoesThroughNetGameAndMutedSenderIsHidden()
        {
            using var game = HostPrivate();
            game.Game.Save.settings.playerName = "Zib";
            AlienGame.UI.ChatBox.Send("hello crew");
            // Outgoing lines take the local player name as "name: text".
            Assert.Equal("Zib: hello crew", AlienGame.UI.ChatBox.LastMessage);
            VoiceChat.SetMuted("Zorp", true);
            AlienGame.UI.ChatBox.Receive("Zorp", "spam", Color.white);
            // A muted sender's message is dropped, so the last message stays the earlier one.
            Assert.Equal("Zib: hello crew", AlienGame.UI.ChatBox.LastMessage);
            VoiceChat.SetMuted("Zorp", false);
            AlienGame.UI.ChatBox.Receive("Zorp", "<b>hi</b>", Color.white);
            // Angle brackets are swapped for ‹ and ›, so rich-text tags show as plain text.
            Assert.Contains("‹b›hi‹/b›", game.Ui());
        }

        [Fact]
        public void EndCoopSessionFromPauseGoesToTitle()
        {
            using var game = HostPrivate();
            game.Wait(60);
            game.Do("key Escape");
            game.Do("click CREW");
            Assert.Contains("Nobody else is aboard yet.", game.Ui());
            game.Do("click BACK");
            game.Do("click END CO-OP SESSION");
            game.WaitUntil(() => game.Scene() == "Title");
            Assert.Equal(SessionMode.None, NetBootstrap.Mode);
            // Ending the session also stops the NetworkManager listening.
            Assert.False(NetBootstrap.Manager.IsListening);
            game.Wait(30);
            Assert.Contains("[BEGIN INVASION]", game.Ui());
        }
    }
}
