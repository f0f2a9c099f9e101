using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using AlienGame.Core;
using AlienGame.Net;
using AlienGame.UI;
using UnityEngine;
using Xunit;

namespace AlienGame.Tests
{
    /// <summary>
    /// A local stand-in for the game's server on 127.0.0.1 at a free port, with AccountService.BaseUrl pointed at it
    /// while it lives. Replies come from a map of "METHOD /path" to JSON; anything else gets 404.
    /// </summary>
    sealed class FakeServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly string oldUrl = AccountService.BaseUrl;
        public readonly ConcurrentDictionary<string, string> Replies = new ConcurrentDictionary<string, string>();
        public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();
        public readonly string Url;

        public FakeServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port + "/api";
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            AccountService.BaseUrl = Url;
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); } catch { return; }
                string key = ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath.Substring(4);
                Requests.Enqueue(key);
                bool found = Replies.TryGetValue(key, out var json);
                ctx.Response.StatusCode = found ? 200 : 404;
                var bytes = System.Text.Encoding.UTF8.GetBytes(found ? json : "{\"error\":\"not found\"}");
                ctx.Response.ContentType = "application/json";
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }

        public void Dispose()
        {
            AccountService.BaseUrl = oldUrl;
            listener.Close();
        }
    }

    /// <summary>Title screen jobs beyond the menu itself: continue label, credits, update notice, message after a drop.</summary>
    public class TitleScreenTests
    {
        [Fact]
        public void FirstButtonReadsContinueOnceTutorialSeenOrMissionCleared()
        {
            using (var game = new TestGame(save => save.GetRecord("m01_suburb", true).completed = false))
                Assert.Contains("[BEGIN INVASION]", game.Ui());
            using (var game = new TestGame(save => save.seenTutorial = true))
                Assert.Contains("[CONTINUE INVASION]", game.Ui());
            using (var game = new TestGame(save => save.GetRecord("m01_suburb", true).completed = save.GetRecord("m01b_detroit", true).completed = true))
            {
                string ui = game.Ui();
                Assert.Contains("[CONTINUE INVASION]", ui);
                Assert.Contains("Earth conquered: 10%", ui);
            }
        }

        [Fact]
        public void CreditsShowAndBackOrEscapeReturnToMenu()
        {
            using var game = new TestGame();
            game.Do("click CREDITS");
            string ui = game.Ui();
            Assert.Contains("Game created by", ui);
            Assert.DoesNotContain("[QUIT]", ui);
            game.Do("click BACK");
            Assert.Contains("[QUIT]", game.Ui());
            game.Do("click CREDITS");
            game.Do("key Escape");
            ui = game.Ui();
            Assert.Contains("[QUIT]", ui);
            Assert.DoesNotContain("Game created by", ui);
        }

        [Fact]
        public void UpdateNoticeShowsOnceASessionAndOpensTheSite()
        {
            using var server = new FakeServer();
            server.Replies["GET /version"] = "{\"latest\":\"v1.2.0\"}";
            var logs = new ConcurrentQueue<string>();
            using var game = new TestGame();
            Application.logMessageReceived += (text, _, __) => logs.Enqueue(text);
            game.WaitUntil(() => game.Ui().Contains("UPDATE AVAILABLE!"), 600);
            Assert.Contains("Version <b>v1.2.0</b>", game.Ui());
            game.Do("click GO TO WEBSITE");
            Assert.Contains("OpenURL: https://invasion-site.example", logs);
            Assert.Contains("[QUIT]", game.Ui());
            // Back on the title later in the same session: no second notice.
            game.Game.LoadScene(GameManager.TitleScene);
            game.WaitUntil(() => game.Ui().Contains("[QUIT]"));
            game.Wait(60);
            Assert.DoesNotContain("UPDATE AVAILABLE!", game.Ui());
        }

        [Fact]
        public void UpdateShotFlagCapturesThePanelAndQuits()
        {
            using var server = new FakeServer();
            server.Replies["GET /version"] = "{\"latest\":\"2.0\"}";
            string dir = Path.Combine(Path.GetTempPath(), "aliengame-shot-" + Guid.NewGuid().ToString("N"));
            string shot = Path.Combine(dir, "update.png");
            var start = new System.Diagnostics.ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "Player.dll"), "-api-url", server.Url, "-update-shot", shot, "-frames", "3000" })
                start.ArgumentList.Add(a);
            start.Environment["XDG_DATA_HOME"] = dir;
            try
            {
                using var player = System.Diagnostics.Process.Start(start);
                player.StandardOutput.ReadToEndAsync();
                Assert.True(player.WaitForExit(30000));
                Assert.Equal(0, player.ExitCode);
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(shot).Take(4));
                Assert.Contains("GET /version", server.Requests);
            }
            finally { Directory.Delete(dir, true); }
        }

        [Theory]
        [InlineData("1.0", "1.0.0", false)]
        [InlineData("1.9", "1.10", true)]
        [InlineData("1.10", "1.9", false)]
        [InlineData("1.0", "not a version", false)]
        public void UpdateIsOnlyOfferedForANewerVersion(string current, string latest, bool offered)
        {
            using var server = new FakeServer();
            server.Replies["GET /version"] = "{\"latest\":\"" + latest + "\"}";
            PlayerLoop.Version = current;
            try
            {
                using var game = new TestGame();
                game.WaitUntil(() => UpdateCheck.Latest != null, 600);
                game.Wait(2);
                Assert.Equal(offered, UpdateCheck.UpdateAvailable);
                Assert.Equal(offered, game.Ui().Contains("UPDATE AVAILABLE!"));
            }
            finally { PlayerLoop.Version = "1.0"; }
        }

        [Fact]
        public void VersionErrorMeansNoNotice()
        {
            using var server = new FakeServer();
            using var game = new TestGame();
            game.WaitUntil(() => server.Requests.Contains("GET /version"), 600);
            game.Wait(30);
            Assert.False(UpdateCheck.UpdateAvailable);
            Assert.Contains("[QUIT]", game.Ui());
        }

        [Fact]
        public void DroppedSessionShowsReasonOnTitleWithOk()
        {
            using var game = new TestGame();
            game.Do("click MULTIPLAYER");
            var ip = UnityEngine.Object.FindObjectsByType<UnityEngine.UI.InputField>(FindObjectsSortMode.None).Last();
            UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(ip.gameObject);
            game.Do("type 127.0.0.1");
            game.Do("click JOIN LAN");
            game.WaitUntil(() => game.Ui().Contains("[OK]"), 600);
            string ui = game.Ui();
            Assert.Contains(NetBootstrap.LastError, ui);
            Assert.DoesNotContain("[QUIT]", ui);
            game.Do("click OK");
            Assert.Contains("[QUIT]", game.Ui());
            Assert.Null(game.Game.PendingTitleMessage);
        }
    }
}
