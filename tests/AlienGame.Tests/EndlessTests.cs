/*
 * Drives Infinite Mode through a TestGame and checks the floor rules in EndlessFloors directly.
 * StartRun hooks scene loading: when the endless scene loads, it builds a director with three
 * themes and an inactive console template, then waits until the run is seeded and the HUD shows
 * floor 1. The main fact cracks three stations, watches the lift open and rides it to floor 2,
 * checking score and save. The remaining facts call EndlessFloors with plain numbers and a fresh
 * save, with no scene at all.
 */
using System.Linq;
using AlienGame.Core;
using AlienGame.Minigames;
using AlienGame.Missions;
using AlienGame.Missions.Endless;
using AlienGame.Player;
using AlienGame.Save;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace AlienGame.Tests
{
    /// <summary>Infinite Mode: the run as far as code-built rooms allow, and the floor rules.</summary>
    public class EndlessTests
    {
        /// <summary>Starts Infinite Mode from the title with the scene's director and an inactive console as its station template.</summary>
        static EndlessDirector StartRun(TestGame game)
        {
            // This handler runs on every scene load, and the name check limits it to the endless
            // scene.
            UnityEngine.Events.UnityAction<Scene, LoadSceneMode> place = (scene, mode) =>
            {
                if (scene.name != MissionCatalog.Endless.sceneName) return;
                // The template stays inactive so it never acts as a live station itself; the
                // director copies it as its stationTemplate.
                var template = new GameObject("Console");
                template.AddComponent<MinigameStation>();
                var box = template.AddComponent<BoxCollider>();
                box.center = new Vector3(0f, 0.8f, 0f);
                box.size = new Vector3(1f, 1.6f, 0.6f);
                template.SetActive(false);
                var go = new GameObject("EndlessDirector");
                // The object stays inactive while its fields are set, so the director's Awake runs
                // only at SetActive(true), with the template and themes already in place.
                go.SetActive(false);
                var director = go.AddComponent<EndlessDirector>();
                director.stationTemplate = template;
                foreach (var name in new[] { "Lobby", "Lab", "Vault" }) director.themes.Add(new EndlessDirector.Theme { name = name });
                go.SetActive(true);
            };
            // The hook is removed in finally, so later scene loads never get an extra director,
            // even if the wait fails.
            SceneManager.sceneLoaded += place;
            try
            {
                game.Game.StartMission(MissionCatalog.Endless);
                game.WaitUntil(() => EndlessDirector.Instance && EndlessDirector.Instance.Seeded && EndlessHUD.Instance, 1200);
            }
            finally { SceneManager.sceneLoaded -= place; }
            game.WaitUntil(() => game.Ui().Contains("INFINITE MODE, FLOOR 1"), 600);
            return EndlessDirector.Instance;
        }

        [Fact]
        public void CrackingThreeTerminalsOpensTheLiftAndRidingItPaysTheClearBonusAndSavesTheFloor()
        {
            using var game = new TestGame();
            var dir = StartRun(game);
            Assert.Equal(1, dir.Floor);
            Assert.Equal(FloorModifier.Standard, dir.Modifier);
            Assert.Equal(3, dir.LiftNeeded);
            Assert.Contains("crack 3 terminals to open the LIFT", game.Ui());
            // A seeded floor is expected to build at least nine rooms.
            Assert.True(dir.RoomCount >= 9);

            // Takes three active difficulty-1 stations. Because && binds tighter than ||, a
            // station qualifies either with a puzzle class that resolves, or with no puzzle class
            // and an enum type other than WifiHack, Probe or BurgerSwap.
            var stations = Object.FindObjectsByType<MinigameStation>(FindObjectsSortMode.None)
                .Where(s => s.gameObject.activeInHierarchy && s.difficulty == 1 && MinigameStation.PuzzleType(s.puzzleClass) != null
                    || s.gameObject.activeInHierarchy && s.difficulty == 1 && string.IsNullOrEmpty(s.puzzleClass) && s.type != MinigameType.WifiHack
                        && s.type != MinigameType.Probe && s.type != MinigameType.BurgerSwap)
                .Take(3).ToList();
            Assert.Equal(3, stations.Count);
            foreach (var s in stations)
            {
                // Places the player 1.5 m in front of the station, facing yaw 0, so the station is
                // in reach.
                PlayerController.Instance.Teleport(s.transform.position + s.transform.forward * 1.5f, 0f);
                game.Use(s);
                var puzzle = (PuzzleGame)MinigameBase.Active;
                s.StartCoroutine(puzzle.SolveForTest());
                game.WaitUntil(() => s.IsSolved && !MinigameBase.Active, 6000);
            }
            // Three terminals give 900, which is 300 apiece.
            Assert.Equal(900, dir.Score);
            Assert.Equal(3, dir.Puzzles);
            Assert.True(dir.LiftOpen);
            game.WaitUntil(() => game.Ui().Contains("LIFT OPEN: get the whole crew onto it (floor 2 awaits)"), 120);

            var pc = PlayerController.Instance;
            // Standing on the lift with the only player aboard counts as the whole crew being on
            // it.
            pc.Teleport(dir.LiftPosition + Vector3.up * 0.1f, 0f);
            game.WaitUntil(() => dir.Floor == 2, 600);
            // The floor-1 clear bonus adds 500 (1 × 500 for a solo crew), so 900 becomes 1400.
            Assert.Equal(1400, dir.Score);
            Assert.Equal(3, dir.LiftNeeded);
            Assert.NotEqual(FloorModifier.Standard, dir.Modifier);
            Assert.False(dir.LiftOpen);
            // The best floor is written to the save after the floor changes, so the test waits for
            // it.
            game.WaitUntil(() => game.Game.Save.endlessBestFloor == 2, 600);
        }

        [Theory]
        [InlineData(3, 4)]
        [InlineData(30, 6)]
        public void LiftNeedsMoreTerminalsEveryTwoFloorsUpToSix(int floor, int needed)
        {
            // Floor 1 needs 3 (per the fact above) and floor 3 needs 4. Floor 30 is capped at 6.
            Assert.Equal(needed, EndlessFloors.LiftRequirement(floor));
        }

        [Fact]
        public void FloorOneIsStandardAndLaterFloorsRollEveryOtherModifier()
        {
            Assert.Equal(FloorModifier.Standard, EndlessFloors.ModifierFor(1, 5));
            // Seeds 0 to 11 on floor 2 yield all six special modifiers and never Standard.
            var rolled = Enumerable.Range(0, 12).Select(seed => EndlessFloors.ModifierFor(2, seed)).Distinct().OrderBy(m => m).ToArray();
            Assert.Equal(new[] { FloorModifier.GoldRush, FloorModifier.LightsOut, FloorModifier.HotPursuit,
                FloorModifier.Stampede, FloorModifier.Lockdown, FloorModifier.Blitz }, rolled);
            Assert.Equal("GOLD RUSH", EndlessFloors.Name(FloorModifier.GoldRush));
            Assert.Equal("STANDARD", EndlessFloors.Name(FloorModifier.Standard));
        }

        [Theory]
        [InlineData(3, 1, 1500)]
        [InlineData(4, 5, 4000)]
        public void ClearBonusIsFiveHundredPerFloorPlusAQuarterPerExtraCrewmate(int floor, int players, int bonus)
        {
            // Floor 3 solo gives 3 × 500 = 1500. Floor 4 with five players gives 2000 plus 25% for
            // each of the 4 extra crewmates, which doubles it to 4000.
            Assert.Equal(bonus, EndlessFloors.ClearBonus(floor, players));
        }

        [Fact]
        public void MilestonesPayOncePerSaveWithTheirSkins()
        {
            var save = SaveSystem.CreateNew();
            int credits = save.credits;
            // Jumping straight to floor 6 pays the floor 5 milestone. Credits rise by 15,000 in
            // all, and the skin is granted.
            Assert.Equal("FLOOR 5 MILESTONE: +10,000 credits + the exclusive \"Deep Dive\" skin!", EndlessFloors.ReachFloor(save, 6));
            Assert.Equal(credits + 15000, save.credits);
            Assert.Equal(6, save.endlessBestFloor);
            Assert.Contains(AlienGame.Net.Cosmetics.SkinId("Deep Dive"), save.ownedCosmetics);
            // A lower floor returns null. Floor 7 also returns null but raises the best floor, and
            // credits stay unchanged.
            Assert.Null(EndlessFloors.ReachFloor(save, 5));
            Assert.Null(EndlessFloors.ReachFloor(save, 7));
            Assert.Equal(credits + 15000, save.credits);
            Assert.Equal(7, save.endlessBestFloor);
        }

        [Fact]
        public void PerkOfferIsThreeDistinctCardsStablePerFloorAndClient()
        {
            // The arguments are a seed and a client id. The same pair gives the same three
            // distinct ids, and at least one of clients 1 to 8 gets a different set.
            var a = EndlessFloors.Offer(1234, 0).Select(p => p.id).ToArray();
            Assert.Equal(3, a.Distinct().Count());
            Assert.Equal(a, EndlessFloors.Offer(1234, 0).Select(p => p.id).ToArray());
            Assert.Contains(Enumerable.Range(1, 8), c => !EndlessFloors.Offer(1234, (ulong)c).Select(p => p.id).SequenceEqual(a));
        }
    }
}
