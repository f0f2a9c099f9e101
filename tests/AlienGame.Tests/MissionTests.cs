/*
 * Runs missions end to end and checks UI text, MissionController state and the saved record.
 * Level.Basic or Level.Place installs a scene-builder hook, and Level.Start then walks from the
 * title through the hub into a mission. The hook fills in objectives, items and the extraction
 * zone as the mission scene is built. The hook must be set before Start, because the Level fields
 * and captured locals are only filled when that build happens. Witness layers a phone and a facing
 * NPC onto Basic, so the weapon and police tests share one setup. The scoring test calls Scoring
 * directly, with no game at all.
 */
using System;
using System.Linq;
using AlienGame.AI;
using AlienGame.Missions;
using AlienGame.Player;
using AlienGame.Save;
using AlienGame.Weapons;
using UnityEngine;
using UnityEngine.InputSystem.LowLevel;
using UnityPlayer;
using Xunit;

namespace AlienGame.Tests
{
    /// <summary>A mission scene's own objects, placed by a test the way the level would hold them.</summary>
    sealed class Level
    {
        /// <summary>
        /// Remote and Zone stay null when Basic returns; the builder callback assigns them once
        /// Start loads a mission scene, and again on every later mission load.
        /// </summary>
        public Collectible Remote;
        public ExtractionZone Zone;

        /// <summary>Adds objects to every scene the host builds, after its own root objects.</summary>
        public static void Place(Action<string> extra)
        {
            // Assignment replaces any earlier hook, so only the last Place call takes effect. The
            // extra callback runs after Host.BuildScene for every scene, title and hub included,
            // so callers must filter on the scene themselves.
            UnityEngine.PlayerLoop.SceneBuilder = s => { Host.BuildScene(s); extra(s); };
        }

        /// <summary>
        /// The object is created inactive so that set fills the component's fields before Unity's
        /// Awake and OnEnable run on reactivation; setting them after AddComponent on an active
        /// object would be too late for those callbacks.
        /// </summary>
        public static T Obj<T>(string name, Action<T> set = null) where T : Component
        {
            var go = new GameObject(name);
            go.SetActive(false);
            var c = go.AddComponent<T>();
            set?.Invoke(c);
            go.SetActive(true);
            return c;
        }

        /// <summary>Two primaries (steal the remote, then extraction) and one bonus in a mission scene.</summary>
        public static Level Basic(Action<MissionController> tune = null)
        {
            var level = new Level();
            Place(s =>
            {
                var mc = MissionController.Instance;
                // Skips any scene with no live MissionController or no catalog entry for its name,
                // such as the title or hub, so only a mission scene gets the extras.
                if (!mc || MissionCatalog.GetByScene(s) == null) return;
                level.Zone = Obj<ExtractionZone>("Zone", z => z.transform.position = new Vector3(10, 0, 0));
                mc.extraction = level.Zone;
                // With order 9 it sorts after the steal objective (order 1); the first test
                // expects it hidden until all primaries are done.
                Obj<ExtractObjective>("Extract", o => { o.zone = level.Zone; o.description = "Beam up"; o.order = 9; });
                // Placed 20 m out on +Z; the tests complete it through CollectServer rather than
                // by walking there.
                level.Remote = Obj<Collectible>("Remote", c => { c.itemName = "TV remote"; c.transform.position = new Vector3(0, 0, 20); });
                // It is created before the steal objective, yet the first test expects it listed
                // after; it is never completed here, which gives the "Bonus objectives (0/1)"
                // line.
                Obj<CollectObjective>("Z", o => { o.description = "Bonus: mow"; o.isBonus = true; });
                Obj<CollectObjective>("B", o => { o.item = level.Remote; o.description = "Steal the TV remote"; o.order = 1; });
                // Runs after the defaults, so a test can add objects or change controller fields
                // on top of the basic level.
                tune?.Invoke(mc);
            });
            return level;
        }

        /// <summary>Goes from the title through the hub (solo host) into a mission and past its intro.</summary>
        public static void Start(TestGame game, string id, bool viaHub = true)
        {
            // Pass viaHub false when the game already sits in the hub, for example after
            // ReturnToHub.
            if (viaHub)
            {
                game.Do("click INVASION");
                // Waits for the transition to finish so StartMission is not issued while the hub
                // is still loading.
                game.WaitUntil(() => game.Scene() == "Hub_UFO" && !game.Game.IsTransitioning);
            }
            var m = MissionCatalog.Get(id);
            game.Game.StartMission(m);
            game.WaitUntil(() => game.Scene() == m.sceneName && !game.Game.IsTransitioning);
        }

        /// <summary>
        /// ElapsedTime stays at 0 while the intro shows, as the first test asserts, so the first
        /// positive value means play has begun.
        /// </summary>
        public static void PastIntro(TestGame game) => game.WaitUntil(() => MissionController.Instance.ElapsedTime > 0f);

        public void Extract(TestGame game)
        {
            // Teleports the player onto the zone and waits for either results button; CLAIM EARTH
            // replaces RETURN TO MOTHERSHIP after the summit mission.
            PlayerController.Instance.transform.position = Zone.transform.position;
            game.WaitUntil(() => game.Ui().Contains("[RETURN TO MOTHERSHIP]") || game.Ui().Contains("[CLAIM EARTH]"));
        }
    }

    /// <summary>Mission start, stealth and police, objectives, extraction, results and fail.</summary>
    public class MissionTests
    {
        [Fact]
        public void MissionRunsFromIntroThroughExtractionToResults()
        {
            using var game = new TestGame();
            var level = Level.Basic();
            Level.Start(game, "m01_suburb");
            string ui = game.Ui();
            Assert.Contains("MISSION 1", ui);
            Assert.Contains("WELCOME WAGON", ui);
            var mc = MissionController.Instance;
            Assert.Equal(0f, mc.ElapsedTime);
            // 240 frames is 4 s at the 60 frames per second the other waits assume. ElapsedTime
            // ends between 0.1 and 3 s, so the intro held the clock for at least one of those
            // seconds.
            game.Wait(240);
            Assert.InRange(mc.ElapsedTime, 0.1f, 3f);
            ui = game.Ui();
            int steal = ui.IndexOf("Steal the TV remote"), bonus = ui.IndexOf("Bonus: mow");
            Assert.True(steal >= 0 && bonus > steal, ui);
            Assert.DoesNotContain("Beam up", ui);

            // A null collector completes the item server-side without a player reaching it.
            level.Remote.CollectServer(null);
            game.Wait(2);
            ui = game.Ui();
            Assert.Contains("All objectives complete! Get to the beam-up point!", ui);
            Assert.Contains("Beam up", ui);
            // The zone only turns active once every primary objective is done.
            Assert.True(level.Zone.Active);

            level.Extract(game);
            ui = game.Ui();
            Assert.Contains("MISSION COMPLETE", ui);
            Assert.Contains("Objectives completed (2)", ui);
            Assert.Contains("Bonus objectives (0/1)", ui);
            Assert.Contains("Stealth: GHOST (never spotted)", ui);
            // With create set to false, GetRecord returns null for a mission never won; the fail
            // test relies on that.
            var rec = SaveSystem.Load().GetRecord("m01_suburb", false);
            Assert.True(rec.completed);
            Assert.Equal(game.Game.LastResult.score, rec.bestScore);
            Assert.Contains(rec.bestScore.ToString("N0"), ui);
            // The rank letter stands on its own line directly above the RANK label in the results
            // text.
            Assert.Contains("\n" + Scoring.RankFor(rec.bestScore) + "\nRANK\n", ui);
            // The fresh save starts at zero credits, so one win pays exactly its score.
            Assert.Equal(rec.bestScore, SaveSystem.Load().credits);
            // Winning m01 queues the reveal of the next mission for the hub.
            Assert.Equal("m02_blockparty", SaveSystem.Load().pendingUnlockReveal);

            game.Do("click RETURN TO MOTHERSHIP");
            game.WaitUntil(() => game.Scene() == "Hub_UFO");
        }

        /// <summary>Starts m01 with Gary facing the player 4 m away and a phone behind him; police come 8 s after a call.</summary>
        static NPCBrain Witness(TestGame game)
        {
            // Assigned inside the builder callback, so it is only non-null after Start has loaded
            // the mission scene.
            NPCBrain witness = null;
            var level = Level.Basic(mc =>
            {
                // An 8 s response; the memory-wipe test waits 8 s plus 30 frames to prove the
                // police never arrive.
                mc.GetComponent<AlertManager>().policeResponseSeconds = 8f;
                Level.Obj<PhoneSpot>("Phone", p => p.transform.position = new Vector3(0, 0, 6));
                witness = Level.Obj<NPCBrain>("Gary", b =>
                {
                    b.displayName = "Gary";
                    b.transform.position = new Vector3(0, 0, 4);
                    // A 180° turn about Y makes him face back along -Z, toward the origin.
                    b.transform.rotation = Quaternion.Euler(0, 180, 0);
                    // The NPC layer and a 1.8 m capsule give him a body for aiming and the
                    // weapons' hit checks to find.
                    b.gameObject.layer = AlienGame.Core.Layers.NPC;
                    var body = b.gameObject.AddComponent<CapsuleCollider>();
                    body.center = new Vector3(0, 0.9f, 0);
                    body.height = 1.8f;
                });
            });
            Level.Start(game, "m01_suburb");
            return witness;
        }

        [Fact]
        public void StunRayFiredAtTheWitnessKnocksHimOut()
        {
            using var game = new TestGame();
            var gary = Witness(game);
            Level.PastIntro(game);
            // Digit2 selects the stun ray; one held frame then one released frame is a single
            // shot.
            game.Do("key Digit2");
            game.Mouse(1, MouseButton.Left);
            game.Mouse(1);
            Assert.Equal(BrainState.Stunned, gary.State);
            Assert.Equal(1, MissionController.Instance.StunsUsed);
        }

        [Fact]
        public void WitnessStunnedWhileFallingFromTheBeamStillFalls()
        {
            using var game = new TestGame();
            var gary = Witness(game);
            Level.PastIntro(game);
            gary.BeginBeam();
            // Ticks the beam toward y=6 for 120 frames, each step 1/60 s, so he is lifted well
            // above 3 m before release.
            for (int i = 0; i < 120; i++) { gary.BeamTick(new Vector3(0, 6f, 4), 1f / 60f); game.Wait(1); }
            float high = gary.transform.position.y;
            Assert.True(high > 3f);
            gary.EndBeam(Vector3.zero);
            game.Wait(1);
            // Stuns him in mid-air one frame after release; within 30 frames he must have dropped
            // more than 1 m.
            gary.Stun(4f, gary.transform.position, Vector3.forward);
            game.Wait(30);
            Assert.True(gary.transform.position.y < high - 1f, "hangs at " + gary.transform.position.y + " in " + gary.State);
        }

        [Fact]
        public void WipingTheCallersMemoryCancelsThePolice()
        {
            using var game = new TestGame();
            var gary = Witness(game);
            // Waits until Gary has spotted the player and phoned, so there is a call for the wipe
            // to cancel.
            game.WaitUntil(() => AlertManager.Instance.PoliceCalled);
            // The hypno ray charges while the fire button stays held on him.
            game.Do("key Digit3");
            game.Aim(gary);
            // Holding fire for 80 frames charges the hypno ray, and the next frame releases it.
            game.Mouse(80, MouseButton.Left);
            game.Mouse(1);
            Assert.True(gary.IsHypnotized);
            gary.WipeMemory();
            Assert.False(AlertManager.Instance.PoliceCalled);
            // 8 s of police response at 60 frames per second, plus a 30-frame margin.
            game.Wait(8 * 60 + 30);
            Assert.False(MissionController.Instance.Ended);
            // The historic flag stays set even though the live call was cancelled.
            Assert.True(AlertManager.Instance.EverCalledPolice);
        }

        [Fact]
        public void TractorBeamLiftsAGnomeAndBeamsItUpAsATrophy()
        {
            using var game = new TestGame();
            Abductable gnome = null;
            Level.Basic(mc =>
            {
                // A primitive cube already carries a collider, so only the Props layer, beam and
                // abduct components are added.
                var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
                go.layer = AlienGame.Core.Layers.Props;
                go.transform.position = new Vector3(0, 0.5f, 3);
                go.AddComponent<BeamableProp>();
                gnome = go.AddComponent<Abductable>();
                gnome.specimenId = "garden_gnome";
                gnome.displayName = "Garden Gnome";
            });
            Level.Start(game, "m01_suburb");
            Level.PastIntro(game);
            // Fire lifts it; right-click while it is held beams it up.
            game.Aim(gnome);
            // Ten frames of fire to grab and lift, then one frame with both buttons down to send
            // it up, then a release frame.
            game.Mouse(10, MouseButton.Left);
            game.Mouse(1, MouseButton.Left, MouseButton.Right);
            game.Mouse(1);
            game.WaitUntil(() => gnome.IsAbducted, 200);
            Assert.False(gnome.gameObject.activeSelf);
            // The trophy records the mission's display name, not its id.
            Assert.Equal("Welcome Wagon", SaveSystem.Load().trophies.Single(t => t.id == "garden_gnome").mission);
        }

        [Fact]
        public void AMeltedDecoyTakesItsHologramAndFreesItsSlot()
        {
            using var game = new TestGame();
            Level.Basic();
            Level.Start(game, "m01_suburb");
            Level.PastIntro(game);
            // Counts relative to the value before spawning, so any decoys that already exist do
            // not break the check.
            int before = DecoyInstance.ActiveCount;
            DecoyInstance.Spawn(new Vector3(0, 0.1f, 4), Vector3.zero, true);
            var projector = GameObject.Find("DecoyProjector");
            game.WaitUntil(() => GameObject.Find("Hologram") != null, 120);
            Assert.Equal(before + 1, DecoyInstance.ActiveCount);
            Disintegrator.Melt(projector);   // what the laser's zap does to it
            // Gives the melt a second to finish and remove the hologram along with the projector.
            game.Wait(60);
            Assert.Null(GameObject.Find("Hologram"));
            Assert.Equal(before, DecoyInstance.ActiveCount);
        }

        [Fact]
        public void WitnessSpotsPlayerCallsPoliceAndMissionFails()
        {
            using var game = new TestGame();
            Witness(game);
            game.WaitUntil(() => AlertManager.Instance.PoliceCalled);
            // One sighting is enough to trigger a phone call.
            Assert.Equal(1, AlertManager.Instance.TimesSpotted);
            game.Wait(5);
            Assert.Contains("POLICE EN ROUTE", game.Ui());
            game.WaitUntil(() => game.Ui().Contains("[RETRY MISSION]"));
            string ui = game.Ui();
            Assert.Contains("MISSION FAILED", ui);
            Assert.Contains("The police showed up!", ui);
            // A failed run writes no mission record at all.
            Assert.Null(SaveSystem.Load().GetRecord("m01_suburb", false));

            game.Do("click RETRY MISSION");
            // Ended being false proves a fresh run started, not just a reload of the failed one.
            game.WaitUntil(() => MissionController.Instance && !MissionController.Instance.Ended && !game.Game.IsTransitioning);
            Assert.Equal("Mission01_Suburb", game.Scene());
        }

        [Fact]
        public void GuidesPointAtTargetsAndExtractionOnlyAfterPrimariesAndHintsFollowTheIntro()
        {
            // Both guide settings are set to true before the game boots.
            using var game = new TestGame(save => save.settings.missionGuides = save.settings.guidesDefaultOff = true);
            var level = Level.Basic(mc => mc.gameObject.AddComponent<TutorialHints>());
            Level.Start(game, "m01_suburb");
            // Tutorial hints stay hidden during the intro and appear once more than a second of
            // mission time has passed.
            Assert.DoesNotContain("Move with", game.Ui());
            game.WaitUntil(() => MissionController.Instance.ElapsedTime > 1f);
            Assert.Contains("Move with <b>[W A S D]</b>", game.Ui());
            // Only the unfinished primary is guided; the bonus and the inactive extraction get no
            // marker.
            Assert.Equal(new[] { "Steal the TV remote" }, MissionGuides.Current.Select(g => g.label));

            level.Remote.CollectServer(null);
            game.Wait(20);
            // After the primaries are done, the only guide points to the extraction zone.
            Assert.Equal(new[] { "BEAM UP HERE" }, MissionGuides.Current.Select(g => g.label));
        }

        [Fact]
        public void PlanetSetsGravityAndASoloKnockOutFailsTheMission()
        {
            using var game = new TestGame();
            AlienGame.Missions.Planets.PlanetEnvironment planet = null;
            Level.Basic(mc => planet = Level.Obj<AlienGame.Missions.Planets.PlanetEnvironment>("Planet", p =>
            {
                p.gravity = -8f;
                p.fallDamage = 100f;
                p.deathMessage = "Lost on Mars.";
            }));
            Level.Start(game, "m11b_mars");
            Assert.Contains("MISSION 11B", game.Ui());
            // Waits until the planet reports Health, then expects its -8 gravity on the player.
            game.WaitUntil(() => planet.Health);
            Assert.Equal(-8f, PlayerController.Instance.gravity);
            // Dropping the player to y=-40 with 100 fall damage knocks out the only player and
            // fails the mission.
            PlayerController.Instance.transform.position = new Vector3(0, -40, 0);
            game.WaitUntil(() => game.Ui().Contains("[RETRY MISSION]"));
            Assert.Contains("Lost on Mars.", game.Ui());
        }

        [Fact]
        public void SummitWinClaimsEarthAndTheFinalePaysItsBonusOnce()
        {
            using var game = new TestGame(save =>
            {
                // Marks the first nine catalog missions completed so the summit can be started.
                foreach (var m in MissionCatalog.All.Take(9)) save.GetRecord(m.id, true).completed = true;
            });
            var level = Level.Basic();
            Level.Start(game, "m10_summit");
            Level.PastIntro(game);
            level.Remote.CollectServer(null);
            level.Extract(game);
            // Credits are read after the summit results have paid out, so the finale bonus is the
            // only further change.
            int credits = game.Game.Save.credits;
            Assert.Contains("DISINTEGRATOR LASER", game.Ui());
            game.Do("click CLAIM EARTH");
            game.WaitUntil(() => game.Scene() == "Finale");
            game.Wait(2);
            Assert.Equal(credits + FinaleDirector.CompletionBonus, SaveSystem.Load().credits);
            Assert.True(SaveSystem.Load().campaignComplete);
            // Reloading the finale must leave credits unchanged, so the bonus is paid only once.
            game.Game.LoadScene("Finale");
            game.WaitUntil(() => !game.Game.IsTransitioning);
            Assert.Equal(credits + FinaleDirector.CompletionBonus, SaveSystem.Load().credits);
        }

        [Fact]
        public void APuckPickedUpInTheNetAndDroppedThereScoresNoSecondGoal()
        {
            using var game = new TestGame();
            AlienGame.Missions.Hockey.PuckGoalObjective goal = null;
            BeamableProp puck = null;
            Level.Place(s =>
            {
                if (!MissionController.Instance || MissionCatalog.GetByScene(s) == null) return;
                var net = new GameObject("Net").transform;
                net.position = new Vector3(0f, 0.5f, 15f);
                var spot = new GameObject("Spot").transform;
                // The Rigidbody is added while the object is still inactive, so BeamableProp has
                // it before its own setup runs.
                puck = Level.Obj<BeamableProp>("Puck", p => { p.gameObject.AddComponent<Rigidbody>(); p.transform.position = new Vector3(0f, 0.5f, 5f); });
                goal = Level.Obj<AlienGame.Missions.Hockey.PuckGoalObjective>("Goals", o =>
                {
                    o.puck = puck.GetComponent<Rigidbody>(); o.puckSpot = spot; o.goalZone = net;
                    o.halfExtents = new Vector3(3f, 3f, 3f); o.required = 3; o.description = "Score";
                });
            });
            Level.Start(game, "m05b_hockey");
            Level.PastIntro(game);
            var rb = puck.GetComponent<Rigidbody>();
            // Both the body and the transform are moved, so the next physics step sees the puck
            // inside the net's 3 m half-extents.
            rb.position = puck.transform.position = new Vector3(0f, 0.5f, 15f);   // a shot lands in the net
            game.WaitUntil(() => goal.Goals == 1);
            puck.BeginBeam();                                                      // picked up before the respot
            game.Wait(150);
            puck.EndBeam(Vector3.zero);                                            // and dropped in the net again
            game.Wait(150);
            // Beaming it up and dropping it back in the same net still leaves one goal.
            Assert.Equal(1, goal.Goals);
        }

        [Fact]
        public void LeavingTheLaunchPadMidRideLeavesTheElevatorUsableNextTime()
        {
            using var game = new TestGame();
            AlienGame.Missions.Launch.GantryElevator panel = null;
            Level.Place(s =>
            {
                if (!MissionController.Instance || MissionCatalog.GetByScene(s) == null) return;
                var bottom = new GameObject("Bottom").transform;
                var top = new GameObject("Top").transform;
                top.position = new Vector3(0f, 30f, 0f);
                var cage = new GameObject("Cage").transform;
                panel = Level.Obj<AlienGame.Missions.Launch.GantryElevator>("Panel", p => { p.cage = cage; p.bottomStop = bottom; p.topStop = top; });
            });
            Level.Start(game, "m07b_launch");
            Level.PastIntro(game);
            // Starts a ride; 30 frames later the panel refuses another until the cage stops.
            panel.Interact(null);
            game.Wait(30);
            Assert.False(panel.CanInteract(null));
            game.Game.ReturnToHub();
            game.WaitUntil(() => game.Scene() == "Hub_UFO" && !game.Game.IsTransitioning);
            // The builder hook runs again on this load, so panel now refers to the fresh elevator
            // in the reloaded scene.
            Level.Start(game, "m07b_launch", viaHub: false);
            Level.PastIntro(game);
            Assert.True(panel.CanInteract(null));
        }

        [Fact]
        public void ScoreAddsItsPartsAndRanksAtTheThresholds()
        {
            var best = Scoring.Compute(3, 1, 2, 100f, 200f, 0, true, 0);
            // 1500 + 750 + 300 + 2000 + 2000 + 400 = 6950, which falls in the A band of 6000–7499.
            Assert.Equal((1500, 750, 300, 2000, 2000, 400), (best.objectivePoints, best.bonusPoints, best.specimenPoints,
                best.speedPoints, best.stealthPoints, best.pacifistPoints));
            Assert.Equal((6950, "A", StealthRating.Ghost), (best.total, best.rank, best.stealth));
            var slow = Scoring.Compute(1, 0, 0, 500f, 200f, 2, false, 1);
            Assert.Equal((0, 900, 0, StealthRating.Sneaky), (slow.speedPoints, slow.stealthPoints, slow.pacifistPoints, slow.stealth));
            var mid = Scoring.Compute(0, 0, 0, 300f, 200f, 1, true, 3);
            // A total of 1330 is below 3000, so the rank is D.
            Assert.Equal((1330, 0, StealthRating.Messy, "D"), (mid.speedPoints, mid.stealthPoints, mid.stealth, mid.rank));
            // Each pair straddles a threshold: 7500 gives S, 6000 gives A, 4500 gives B, 3000
            // gives C, and anything lower gives D.
            Assert.Equal("S,A,A,B,B,C,C,D", string.Join(",",
                new[] { 7500, 7499, 6000, 5999, 4500, 4499, 3000, 2999 }.Select(Scoring.RankFor)));
        }

        [Fact]
        public void LevelsPlainAbductObjectiveCompletesWhenItsTargetIsBeamedUpAndPaysNoSpecimen()
        {
            using var game = new TestGame();
            AlienGame.Weapons.Abductable dog = null;
            AbductObjective objective = null;
            Level.Basic(mc =>
            {
                dog = Level.Obj<AlienGame.Weapons.Abductable>("Dog", a => a.displayName = "Dog");
                objective = Level.Obj<AbductObjective>("A", o => { o.targets.Add(dog); o.description = "Abduct the dog"; });
            });
            Level.Start(game, "m01_suburb");
            Level.PastIntro(game);
            Assert.Contains("Abduct the dog", game.Ui());
            // The controller picks up the objective placed in the scene, even though it was added
            // by the tune callback.
            Assert.Contains(objective, MissionController.Instance.Objectives);
            dog.Abduct();
            game.WaitUntil(() => dog.IsAbducted);
            Assert.True(objective.Completed);
            // Beaming up a plain objective target earns no extra specimen.
            Assert.Equal(0, MissionController.Instance.ExtraSpecimens);
        }
    }
}
