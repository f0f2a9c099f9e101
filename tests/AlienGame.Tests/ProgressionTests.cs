/*
 * Drives mission completion through GameManager.ReportMissionResult on a fresh TestGame. It then
 * checks, through MissionCatalog.IsUnlocked and the save, which missions open next, which toasts
 * and weapons are granted, and how credits and records change. The Clear helper empties
 * PendingHubToast before each report, so each toast assertion sees only what the last clear
 * raised. Each test builds its own TestGame, so the save starts empty and no progress carries from
 * one test to another.
 */
using System.Linq;
using AlienGame.Missions;
using AlienGame.Save;
using Xunit;

namespace AlienGame.Tests
{
    /// <summary>Unlock chains, gates and rewards of GameManager.ReportMissionResult and MissionCatalog.IsUnlocked.</summary>
    public class ProgressionTests
    {
        /// <summary>
        /// Reports a successful run, 5000 points in 300 seconds unless given, and returns the same
        /// MissionResult object, so tests can read the fields the report fills in, such as
        /// unlockedWeapon, newBest and creditsEarned.
        /// </summary>
        static MissionResult Clear(TestGame game, string id, int score = 5000, float time = 300f)
        {
            var r = new MissionResult { missionId = id, success = true, score = score, timeSeconds = time };
            // Nulling the toast first means a null toast afterwards proves this clear raised none,
            // which the repeated Detroit clear relies on.
            game.Game.PendingHubToast = null;
            game.Game.ReportMissionResult(r);
            return r;
        }

        /// <summary>
        /// Reads unlock state from the live save held by GameManager, not from the file on disk.
        /// </summary>
        static bool Open(TestGame game, MissionInfo m) => MissionCatalog.IsUnlocked(m, game.Game.Save);

        [Fact]
        public void EarthChainAndSideBNeedSRankOnTheirEarthMission()
        {
            using var game = new TestGame();
            var all = MissionCatalog.All;
            Assert.True(Open(game, all[0]));
            Assert.False(Open(game, all[1]));
            // 7499 is one point short: it opens mission 2 and queues its reveal but leaves the 1B
            // side mission shut, while the clear at 7500 just below opens it, so 7500 is the
            // S-rank threshold here.
            Clear(game, "m01_suburb", 7499);
            Assert.True(Open(game, all[1]));
            Assert.Equal("m02_blockparty", game.Game.Save.pendingUnlockReveal);
            Assert.False(Open(game, MissionCatalog.Detroit));
            Clear(game, "m01_suburb", 7500);
            Assert.True(Open(game, MissionCatalog.Detroit));
            Assert.StartsWith("SECRET MISSION 1B UNLOCKED: " + MissionCatalog.Detroit.title, game.Game.PendingHubToast);
            // Each clear pays its full score as credits, 7499 + 7500, and the total is read back
            // from the file, so ReportMissionResult also writes the save.
            Assert.Equal(7499 + 7500, SaveSystem.Load().credits);

            // Clears catalog entries 1 to 8 at the default 5000; Moon and Paris stay shut until
            // the m10_summit clear at 9000 below, which opens both but not Tower.
            foreach (var m in all.Skip(1).Take(8)) Clear(game, m.id);
            Assert.False(Open(game, MissionCatalog.Moon));
            Assert.False(Open(game, MissionCatalog.Paris));
            Clear(game, "m10_summit", 9000);
            Assert.True(Open(game, MissionCatalog.Moon));
            Assert.True(Open(game, MissionCatalog.Paris));
            Assert.False(Open(game, MissionCatalog.Tower));
        }

        [Fact]
        public void ParisOpensPlanetsThenMowerThenDungeonInOrder()
        {
            using var game = new TestGame();
            Assert.False(Open(game, MissionCatalog.Planets[0]));
            // On a fresh save, clearing Paris alone opens the planets, so this gate looks only at
            // the Paris clear.
            Clear(game, MissionCatalog.Paris.id);
            Assert.StartsWith("DEEP SPACE UNLOCKED", game.Game.PendingHubToast);
            // Planets holds the Mower plus five others; the five open together, and the Mower
            // stays shut after four clears and opens with the fifth.
            var five = MissionCatalog.Planets.Where(p => p != MissionCatalog.Mower).ToList();
            Assert.All(five, p => Assert.True(Open(game, p)));
            foreach (var p in five.Take(4)) Clear(game, p.id);
            Assert.False(Open(game, MissionCatalog.Mower));
            Clear(game, five[4].id);
            Assert.True(Open(game, MissionCatalog.Mower));
            Assert.StartsWith("MISSION " + MissionCatalog.Mower.Code + " UNLOCKED", game.Game.PendingHubToast);
            Assert.False(Open(game, MissionCatalog.Dungeon[0]));

            // The Mower clear opens only the first Dungeon entry; each later one opens when the
            // one before it is cleared.
            Clear(game, MissionCatalog.Mower.id);
            Assert.StartsWith("DEEPER SPACE UNLOCKED", game.Game.PendingHubToast);
            Assert.True(Open(game, MissionCatalog.Dungeon[0]));
            Assert.False(Open(game, MissionCatalog.Dungeon[1]));
            Clear(game, MissionCatalog.Dungeon[0].id);
            Assert.True(Open(game, MissionCatalog.Dungeon[1]));
            Assert.StartsWith("DEEPER SPACE " + MissionCatalog.Dungeon[1].Code + " UNLOCKED", game.Game.PendingHubToast);
            // Clearing the tenth Dungeon entry straight after the first still raises the conquered
            // toast, so that toast follows the last entry's clear alone.
            Clear(game, MissionCatalog.Dungeon[9].id);
            Assert.StartsWith("DEEPER SPACE CONQUERED", game.Game.PendingHubToast);
        }

        [Fact]
        public void ClearsGrantLaserPistolSwitchAndMowerHaulOnce()
        {
            using var game = new TestGame();
            // The first m10_summit clear grants the laser and a second returns null, so a reward
            // weapon is handed out once.
            Assert.Equal("laser", Clear(game, "m10_summit").unlockedWeapon);
            Assert.Null(Clear(game, "m10_summit").unlockedWeapon);
            Assert.Equal("pistol", Clear(game, MissionCatalog.Moon.id).unlockedWeapon);

            // An S-rank score on m01_suburb opens Detroit, but endless mode stays locked until
            // Detroit itself is cleared.
            Clear(game, "m01_suburb", 8000);
            Assert.False(MissionCatalog.EndlessUnlocked(game.Game.Save));
            // The Detroit reward auto_switch ends up in upgrades rather than in unlockedWeapons,
            // as the file check at the end shows.
            Assert.Equal("auto_switch", Clear(game, MissionCatalog.Detroit.id).unlockedWeapon);
            Assert.StartsWith("INFINITE MODE UNLOCKED", game.Game.PendingHubToast);
            Assert.True(MissionCatalog.EndlessUnlocked(game.Game.Save));
            // A repeat Detroit clear leaves the toast null, so the infinite-mode toast appears
            // only once.
            Clear(game, MissionCatalog.Detroit.id);
            Assert.Null(game.Game.PendingHubToast);

            int before = game.Game.Save.credits;
            // The first Mower clear pays its 1000 score plus a one-time 50000 bonus and grants the
            // blower; the second pays only its score, for before + 2000 + 50000 in all.
            Assert.Equal("blower", Clear(game, MissionCatalog.Mower.id, 1000).unlockedWeapon);
            Assert.Equal(before + 1000 + 50000, game.Game.Save.credits);
            Assert.Null(Clear(game, MissionCatalog.Mower.id, 1000).unlockedWeapon);
            Assert.Equal(before + 2000 + 50000, game.Game.Save.credits);

            var save = SaveSystem.Load();
            Assert.True(new[] { "laser", "pistol", "blower" }.All(save.HasWeapon));
            Assert.Contains("auto_switch", save.upgrades);
            // Two Mower clears still leave exactly one mownarch_9000 trophy.
            Assert.Single(save.trophies, t => t.id == "mownarch_9000");
        }

        [Fact]
        public void RecordsKeepBestsEndlessPaysHalfAndFailuresChangeNothing()
        {
            using var game = new TestGame();
            // Bests are kept per field: after 6000 in 300s and then 5000 in 200s the record holds
            // 6000 and 200s, yet the second run is not flagged newBest despite its better time.
            Assert.True(Clear(game, "m01_suburb", 6000, 300f).newBest);
            var worse = Clear(game, "m01_suburb", 5000, 200f);
            Assert.False(worse.newBest);
            var rec = game.Game.Save.GetRecord("m01_suburb", false);
            Assert.Equal((6000, 200f), (rec.bestScore, rec.bestTimeSeconds));

            // Endless pays half the score with integer division: 4001 gives 2000.
            Assert.Equal(2000, Clear(game, MissionCatalog.Endless.id, 4001, 100f).creditsEarned);
            // For Endless the longer time is the best: 250s replaces 100s even with a far lower
            // score.
            Clear(game, MissionCatalog.Endless.id, 10, 250f);
            Assert.Equal(250f, game.Game.Save.GetRecord(MissionCatalog.Endless.id, false).bestTimeSeconds);

            int credits = game.Game.Save.credits;
            // A failed run, even one scoring 9000, leaves credits unchanged and creates no record
            // for the mission.
            game.Game.ReportMissionResult(new MissionResult { missionId = "m02_blockparty", success = false, score = 9000 });
            Assert.Equal(credits, game.Game.Save.credits);
            Assert.Null(game.Game.Save.GetRecord("m02_blockparty", false));
        }
    }
}
