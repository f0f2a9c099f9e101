/*
 * Drives a fresh TestGame from boot through the title menu, checking the save written at boot, the
 * menu's labels, the hub that BEGIN loads and the save and exit code left by QUIT. Each test
 * builds its own TestGame in a using declaration, so it is disposed when that test ends.
 */
using System.IO;
using AlienGame.Save;
using Xunit;

namespace AlienGame.Tests
{
    /// <summary>Boot, title menu, begin, shop and quit as a player meets them.</summary>
    public class TitleTests
    {
        [Fact]
        public void BootWritesSaveWithInstallIdAndStartingWeapons()
        {
            using var game = new TestGame();
            Assert.True(File.Exists(game.SavePath));
            // The save is reread from disk instead of game state, so this checks what boot
            // actually wrote: a 32-character lowercase hex install id and the four starting
            // weapons in this exact order.
            var save = SaveSystem.Load();
            Assert.Matches("^[0-9a-f]{32}$", save.installId);
            Assert.Equal(new[] { "tractor", "stun", "hypno", "decoy" }, save.unlockedWeapons.ToArray());
            Assert.Equal("Title", game.Scene());
        }

        [Fact]
        public void TitleMenuShowsTenButtonsAndLabels()
        {
            using var game = new TestGame();
            string ui = game.Ui();
            foreach (var label in new[] { "[BEGIN INVASION]", "[TUTORIAL]", "[MULTIPLAYER (CO-OP)]", "[FRIENDS]", "[GADGET SHOP]",
                                          "[WARDROBE]", "[SETTINGS]", "[CONTROLS]", "[CREDITS]", "[QUIT]" })
                Assert.Contains(label, ui);
            // A new save shows 0% conquered, which pins the progress text to the starting state.
            Assert.Contains("Earth conquered: 0%", ui);
            Assert.Contains("v1.0", ui);
        }

        [Fact]
        public void BeginInvasionLoadsHubWithObjectivesAndWelcome()
        {
            using var game = new TestGame();
            game.Do("click BEGIN");
            game.WaitUntil(() => game.Scene() == "Hub_UFO");
            // Reaching Hub_UFO is not enough on its own; the Wait(60) gives the hub time to show
            // its objective and welcome text before the UI is read.
            game.Wait(60);
            string ui = game.Ui();
            Assert.Contains("Use the command console", ui);
            Assert.Contains("Welcome aboard, Commander Zib", ui);
        }

        [Fact]
        public void QuitSavesAndEndsWithCodeZero()
        {
            using var game = new TestGame();
            // With the save deleted first, the final existence check can only pass if quitting
            // wrote a new one.
            File.Delete(game.SavePath);
            game.Do("click QUIT");
            game.Wait(2);
            Assert.True(game.Host.Quit);
            Assert.Equal(0, game.Host.ExitCode);
            Assert.True(File.Exists(game.SavePath));
        }
    }
}
