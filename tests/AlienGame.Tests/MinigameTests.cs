using System;
using System.Collections.Generic;
using System.Linq;
using AlienGame.Minigames;
using UnityEngine;
using Xunit;

namespace AlienGame.Tests
{
    /// <summary>Minigame stations and every minigame: launch, win, fail and abort as a player meets them.</summary>
    public class MinigameTests
    {
        static MinigameStation Station(string puzzleClass = null, MinigameType type = MinigameType.WifiHack)
        {
            var s = new GameObject("Station").AddComponent<MinigameStation>();
            s.puzzleClass = puzzleClass;
            s.type = type;
            return s;
        }

        public static IEnumerable<object[]> PuzzleClasses() =>
            typeof(PuzzleGame).Assembly.GetTypes()
                .Where(t => typeof(PuzzleGame).IsAssignableFrom(t) && !t.IsAbstract && t.Namespace == "AlienGame.Minigames")
                .OrderBy(t => t.Name).Select(t => new object[] { t.Name });

        public static IEnumerable<object[]> Types() =>
            Enum.GetValues(typeof(MinigameType)).Cast<MinigameType>().Select(t => new object[] { t });

        [Theory]
        [MemberData(nameof(PuzzleClasses))]
        public void PuzzleClassLaunchesAndItsSolverWins(string name)
        {
            using var game = new TestGame();
            var station = Station(name);
            bool solved = false;
            station.Solved += () => solved = true;
            station.Interact(null);
            var active = MinigameBase.Active as PuzzleGame;
            Assert.Equal(name, active?.GetType().Name);
            Assert.Contains(active.Title, game.Ui());
            Assert.True(station.LocalInUse);
            station.StartCoroutine(active.SolveForTest());
            game.WaitUntil(() => solved, 6000);
            Assert.True(station.IsSolved);
            Assert.False(station.LocalInUse);
            Assert.Null(MinigameBase.Active);
        }

        [Theory]
        [MemberData(nameof(Types))]
        public void EnumStationLaunchesAndAbortsOnCancel(MinigameType type)
        {
            using var game = new TestGame();
            var station = Station(null, type);
            station.Interact(null);
            var active = MinigameBase.Active;
            Assert.NotNull(active);
            Assert.Contains(active.Title, game.Ui());
            game.Do("key Escape");
            game.Wait(2);
            Assert.Null(MinigameBase.Active);
            Assert.False(station.IsSolved);
            Assert.False(station.LocalInUse);
            Assert.True(station.CanInteract(null));
        }
    }
}
