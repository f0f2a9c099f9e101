/*
 * Exercises MinigameStation and every minigame through a TestGame. Each concrete PuzzleGame class
 * found by reflection is launched and beaten by its own solver. Each MinigameType is launched and
 * cancelled with Escape. MATH LOCK is played as a player would, by reading the on-screen equation
 * and pressing answer buttons. The helpers build a bare station, press a button by its label and
 * work out the lock's answer. MinigameBase.Active is the one open game that the checks inspect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlienGame.Minigames;
using AlienGame.Player;
using AlienGame.Stealth;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace AlienGame.Tests
{
    /// <summary>Minigame stations and every minigame: launch, win, fail and abort as a player meets them.</summary>
    public class MinigameTests
    {
        /// <summary>
        /// Builds a bare station. A null puzzleClass makes the station launch the game for its enum
        /// type.
        /// </summary>
        static MinigameStation Station(string puzzleClass = null, MinigameType type = MinigameType.WifiHack)
        {
            var s = new GameObject("Station").AddComponent<MinigameStation>();
            s.puzzleClass = puzzleClass;
            s.type = type;
            return s;
        }

        /// <summary>Presses the open minigame's button whose label reads exactly this text.</summary>
        static void Press(string label)
        {
            // Compares the exact text of each button's first Text child. First throws if no button
            // matches.
            var b = MinigameBase.Active.GetComponentsInChildren<Button>().First(x => x.GetComponentInChildren<Text>().text == label);
            b.onClick.Invoke();
        }

        /// <summary>The missing number of the MATH LOCK equation on screen, worked out as a player would.</summary>
        static int MathLockAnswer()
        {
            // The unknown is the token wrapped in a colour tag. It is replaced by a plain "?" and
            // the text is split on spaces into a, op, b, a skipped fourth token, and r.
            string eq = MinigameBase.Active.GetComponentsInChildren<Text>().Select(t => t.text).First(t => t.Contains("?</color>"));
            var p = eq.Replace("<color=#FFD040>?</color>", "?").Split(' ');
            string a = p[0], op = p[1], b = p[2], r = p[4];
            // These parse only when called, so the "?" token is never parsed.
            int A() => int.Parse(a);
            int B() => int.Parse(b);
            int R() => int.Parse(r);
            // When the result is unknown, it is computed directly: for example, "12 − 5 = ?" gives
            // 7. The minus is the Unicode sign, not a hyphen, and division is the leftover case.
            if (r == "?") return op == "+" ? A() + B() : op == "−" ? A() - B() : op == "×" ? A() * B() : A() / B();
            // When the left operand is unknown, the operation is inverted: for example, "? × 4 =
            // 20" gives 20 / 4 = 5.
            if (a == "?") return op == "+" ? R() - B() : op == "−" ? R() + B() : op == "×" ? R() / B() : R() * B();
            // When the right operand is unknown, minus and divide keep A on the left: "9 − ? = 4"
            // gives 5, and "21 ÷ ? = 7" gives 3.
            return op == "+" ? R() - A() : op == "−" ? A() - R() : op == "×" ? R() / A() : A() / R();
        }

        /// <summary>
        /// Takes concrete PuzzleGame types in the minigame namespace, sorted by name so the theory
        /// cases keep a stable order. Each case is the type name, as puzzleClass expects.
        /// </summary>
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
            // Launches with no interactor, so no player is involved.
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
            // Escape aborts the game. Afterwards the station is neither solved nor in use, and it
            // accepts interaction again.
            game.Do("key Escape");
            game.Wait(2);
            Assert.Null(MinigameBase.Active);
            Assert.False(station.IsSolved);
            Assert.False(station.LocalInUse);
            Assert.True(station.CanInteract(null));
        }

        [Fact]
        public void HubStationSeatsPlayerAndWinGivesGreenLightToastMedpackAndSolvedVisuals()
        {
            using var game = new TestGame();
            game.Do("click BEGIN");
            game.WaitUntil(() => game.Scene() == "Hub_UFO" && PlayerController.Instance);
            game.Wait(30);
            var pc = PlayerController.Instance;
            // The player takes 50 damage so the +25 medpack shows in health.
            var health = pc.gameObject.AddComponent<PlayerHealth>();
            health.Revive();
            health.Damage(50f);
            float hurt = health.Current;
            var station = Station("QuickMathLock");
            station.seatPoint = new GameObject("Seat").transform;
            station.seatPoint.position = new Vector3(2f, 0f, 3f);
            station.statusLight = new GameObject("Light").AddComponent<Light>();
            station.titleOverride = "CRACK THE HUB LOCK";
                        station.showOnSolve = new[] { new GameObject("Platter") };
            station.showOnSolve[0].SetActive(false);
            station.hideOnSolve = new[] { new GameObject("Cover") };
            station.transform.position = new Vector3(0f, 0.8f, 2f);
            // Adds a collider so the player can reach and use the station.
            station.gameObject.AddComponent<BoxCollider>();
            game.Use(station);
            Assert.True(pc.Seated);
            // The player is moved to the seat's x of 2, checked to one decimal place.
            Assert.Equal(2f, pc.transform.position.x, 1);
            Assert.Contains("CRACK THE HUB LOCK", game.Ui());
            Assert.Equal("Another alien is using this...", station.GetPrompt(null));
            // While one game is open, a second station of the same kind refuses interaction.
            Assert.False(Station("QuickMathLock").CanInteract(null));
            // Each of the three rounds reads a fresh equation before pressing the answer.
            for (int i = 0; i < 3; i++) { Press(MathLockAnswer().ToString()); game.Wait(1); }
            game.WaitUntil(() => station.IsSolved, 120);
            game.Wait(2);
            Assert.False(pc.Seated);
            Assert.True(station.statusLight.color.g > 0.9f);
            Assert.True(station.showOnSolve[0].activeSelf);
            Assert.False(station.hideOnSolve[0].activeSelf);
            Assert.Equal(hurt + 25f, health.Current, 0);
            Assert.Contains("Puzzle medpack: +25 health", game.Ui());
            // Once solved, the station offers no prompt and accepts no interaction.
            Assert.Null(station.GetPrompt(null));
            Assert.False(station.CanInteract(null));
        }

        [Fact]
        public void ThreeWrongMathLockAnswersFailWithAlarmNoiseAndFreeTheStation()
        {
            using var game = new TestGame();
            var station = Station("QuickMathLock");
            bool failed = false;
            var noises = new List<NoiseEvent>();
            station.Failed += () => failed = true;
            Action<NoiseEvent> hear = n => noises.Add(n);
            NoiseSystem.OnNoise += hear;
            try
            {
                station.Interact(null);
                for (int i = 0; i < 3; i++)
                {
                    int right = MathLockAnswer();
                    // Picks the first numeric button whose value differs from the right answer.
                    var wrong = MinigameBase.Active.GetComponentsInChildren<Button>().Select(b => b.GetComponentInChildren<Text>().text)
                        .First(t => int.TryParse(t, out int v) && v != right);
                    Press(wrong);
                    game.Wait(1);
                }
                Assert.Contains("The lock seizes up", game.Ui());
                game.WaitUntil(() => failed, 120);
            }
            finally { NoiseSystem.OnNoise -= hear; }
            Assert.False(station.IsSolved);
            Assert.False(station.LocalInUse);
            // Failing raises an Alarm noise whose radius is the station's failNoise.
            Assert.Contains(noises, n => n.kind == NoiseKind.Alarm && n.radius == station.failNoise);
        }

        [Fact]
        public void TimedGameRunningOutOfTimeFails()
        {
            using var game = new TestGame();
            var station = Station(null, MinigameType.WifiHack);
            bool failed = false;
            station.Failed += () => failed = true;
            station.Interact(null);
            game.Wait(90);
            // Partway through, the countdown text is on screen; once it runs out the station fails
            // and the game closes.
            Assert.Contains("49s", game.Ui());
            game.WaitUntil(() => failed, 3200);
            Assert.Null(MinigameBase.Active);
            Assert.False(station.IsSolved);
        }

        [Fact]
        public void UnknownPuzzleClassFallsBackToTheEnumGameAndOnlyOneGameOpensAtATime()
        {
            using var game = new TestGame();
            // An unknown name, or a name of a type that is not a puzzle class, resolves to null.
            Assert.Null(MinigameStation.PuzzleType("NoSuchGame"));
            Assert.Null(MinigameStation.PuzzleType("MinigameBase"));
            var station = Station("NoSuchGame", MinigameType.LightsOut);
            station.Interact(null);
            // The unknown class falls back to the LightsOut enum game.
            Assert.IsType<LightsOutGame>(MinigameBase.Active);
            var second = Station("QuickMathLock");
            second.Interact(null);
            // The second station does not open while a game is active, and a direct Launch returns
            // null.
            Assert.IsType<LightsOutGame>(MinigameBase.Active);
            Assert.False(second.LocalInUse);
            Assert.Null(MinigameBase.Launch<ProbeGame>(null));
        }
    }
}
