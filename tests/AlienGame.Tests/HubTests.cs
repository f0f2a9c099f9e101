/*
 * HubGame wraps a TestGame and chains onto PlayerLoop.SceneBuilder, so every Hub_UFO build also
 * gets a globe with its console, shop and wardrobe terminals, two portals, a trophy room and
 * specimen tubes. By default it also walks in from the title. Each HubTests fact seeds a save
 * through the constructor callback, enters the hub, and checks toasts, UI text, save state or the
 * placed objects. The dressing runs on every Hub_UFO build, so a return to the hub is dressed
 * again. Objects are located by type with Find.
 */
using System;
using System.Linq;
using AlienGame.Core;
using AlienGame.Hub;
using AlienGame.Player;
using AlienGame.Save;
using AlienGame.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Xunit;

namespace AlienGame.Tests
{
    /// <summary>
    /// Starts a game and beams into the hub, with the scene-placed hub objects (globe, console, terminals,
    /// portals, trophy room, tubes) that the Hub_UFO scene would hold and the host does not build.
    /// </summary>
    public sealed class HubGame : IDisposable
    {
        public readonly TestGame Game;

        /// <summary>
        /// The seed callback edits the save the game starts with. Passing enter: false lets a test
        /// report a mission result before arrival.
        /// </summary>
        public HubGame(Action<SaveData> seed = null, bool enter = true)
        {
            Game = new TestGame(seed);
            // The previous builder runs first, so the normal hub scene exists before Dress adds to
            // it.
            var build = PlayerLoop.SceneBuilder;
            PlayerLoop.SceneBuilder = scene =>
            {
                build(scene);
                if (scene == "Hub_UFO") Dress();
            };
            if (enter) Enter();
        }

        /// <summary>Presses BEGIN/CONTINUE on the title and waits for the hub's player.</summary>
        public void Enter()
        {
            Game.Do("click INVASION");
            // Waits until the scene is Hub_UFO, the player and HUD exist, and no transition is
            // running.
            Game.WaitUntil(() => Game.Scene() == "Hub_UFO" && PlayerController.Instance && PlayerHUD.Instance && !Game.Game.IsTransitioning);
            Game.Wait(2);
        }

        static void Dress()
        {
            // The globe sits behind the origin at z = -4.6. Its sphere child is the rotating
            // globe, and ViewPoint is where the camera is placed.
            var globeMap = new GameObject("GlobeMap").AddComponent<GlobeMap>();
            globeMap.transform.position = new Vector3(0f, 1.2f, -4.6f);
            var sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            sphere.transform.SetParent(globeMap.transform, false);
            globeMap.globe = sphere.transform;
            globeMap.viewPoint = new GameObject("ViewPoint").transform;
            globeMap.viewPoint.position = new Vector3(0f, 1.6f, -3f);
            // Links the hub controller to this globe, as the scene's own reference would.
            UnityEngine.Object.FindObjectOfType<HubController>().globeMap = globeMap;
            // The console stands 5 m ahead of the origin, which the walking test relies on.
            Placed<GlobeConsole>(new Vector3(0f, 0.8f, 5f), new Vector3(1f, 1.6f, 0.6f)).map = globeMap;
            Placed<ShopTerminal>(new Vector3(-2f, 0.8f, 0f), new Vector3(0.6f, 1.6f, 0.6f));
            Placed<WardrobeTerminal>(new Vector3(2f, 0.8f, 0f), new Vector3(0.6f, 1.6f, 0.6f));
            Placed<MoonPortal>(new Vector3(-1.5f, 1f, -1.5f), new Vector3(1f, 2f, 0.2f));
            // The pod's TextMesh receives the LOCKED or BEST text that the Infinite Mode test
            // reads.
            Placed<EndlessPortal>(new Vector3(1.5f, 1f, -1.5f), new Vector3(1f, 2f, 0.2f)).bestLabel = new GameObject("Best").AddComponent<TextMesh>();
            new GameObject("TrophyRoom").AddComponent<TrophyRoom>().counter = new GameObject("Counter").AddComponent<TextMesh>();
            var tubes = new GameObject("SpecimenDisplay");
            // The three tubes exist before SpecimenDisplay is added, because AddComponent on an
            // active object runs Awake immediately.
            for (int i = 0; i < 3; i++) new GameObject("Tube" + i).transform.SetParent(tubes.transform, false);
            tubes.AddComponent<SpecimenDisplay>();
        }

        /// <summary>A box of the size at the position, with the component, as the scene holds it.</summary>
        static T Placed<T>(Vector3 position, Vector3 size) where T : Component
        {
            // CreatePrimitive adds a BoxCollider, so localScale sizes both the visible box and the
            // area the interactor can hit.
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = typeof(T).Name;
            go.transform.position = position;
            go.transform.localScale = size;
            return go.AddComponent<T>();
        }

        /// <summary>
        /// Returns null when none exists. That is how the locked Moon portal test sees an absent
        /// portal.
        /// </summary>
        public static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectOfType<T>();

        public PlayerInteractor Interactor => PlayerController.Instance.GetComponentInChildren<PlayerInteractor>();

        public string Toast => PlayerHUD.Instance.CurrentToast;

        public void Dispose() => Game.Dispose();
    }

    /// <summary>Hub arrival, globe, unlock reveal, portals, trophy room, displays and pause menu.</summary>
    public class HubTests
    {
        /// <summary>
        /// Marks a mission record as completed with a best score, 5000 unless given.
        /// </summary>
        static void Complete(SaveData s, string id, int score = 5000)
        {
            var r = s.GetRecord(id, true);
            r.completed = true;
            r.bestScore = score;
        }

        [Fact]
        public void ArrivalAfterAWinWelcomesBackThenShowsTheUnlockToast()
        {
            // Enters only after the result is reported, so the welcome toast carries the credits,
            // shown with a thousands separator.
            using var hub = new HubGame(s => { s.seenTutorial = true; Complete(s, "m01_suburb", 8000); }, enter: false);
            var gm = hub.Game.Game;
            gm.ReportMissionResult(new Missions.MissionResult { missionId = "m01_suburb", success = true, score = 4321, timeSeconds = 90 });
            hub.Enter();
            Assert.Equal("Welcome back! +4,321 Xeno Credits. Spend them at the Gadget Shop or the Wardrobe.", hub.Toast);
            Assert.Contains("Try on outfits at the Wardrobe", hub.Game.Ui());

            // A first Detroit clear leaves an unlock toast for the next visit, shown once.
            gm.ReportMissionResult(new Missions.MissionResult { missionId = "m01b_detroit", success = true, score = 3000, timeSeconds = 90 });
            // Reporting a first Detroit clear and returning should show the Infinite Mode toast
            // once. The pending toast is empty afterwards.
            gm.ReturnToHub();
            hub.Game.WaitUntil(() => hub.Game.Scene() == "Hub_UFO" && PlayerHUD.Instance && hub.Toast != null && hub.Toast.StartsWith("INFINITE MODE UNLOCKED"));
            Assert.Null(gm.PendingHubToast);
        }

        [Fact]
        public void GlobeConsoleOpensMapAndBeamDownLoadsTheSuburb()
        {
            using var hub = new HubGame();
            // The console stands 5 m ahead: walk up until it is in reach, then press E.
            InputSystem.QueueStateEvent(Keyboard.current, new KeyboardState(Key.W));
            hub.Game.WaitUntil(() => hub.Interactor.Current is GlobeConsole, 300);
            InputSystem.QueueStateEvent(Keyboard.current, new KeyboardState());
            hub.Game.Do("key E");
            hub.Game.Wait(2);
            string ui = hub.Game.Ui();
            Assert.Contains("INVASION MAP", ui);
            // With no progress, Deep Space appears as locked and Deeper Space does not appear at
            // all.
            Assert.Contains("[DEEP SPACE (LOCKED)]", ui);
            Assert.DoesNotContain("DEEPER SPACE", ui);
            Assert.Contains("1. Welcome Wagon", ui);
            // The tutorial flag may be set in the saved file or in the running game's save.
            Assert.True(SaveSystem.Load().seenTutorial || hub.Game.Game.Save.seenTutorial);
            hub.Game.Do("click BEAM DOWN");
            hub.Game.WaitUntil(() => hub.Game.Scene() == "Mission01_Suburb");
        }

        [Fact]
        public void GlobeSectionsPinsAndLaunchLabelFollowProgress()
        {
            // With m01, m10b and m16b done, Earth still has m02 open. Both space sections show as
            // available.
            using var hub = new HubGame(s => { Complete(s, "m01_suburb"); Complete(s, "m10b_paris"); Complete(s, "m16b_mower"); });
            var map = HubGame.Find<GlobeMap>();
            map.Open(PlayerController.Instance.mainCamera);
            hub.Game.Wait(1);
            string ui = hub.Game.Ui();
            // Earth has m02 left, so the map opens there; m01 is done and replayable.
            Assert.Contains("Earth conquered: 10%", ui);
            Assert.Contains("2. Block Party Crasher", ui);
            Assert.Contains("[BEAM DOWN]", ui);
            Assert.Contains("[DEEP SPACE]", ui);
            Assert.Contains("[DEEPER SPACE]", ui);
            // Moves the selection to the next pin, which is locked, so the launch button reads as
            // off.
            map.QASelectNext();
            hub.Game.Wait(1);
            Assert.Contains("[LOCKED] (off)", hub.Game.Ui());
            hub.Game.Do("click DEEP SPACE");
            Assert.Equal(1, map.Section);
            Assert.Contains("Deep Space conquered:", hub.Game.Ui());
            hub.Game.Do("click DEEPER SPACE");
            Assert.Equal(2, map.Section);
            hub.Game.Do("click BACK");
            Assert.False(map.IsOpen);
        }

        [Fact]
        public void DeepSpaceStaysLockedBeforeParis()
        {
            using var hub = new HubGame();
            var map = HubGame.Find<GlobeMap>();
            map.Open(PlayerController.Instance.mainCamera);
            // Moving to section 1 is refused before 10B is beaten, so the map stays on section 0.
            map.SetSection(1);
            hub.Game.Wait(1);
            Assert.Equal(0, map.Section);
            string ui = hub.Game.Ui();
            Assert.Contains("Beat secret mission 10B", ui);
            Assert.Contains("[LOCKED] (off)", ui);
        }

        [Fact]
        public void UnlockRevealOpensTheGlobeByItselfAndClearsThePendingPin()
        {
            using var hub = new HubGame(s => { s.seenTutorial = true; Complete(s, "m01_suburb"); s.pendingUnlockReveal = "m02_blockparty"; });
            var map = HubGame.Find<GlobeMap>();
            hub.Game.WaitUntil(() => map.IsOpen, 150);
            // Once the reveal has run, the running save clears the field to null, while the
            // reloaded save file holds an empty string.
            hub.Game.WaitUntil(() => hub.Game.Game.Save.pendingUnlockReveal == null, 400);
            Assert.Equal("", SaveSystem.Load().pendingUnlockReveal);
            string ui = hub.Game.Ui();
            Assert.Contains("2. Block Party Crasher", ui);
            Assert.Contains("[BEAM DOWN]", ui);
        }

        [Fact]
        public void MoonPortalOpensAfterTheSummitTeasesAndLaunchesTheMoon()
        {
            // The inner using disposes the locked game before the unlocked one starts.
            using (var locked = new HubGame())
                Assert.False(HubGame.Find<MoonPortal>(), "portal hidden before m10");
            using var hub = new HubGame(s => { s.seenTutorial = true; Complete(s, "m10_summit"); });
            var portal = HubGame.Find<MoonPortal>();
            // Completing the summit makes the portal appear with a teaser toast; using the portal
            // loads the Moon mission.
            hub.Game.WaitUntil(() => hub.Toast != null && hub.Toast.Contains("dark side of the Moon"), 300);
            hub.Game.Use(portal);
            hub.Game.WaitUntil(() => hub.Game.Scene() == "Mission11_Moon");
        }

        [Fact]
        public void InfiniteModePodIsDarkUntilDetroitThenShowsBestAndLaunches()
        {
            // Without Detroit, the pod's label reads LOCKED and it refuses interaction.
            using (var locked = new HubGame())
            {
                var pod = HubGame.Find<EndlessPortal>();
                Assert.Equal("LOCKED", pod.bestLabel.text);
                Assert.False(pod.CanInteract(locked.Interactor));
            }
            using var hub = new HubGame(s => { Complete(s, "m01b_detroit"); Complete(s, "m12_endless", 12345); s.endlessBestFloor = 4; });
            var portal = HubGame.Find<EndlessPortal>();
            // The label joins the best score, shown with a separator, and the best floor.
            Assert.Equal("BEST: 12,345  -  FLOOR 4", portal.bestLabel.text);
            hub.Game.Use(portal);
            hub.Game.WaitUntil(() => hub.Game.Scene() == "Mission12_Endless");
        }

        [Fact]
        public void TrophyRoomCountsAndPlacesEveryTrophy()
        {
            using (var empty = new HubGame())
                Assert.StartsWith("NO TROPHIES YET", HubGame.Find<TrophyRoom>().counter.text);
            using var hub = new HubGame(s =>
            {
                s.trophies.Add(new TrophyEntry { id = "garden_gnome", name = "Garden Gnome", mission = "Welcome Wagon" });
                s.trophies.Add(new TrophyEntry { id = "donut", name = "Donut" });
            });
            var room = HubGame.Find<TrophyRoom>();
            Assert.Equal("2 TROPHIES COLLECTED", room.counter.text);
            // Includes inactive children and counts only objects named Trophy_.
            var plinths = room.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith("Trophy_")).ToList();
            Assert.Equal(2, plinths.Count);
            // The two walls take alternate trophies.
            Assert.True(plinths[0].localPosition.x < 0 && plinths[1].localPosition.x > 0);

            // Recording is once per id and names the mission of the active scene (none in the hub).
            Trophies.Record("donut", "Donut");
            Trophies.Record("mownarch_9000", "MOWNARCH 9000");
            var saved = SaveSystem.Load().trophies;
            Assert.Equal(new[] { "garden_gnome", "donut", "mownarch_9000" }, saved.Select(t => t.id).ToArray());
            Assert.Equal("", saved[2].mission);
        }

        [Fact]
        public void SpecimenTubesFillOnlyAfterTheSuburb()
        {
            // Before the suburb is cleared, the first tube is empty. Afterwards, each of the three
            // tubes holds one child.
            using (var before = new HubGame())
                Assert.Equal(0, HubGame.Find<SpecimenDisplay>().transform.Find("Tube0").childCount);
            using var hub = new HubGame(s => Complete(s, "m01_suburb"));
            var display = HubGame.Find<SpecimenDisplay>();
            for (int i = 0; i < 3; i++) Assert.Equal(1, display.transform.Find("Tube" + i).childCount);
        }

        [Fact]
        public void PauseMenuFreezesSoloPlayAndResumes()
        {
            using var hub = new HubGame();
            // In solo play Escape pauses the game: timeScale becomes 0 and audio pauses. The hub
            // menu has no crew or restart entries.
            hub.Game.Do("key Escape");
            Assert.True(PauseMenu.IsPaused);
            Assert.Equal(0f, Time.timeScale);
            Assert.True(AudioListener.pause);
            string ui = hub.Game.Ui();
            foreach (var label in new[] { "PAUSED", "[RESUME]", "[FRIENDS & INVITES]", "[SETTINGS]", "[MAIN MENU]" }) Assert.Contains(label, ui);
            Assert.DoesNotContain("CREW", ui);
            Assert.DoesNotContain("RESTART MISSION", ui);

            // Settings replaces the pause list. Escape from settings returns to the pause menu,
            // and the game stays paused.
            hub.Game.Do("click SETTINGS");
            Assert.DoesNotContain("[RESUME]", hub.Game.Ui());
            hub.Game.Do("key Escape");
            Assert.True(PauseMenu.IsPaused);

            hub.Game.Do("click RESUME");
            Assert.False(PauseMenu.IsPaused);
            Assert.Equal(1f, Time.timeScale);
            Assert.False(AudioListener.pause);

            hub.Game.Do("key Escape");
            // Leaving to the title resets timeScale to 1.
            hub.Game.Do("click MAIN MENU");
            hub.Game.WaitUntil(() => hub.Game.Scene() == "Title");
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void CoopLobbyCardShowsWhileTheMouseIsFreeAndPauseKeepsTheGameRunning()
        {
            using var game = new TestGame();
            game.Do("click MULTIPLAYER");
            game.Do("click HOST ON LAN");
            game.WaitUntil(() => game.Scene() == "Hub_UFO" && PlayerHUD.Instance && !game.Game.IsTransitioning);
            var lobby = GameObject.Find("LobbyCanvas").GetComponent<Canvas>();
            Assert.False(lobby.enabled);
            // While hosting co-op, Escape shows the lobby card instead of freezing time or audio.
            // With only the host present, the crew count reads 1/5.
            game.Do("key Escape");
            Assert.True(lobby.enabled);
            Assert.Equal(1f, Time.timeScale);
            Assert.False(AudioListener.pause);
            string ui = game.Ui();
            Assert.Contains("LAN ADDRESS", ui);
            Assert.Contains("CREW 1/5", ui);
            Assert.Contains("(host)  (you)", ui);
            Assert.Contains("[CREW  (MUTE / KICK / ADD FRIEND)]", ui);
            Assert.Contains("[END CO-OP SESSION]", ui);
            game.Do("click RESUME");
            Assert.False(lobby.enabled);
        }
    }
}
