/*
 * Checks title screen behavior that depends on the save or on the account server: the first
 * button's label and conquest percentage, the credits page, and the update notice that UpdateCheck
 * raises from the version the server reports. Tests that need a server start one through Serve.
 * Dispose points AccountService back at TestGame.OfflineUrl and stops it, so later tests do not
 * reach it. The screenshot test runs the Player as a separate dotnet process with its own data
 * folder.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using AlienGame.Core;
using AlienGame.Net;
using AlienGame.UI;
using UnityEngine;
using Xunit;

namespace AlienGame.Tests
{
    /// <summary>Title screen jobs beyond the menu itself: continue label, credits, update notice.</summary>
    public class TitleScreenTests : IDisposable
    {
        /// <summary>
        /// Set by Serve and released in Dispose; it stays null when a test starts no server.
        /// </summary>
        AccountServer.Server server;

        /// <summary>Starts the account server stand-in with the version it calls the latest.</summary>
        AccountServer.Server Serve(string latest)
        {
            server = AccountTests.StartServer();
            server.Latest = latest;
            return server;
        }

        public void Dispose()
        {
            AccountService.BaseUrl = TestGame.OfflineUrl;
            server?.Dispose();
        }

        [Fact]
        public void FirstButtonReadsContinueOnceTutorialSeenOrMissionCleared()
        {
            // A record that exists but is not completed still reads BEGIN, while a seen tutorial
            // or a completed mission reads CONTINUE.
            using (var game = new TestGame(save => save.GetRecord("m01_suburb", true).completed = false))
                Assert.Contains("[BEGIN INVASION]", game.Ui());
            using (var game = new TestGame(save => save.seenTutorial = true))
                Assert.Contains("[CONTINUE INVASION]", game.Ui());
            using (var game = new TestGame(save => save.GetRecord("m01_suburb", true).completed = save.GetRecord("m01b_detroit", true).completed = true))
            {
                string ui = game.Ui();
                Assert.Contains("[CONTINUE INVASION]", ui);
                // Completing m01_suburb and m01b_detroit shows 10% conquered.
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
            Serve("v1.2.0");
            var logs = new ConcurrentQueue<string>();
            using var game = new TestGame();
            Application.logMessageReceived += (text, _, __) => logs.Enqueue(text);
            // The version reply comes over HTTP, so the test polls the UI for up to 600 frames.
            game.WaitUntil(() => game.Ui().Contains("UPDATE AVAILABLE!"), 600);
            Assert.Contains("Version <b>v1.2.0</b>", game.Ui());
            game.Do("click GO TO WEBSITE");
            // The log must hold the OpenURL call for the site; after the button the notice is gone
            // and the menu is back.
            Assert.Contains("OpenURL: https://invasion-site.example", logs);
            Assert.Contains("[QUIT]", game.Ui());
            // Back on the title later in the same session: no second notice.
            game.Game.LoadScene(GameManager.TitleScene);
            game.WaitUntil(() => game.Ui().Contains("[QUIT]"));
            // Sixty extra frames give a second notice time to appear before checking that none
            // does.
            game.Wait(60);
            Assert.DoesNotContain("UPDATE AVAILABLE!", game.Ui());
        }

        [Fact]
        public void UpdateShotFlagCapturesThePanelAndQuits()
        {
            string dir = Path.Combine(Path.GetTempPath(), "aliengame-shot-" + Guid.NewGuid().ToString("N"));
            string shot = Path.Combine(dir, "update.png");
            // Runs Player.dll against this server with a screenshot path and a 3000-frame limit;
            // XDG_DATA_HOME moves its data folder into the temporary directory that is deleted
            // afterwards.
            var start = new System.Diagnostics.ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "Player.dll"), "-api-url", Serve("2.0").Url, "-update-shot", shot, "-frames", "3000" })
                start.ArgumentList.Add(a);
            start.Environment["XDG_DATA_HOME"] = dir;
            try
            {
                using var player = System.Diagnostics.Process.Start(start);
                // Standard output is redirected, so it is drained asynchronously to keep the pipe
                // from filling and stalling the player.
                player.StandardOutput.ReadToEndAsync();
                // The player must exit by itself within 30 seconds with code 0, and the captured
                // file must begin with the PNG signature.
                Assert.True(player.WaitForExit(30000));
                Assert.Equal(0, player.ExitCode);
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(shot).Take(4));
            }
            finally { Directory.Delete(dir, true); }
        }

        /// <summary>
        /// Versions are compared part by part as numbers, not as text: 1.0 equals 1.0.0, 1.10 is
        /// newer than 1.9, and 1.9 is not newer than 1.10.
        /// </summary>
        [Theory]
        [InlineData("1.0", "1.0.0", false)]
        [InlineData("1.9", "1.10", true)]
        [InlineData("1.10", "1.9", false)]
        public void UpdateIsOnlyOfferedForANewerVersion(string current, string latest, bool offered)
        {
            Serve(latest);
            // PlayerLoop.Version is static, so the finally block puts back 1.0 for later tests.
            PlayerLoop.Version = current;
            try
            {
                using var game = new TestGame();
                // Waits until UpdateCheck has the server's answer, then two more frames so the
                // title can show or hide the notice.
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
            // No server listens at the address, so the version call fails.
            using var game = new TestGame();
            // Sixty frames with short sleeps give the failing request real time to finish before
            // the checks run.
            for (int i = 0; i < 60; i++) { game.Wait(1); Thread.Sleep(5); }
            Assert.False(UpdateCheck.UpdateAvailable);
            Assert.Contains("[QUIT]", game.Ui());
        }
    }
}
