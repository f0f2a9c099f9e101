/*
 * Checks that SaveSystem keeps the game's SaveData in a JSON file in the test folder across Host
 * restarts. It replaces an unreadable file with a fresh save, keeps the old file when a write
 * fails, and applies one-time migrations on load. Calling Host.Start again stands for a restart
 * and reloads the save from disk into GameManager. The last test shows Trophies.Record tagging a
 * trophy with the mission whose scene is loaded.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using AlienGame.Boss.Mower;
using AlienGame.Core;
using AlienGame.Hub;
using AlienGame.Missions;
using AlienGame.Save;
using UnityEngine;
using Xunit;

namespace AlienGame.Tests
{
    /// <summary>The save file across restarts, its repair and migrations, the credits economy and trophies.</summary>
    public class SaveTests
    {
        [Fact]
        public void ProgressSurvivesRestartInAPrettyFileWithNoTempLeft()
        {
            using var game = new TestGame();
            string install = game.Game.Save.installId;
            // A first install gets the preset GraphicsApplier recommends, unlike the
            // unreadable-file case, which keeps preset 2.
            Assert.Equal(GraphicsApplier.RecommendedPreset(), game.Game.Save.settings.qualityPreset);
            game.Game.Save.credits = 4321;
            game.Game.Save.GetRecord("m01_suburb", true).completed = true;
            game.Game.SaveGame();
            // Saving writes through a .tmp file that must be gone afterwards; the newline and
            // four-space indent before credits show the JSON is written indented.
            Assert.False(File.Exists(game.SavePath + ".tmp"));
            Assert.Contains("\n    \"credits\": 4321", File.ReadAllText(game.SavePath));
            // Starting again reloads from disk, and the installId must match, so it is created
            // once and then read back.
            game.Host.Start();
            Assert.Equal(install, game.Game.Save.installId);
            string ui = game.Ui();
            // The title shows credits with a thousands separator and reads CONTINUE once a mission
            // is completed.
            Assert.Contains("4,321 ¢", ui);
            Assert.Contains("[CONTINUE INVASION]", ui);
        }

        [Fact]
        public void CorruptSaveStartsFreshAndIsReplaced()
        {
            // The broken file sits in its own folder, set as the save directory only after
            // TestGame has started, so the restart below is what reads it.
            string folder = Path.Combine(Path.GetTempPath(), "aliengame-corrupt-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Truncated JSON that cannot be parsed.
            File.WriteAllText(Path.Combine(folder, SaveSystem.FileName), "{\"credits\": 99, \"missions\": [");
            using var game = new TestGame();
            SaveSystem.Directory = folder;
            try
            {
                game.Host.Start();
                var save = game.Game.Save;
                Assert.Equal(0, save.credits);
                Assert.Equal(MissionCatalog.StartingWeapons.Distinct(), save.unlockedWeapons);
                // An unreadable file is not a first install: the default preset stays.
                Assert.False(SaveSystem.LastLoadWasNew);
                Assert.Equal(2, save.settings.qualityPreset);
                // The fresh save is written at once, so loading from disk returns the same
                // installId, 32 lowercase hex characters.
                Assert.Equal(save.installId, SaveSystem.Load().installId);
                Assert.Matches("^[0-9a-f]{32}$", save.installId);
            }
            finally { Directory.Delete(folder, true); }
        }

        [Fact]
        public void FailedWriteKeepsThePreviousSave()
        {
            using var game = new TestGame();
            var logs = new ConcurrentQueue<string>();
            Application.logMessageReceived += (text, _, type) => { if (type == LogType.Error) logs.Enqueue(text); };
            // A directory at the .tmp path makes the temp write fail, so the save logs "[Save]
            // Failed to save" and the file on disk still holds 0 credits.
            Directory.CreateDirectory(game.SavePath + ".tmp");
            game.Game.Save.credits = 500;
            game.Game.SaveGame();
            Assert.Equal(0, SaveSystem.Load().credits);
            Assert.Contains(logs, l => l.StartsWith("[Save] Failed to save"));
            // A folder that does not exist yet is created on save.
            SaveSystem.Directory = Path.Combine(game.Folder, "new", "deeper");
            game.Game.SaveGame();
            // Save creates the missing nested folders and writes the 500 credits still held in
            // memory.
            Assert.Equal(500, SaveSystem.Load().credits);
        }

        [Fact]
        public void MigrationsGrantMissedRewardsOnceAndTurnGuidesOffOnce()
        {
            // The seed marks missions complete without the rewards a clear gives; loading must add
            // laser, blower, the Mower trophy and bonus credits, and turn guides off.
            using var game = new TestGame(save =>
            {
                save.GetRecord("m10_summit", true).completed = true;
                save.GetRecord(MissionCatalog.Mower.id, true).completed = true;
                save.credits = 100;
                save.settings.missionGuides = true;
            });
            var s = game.Game.Save;
            Assert.Contains("laser", s.unlockedWeapons);
            Assert.Contains("blower", s.unlockedWeapons);
            Assert.Contains(s.trophies, t => t.id == MowerRewards.TrophyId);
            Assert.Equal(100 + MowerRewards.BonusCredits, s.credits);
            Assert.Contains("THE MOWNARCH'S HAUL", game.Game.PendingHubToast);
            Assert.False(s.settings.missionGuides);
            // The player turns guides back on; a restart keeps that and pays no second bonus.
            s.settings.missionGuides = true;
            game.Game.SaveGame();
            // The restart reloads the saved file and the migrations do not run again: guides stay
            // on, credits and the trophy count are unchanged, and no toast is raised.
            game.Host.Start();
            s = game.Game.Save;
            Assert.True(s.settings.missionGuides);
            Assert.Equal(100 + MowerRewards.BonusCredits, s.credits);
            Assert.Single(s.trophies);
            Assert.Null(game.Game.PendingHubToast);
        }

        [Fact]
        public void TrophiesAreRecordedOnceWithTheirMission()
        {
            using var game = new TestGame();
            var mission = MissionCatalog.GetByScene("Mission01_Suburb");
            // Loading the mission's scene and waiting for it gives Trophies.Record the mission
            // title it stamps on the trophy.
            game.Game.LoadScene(mission.sceneName);
            game.WaitUntil(() => game.Scene() == mission.sceneName);
            Trophies.Record("garden_gnome", "Garden Gnome");
            // A second record with the same id is ignored, so the single stored trophy keeps the
            // first name.
            Trophies.Record("garden_gnome", "Garden Gnome again");
            var trophy = Assert.Single(SaveSystem.Load().trophies);
            Assert.Equal("Garden Gnome", trophy.name);
            Assert.Equal(mission.title, trophy.mission);
        }
    }
}
