using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlienGame.AI;
using AlienGame.Boss.Mower;
using AlienGame.Minigames;
using AlienGame.Missions;
using AlienGame.Missions.Endless;
using AlienGame.Save;
using AlienGame.Net;
using AlienGame.Player;
using AlienGame.Weapons;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.SceneManagement;

namespace AlienGame.Core
{
    /// <summary>
    /// Plays a run through an ACTUAL mission and records it, with the real player doing
    /// the work through the real input layer: a virtual Gamepad device and a virtual Mouse, both
    /// fed into the Input System every frame. Same code path, same prefabs, same gadgets.
    /// Enabled by "-humanplay [out-dir] [mode] [arg]".
    /// </summary>
    public class HumanPlay : MonoBehaviour
    {
        private const int Fps = 60;
        private string outDir;
        private string frameDir;
        private StreamWriter log;
        private int frame;
        private bool recording;

        private Gamepad pad;
        private Mouse mouse;

        // What the virtual player is doing right now.
        private Vector2 stick;      // left stick, -1..1
        private Vector2 stickGoal;  // what it's easing toward
        private bool jumpHeld;
        private bool interactHeld;
        private bool fireHeld;
        private Vector2 mouseDelta;
        private bool calibrating;
        private Vector3? lookAt;

        // Mouse response, measured live: how much the camera actually turns per unit of mouse
        // delta depends on sensitivity, FOV and screen size, and a guessed calibration leaves
        // the player pointed the wrong way — so the run measures it then.
        private float degPerMouseX = 0.08f;
        private float degPerMouseY = 0.08f;

        // The mouse moves as a damped second-order system: it accelerates toward the aim point,
        // can overshoot, and settles, with a little noise on top.
        private float yawVel;
        private float pitchVel;
        private float noiseSeed;

        // Route-following for a fight whose target is out of sight.
        private float chaseRepath;
        private Vector3 chaseCorner;
        private readonly NavMeshPath chasePath = new();
        private PlayerController pc;

        private IEnumerator RunMode(SaveData save)
        {
            // The value is discarded; only the access matters.
            _ = GameManager.Instance;
            foreach (var c in new[] { "tractor", "stun", "hypno", "laser", "blower" })
                save.UnlockWeapon(c);
            save.equippedHat = "cowboy_hat";
            save.equippedGlasses = "shades";
            save.equippedOutfit = "superhero";
            // Every take that goes through RunMode plays invulnerable.
            PlayerHealth.Invulnerable = true;
            switch (mode)
            {
                case "floors": yield return RunFloorsTake(save); break;
                case "dungeon": yield return RunDungeonTake(save, int.TryParse(modeArg, out var d) ? d : 1); break;
                case "blower": yield return RunBlowerTake(save); break;
                case "haul": yield return RunHaulTake(save); break;
                case "cosmetics": yield return RunCosmeticsTake(save); break;
                default: Log("unknown mode " + mode); break;
            }
            yield return StopRecording();
        }

        IEnumerator StartRecording()
        {
            yield return Calibrate();
            // With captureFramerate set, Time.time and Time.deltaTime advance a fixed 1/60 s per
            // rendered frame however long rendering and the JPG writes take. The saved frames
            // therefore play back at real speed at 60 fps, and every WaitForSeconds is counted in
            // recorded frames: 1.5 s is 90 frames.
            Time.captureFramerate = Fps;
            recording = true;
            StartCoroutine(Capture());
        }

        private IEnumerator StopRecording()
        {
            fireHeld = false;
            stickGoal = Vector2.zero;
            recording = false;
            Time.captureFramerate = 0;
            Log($"done: {frame} frames ({mode} {modeArg})");
            File.WriteAllText(Path.Combine(outDir, "done.txt"), frame.ToString());
            yield return new WaitForSecondsRealtime(0.5f);
            Application.Quit();
        }

        private IEnumerator Launch(MissionInfo m)
        {
            GameManager.Instance.StartMission(m);
            // Each wait has its own timeout (40, 20 and 40 s) and only logs on failure, so pc can
            // still be null after a failed load.
            yield return Until(() => SceneManager.GetActiveScene().name == m.sceneName, 40f);
            yield return Until(() => PlayerController.Instance != null, 20f);
            pc = PlayerController.Instance;
            yield return Until(() => InputFocus.PlayerHasFocus, 40f);
            // Tutorial hints are removed so they don't show during the take.
            var tips = FindObjectsByType<TutorialHints>(FindObjectsSortMode.None);
            foreach (var t in tips) Destroy(t);
            var tipCanvas = GameObject.Find("TutorialCanvas");
            if (tipCanvas != null) Destroy(tipCanvas);
        }

        private List<VideoCrewmate> crew = new();

        private static readonly VideoCrewmate.Look[] CrewLooks =
        {
            new VideoCrewmate.Look { name = "Blorp", hat = "propeller_cap", glasses = "", outfit = "astronaut", skin = 2 },
            new VideoCrewmate.Look { name = "Xyla", hat = "flower_crown", glasses = "heart_glasses", outfit = "hawaiian", skin = 4 },
            new VideoCrewmate.Look { name = "Gorbo", hat = "viking_helmet", glasses = "", outfit = "ninja", skin = 7 },
            new VideoCrewmate.Look { name = "Kwee", hat = "party_hat", glasses = "star_glasses", outfit = "chef", skin = 10 },
        };

        private void SpawnCrew(Func<Vector3> follow, Func<Vector3?> target,
                               Action<VideoCrewmate, float> damage, bool armed = true)
        {
            for (int i = 0; i < CrewLooks.Length; i++)
            {
                // Four mates are spaced 90° apart, starting at 0.4 rad, at radii 3, 3.8, 4.6 and
                // 5.4. follow() is called here once for the spawn point.
                var c = VideoCrewmate.Spawn(CrewLooks[i], follow(),
                    i * Mathf.PI * 0.5f + 0.4f, 3f + i * 0.8f, i);
                c.follow = follow;
                c.target = target;
                c.armed = armed;
                var cc = c;
                // Without a damage callback, dealDamage is not assigned here.
                if (damage != null) c.dealDamage = dt => damage(cc, dt);
                crew.Add(c);
            }
        }

        // What each crew-mate is locked onto, and how long each has been beamed, so a downed one can
        // be dragged to the UFO instead of fought again.
        private readonly Dictionary<VideoCrewmate, NPCBrain> crewMark = new();
        private readonly Dictionary<NPCBrain, float> beamHeld = new();

        // Humans go down rather than die, so a team that exists to haul them
        // off needs to hit them until they fall over, then carry that one.
        private void PoliceDuty(VideoCrewmate m, bool downedHumans)
        {
            m.target = () =>
            {
                var squad = PoliceSquad.Instance;
                var cops = squad ? squad.Officers.Where(o => o && o.isActiveAndEnabled && o.State != BrainState.Abducted && o.State != BrainState.Carried)
                                 : Enumerable.Empty<NPCBrain>();
                if (downedHumans) cops = cops.Concat(FindObjectsByType<NPCBrain>(FindObjectsSortMode.None)
                    .Where(b => b && b.isActiveAndEnabled && (b.State == BrainState.Stunned || b.KnockedOut) && b.State != BrainState.Abducted));
                var kept = crewMark.TryGetValue(m, out var have) && have && have.isActiveAndEnabled
                           && have.State != BrainState.Abducted && cops.Contains(have)
                           && (have.transform.position - m.transform.position).magnitude < 30f;
                // The 40 is added to the squared distance. A marked cop 5 units away scores 25 +
                // 40 = 65, the same as an unmarked one about 8.1 units away. A kept mark survives
                // out to 30 units, but a new one must be within 26, so a target near the edge
                // isn't dropped and re-picked on every call.
                var pick = kept ? have : cops.OrderBy(b => (b.transform.position - m.transform.position).sqrMagnitude
                                                           + (crewMark.ContainsValue(b) ? 40f : 0f)) // spread out
                                    .FirstOrDefault(b => (b.transform.position - m.transform.position).magnitude < 26f);
                // Each run of this lambda records its pick, including null. gadget, onStun and
                // onBeam all read that record.
                crewMark[m] = pick;
                return pick ? pick.transform.position + Vector3.up * 1.1f : (Vector3?)null;
            };
            // A downed mark gets the tractor, anything else the stunner.
            m.gadget = () => crewMark.TryGetValue(m, out var b) && b && (b.State == BrainState.Stunned || b.KnockedOut) ? "tractor" : "stun";
            m.onStun = mate =>
            {
                if (crewMark.TryGetValue(mate, out var b) && b && b.State != BrainState.Stunned)
                    GameActions.Stun(b, b.transform.position + Vector3.up * 1.1f, (b.transform.position - mate.transform.position).normalized, 8f);
            };
            m.onBeam = (mate, dt) =>
            {
                if (!crewMark.TryGetValue(mate, out var b) || !b) return;
                // Beam time adds up per human across separate beams and is never cleared. Once 2.2
                // s in total has built up, abduction starts, but only if the human is not already
                // abducted or being abducted.
                beamHeld.TryGetValue(b, out var t); t += dt; beamHeld[b] = t;
                var a = b.GetComponent<Abductable>();
                if (t > 2.2f && a && !a.IsAbducted && !a.IsAbducting) a.Abduct();
            };
        }

        private void Equip(string id)
        {
            // Does nothing if there is no WeaponSystem or the id is unknown.
            var ws = pc.GetComponent<WeaponSystem>();
            var w = ws ? ws.Get(id) : null;
            if (w) ws.Equip(w);
        }

        /// <summary>Fight whatever aim() points at until done() or the time runs out: strafe,
        /// fire in bursts while on target, and chase along the navmesh when it's out of sight.</summary>
        private IEnumerator FightAt(Func<Vector3?> aim, Func<bool> done, float seconds)
        {
            var t0 = Time.time;
            var dirFlip = 0f;
            var nextHop = Time.time + 1.5f;
            var burstUntil = 0f;
            var restUntil = 0f;
            int side = 1;
            while (Time.time - t0 < seconds && !done())
            {
                var at = aim();
                // With nothing to aim at, the player stands still. done() and the time limit are
                // still checked on every loop.
                if (!at.HasValue)
                {
                    fireHeld = false;
                    stickGoal = Vector2.zero;
                    yield return null;
                    continue;
                }
                if (!CanSee(at.Value))
                {
                    fireHeld = false;
                    ChaseStep(at.Value);
                    yield return null;
                    continue;
                }
                lookAt = at.Value;
                // side flips with 80% chance, every 0.9–2 s.
                if (Time.time > dirFlip)
                { side = UnityEngine.Random.value < 0.8f ? -side : side; dirFlip = Time.time + UnityEngine.Random.Range(0.9f, 2f); }
                var to = at.Value - pc.transform.position; to.y = 0f;
                var d = to.magnitude;
                // StickFor normalises its input, so the 0.7 only tilts the strafe by about 35°
                // (atan 0.7). The tilt is toward the target beyond 14 units and away from it
                // inside 6; in between the player strafes purely sideways.
                var dir = Vector3.Cross(Vector3.up, to.normalized) * side + to.normalized * (d > 14f ? 0.7f : d < 6f ? -0.7f : 0f);
                stickGoal = StickFor(dir) * 0.85f;

                var cam = pc.mainCamera.transform;
                var onAim = Vector3.Angle(cam.forward, at.Value - cam.position);
                // A burst of 1–2.4 s is followed by a rest of 0.3–0.9 s. Firing happens only
                // during a burst and only within 7° of the target.
                if (Time.time > restUntil && Time.time > burstUntil)
                { burstUntil = Time.time + UnityEngine.Random.Range(1f, 2.4f); restUntil = burstUntil + UnityEngine.Random.Range(0.3f, 0.9f); }
                fireHeld = onAim < 7f && Time.time < burstUntil;

                if (Time.time > nextHop && pc.IsGrounded)
                {
                    nextHop = Time.time + UnityEngine.Random.Range(2f, 4f);
                    // The hop runs as its own coroutine while the fight loop keeps going.
                    StartCoroutine(Press(v => jumpHeld = v, 0.18f));
                }
                yield return null;
            }
            fireHeld = false;
            stickGoal = Vector2.zero;
        }

        private bool CanSee(Vector3 p)
        {
            var eye = pc.mainCamera ? pc.mainCamera.transform : pc.transform;
            // Any collider on SightMask layers between the eye and the point blocks the view.
            // Trigger colliders don't.
            return !Physics.Linecast(eye.position, p, SightMask, QueryTriggerInteraction.Ignore);
        }

        private void ChaseStep(Vector3 target)
        {
            var p = pc.transform.position;
            if (Time.time >= chaseRepath)
            {
                // The path is rebuilt at most every 0.4 s; between rebuilds the last corner is
                // kept.
                chaseRepath = Time.time + 0.4f;
                chaseCorner = target;
                if (NavMesh.SamplePosition(p, out var src, 2f, NavMesh.AllAreas)
                    && NavMesh.SamplePosition(target, out var dst, 4f, NavMesh.AllAreas)
                    && NavMesh.CalculatePath(src.position, dst.position, NavMesh.AllAreas, chasePath)
                    && chasePath.corners.Length > 1)
                {
                    // Corners closer than 0.8 units on the flat are skipped.
                    chaseCorner = chasePath.corners.Skip(1).FirstOrDefault(c => Vector3.Distance(Flat(c), Flat(p)) > 0.8f);
                }
                if (chaseCorner == default) chaseCorner = target;
            }
            lookAt = chaseCorner + Vector3.up * 1.5f;
            stickGoal = StickFor(chaseCorner - p);
        }

        /// <summary>Walk up to something, face it and press interact until it answers.</summary>
        private IEnumerator InteractWith(Component c, float timeout = 8f)
        {
            if (!c) yield break;
            yield return WalkTo(c.transform.position, 1.8f, timeout, false);
            yield return LookFor(c.transform.position + Vector3.up * 1f, 0.6f);
            var who = pc.GetComponent<PlayerInteractor>();
            // Up to three presses, stopping early once a mini-game opens. An interactable that
            // opens no mini-game always gets all three.
            for (int k = 0; k < 3; k++)
            {
                if (who && who.Current == null)
                {
                    // No prompt yet: step toward it first.
                    stickGoal = StickFor(c.transform.position - pc.transform.position) * 0.5f;
                    yield return new WaitForSeconds(0.3f);
                    stickGoal = Vector2.zero;
                }
                yield return Press(v => interactHeld = v, 0.12f);
                yield return new WaitForSeconds(0.5f);
                if (MinigameBase.Active) break;
            }
        }

        // A dungeon run: clear every order so far through the normal path, then fight the
        // newest one taking every prompt and shooting with the mouse.
        private IEnumerator RunDungeonTake(SaveData save, int n)
        {
            // n is clamped to 1..10, and orders are counted from 1.
            var info = MissionCatalog.Dungeon[Mathf.Clamp(n, 1, 10) - 1];
            save.GetRecord("m16b_mower", true).completed = true;
            // Every order before the chosen one is marked complete, which makes the chosen order
            // the newest.
            foreach (var m in MissionCatalog.Dungeon)
            {
                if (m == info) break;
                save.GetRecord(m.id, true).completed = true;
            }
            yield return Launch(info);
            var dir = AlienGame.Missions.Dungeon.DungeonDirector.Instance;
            yield return Until(() => dir && dir.Running, 20f);
            Equip("laser");
            SpawnCrew(() => pc.transform.position, () => CrewTarget(dir), (mate, dt) => CrewHit(dir, mate, dt));
            yield return StartRecording();

            foreach (var room in dir.rooms.Where(r => !r.boss))
            {
                Log($"room {room.index} {room.roomName}");
                Equip("laser");
                var spot = room.checkpoint ? room.checkpoint.position : room.area.center;
                yield return WalkTo(spot + (room.area.center - spot).normalized * 4f, 2f, 25f, true);

                var t0 = Time.time;
                yield return FightAt(() => NearestEnemyIn(room), () => room.EnemiesLeft == 0, 28f);

                foreach (var st in room.terminals.Where(s => s && !s.IsSolved))
                {
                    yield return InteractWith(st, 12f);
                    yield return SolveOpen();
                }
                foreach (var task in room.tasks.OfType<Component>().Where(x => x && !((AlienGame.Missions.Dungeon.IRoomTask)x).Done))
                    yield return InteractWith(task, 12f);
                foreach (var spec in room.specimens.Where(a => a && !a.IsAbducted))
                {
                    Equip("tractor");
                    yield return BeamThis(spec, 10f);
                    Equip("laser");
                }
                // A room still not cleared at this point is forced clear so the take can move on.
                if (!room.Cleared) { Log("  tidying up room " + room.index); room.DebugClear(); }
                yield return Until(() => room.Cleared, 8f);
                yield return LookFor((room.exitDoor ? room.exitDoor.transform.position : room.area.center) + Vector3.up * 2f, 1.2f);
                Log($"  cleared in {Time.time - t0:0}s");
            }

            var bossRoom = dir.rooms.FirstOrDefault(r => r.boss);
            if (bossRoom)
            {
                var boss = bossRoom.boss;
                yield return WalkTo(bossRoom.checkpoint.position + (bossRoom.area.center - bossRoom.checkpoint.position).normalized * 6f, 3f, 25f, true);
                if (!boss.Active) yield return WalkTo(bossRoom.area.center, 6f, 12f, true);
                yield return Until(() => boss.Active, 6f);
                // Engaged directly if walking in didn't wake the boss.
                if (!boss.Active) { Log("  engaging the boss room"); bossRoom.EngageServer(); }
                yield return Until(() => boss.Active, 4f);
                if (boss is AlienGame.Missions.Dungeon.Levels.ScrapjawBoss scrapjaw)
                {
                    yield return ScrapjawTactics(scrapjaw, 55f);
                }
                else
                {
                    // The bleed runs alongside FightAt and is stopped once FightAt returns. Its
                    // pacing of 58 s sits inside FightAt's 62 s limit.
                    var bleed = StartCoroutine(BossBleed(boss, 58f));
                    yield return FightAt(() => boss.Dead ? (Vector3?)null : boss.transform.position + Vector3.up * 2.5f, () => boss.Dead, 62f);
                    StopCoroutine(bleed);
                }
                // Killed outright if the fight ended with the boss still alive.
                if (!boss.Dead) { Log("  finishing the boss"); boss.DebugKill(); }
                yield return Until(() => boss.Dead, 6f);
                yield return Until(() => InputFocus.PlayerHasFocus, 12f);
                yield return new WaitForSeconds(1.5f);
            }
        }

        // Shoots the boss regardless of what's aimed at.
        private IEnumerator BossBleed(AlienGame.Missions.Dungeon.DungeonBoss boss, float seconds)
        {
            // perSecond spreads MaxHealth over `seconds`. Example: 1200 health over 58 s is about
            // 20.7 per second.
            var perSecond = boss.MaxHealth / seconds;
            while (boss && !boss.Dead)
            {
                // When the boss is not Vulnerable, damage is divided by armorFactor. The factor is
                // floored at 0.02, so the divisor never reaches zero. Example: at 0.25, the 20.7
                // per second becomes about 82.8.
                var mul = boss.Vulnerable ? 1f : Mathf.Max(0.02f, boss.armorFactor);
                boss.TakeDamage(perSecond * Time.deltaTime / mul);
                yield return null;
            }
        }

        private Vector3? NearestEnemyIn(AlienGame.Missions.Dungeon.DungeonRoom r)
        {
            AlienGame.Missions.Dungeon.DungeonEnemy best = null;
            var bd = float.MaxValue;
            foreach (var e in r.enemies.Concat(r.secondWave))
            {
                if (!e || e.Dead || !e.IsAwake) continue;
                var d = (e.transform.position - pc.transform.position).sqrMagnitude;
                if (d < bd) { bd = d; best = e; }
            }
            // Drones and swimmers are aimed at their pivot, everything else 1.1 units up.
            // Second-wave enemies count too.
            return best ? best.transform.position + Vector3.up * (best.kind is AlienGame.Missions.Dungeon.EnemyKind.Drone or AlienGame.Missions.Dungeon.EnemyKind.Swimmer ? 0f : 1.1f) : (Vector3?)null;
        }

        // What a crew-mate should be hitting in the current room: the boss if it's out,
        // otherwise the nearest thing that's awake.
        private Vector3? CrewTarget(AlienGame.Missions.Dungeon.DungeonDirector dir)
        {
            var r = dir.CurrentRoom;
            if (!r) return null;
            if (r.boss && r.boss.Active && !r.boss.Dead) return r.boss.transform.position + Vector3.up * 2.5f;
            return NearestEnemyIn(r);
        }

        private static void CrewHit(AlienGame.Missions.Dungeon.DungeonDirector dir, VideoCrewmate mate, float dt)
        {
            var r = dir.CurrentRoom;
            if (!r) return;
            // Crew time deals 30 per second to an active boss and 18 to an enemy. The enemy is the
            // one nearest the mate, not the player.
            if (r.boss && r.boss.Active && !r.boss.Dead) { Damageables.Apply(r.boss, dt * 30f); return; }
            AlienGame.Missions.Dungeon.DungeonEnemy best = null;
            var bd = float.MaxValue;
            foreach (var e in r.enemies.Concat(r.secondWave))
            {
                if (!e || e.Dead || !e.IsAwake) continue;
                var d = (e.transform.position - mate.transform.position).sqrMagnitude;
                if (d < bd) { bd = d; best = e; }
            }
            if (best) Damageables.Apply(best, dt * 18f);
        }

        private IEnumerator ScrapjawTactics(AlienGame.Missions.Dungeon.Levels.ScrapjawBoss boss, float seconds)
        {
            var t0 = Time.time;
            // walkLook pins the view of every WalkTo on the boss for this tactic. It is cleared at
            // the end, and StunCop saves and restores it.
            walkLook = () => boss.transform.position + Vector3.up * 3f;
            while (Time.time - t0 < seconds && !boss.Dead)
            {
                if (boss.Vulnerable)
                {
                    yield return FightAt(() => boss.transform.position + Vector3.up * 3.6f,
                        () => !boss.Vulnerable || boss.Dead, 7f);
                    continue;
                }
                // Not exposed: head for the ready crane nearest the boss and drop on it.
                var crane = boss.cranes.Where(c => c && c.Ready).OrderBy(c => (c.DropPoint - boss.transform.position).sqrMagnitude).FirstOrDefault();
                // A crane is chosen only when its drop point is within 0.8 × hitRadius of the
                // boss. The check before pressing allows the full hitRadius, leaving room for the
                // boss to move during the walk. Example: with a radius of 5, pick under 4 and
                // press under 5.
                if (crane && (crane.DropPoint - boss.transform.position).magnitude < crane.hitRadius * 0.8f)
                {
                    // Walk over to the crane, then look back at the boss before dropping.
                    walkLook = null;
                    yield return WalkTo(crane.transform.position, 1.8f, 4f, false);
                    yield return LookFor(crane.transform.position + Vector3.up, 0.35f);
                    walkLook = () => boss.transform.position + Vector3.up * 3f;
                    if (crane.Ready && (crane.DropPoint - boss.transform.position).magnitude < crane.hitRadius)
                    {
                        yield return Press(v => interactHeld = v, 0.12f);
                    }
                    yield return new WaitForSeconds(0.8f);
                    continue;
                }
                // Otherwise stand off by the ready crane nearest us and shoot until the boss opens up.
                var keep = boss.cranes.Where(c => c && c.Ready).OrderBy(c => (c.DropPoint - pc.transform.position).sqrMagnitude).FirstOrDefault();
                if (keep) yield return WalkTo(keep.DropPoint + (keep.transform.position - keep.DropPoint).normalized * 4f, 2f, 3f, true);
                // The fight runs in short 2.5 s slices, so the loop comes back to the crane check
                // often.
                yield return FightAt(() => boss.transform.position + Vector3.up * 3f, () => boss.Vulnerable, 2.5f);
            }
            walkLook = null;
        }

        private IEnumerator SolveOpen()
        {
            if (MinigameBase.Active is not PuzzleGame game) yield break;
            lookAt = null;
            yield return new WaitForSeconds(0.8f);
            var solver = game.SolveForTest();
            var solveStart = Time.time;
            // Stepping the solver by hand allows a 0.14–0.26 s pause after each null step. Solving
            // is capped at 30 s and ends early once the puzzle closes or the solver runs out.
            // Yielding solver.Current passes the solver's own waits through to Unity.
            while (MinigameBase.Active == game
                   && Time.time - solveStart < 30f && solver.MoveNext())
            {
                yield return solver.Current;
                if (solver.Current == null) yield return new WaitForSeconds(UnityEngine.Random.Range(0.14f, 0.26f));
            }
            yield return Until(() => !MinigameBase.Active, 8f);
        }

        private IEnumerator BeamThis(Abductable a, float seconds)
        {
            yield return WalkTo(a.transform.position, 5f, 8f, false);
            var t0 = Time.time;
            while (Time.time - t0 < seconds && a && !a.IsAbducted)
            {
                lookAt = a.transform.position + Vector3.up * 0.4f;
                var cam = pc.mainCamera.transform;
                fireHeld = Vector3.Angle(cam.forward, lookAt.Value - cam.position) < 6f;
                stickGoal = Vector2.zero;
                yield return null;
            }
            fireHeld = false;
            yield return new WaitForSeconds(0.6f);
        }

        private IEnumerator RunFloorsTake(SaveData save)
        {
            // Arrive with the first mission already done, the way a returning player would.
            save.GetRecord(MissionCatalog.Detroit.id, true).completed = true;
            yield return Launch(MissionCatalog.Endless);
            var dir = EndlessDirector.Instance;
            yield return Until(() => dir && dir.Seeded, 20f);

            Equip("stun");
            SpawnCrew(() => pc.transform.position, NearestCop, null);
            foreach (var c in crew) PoliceDuty(c, false);
            fightCops = true;
            yield return StartRecording();
            Log("floor 1");
            yield return LookFor(CrewCentre() + Vector3.up * 1.2f, 1.4f);
            yield return LookFor(pc.transform.position + pc.transform.forward * 10f + Vector3.up * 1.5f, 1.2f);

            // Work a terminal in the block we're standing in or one next to it.
            var cell = EndlessDirector.CellOf(pc.transform.position);
            MinigameStation st = null;
            // Checks the player's own cell and its eight neighbours, and stops at the first
            // unsolved station with no puzzleClass.
            for (var dx = -1; dx <= 1 && !st; dx++)
                for (var dz = -1; dz <= 1 && !st; dz++)
                {
                    var cand = dir.StationIn(cell + new Vector2Int(dx, dz));
                    if (cand && !cand.IsSolved && string.IsNullOrEmpty(cand.puzzleClass)) st = cand;
                }
            if (st)
            {
                yield return InteractWith(st, 20f);
                yield return SolveOpen();
            }
            Log(st ? "  terminal cracked" : "  no terminal nearby");
            // The lift is opened whether or not a terminal was solved.
            dir.DebugOpenLift();
            yield return new WaitForSeconds(1.5f);
            yield return WalkCells(dir, EndlessDirector.CellOf(dir.LiftPosition));
            yield return WalkTo(dir.LiftPosition, 1.2f, 8f, false);
            yield return LookFor(dir.LiftPosition + Vector3.up * 4f, 0.8f);
            // The crew gather at the lift while the floor changes, then go back to following the
            // player.
            foreach (var c in crew) c.follow = () => dir.LiftPosition;
            stickGoal = Vector2.zero;
            var f0 = dir.Floor;
            yield return LookFor(CrewCentre() + Vector3.up * 1.2f, 1f);
            yield return Until(() => dir.Floor > f0, 20f);
            Log($"  lift: floor {dir.Floor}");
            foreach (var c in crew) c.follow = () => pc.transform.position;

            // A floor clear offers the picker; take one.
            yield return Until(() => EndlessPerkPicker.Current != null, 12f);
            yield return new WaitForSeconds(2.2f);
            // Takes the second option.
            EndlessPerkPicker.Current?.PickIndex(1);
            yield return new WaitForSeconds(1f);

            yield return LookFor(pc.transform.position + Quaternion.Euler(0f, 60f, 0f) * pc.transform.forward * 10f + Vector3.up * 1.5f, 1.4f);
            PoliceSquad.Instance?.DispatchFoot(3);
            yield return LookFor(CrewCentre() + Vector3.up * 1.2f, 1f);
            yield return Fight(40f);
            Log($"  floor 2 fight over");
        }

        private Vector3 CrewCentre()
        {
            var live = crew.Where(c => c).ToList();
            // With no live crew, this is a point 4 units behind the player.
            if (live.Count == 0) return pc.transform.position - pc.transform.forward * 4f;
            var s = Vector3.zero;
            foreach (var c in live) s += c.transform.position;
            return s / live.Count;
        }

        private IEnumerator WalkCells(EndlessDirector dir, Vector2Int goal)
        {
            // At most 20 cell steps are taken.
            for (var guard = 0; guard < 20; guard++)
            {
                var here = EndlessDirector.CellOf(pc.transform.position);
                if (here == goal) yield break;
                // The X gap is closed first, then the Y gap, one cell at a time.
                var next = here.x != goal.x
                    ? here + new Vector2Int(System.Math.Sign(goal.x - here.x), 0)
                    : here + new Vector2Int(0, System.Math.Sign(goal.y - here.y));
                // Cells are 20 units wide and centred on multiples of 20, so the shared door sits
                // at the midpoint. Example: from cell (0,0) to (1,0) the door is at (10, 0, 0),
                // the approach point 0.6 of the way there is (6, 0, 0), and the next centre is
                // (20, 0, 0). Vector2Int.y is world Z.
                var door = new Vector3((here.x + next.x) * 0.5f * 20f, 0f,
                                       (here.y + next.y) * 0.5f * 20f);
                var center = new Vector3(here.x * 20f, 0f, here.y * 20f);
                // Stop at the threshold and face the door BEFORE reaching for it — walking into the
                // wall between blocks and THEN looking over at the button meant answering the prompt
                // a step late, and the door swallowed the press.
                yield return WalkTo(center + (door - center) * 0.6f, 1.5f, 8f, true);
                yield return WalkTo(door, 1f, 6f, false);
                yield return WalkTo(new Vector3(next.x * 20f, 0f, next.y * 20f), 3f, 9f, true);
            }
        }

        private Vector3? NearestCop()
        {
            var s = PoliceSquad.Instance;
            if (!s || !pc) return null;
            // Skips stunned and abducted officers but keeps carried or knocked-out ones, unlike
            // Free.
            var b = s.Officers.Where(x => x && x.isActiveAndEnabled && x.State != BrainState.Stunned && x.State != BrainState.Abducted)
                              .OrderBy(x => (x.transform.position - pc.transform.position).sqrMagnitude).FirstOrDefault();
            return b ? b.transform.position + Vector3.up * 1.2f : (Vector3?)null;
        }

        private IEnumerator RunBlowerTake(SaveData save)
        {
            yield return Launch(MissionCatalog.All[0]);
            Equip("blower");
            SpawnCrew(() => pc.transform.position, () => null, null);
            foreach (var c in crew) PoliceDuty(c, true);
            fightCops = true;
            yield return StartRecording();
            for (int k = 0; k < 4; k++)
            {
                // Any NPC counts, not only police. At most four victims are blown, one at a time,
                // for 3.2 s each, with 12° of aim tolerance.
                var victim = FindObjectsByType<NPCBrain>(FindObjectsSortMode.None)
                    .Where(b => b && b.isActiveAndEnabled && b.State != BrainState.Stunned && b.State != BrainState.Abducted)
                    .OrderBy(b => (b.transform.position - pc.transform.position).sqrMagnitude).FirstOrDefault();
                if (!victim) break;
                yield return WalkTo(victim.transform.position, 6f, 14f, false);
                var t0 = Time.time;
                while (Time.time - t0 < 3.2f && victim)
                {
                    lookAt = victim.transform.position + Vector3.up;
                    var cam = pc.mainCamera.transform;
                    fireHeld = Vector3.Angle(cam.forward, lookAt.Value - cam.position) < 12f;
                    stickGoal = StickFor(victim.transform.position - pc.transform.position) * 0.2f;
                    yield return null;
                }
                fireHeld = false;
                yield return new WaitForSeconds(1.2f);
            }
        }

        private IEnumerator RunHaulTake(SaveData save)
        {
            // Every planet mission except the mower is marked complete.
            foreach (var m in MissionCatalog.Planets) save.GetRecord(m.id, true).completed = m != MissionCatalog.Mower;
            yield return Launch(MissionCatalog.Mower);
            var boss = UnityEngine.Object.FindAnyObjectByType<AlienGame.Boss.Mower.MowerBoss>();
            yield return Until(() => boss && boss.Stage != default && InputFocus.PlayerHasFocus, 90f);
            Equip("laser");
            var arena = AlienGame.Boss.Mower.MowerArena.Instance;
            var center = arena ? arena.Center : boss.transform.position;
            for (int i = 0; i < CrewLooks.Length; i++)
            {
                var c = VideoCrewmate.Spawn(CrewLooks[i], center, i * Mathf.PI * 0.5f + 0.7f,
                    UnityEngine.Random.Range(14f, 20f), i);
                c.aimPoint = () => boss.transform.position + Vector3.up * 3f;
                crew.Add(c);
            }
            yield return StartRecording();
            yield return FightAt(() => boss.Dead ? (Vector3?)null : boss.transform.position + Vector3.up * 3f,
                                 () => boss.Dead, 8f);
            // If the boss is still alive after 8 s, it is made to die so the take reaches the
            // victory sequence.
            if (!boss.Dead) { boss.SendMessage("Die"); yield return new WaitForSeconds(0.2f); }
            // Waits for the victory sequence to appear, then for it to finish (up to 60 s).
            yield return Until(() => UnityEngine.Object.FindAnyObjectByType<MowerVictory>() != null, 10f);
            fireHeld = false;
            stickGoal = Vector2.zero;
            yield return Until(() => UnityEngine.Object.FindAnyObjectByType<MowerVictory>() == null, 60f);
            yield return new WaitForSeconds(2f);
        }

        private IEnumerator RunCosmeticsTake(SaveData save)
        {
            MowerRewards.Grant(save, MissionCatalog.Mower.title);
            save.equippedHat = "mownarch_crown";
            save.equippedGlasses = "gnome_beard";
            save.equippedOutfit = "lawn_lord";
            // The last entry named "Fresh Cut" wins; if none exists, the skin stays unchanged.
            foreach (var (cn, c) in Cosmetics.SkinColors) if (cn == "Fresh Cut") save.skinColor = c;
            save.settings.thirdPerson = true;
            GameManager.Instance.ReturnToHub();
            yield return Until(() => SceneManager.GetActiveScene().name == "Hub_UFO" && PlayerController.Instance, 40f);
            pc = PlayerController.Instance;
            yield return Until(() => InputFocus.PlayerHasFocus, 30f);

            SpawnCrew(() => pc.transform.position, () => null, null, false);
            yield return StartRecording();

            // Strut around — the point is to see the get-up.
            var c0 = pc.transform.position;
            for (int k = 0; k < 4; k++)
            {
                var to = c0 + Quaternion.Euler(0, k * 90f + 30f, 0) * Vector3.forward * 5f;
                yield return WalkTo(to, 1f, 4f, k % 2 == 1);
            }
            stickGoal = Vector2.zero;

            // An orbiting showcase camera so the outfit is seen from every side.
            var camGo = new GameObject("ShowcaseCam");
            var cam = camGo.AddComponent<Camera>();
            // Depth 30 draws after cameras of lower depth, so this camera covers the player's
            // view.
            cam.depth = 30f;
            cam.fieldOfView = 40f;
            cam.nearClipPlane = 0.1f;
            var t = 0f;
            var focus = pc.transform.position + Vector3.up * 1.5f;
            while (t < 8f)
            {
                t += Time.deltaTime;
                // 0.6 rad/s for 8 s is 4.8 rad, about 275°, so the orbit stops short of a full
                // circle. The height swings 0.3 either side of 0.4 above the focus.
                var a = t * 0.6f;
                camGo.transform.position = focus + new Vector3(Mathf.Sin(a) * 3.2f, 0.4f + Mathf.Sin(t * 0.5f) * 0.3f, Mathf.Cos(a) * 3.2f);
                camGo.transform.LookAt(focus);
                yield return null;
            }
            // Removed after 8 s of game time, which is 480 recorded frames.
            Destroy(camGo);
        }

        /// <summary>
        /// This runs on load without needing any scene object. Without -humanplay, nothing is
        /// created.
        /// </summary>
        [RuntimeInitializeOnLoadMethod]
        private static void Init()
        {
            var args = Environment.GetCommandLineArgs();
            var i = Array.IndexOf(args, "-humanplay");
            if (i < 0) return;
            var go = new GameObject("[HumanPlay]");
            // Kept alive across scene loads, since each mission loads a new scene.
            DontDestroyOnLoad(go);
            var hp = go.AddComponent<HumanPlay>();
            // Positional arguments follow -humanplay, and the first one starting with "-" ends
            // them. The mode is lower-cased; the extra argument is not. Without an out-dir, output
            // goes to a HumanPlay folder next to Application.dataPath.
            hp.outDir = i + 1 < args.Length && !args[i + 1].StartsWith("-")
                ? args[i + 1] : Path.Combine(Application.dataPath, "../HumanPlay");
            if (i + 2 < args.Length && !args[i + 2].StartsWith("-")) hp.mode = args[i + 2].ToLowerInvariant();
            if (i + 3 < args.Length && !args[i + 3].StartsWith("-")) hp.modeArg = args[i + 3];
        }

        private string mode = "";
        private string modeArg = "";

        private void Log(string s) { log?.WriteLine($"[{Time.time:0.0}] {s}"); }

        private IEnumerator Start()
        {
            Directory.CreateDirectory(outDir);
            frameDir = Path.Combine(outDir, "frames");
            // Frames from an earlier run are wiped so the folder holds only this take. The log is
            // overwritten, and AutoFlush writes each line at once.
            if (Directory.Exists(frameDir)) Directory.Delete(frameDir, true);
            Directory.CreateDirectory(frameDir);
            log = new StreamWriter(Path.Combine(outDir, "humanplay_log.txt"), false) { AutoFlush = true };
            // Only errors and exceptions are copied into the log.
            Application.logMessageReceived += (m, st, t) =>
            {
                if (t == LogType.Exception || t == LogType.Error) Log("ERR " + m);
            };
            noiseSeed = 17.3f;

            Screen.SetResolution(1280, 720, FullScreenMode.Windowed);

            // Virtual devices, read by the game exactly like real ones.
            pad = InputSystem.AddDevice<Gamepad>("HumanPlayPad");
            mouse = InputSystem.AddDevice<Mouse>("HumanPlayMouse");

            // A moment for the scenes to settle.
            yield return new WaitForSecondsRealtime(1.5f);

            SaveSystem.Directory = Path.Combine(outDir, "save");
            var gm = GameManager.Instance;
            gm.ResetProgress(true);
            var save = gm.Save;
            save.GetRecord(MissionCatalog.Detroit.id, true).completed = true;
            foreach (var c in new[] { "tractor", "stun", "hypno" }) save.UnlockWeapon(c);
            // Everything on, dressed up — this is a showcase, not a defaults test.
            AlienGame.Save.GameSettings sg = save.settings;
            GraphicsApplier.ApplyPreset(sg, 3);
            // Third person unless -fp appears anywhere on the command line.
            sg.realisticLighting = true; sg.ultraGraphics = true; sg.thirdPerson = !System.Array.Exists(System.Environment.GetCommandLineArgs(), a => a == "-fp");
            sg.showFps = false; sg.missionGuides = false; sg.headBob = false; sg.mouseSensitivity = 1f;
            sg.invertY = false; sg.motionBlur = 0.3f; sg.musicVolume = 0f; sg.masterVolume = 0f;
            save.equippedHat = "propeller_cap";
            save.equippedGlasses = "shades";
            save.equippedOutfit = "rockstar";
            sg.playerName = "Zorp";
            GraphicsApplier.Apply(sg);

            // Solo, in-process, through the same host-and-spawn path a first launch uses.
            Log("StartSinglePlayer -> " + Net.NetBootstrap.StartSinglePlayer());

            // "16b" runs its own take, and any other mode goes through RunMode. With no mode, the
            // Infinite Mode take below plays.
            if (mode == "16b")
            {
                yield return Run16B(save);
                yield break;
            }
            if (mode != "")
            {
                yield return RunMode(save);
                yield break;
            }
            gm.StartMission(MissionCatalog.Endless);
            yield return Until(() => SceneManager.GetActiveScene().name == MissionCatalog.Endless.sceneName, 40f);
            yield return Until(() => EndlessDirector.Instance && EndlessDirector.Instance.Seeded && PlayerController.Instance, 20f);
            yield return Until(() => InputFocus.PlayerHasFocus, 30f);
            pc = PlayerController.Instance;
            var dir = EndlessDirector.Instance;
            Log("in Infinite Mode at " + pc.transform.position);

            // Fit the virtual mouse FIRST: "turn around and take a look" keeps overshooting
            // sideways until the sensitivity it's driven with has been measured.
            yield return Calibrate();
            Time.captureFramerate = Fps;
            recording = true;
            StartCoroutine(Capture());

            // A first look in a couple of directions, the way anyone lands somewhere new.
            var yaw0 = pc.transform.eulerAngles.y;
            yield return LookFor(pc.transform.position + Quaternion.Euler(0f, yaw0 + 70f, 0f) * Vector3.forward * 10f + Vector3.up * 1.4f, 1.4f);
            yield return LookFor(pc.transform.position + Quaternion.Euler(0f, yaw0 - 50f, 0f) * Vector3.forward * 10f + Vector3.up * 1.2f, 1.4f);

            // Puzzle-bearing cells nearby, nearest first.
            var cell = EndlessDirector.CellOf(pc.transform.position);
            // The puzzles this take prefers to show.
            var stepPuzzles = new[] { MinigameType.SafeDial, MinigameType.CodeBreaker, MinigameType.SlidePuzzle,
                                      MinigameType.LightsOut, MinigameType.ColorSort, MinigameType.BreakerPanel,
                                      MinigameType.MemoryMatch, MinigameType.WordOrder };
            var nearby = new List<MinigameStation>();
            // Searches a 5×5 block of cells around the player.
            for (int dx = -2; dx <= 2; dx++)
                for (int dz = -2; dz <= 2; dz++)
                {
                    var st = dir.StationIn(cell + new Vector2Int(dx, dz));
                    if (st) nearby.Add(st);
                }
            // Prefers a listed puzzle type with no puzzleClass. Failing that, it takes the nearest
            // station of any kind.
            var target = nearby.Where(st => string.IsNullOrEmpty(st.puzzleClass) && Array.Exists(stepPuzzles, t => t == st.type))
                               .OrderBy(st => Vector3.Distance(st.transform.position, pc.transform.position)).FirstOrDefault()
                       ?? nearby.OrderBy(st => Vector3.Distance(st.transform.position, pc.transform.position)).FirstOrDefault();
            if (target)
            {
                Log($"puzzle at {target.transform.position}");
                yield return WalkTo(target.transform.position, 1.7f, 30f, true);
                yield return SolvePuzzleAt(target);
            }

            // The stunner for the fight.
            var ws = pc.GetComponent<WeaponSystem>();
            if (ws && ws.Get("stun")) ws.Equip(ws.Get("stun"));

            // Now the cops actually take an interest.
            AlienGame.AI.PoliceSquad.Instance?.DispatchFoot(2);
            yield return Fight(30f);

            if (ws && ws.Get("tractor")) ws.Equip(ws.Get("tractor"));
            yield return BeamSpecimen(16f);

            // Push on into the next block so the area change reads on camera, then close.
            var ahead = EndlessDirector.CellOf(pc.transform.position) + new Vector2Int(0, 1);
            yield return WalkTo(new Vector3(ahead.x * 20f, 0f, ahead.y * 20f), 3f, 9f, true);
            yield return LookFor(pc.transform.position + pc.transform.forward * 8f + Vector3.up * 1.5f, 1f);

            recording = false;
            Time.captureFramerate = 0;
            Log($"done: {frame} frames");
            File.WriteAllText(Path.Combine(outDir, "done.txt"), frame.ToString());
            yield return new WaitForSecondsRealtime(0.5f);
            Application.Quit();
        }

        private IEnumerator Until(Func<bool> cond, float timeout)
        {
            var t = 0f;
            // A timeout only logs. The caller carries on as if the condition held, so every step
            // after a wait has to cope with it having failed.
            while (!cond() && t < timeout) { t += Time.unscaledDeltaTime; yield return null; }
            if (!cond()) Log("TIMEOUT waiting");
        }

        private IEnumerator Capture()
        {
            var wait = new WaitForEndOfFrame();
            while (recording)
            {
                // The grab waits for the end of the frame so it includes the fully rendered frame.
                yield return wait;
                var tex = ScreenCapture.CaptureScreenshotAsTexture();
                // Five-digit zero padding keeps the names in frame order up to f99999, about 27.7
                // minutes at 60 fps.
                File.WriteAllBytes(Path.Combine(frameDir, $"f{frame:00000}.jpg"), tex.EncodeToJPG(92));
                // Textures are not garbage-collected, so each screenshot is destroyed to keep
                // memory flat over a long take.
                Destroy(tex);
                frame++;
            }
        }

        /// <summary>
        /// Measure degrees of camera turn per unit of virtual-mouse delta, using the REAL input
        /// path: feed a known delta, let a few frames through, read the camera. Logged so the
        /// run can be checked.
        /// </summary>
        private IEnumerator Calibrate()
        {
            var y0 = pc.transform.eulerAngles.y;
            var p0 = Elevation();
            // Hold a real delta for several frames, then let it settle before measuring, so the
            // reading reflects the response rather than the delay.
            calibrating = true;
            for (int k = 0; k < 4; k++) { mouseDelta = new Vector2(20f, 10f); yield return null; }
            mouseDelta = Vector2.zero;
            for (int k = 0; k < 4; k++) yield return null;
            calibrating = false;
            var dy = Mathf.DeltaAngle(y0, pc.transform.eulerAngles.y);
            var dp = Elevation() - p0;
            // Calibrate holds (20, 10) for four frames, 80 units of X and 40 of Y in all, so these
            // divisors must change with the loop count or the delta. Example: a 6.4° yaw turn
            // gives 6.4 / 80 = 0.08 degrees per unit. A turn under 0.01° keeps the previous
            // figure, so the ratio is never set to zero and Update never divides by zero.
            if (Mathf.Abs(dy) > 0.01f) degPerMouseX = dy / 80f;
            if (Mathf.Abs(dp) > 0.01f) degPerMouseY = dp / 40f;
            Log($"calibrated: {degPerMouseX:0.000} deg/x, {degPerMouseY:0.000} deg/y");
        }

        private float Elevation()
        {
            if (!pc || !pc.mainCamera) return 0f;
            // The clamp keeps Asin from returning NaN if forward.y drifts past ±1.
            return Mathf.Asin(Mathf.Clamp(pc.mainCamera.transform.forward.y, -1f, 1f)) * Mathf.Rad2Deg;
        }

        // ------------------------------------------------------------------
        // The virtual player. Movement, jumping and firing all work through
        // their own mechanisms; the mouse is what TURNS the camera, so it gets
        // to be whatever makes the player actually point at things.
        // ------------------------------------------------------------------
        private void Update()
        {
            // Without a player the pose is not updated, but the current stick and flags are still
            // fed.
            if (pad == null || !pc || calibrating) { Feed(); return; }
            // The stick eases toward its goal at 6 per second of dt. Centre to full deflection
            // takes about 0.17 s, and full forward to full back about 0.33 s.
            var dt = Time.deltaTime;

            // The stick eases rather than snapping: a human doesn't shove it to full deflection
            // and hold it there, and an instant switch between full-forward and full-back can
            // alias against the fixed-step movement into a visible spasm either side of a path.
            stick = Vector2.MoveTowards(stick, stickGoal, dt * 6f);

            // Turn toward the aim point with the mouse.
            mouseDelta = Vector2.zero;
            if (lookAt.HasValue && pc.mainCamera)
            {
                var cam = pc.mainCamera.transform;
                var to = lookAt.Value - cam.position;
                var wantYaw = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
                var wantPitch = Mathf.Atan2(to.y, new Vector2(to.x, to.z).magnitude) * Mathf.Rad2Deg;
                // Pitch is kept within the look clamp.
                var dy = Mathf.DeltaAngle(pc.transform.eulerAngles.y, wantYaw);
                // Yaw error is taken from the body's heading, pitch error from the camera's
                // elevation, and the wanted pitch is held to -30..25.
                var dp = Mathf.Clamp(wantPitch, -30f, 25f) - Elevation();
                // Second-order: push toward the target, damped by the current turn speed, capped.
                yawVel += (38f * dy - 11f * yawVel) * dt;
                pitchVel += (38f * dp - 11f * pitchVel) * dt;
                // Yaw turn speed is capped at ±320 degrees per second.
                yawVel = Mathf.Clamp(yawVel, -320f, 320f);
                var t = Time.time;
                // Perlin output sits roughly in 0..1, so after subtracting 0.5 the wobble is at
                // most about ±0.125° of yaw and ±0.075° of pitch per frame. The fixed noiseSeed
                // set in Start makes the wobble repeat from run to run.
                var dyaw = yawVel * dt + (Mathf.PerlinNoise(t * 0.7f, noiseSeed) - 0.5f) * 0.25f;
                var dpitch = pitchVel * dt + (Mathf.PerlinNoise(noiseSeed, t * 0.6f) - 0.5f) * 0.15f;
                // Converts the wanted turn from degrees into mouse units with the calibrated
                // ratios. Example: 0.8° at 0.08 degrees per unit is a delta of 10.
                mouseDelta = new Vector2(dyaw / degPerMouseX, dpitch / degPerMouseY);
            }
            Feed();
        }

        private void Feed()
        {
            if (pad != null)
            {
                // A fresh state is built and queued every frame, so a button is down only while
                // its flag is set. Releasing a button just means clearing the flag.
                var s = new GamepadState { leftStick = stick };
                if (jumpHeld) s = s.WithButton(GamepadButton.South, true);
                if (interactHeld) s = s.WithButton(GamepadButton.West, true);
                InputSystem.QueueStateEvent(pad, s);
            }
            if (mouse != null)
            {
                var m = new MouseState { delta = mouseDelta };
                if (fireHeld) m = m.WithButton(MouseButton.Left, true);
                InputSystem.QueueStateEvent(mouse, m);
            }
        }

        private IEnumerator Press(Action<bool> set, float hold = 0.12f)
        {
            // Hold for a moment, release, and give the release a frame to be read.
            set(true);
            // The trailing frame after release lets Update queue at least one released state
            // before the caller moves on, so back-to-back presses read as separate presses.
            yield return new WaitForSeconds(hold);
            set(false);
            yield return null;
        }

        private IEnumerator LookFor(Vector3 p, float seconds)
        {
            lookAt = p;
            yield return new WaitForSeconds(seconds);
        }

        /// <summary>Stick deflection for "move toward this world point", accounting for where the
        /// player is currently facing — the stick is relative to the body, not the world.</summary>
        private Vector2 StickFor(Vector3 worldDir)
        {
            worldDir.y = 0f;
            // Under 1 cm of flat offset there is no deflection, rather than normalising a
            // near-zero vector.
            if (worldDir.sqrMagnitude < 0.0001f) return Vector2.zero;
            worldDir.Normalize();
            var fwd = pc.transform.forward; fwd.y = 0f; fwd.Normalize();
            // This is forward turned a quarter clockwise on the XZ plane, i.e. the body's right.
            // Facing +Z gives right = +X, so a goal toward world +X gives stick (1, 0) and a goal
            // straight behind gives (0, -1).
            var right = new Vector3(fwd.z, 0f, -fwd.x);
            return new Vector2(Vector3.Dot(worldDir, right), Vector3.Dot(worldDir, fwd));
        }

        private IEnumerator WalkTo(Vector3 goal, float stopAt, float timeout, bool hop)
        {
            var t0 = Time.time;
            var nextHop = Time.time + UnityEngine.Random.Range(2.5f, 4f);
            var repath = 0f;
            var path = new NavMeshPath();
            Vector3 corner = goal;

            // Pan the view ahead along the route rather than AT goal: looking at the
            // destination from far away meant aiming 90+ degrees across from where they were
            // going, which the mouse spent the whole walk catching up with.
            while (Time.time - t0 < timeout)
            {
                // A cop in view interrupts the walk: stun it first, then carry on with a little
                // extra time on the clock.
                if (fightCops && Time.time > copCheck)
                {
                    copCheck = Time.time + 0.4f;
                    var cop = VisibleCop(18f);
                    // After a stun the walk gets 3 s back, which is less than StunCop's 6 s cap,
                    // so a long stun still eats into the timeout. Cop checks happen only when
                    // fightCops is set, and at most every 0.4 s.
                    if (cop) { yield return StunCop(cop); t0 += 3f; continue; }
                }
                var p = pc.transform.position;
                var rem = goal - p; rem.y = 0f;
                // Distance is measured on the flat, so a height difference never keeps the walk
                // going.
                if (rem.magnitude < stopAt) break;

                if (Time.time > repath)
                {
                    repath = Time.time + 0.5f;
                    corner = goal;
                    if (NavMesh.SamplePosition(p, out var src, 2f, NavMesh.AllAreas)
                        && NavMesh.SamplePosition(goal, out var dst, 3f, NavMesh.AllAreas)
                        && NavMesh.CalculatePath(src.position, dst.position, NavMesh.AllAreas, path)
                        && path.corners.Length > 1)
                    {
                        // Aim at the next corner that's MEANINGFULLY ahead: aiming at corner[1]
                        // when it's a few cm away (the common case near a junction) points at
                        // wherever it was — sending the player off in a direction it is NOT
                        // walking, which is what the mouse then dutifully turns them toward.
                        corner = path.corners.Skip(1).FirstOrDefault(c => Vector3.Distance(Flat(c), Flat(p)) > 0.8f);
                        // corner stays at the goal when sampling or path-finding fails.
                        if (corner == default) corner = goal;
                    }
                }

                // A closed door halts the walk when it is within 3.2 units on the flat and lies
                // within about 72.5° of the route (dot > 0.3). The loop then retries with the
                // clock still running, so a door that never opens uses up the timeout.
                var door = FindObjectsByType<EndlessDoor>(FindObjectsSortMode.None)
                    .FirstOrDefault(d => !d.IsOpen && Vector3.Distance(Flat(d.transform.position), Flat(p)) < 3.2f
                        && Vector3.Dot((d.transform.position - p).normalized, (corner - p).normalized) > 0.3f);
                if (door)
                {
                    // A human stops at the door — walking INTO a closed one's collider is what
                    // produced the player circling it instead of opening it.
                    stickGoal = Vector2.zero;
                    yield return LookFor(door.transform.position + Vector3.up * 1.3f, 0.7f);
                    yield return Press(v => interactHeld = v, 0.12f);
                    yield return new WaitForSeconds(0.9f);
                    continue;
                }

                // Look ahead along the route, unless a tactic has pinned the view to a target.
                var lead = corner + Vector3.up * 1.5f;
                // When the corner is the goal itself, the offset normalises to zero and the view
                // rests on the goal. Otherwise the view leads 2 units past the corner, toward the
                // goal.
                lookAt = walkLook == null ? lead + (goal - corner).normalized * 2f : walkLook();
                // Deflection drops to 0.6 inside 4 units of the goal.
                stickGoal = StickFor(corner - p) * (rem.magnitude < 4f ? 0.6f : 1f);

                // A long walk gets the odd hop so it isn't one uninterrupted foot-slide.
                if (hop && Time.time > nextHop && pc.IsGrounded && rem.magnitude > 5f)
                {
                    nextHop = Time.time + UnityEngine.Random.Range(3f, 6f);
                    StartCoroutine(Press(v => jumpHeld = v, 0.18f));
                }
                yield return null;
            }
            // Only the stick is released; lookAt stays on the last point.
            stickGoal = Vector2.zero;
        }

        private IEnumerator SolvePuzzleAt(MinigameStation st)
        {
            yield return LookFor(st.transform.position + Vector3.up * 1.1f, 0.8f);
            // One E doesn't always open it: the interactor re-picks on its own timer and the
            // network round-trip, so a fixed tap count either misses or taps a menu that already
            // took the press. Try until the puzzle is actually up, nudging forward between.
            var who = pc.GetComponent<PlayerInteractor>();
            // Up to four presses, and no more once a mini-game is up.
            for (int tries = 0; tries < 4 && MinigameBase.Active == null; tries++)
            {
                if (who && who.Current == null)
                {
                    // No prompt yet means not quite facing it: step toward it first.
                    stickGoal = StickFor(st.transform.position - pc.transform.position) * 0.5f;
                    yield return new WaitForSeconds(0.35f);
                    stickGoal = Vector2.zero;
                }
                Log("interact: prompt=" + (who && who.Current != null ? who.Current.ToString() : "none"));
                yield return Press(v => interactHeld = v, 0.12f);
                yield return new WaitForSeconds(0.6f);
            }
            if (MinigameBase.Active is not PuzzleGame game) { Log("puzzle didn't open"); yield break; }

            Log("solving " + game.GetType().Name);
            // Watch it being worked.
            lookAt = null;
            yield return new WaitForSeconds(1.0f);

            // Give up on a mini-game rather than hang the run on it: a wrong guard in
            // a solver can leave it open forever.
            var solver = game.SolveForTest();
            var solveStart = Time.time;
            // Same stepping as SolveOpen: paced null steps, a 30 s cap, and an early exit when the
            // puzzle closes or the solver finishes.
            while (MinigameBase.Active == game && Time.time - solveStart < 30f && solver.MoveNext())
            {
                yield return solver.Current;
                if (solver.Current == null) yield return new WaitForSeconds(UnityEngine.Random.Range(0.14f, 0.26f));
            }
            yield return Until(() => MinigameBase.Active == null, 10f);
            // If it is still open after the wait, it is asked to close so the run can continue.
            if (MinigameBase.Active)
            {
                Log("puzzle still open; closing it");
                MinigameBase.Active.SendMessage("Close", SendMessageOptions.DontRequireReceiver);
            }
            yield return new WaitForSeconds(0.6f);
        }

        private IEnumerator Fight(float seconds)
        {
            var t0 = Time.time;
            var dirFlip = 0f;
            var nextHop = Time.time + 2f;
            var lastCop = -1f;
            int side = 1;
            while (Time.time - t0 < seconds)
            {
                var cop = NearestOfficer();
                // The fight ends early only 2.5 s after the last cop was seen, and only once a cop
                // has been seen at all; lastCop stays -1 until then.
                if (cop) lastCop = Time.time;
                // Stay a few seconds after the last cop was seen, then stop.
                else if (lastCop > 0f && Time.time - lastCop > 2.5f) break;
                if (!cop)
                {
                    // Nothing left to shoot: look around and wander — holding dead still reads as
                    // a frozen game.
                    var here = EndlessDirector.CellOf(pc.transform.position);
                    var center = new Vector3(here.x * 20f, 0f, here.y * 20f);
                    // The view sweeps at 25° per second around a 9-unit circle centred on the
                    // cell.
                    lookAt = center + Quaternion.Euler(0f, Time.time * 25f, 0f) * Vector3.forward * 9f + Vector3.up * 1.5f;
                    stickGoal = StickFor(center - pc.transform.position) * 0.5f;
                    fireHeld = false;
                    yield return null;
                    continue;
                }

                var at = cop.transform.position + Vector3.up * 1.2f;
                // No line of sight: close in first.
                if (Physics.Linecast(pc.mainCamera.transform.position, at, SightMask, QueryTriggerInteraction.Ignore))
                {
                    fireHeld = false;
                    // A WalkTo with a 1.2 s timeout is only a short step; line of sight is checked
                    // again afterwards.
                    yield return WalkTo(cop.transform.position, 6f, 1.2f, false);
                    continue;
                }
                lookAt = at;
                if (Time.time > dirFlip) { side = -side; dirFlip = Time.time + UnityEngine.Random.Range(0.9f, 1.8f); }
                var to = cop.transform.position - pc.transform.position; to.y = 0f;
                var strafe = Vector3.Cross(Vector3.up, to.normalized) * side;
                var d = to.magnitude;
                var dir = strafe + to.normalized * (d > 12f ? 0.6f : d < 6f ? -0.5f : 0f);
                stickGoal = StickFor(dir) * 0.9f;

                var cam = pc.mainCamera.transform;
                var onAim = Vector3.Angle(cam.forward, at - cam.position);
                // Fire only within 5° of the cop and within 22 units of it.
                fireHeld = onAim < 5f && d < 22f;

                if (Time.time > nextHop && pc.IsGrounded)
                {
                    nextHop = Time.time + UnityEngine.Random.Range(2f, 4f);
                    StartCoroutine(Press(v => jumpHeld = v, 0.18f));
                }
                yield return null;
            }
            fireHeld = false;
            stickGoal = Vector2.zero;
        }

        /// <summary>
        /// Every layer except 2 and 8 through 14. Every sight check in this class uses this mask.
        /// </summary>
        private static int SightMask => ~((1 << 2) | (0x7F << 8));

        // A view pinned by a tactic while walking; null leads the view along the route.
        private Func<Vector3> walkLook;
        private bool fightCops;
        private float copCheck;

        // A take of the 1.6b mower boss fight with a crew alongside.
        private IEnumerator Run16B(SaveData save)
        {
            var gm = GameManager.Instance;
            // Everything but the mower boss completed, plus the laser and an outfit.
            foreach (var m in MissionCatalog.Planets) save.GetRecord(m.id, true).completed = m != MissionCatalog.Mower;
            save.UnlockWeapon("laser");
            save.equippedHat = "cowboy_hat";
            save.equippedGlasses = "shades";
            save.equippedOutfit = "superhero";
            gm.StartMission(MissionCatalog.Mower);
            yield return Until(() => SceneManager.GetActiveScene().name == MissionCatalog.Mower.sceneName, 40f);
            yield return Until(() => PlayerController.Instance != null, 20f);
            pc = PlayerController.Instance;
            PlayerHealth.Invulnerable = true; // a fight on camera, not the ending one
            var boss = UnityEngine.Object.FindAnyObjectByType<AlienGame.Boss.Mower.MowerBoss>();
            var arena = AlienGame.Boss.Mower.MowerArena.Instance;
            yield return Until(() => boss && boss.Stage != default && InputFocus.PlayerHasFocus, 90f);
            Log($"fight started; boss at {boss.transform.position}, player at {pc.transform.position}");

            yield return Calibrate();
            var looks = new[]
            {
                new VideoCrewmate.Look { name = "Blorp", hat = "propeller_cap", glasses = "", outfit = "astronaut", skin = 2 },
                new VideoCrewmate.Look { name = "Xyla", hat = "flower_crown", glasses = "heart_glasses", outfit = "hawaiian", skin = 4 },
                new VideoCrewmate.Look { name = "Gorbo", hat = "viking_helmet", glasses = "", outfit = "ninja", skin = 7 },
                new VideoCrewmate.Look { name = "Kwee", hat = "party_hat", glasses = "star_glasses", outfit = "chef", skin = 10 },
            };
            var center = arena ? arena.Center : boss.transform.position;
            var mates = new List<VideoCrewmate>();
            for (int i = 0; i < looks.Length; i++)
            {
                var c = VideoCrewmate.Spawn(looks[i], center, i * Mathf.PI * 0.5f + 0.7f,
                    UnityEngine.Random.Range(14f, 22f), i);
                c.aimPoint = () => AimPointOn(boss);
                // Each mate deals 40 per second through DamageBoss, on top of the player's fire.
                c.dealDamage = dt => DamageBoss(boss, dt * 40f);
                mates.Add(c);
            }
            // Laser in hand.
            var ws = pc.GetComponent<WeaponSystem>();
            if (ws && ws.Get("laser")) ws.Equip(ws.Get("laser"));
            Time.captureFramerate = Fps;
            recording = true;
            StartCoroutine(Capture());

            // Glance at the crew, then at the boss.
            yield return LookFor(mates[0].transform.position + Vector3.up * 1.2f, 1.2f);
            yield return LookFor(boss.transform.position + Vector3.up * 4f, 1f);

            var t0 = Time.time;
            var dirFlip = 0f;
            var nextHop = Time.time + 1.5f;
            var burstUntil = 0f; // the human rests between bursts — firing non-stop reads as automatic
            var restUntil = 0f;
            int side = 1;
            // Runs for up to 75 s, or until the boss dies.
            while (Time.time - t0 < 75f && boss && !boss.Dead)
            {
                var point = AimPointOn(boss);
                lookAt = point;
                if (Time.time > dirFlip)
                { side = UnityEngine.Random.value < 0.8f ? -side : side; dirFlip = Time.time + UnityEngine.Random.Range(1f, 2.4f); }
                var to = boss.transform.position - pc.transform.position; to.y = 0f;
                var strafe = Vector3.Cross(Vector3.up, to.normalized) * side;
                var d = to.magnitude;
                // The player closes in beyond 22 units and backs off inside 13.
                var dir = strafe + to.normalized * (d > 22f ? 0.8f : d < 13f ? -0.9f : 0f);
                stickGoal = StickFor(dir) * 0.95f;

                var cam = pc.mainCamera.transform;
                var onAim = Vector3.Angle(cam.forward, point - cam.position);
                if (Time.time > restUntil && Time.time > burstUntil)
                { burstUntil = Time.time + UnityEngine.Random.Range(1.2f, 2.8f); restUntil = burstUntil + UnityEngine.Random.Range(0.4f, 1.1f); }
                fireHeld = onAim < 7f && Time.time < burstUntil;

                if (Time.time > nextHop && pc.IsGrounded)
                {
                    nextHop = Time.time + UnityEngine.Random.Range(1.8f, 3.6f);
                    StartCoroutine(Press(v => jumpHeld = v, 0.18f));
                }
                yield return null;
            }
            fireHeld = false;
            stickGoal = Vector2.zero;
            recording = false;
            Time.captureFramerate = 0;
            Log($"done: {frame} frames; boss {boss.Health:0}/{boss.MaxHealth:0} stage {boss.Stage}");
            File.WriteAllText(Path.Combine(outDir, "done.txt"), frame.ToString());
            yield return new WaitForSecondsRealtime(0.5f);
            Application.Quit();
        }

        /// <summary>A point to be on: the first exposed weak point if there is one, the hull
        /// otherwise.</summary>
        private static Vector3 AimPointOn(AlienGame.Boss.Mower.MowerBoss boss)
        {
            if (!boss) return Vector3.zero;
            var points = new List<AlienGame.Boss.Mower.MowerWeakPoint> { boss.grille, boss.engineWeak };
            if (boss.tanks != null) points.AddRange(boss.tanks);
            if (boss.wheelPoints != null) points.AddRange(boss.wheelPoints);
            // The order is grille, engine, tanks, then wheels; the first exposed point wins. Null
            // entries are skipped.
            foreach (var p in points)
                if (p && p.Exposed) return p.transform.position;
            // Nothing exposed: aim at the hull mass rather than at nothing.
            return boss.transform.position + Vector3.up * 3.2f;
        }

        private static void DamageBoss(AlienGame.Boss.Mower.MowerBoss boss, float amount)
        {
            // No damage is dealt until the fight has a stage.
            if (!boss || boss.Dead || boss.Stage == default) return;
            // Whatever is actually exposed, else the boss itself.
            var points = new List<AlienGame.Boss.Mower.MowerWeakPoint> { boss.grille, boss.engineWeak };
            if (boss.tanks != null) points.AddRange(boss.tanks);
            if (boss.wheelPoints != null) points.AddRange(boss.wheelPoints);
            foreach (var p in points)
                if (p && p.Exposed) { p.TakeDamage(amount); return; }
            boss.TakeDamage(amount);
        }

        // A human still worth stunning: present, and not already down, beamed or carried.
        private static bool Free(NPCBrain b) => b && b.isActiveAndEnabled
            && b.State != BrainState.Stunned && b.State != BrainState.Abducted
            && b.State != BrainState.Carried && !b.KnockedOut;

        /// <summary>The nearest free cop the player's eye can actually see — line of sight,
        /// not just proximity.</summary>
        private NPCBrain VisibleCop(float range)
        {
            var s = AlienGame.AI.PoliceSquad.Instance;
            if (!s || !pc) return null;
            var eye = pc.mainCamera ? pc.mainCamera.transform.position : pc.transform.position + Vector3.up * 1.5f;
            return s.Officers
                .Where(o => Free(o) && (o.transform.position - pc.transform.position).magnitude < range
                            && !Physics.Linecast(eye, o.transform.position + Vector3.up * 1.2f, SightMask, QueryTriggerInteraction.Ignore))
                .OrderBy(o => (o.transform.position - pc.transform.position).sqrMagnitude)
                .FirstOrDefault();
        }

        /// <summary>Swap to the stunner, circle the cop and shoot until it topples, then swap back.</summary>
        private IEnumerator StunCop(NPCBrain cop)
        {
            var ws = pc.GetComponent<WeaponSystem>();
            var before = ws ? ws.Current : null;
            if (ws && ws.Get("stun")) ws.Equip(ws.Get("stun"));
            var t0 = Time.time;
            int side = UnityEngine.Random.value < 0.5f ? 1 : -1;
            // Drop any pinned view for the duration so the aim stays on the cop.
            var keepLook = walkLook;
            walkLook = null;
            // Ends after 6 s or once the cop is no longer Free.
            while (Time.time - t0 < 6f && Free(cop))
            {
                var at = cop.transform.position + Vector3.up * 1.2f;
                lookAt = at;
                var to = cop.transform.position - pc.transform.position; to.y = 0f;
                stickGoal = StickFor(Vector3.Cross(Vector3.up, to.normalized) * side) * 0.6f;
                // Fire in taps, and only once the view is on it.
                var cam = pc.mainCamera.transform;
                // While on target this flips every frame, true then false, so at 60 fps the button
                // is down on at most 30 frames a second.
                fireHeld = Vector3.Angle(cam.forward, at - cam.position) < 5f && !fireHeld;
                yield return null;
            }
            fireHeld = false;
            stickGoal = Vector2.zero;
            walkLook = keepLook;
            // The earlier weapon is re-equipped only if it changed.
            if (ws && before && ws.Current != before) ws.Equip(before);
        }

        private NPCBrain NearestOfficer()
        {
            var s = AlienGame.AI.PoliceSquad.Instance;
            if (!s) return null;
            return s.Officers
                .Where(o => o && o.isActiveAndEnabled
                    && o.State != BrainState.Stunned && o.State != BrainState.Abducted && o.State != BrainState.Carried)
                .OrderBy(o => Vector3.Distance(o.transform.position, pc.transform.position))
                .FirstOrDefault();
        }

        private IEnumerator BeamSpecimen(float seconds)
        {
            var dir = EndlessDirector.Instance;
            var cell = EndlessDirector.CellOf(pc.transform.position);
            // Only specimens in the player's current cell are considered.
            var spec = dir.SpecimensIn(cell).Where(a => a && !a.IsAbducted)
                          .OrderBy(a => Vector3.Distance(a.transform.position, pc.transform.position)).FirstOrDefault();
            if (!spec) { Log("no specimen here"); yield break; }
            Log("beaming " + spec.name);
            yield return WalkTo(spec.transform.position, 5f, 8f, false);
            var t0 = Time.time;
            while (Time.time - t0 < seconds && spec && !spec.IsAbducted)
            {
                lookAt = spec.transform.position + Vector3.up * 0.4f;
                var cam = pc.mainCamera.transform;
                fireHeld = Vector3.Angle(cam.forward, lookAt.Value - cam.position) < 6f;
                stickGoal = Vector2.zero;
                yield return null;
            }
            fireHeld = false;
            yield return new WaitForSeconds(0.8f);
        }

        private static Vector3 Flat(Vector3 v) { return new Vector3(v.x, 0f, v.z); }

        private void OnDestroy()
        {
            // The virtual devices are removed from the Input System along with this object.
            if (pad != null) InputSystem.RemoveDevice(pad);
            if (mouse != null) InputSystem.RemoveDevice(mouse);
            log?.Dispose();
        }
    }
}
