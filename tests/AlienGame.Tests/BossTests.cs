/*
 * Drives the Moon and Mower boss fights and the dungeon rating through a TestGame host. Each fight
 * starts its mission from the title and builds the arena objects from code once the mission's
 * scene has loaded. StartMission is the shared entry point: it hooks SceneManager.sceneLoaded so
 * the placement callback runs inside the target scene, then runs frames until that scene and a
 * player exist. The fight tests step frames, deal damage or wait, and then check boss state, stage
 * and the saved weapon. The rating tests call the static scoring and grading functions directly
 * with fixed numbers.
 */
using System;
using System.Linq;
using AlienGame.Boss;
using AlienGame.Missions;
using AlienGame.Missions.Dungeon;
using AlienGame.Save;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace AlienGame.Tests
{
    /// <summary>Moon boss, Mower boss and dungeon rules: the fights as far as code-built objects allow.</summary>
    public class BossTests
    {
        /// <summary>Starts a mission from the title and places root objects in its scene as the level would.</summary>
        static void StartMission(TestGame game, MissionInfo mission, Action place)
        {
            // The scene-name check keeps placement from running for any other scene loaded on the
            // way, such as the title.
            UnityEngine.Events.UnityAction<Scene, LoadSceneMode> onLoad = (scene, mode) => { if (scene.name == mission.sceneName) place(); };
            SceneManager.sceneLoaded += onLoad;
            try
            {
                game.Game.StartMission(mission);
                // Needs both the mission scene and a live PlayerController within 1200 frames,
                // otherwise WaitUntil fails the test. The finally block unhooks the handler even
                // then, so later scene loads don't run this placement.
                game.WaitUntil(() => game.Scene() == mission.sceneName && AlienGame.Player.PlayerController.Instance, 1200);
            }
            finally { SceneManager.sceneLoaded -= onLoad; }
        }

        [Fact]
        public void MoonBossRaisesShieldsTwiceFallsAfterThePylonsAndGrantsThePistol()
        {
            using var game = new TestGame();
            OverlordBoss boss = null;
            ShieldPylon[] pylons = null;
            StartMission(game, MissionCatalog.Moon, () =>
            {
                var root = new GameObject("BossArena");
                // While the root is inactive, BossArena's Awake and OnEnable wait until
                // activation, so they see boss and pylons already assigned.
                root.SetActive(false);
                var arena = root.AddComponent<BossArena>();
                boss = new GameObject("Gorgax").AddComponent<OverlordBoss>();
                boss.transform.position = new Vector3(0f, 4f, 20f);
                pylons = Enumerable.Range(0, 3).Select(i =>
                {
                    var p = new GameObject("Pylon" + i).AddComponent<ShieldPylon>();
                    p.index = i;
                    return p;
                }).ToArray();
                arena.boss = boss;
                arena.pylons = pylons;
                root.SetActive(true);
            });
            game.WaitUntil(() => boss.CanTakeDamage, 1800);
            Assert.Equal(3000f, boss.MaxHealth);

            bool sawShield = false;
            // Caps the fight at 5400 frames. On a shielded frame the boss takes 500 and each live
            // pylon takes 60; on any other frame the boss takes 40.
            for (int frame = 0; frame < 60 * 90 && !boss.Dead; frame++)
            {
                if (boss.Shielded)
                {
                    sawShield = true;
                    boss.TakeDamage(500f);
                    foreach (var p in pylons) if (p.Alive) p.TakeDamage(60f);
                }
                else boss.TakeDamage(40f);
                game.Wait(1);
                // With MaxHealth 3000 the bound is 1979.9. Plain 40-point hits over 241 frames
                // would remove far more than that, so this passes only if the boss stops damage
                // near the first threshold or has already left phase 1.
                if (frame == 60 * 4) Assert.True(boss.Health >= boss.MaxHealth * 0.66f - 0.1f || boss.Phase > 1);
            }
            Assert.True(sawShield);
            Assert.True(boss.Dead);
            // Dying in phase 3 matches the two shield raisings in the test name.
            Assert.Equal(3, boss.Phase);
            // Waits up to 1800 frames for the in-memory save, then reloads from disk so the weapon
            // must also have been written.
            game.WaitUntil(() => game.Game.Save.HasWeapon("pistol"), 60 * 30);
            Assert.True(SaveSystem.Load().HasWeapon("pistol"));
        }

        [Theory]
        [InlineData(2, 1.5f)]
        [InlineData(0, 1f)]
        public void BossHealthGrowsByHalfPerExtraPlayer(int players, float mul)
        {
            // The 0-player case expects 1, not 0.5.
            Assert.Equal(mul, BossScaling.HealthMul(players));
        }

        [Fact]
        public void DungeonRatingWeighsClearSpeedAndDamagePerPlayer()
        {
            var perfect = DungeonRating.Compute(4, 4, 20, 20, 300f, 450f, 0f, 1);
            Assert.Equal(9000, perfect.total);
            Assert.Equal("S", DungeonRating.Grade(perfect.clear));

            // This is 3 of 4 and 18 of 20 at 2.5 times the 450 par, with 1200 damage over 4
            // players. The parts add up: 2430 + 0 + 1580 = 4010.
            var r = DungeonRating.Compute(3, 4, 18, 20, 450f * 2.5f, 450f, 1200f, 4);
            Assert.Equal(2430, r.clear);
            Assert.Equal(0, r.speed);
            Assert.Equal(1580, r.damage);
            Assert.Equal(4010, r.total);

            // With nothing to clear, clear still scores the full 3000; 10000 damage for one player
            // takes damage down to 0 rather than below it.
            var none = DungeonRating.Compute(0, 0, 0, 0, 450f, 450f, 10000f, 1);
            Assert.Equal(3000, none.clear);
            Assert.Equal(0, none.damage);
        }

        [Theory]
        [InlineData(2700, "S")]
        [InlineData(2250, "A")]
        [InlineData(1650, "B")]
        [InlineData(1050, "C")]
        [InlineData(1049, "D")]
        public void DungeonGradeThresholds(int points, string grade)
        {
            // The 1049/1050 pair pins the D/C boundary. Each grade starts exactly at its listed
            // points.
            Assert.Equal(grade, DungeonRating.Grade(points));
        }

        [Fact]
        public void ThinIceBreaksWithItsPuffsOnTheSlab()
        {
            using var game = new TestGame();
            StartMission(game, MissionCatalog.Dungeon[0], () =>
            {
                var slab = GameObject.CreatePrimitive(PrimitiveType.Cube);
                slab.transform.position = new Vector3(40f, 0f, 40f);
                // One-second solid and crack times let the ice break well inside the 600-frame
                // wait.
                Level.Obj<AlienGame.Missions.Dungeon.Levels.ThinIce>("Ice", i => { i.slab = slab.GetComponent<Collider>(); i.solidSeconds = 1f; i.crackSeconds = 1f; });
            });
            // Searches every Transform in the loaded scenes again on each call, so later puffs are
            // counted too.
            Func<Transform[]> puffs = () => UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Where(t => t.name == "Puff").ToArray();
            game.WaitUntil(() => puffs().Length > 0, 600);
            // Every puff must sit within 3 units of the slab centre on both x and z; the failure
            // message shows the stray position.
            Assert.All(puffs(), t => Assert.True(Mathf.Abs(t.position.x - 40f) < 3f && Mathf.Abs(t.position.z - 40f) < 3f, t.position.ToString()));
        }

        [Fact]
        public void MowerFightSkipsItsIntroAndStartsInPhaseOne()
        {
            using var game = new TestGame();
            AlienGame.Boss.Mower.MowerBoss boss = null;
            // First throws if no planet mission uses that scene name.
            StartMission(game, MissionCatalog.Planets.First(m => m.sceneName == "Mission16B_Mower"), () =>
            {
                var root = new GameObject("MowerArena");
                root.SetActive(false);
                var arena = root.AddComponent<AlienGame.Boss.Mower.MowerArena>();
                arena.skipIntro = true;
                boss = new GameObject("Mownarch").AddComponent<AlienGame.Boss.Mower.MowerBoss>();
                arena.boss = boss;
                // Three water mains are given so the skipped-intro fight has its valves.
                arena.valves = Enumerable.Range(0, 3).Select(i => new GameObject("Main" + i).AddComponent<AlienGame.Boss.Mower.WaterMain>()).ToArray();
                root.SetActive(true);
            });
            game.WaitUntil(() => boss.Stage == AlienGame.Boss.Mower.MowerStage.P1, 1800);
            Assert.True(boss.Active);
            Assert.False(boss.Shielded);
            Assert.Equal(0, boss.Milestone);
        }

        [Fact]
        public void MowerArenaPlaysItsIntroThenTheFightReachesPhaseOne()
        {
            using var game = new TestGame();
            AlienGame.Boss.Mower.MowerArena arena = null;
            StartMission(game, MissionCatalog.Planets.First(m => m.sceneName == "Mission16B_Mower"), () =>
            {
                arena = new GameObject("MowerArena").AddComponent<AlienGame.Boss.Mower.MowerArena>();
                arena.boss = new GameObject("Mownarch").AddComponent<AlienGame.Boss.Mower.MowerBoss>();
            });
            // No skipIntro and no valves here, so the arena's own intro must start and keep the
            // boss Asleep.
            game.WaitUntil(() => arena.IntroPlaying, 1800);
            Assert.Equal(AlienGame.Boss.Mower.MowerStage.Asleep, arena.boss.Stage);
            // The boss must reach P1 within 900 frames, and by then the intro has ended.
            game.WaitUntil(() => arena.boss.Stage == AlienGame.Boss.Mower.MowerStage.P1, 60 * 15);
            Assert.False(arena.IntroPlaying);
        }
    }
}
