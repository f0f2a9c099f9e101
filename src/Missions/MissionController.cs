/*
 * Runs one mission from start to results screen. Start settles the player count first: the server
 * writes it and resets the shared NetGame values, and clients wait for a new MissionStamp. It then
 * scales and sorts the objectives, hooks their Changed events and gets the local player ready, and
 * Intro sets running. Update on the server counts the mission time. OnObjectiveChanged opens
 * extraction once every required objective is done and calls Succeed when extraction completes.
 * Succeed, Fail and EndEndless all end through Broadcast and EndSequence, where the Ended flag
 * lets only the first ending through.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using AlienGame.AI;
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.Net;
using AlienGame.Player;
using AlienGame.Save;
using AlienGame.Stealth;
using AlienGame.UI;
using AlienGame.Weapons;
using Unity.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace AlienGame.Missions
{
    public class MissionController : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this controller;
        /// ReceiveRemoteResult reaches the mission through it.
        /// </summary>
        public static MissionController Instance { get; private set; }

        public string missionId = "m01_suburb";
        /// <summary>
        /// On the server Start raises this by 12% per extra player, so with 3 players 420 becomes
        /// 420 × 1.24 = 520.8 seconds before scoring uses it.
        /// </summary>
        public float parSeconds = 420f;
        /// <summary>
        /// Start copies this into the static StealthTarget.AmbientVisibility, so the last mission
        /// to start sets it for everyone.
        /// </summary>
        [Range(0f, 1f)] public float ambientVisibility = 0.4f;
        public string musicSet = "mission";
        public string timeOfDay = "11:47 PM";
        public Transform playerStart;
        public ExtractionZone extraction;
        public bool skipIntro;
        /// <summary>
        /// When set, abductions only rumble, the police-arrival handler is never attached, and
        /// RefreshHud leaves the HUD alone.
        /// </summary>
        [Tooltip("Infinite Invasion: no extraction or stealth; the run ends when every " +
                 "alien is down (EndlessDirector)")]
        public bool endless;
        public List<Objective> Objectives { get; private set; } = new();

        /// <summary>
        /// Remote clients read the server's copy, which Update pushes at most every 0.5 seconds, so
        /// their clock can lag by up to that much.
        /// </summary>
        public float ElapsedTime =>
            Net.Net.IsRemoteClient && NetGame.Instance ? NetGame.Instance.MissionElapsed.Value : elapsed;
        public bool Ended { get; private set; }
        public int StunsUsed { get; set; }
        public int ExtraSpecimens { get; private set; }

        /// <summary>
        /// Clamped to 1–5 on the server; clients take the server's ScaledPlayers value, or keep 1
        /// if NetGame never appears.
        /// </summary>
        public int Players { get; private set; } = 1;
        bool extractionOpen;
        bool running;
        float elapsed;
        /// <summary>
        /// Starts at zero, so the first running Update on the server syncs the elapsed time at
        /// once.
        /// </summary>
        float syncTimer;
        MissionInfo info;
        /// <summary>
        /// The abductables named by AbductObjective targets; an abduction outside this set that
        /// isn't a Collectible counts as an extra specimen.
        /// </summary>
        readonly HashSet<Abductable> objectiveTargets = new();

        void Awake()
        {
            Instance = this;
            // Makes sure an AlertManager exists before Start calls GetComponent on it and scales
            // it for the player count.
            if (!GetComponent<AlienGame.AI.AlertManager>()) gameObject.AddComponent<AlienGame.AI.AlertManager>();
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            // The abduction event is static, so a handler left on it would keep calling into a
            // destroyed controller after a scene change.
            Abductable.OnAnyAbducted -= OnAnyAbducted;
            if (NetGame.Instance) NetGame.Instance.ObjectiveMask.OnValueChanged -= OnMaskChanged;
        }

        /// <summary>
        /// Static, so it outlives a scene reload and lets a client tell a freshly bumped
        /// MissionStamp from the one it saw on the last mission.
        /// </summary>
        static int lastSeenStamp;

        /// <summary>
        /// Runs as a coroutine across several frames, so the client wait and the player wait below
        /// don't block the game.
        /// </summary>
        IEnumerator Start()
        {
            info = MissionCatalog.Get(missionId);
            StealthTarget.AmbientVisibility = ambientVisibility;

            // ---- player count and scaling settle first (every peer early-outs) ----
            float wait;
            if (Net.Net.IsServer)
            {
                Players = Mathf.Clamp(Net.Net.PlayerCount, 1, 5);
                // Resets every shared mission value for a fresh run. The stamp goes up last as the
                // signal that the values now belong to this mission.
                if (NetGame.Instance && NetGame.Instance.IsSpawned)
                {
                    NetGame.Instance.ScaledPlayers.Value = Players;
                    NetGame.Instance.ObjectiveMask.Value = 0;
                    NetGame.Instance.ExtractionOpen.Value = false;
                    NetGame.Instance.ExtractionProgress.Value = 0;
                    NetGame.Instance.MissionEnded.Value = false;
                    NetGame.Instance.PoliceCalled.Value = false;
                    NetGame.Instance.TimesSpotted.Value = 0;
                    NetGame.Instance.MissionElapsed.Value = 0;
                    NetGame.Instance.MissionStamp.Value = NetGame.Instance.MissionStamp.Value + 1;
                }
            }
            else
            {
                wait = 0f;
                // Waits until NetGame exists and its stamp differs from the one last seen, for at
                // most 4 seconds. On timeout with NetGame present, the possibly stale
                // ScaledPlayers value is still used.
                while (wait < 4f && (NetGame.Instance == null ||
                                     NetGame.Instance.MissionStamp.Value == lastSeenStamp)) { wait += Time.deltaTime; yield return null; }
                if (NetGame.Instance)
                {
                    Players = NetGame.Instance.ScaledPlayers.Value;
                    lastSeenStamp = NetGame.Instance.MissionStamp.Value;
                }
            }

            // ---- objectives: let every objective drop optional parts sized for this
            //      many players (so more players = more work = more points), and switch
            //      off any that don't apply -- then snapshot the final list ----
            var allObjectives = FindObjectsByType<Objective>(FindObjectsSortMode.None).ToList();
            // An objective whose ApplyScaling returns false is switched off, so the activeSelf
            // filter below drops it.
            foreach (var o in allObjectives)
                if (!o.ApplyScaling(Players)) o.gameObject.SetActive(false);
            // The order must come out the same on every peer, because index i is bit i of
            // ObjectiveMask. Main objectives come first (false sorts before true), then by order,
            // then by name.
            Objectives = allObjectives.Where(o => o.gameObject.activeSelf)
                .OrderBy(o => o.isBonus).ThenBy(o => o.order).ThenBy(o => o.name).ToList();
            foreach (var o in Objectives)
            {
                o.Changed += OnObjectiveChanged;
                // Null entries in a target list are skipped.
                if (o is AbductObjective ao)
                    foreach (var t in ao.targets) if (t) objectiveTargets.Add(t);
            }

            if (Net.Net.IsServer)
            {
                // Only the server counts abductions; clients learn of results through the mask and
                // the result RPC.
                Abductable.OnAnyAbducted += OnAnyAbducted;
                var am = GetComponent<AlienGame.AI.AlertManager>();
                am.ScaleForPlayers(Players);
                // When police arrive and PoliceSquad.Dispatch returns false, the mission fails,
                // unless it has already ended.
                if (!endless) am.OnPoliceArrived += () =>
                {
                    if (Ended) return;
                    if (!PoliceSquad.Dispatch(Players))
                        Fail("The police showed up! The mothership had to pull you out.");
                };
                // More players = more par time, and NPCs spot you faster.
                parSeconds *= 1f + 0.12f * (Players - 1);
                // NPCs spot players faster with more players: with 2 players each seeRate is
                // multiplied by 1.08.
                foreach (var p in NPCPerception.All)
                    p.seeRate *= 1f + 0.08f * (Players - 1);
            }
            else if (NetGame.Instance)
            {
                NetGame.Instance.ObjectiveMask.OnValueChanged += OnMaskChanged;
                // Applies the current mask at once, so completions made before this client
                // subscribed are mirrored too.
                OnMaskChanged(0, NetGame.Instance.ObjectiveMask.Value);
            }

            // ---- player: spawn (solo) or wait for our own owned player (multiplayer) ----
            PlayerController pc = null;
            // In a networked game the player is spawned elsewhere, so this polls for up to 10
            // seconds for the local PlayerController.
            if (Net.Net.Active)
            {
                wait = 0f;
                while ((pc = PlayerController.Instance) == null && wait < 10f)
                { wait += Time.deltaTime; yield return null; }
            }
            else
            {
                // Solo play creates the player at playerStart, or at the origin facing 0° when
                // none is assigned.
                pc = PlayerFactory.Create(playerStart ? playerStart.position : Vector3.zero,
                                          playerStart ? playerStart.eulerAngles.y : 0f,
                                          true);
            }
            if (pc) ApplyUpgrades(pc);

            // A music track named after the mission wins over the generic musicSet.
            AudioManager.PlayMusic(AudioManager.HasMusic(missionId) ? missionId : musicSet);

            // Intro is what sets running; with no player the timer starts at once.
            if (pc) yield return Intro(pc, pc.transform.position);
            else running = true;
        }

        /// <summary>
        /// Multiplies the player's and weapons' tuning values by the saved upgrades. The
        /// UpgradesApplied marker stops a second call from stacking them on the same player.
        /// Upgrades that hit the same value compound: energy_tank and mega_tank together give 1.4 ×
        /// 1.4 = 1.96× max energy.
        /// </summary>
        static void ApplyUpgrades(PlayerController pc)
        {
            var save = Core.GameManager.Instance ? Core.GameManager.Instance.Save : null;
            // With no GameManager or save, nothing is applied and no marker is added.
            if (save == null || pc.GetComponent<UpgradesApplied>()) return;   // clients don't double-apply
            pc.gameObject.AddComponent<UpgradesApplied>();
            var energy = pc.GetComponent<PlayerEnergy>();
            if (save.HasUpgrade("energy_tank")) energy.max *= 1.4f;
            if (save.HasUpgrade("regen")) energy.regenPerSecond *= 1.6f;
            if (save.HasUpgrade("quiet_feet"))
            {
                pc.walkNoise *= 0.6f; pc.sprintNoise *= 0.6f; pc.crouchNoise *= 0.6f; pc.landNoise *= 0.6f;
            }
            if (save.HasUpgrade("cloak_eff")) pc.GetComponent<Cloak>().drainPerSecond *= 0.6f;
            if (save.HasUpgrade("mega_tank")) energy.max *= 1.4f;
            if (save.HasUpgrade("jump_jets")) pc.jumpVelocity *= 1.3f;
            if (save.HasUpgrade("sprint_boost")) pc.sprintSpeed *= 1.2f;
            if (save.HasUpgrade("hover_tank")) pc.hoverEnergyPerSecond *= 0.6f;
            // Refills after max may have grown, so the player starts on a full, upgraded tank.
            energy.Refill(energy.max);
            var ws = pc.GetComponent<WeaponSystem>();
            // Without a WeaponSystem only the weapon upgrades are skipped; the movement and energy
            // ones above have already taken effect.
            if (!ws) return;
            if (save.HasUpgrade("stun_long") && ws.Get("stun") is StunRay s) s.stunSeconds *= 1.6f;
            if (save.HasUpgrade("hypno_fast") && ws.Get("hypno") is HypnoRay h) { h.chargeTime *= 0.5f; h.hypnoSeconds *= 1.4f; }
            if (save.HasUpgrade("beam_strong") && ws.Get("tractor") is TractorBeam tb) { tb.drainPerSecond *= 0.6f; tb.throwSpeed *= 1.5f; }
            if (save.HasUpgrade("beam_range") && ws.Get("tractor") is TractorBeam tr2) tr2.range *= 1.5f;
            if (save.HasUpgrade("stun_eff") && ws.Get("stun") is StunRay s2) s2.energyCost *= 0.6f;
            if (save.HasUpgrade("hypno_range") && ws.Get("hypno") is HypnoRay h2) h2.range *= 1.6f;
            if (save.HasUpgrade("shrink_long") && ws.Get("shrink") is ShrinkRay sh) sh.duration *= 1.6f;
            if (save.HasUpgrade("decoy_cheap") && ws.Get("decoy") is HologramDecoy d) d.energyCost *= 0.5f;
            // Each weapon upgrade applies only when the weapon under that key has the matching
            // type.
            if (save.HasUpgrade("laser_overclock") && ws.Get("laser") is LaserGun lz) { lz.damagePerSecond *= 1.5f; lz.drainPerSecond *= 0.75f; }
        }

        IEnumerator Intro(PlayerController pc, Vector3 ground)
        {
            // Called before the skipIntro check, so the objective list shows in both paths.
            RefreshHud();   // show the objective list during the beam-down/briefing
            if (skipIntro) { running = true; yield break; }
            InputFocus.Push(this, lockMouse:true);
            PlayerHUD.Instance?.SetHidden(true);

            // With info this reads like "location  -  11:47 PM", plus the player-count note when
            // more than one alien plays.
            string t = info != null ? $"{info.location}  -  " + timeOfDay : timeOfDay;
            if (Players > 1) t += $"  -  {Players} aliens (harder!)";
            var card = TitleCard.Show(info != null ? "MISSION " + info.Code : "MISSION",
                                      info != null ? info.title : missionId, t);

            // ---- beam-down cinematic ----
            var beam = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            // The collider is removed so the beam can't block the player or anything else.
            MaterialLibrary.SafeDestroy(beam.GetComponent<Collider>());
            // Unity's cylinder is 2 units tall, so a y-scale of 12 centred 12 up spans from the
            // ground to 24 units above it.
            beam.transform.position = ground + Vector3.up * 12f;
            beam.transform.localScale = new Vector3(2.2f, 12f, 2.2f);
            var mat = MaterialLibrary.BeamInstance(new Color(0.5f, 2.2f, 1f, 0.8f), 10f, 2f, 1.2f);
            mat.SetFloat("_VerticalFade", 0f);
            beam.GetComponent<Renderer>().sharedMaterial = mat;
            var light = new GameObject("BeamLight").AddComponent<Light>();
            light.type = LightType.Point; light.color = new Color(0.5f, 1f, 0.6f); light.range = 9f; light.intensity = 4f;
            light.transform.position = ground + Vector3.up * 2f;
            AudioManager.Play2D("beam_down", 0.9f);

            var cc = pc.GetComponent<CharacterController>();
            float t2 = 0f, dur = 2.4f;
            Vector3 from = ground + Vector3.up * 7f;
            // The CharacterController is off during the descent so that setting transform.position
            // directly takes effect; it is switched back on once the player is on the ground.
            cc.enabled = false;
            while (t2 < dur)
            {
                t2 += Time.deltaTime;
                // SmoothStep eases the 7-unit drop over 2.4 seconds, slow at both ends.
                pc.transform.position = Vector3.Lerp(from, ground, Mathf.SmoothStep(0, 1, t2 / dur));
                yield return null;
            }
            // Snaps to the exact landing point once the loop ends.
            pc.transform.position = ground;
            cc.enabled = true;

            // fade the beam out
            float fade = 0f;
            // Beam intensity drops from 1.2 and the light from 4 to zero over 0.8 seconds, then
            // both objects are destroyed.
            while (fade < 0.8f)
            {
                fade += Time.deltaTime;
                mat.SetFloat("_Intensity", Mathf.Lerp(1.2f, 0f, fade / 0.8f));
                light.intensity = Mathf.Lerp(4f, 0f, fade / 0.8f);
                yield return null;
            }
            Destroy(beam); Destroy(light.gameObject);

            if (card) card.Hide();
            PlayerHUD.Instance?.SetHidden(false);
            // Pops the input focus pushed above, then starts the timer.
            InputFocus.Pop(this);
            running = true;
            RefreshHud();
            var hints = GetComponent<TutorialHints>();
            if (hints) hints.Begin();
        }

        void Update()
        {
            // Only the server counts time, and only between the end of the intro and the end of
            // the mission.
            if (!running || Ended || !Net.Net.IsServer) return;
            elapsed += Time.deltaTime;
            syncTimer -= Time.deltaTime;
            if (syncTimer <= 0f && NetGame.Instance && NetGame.Instance.IsSpawned)
            {
                syncTimer = 0.5f;
                NetGame.Instance.MissionElapsed.Value = elapsed;
            }
        }

        void OnAnyAbducted(Abductable a)
        {
            // In endless mode an abduction only rumbles; no specimen is counted.
            if (endless) { Core.Rumble.Pulse(0.3f, 0.5f, 0.25f); return; }
            if (!objectiveTargets.Contains(a) && a.GetComponent<Collectible>() == null)
            {
                ExtraSpecimens++;
                // The +150 in the message is a fixed number, separate from what scoring later
                // gives per specimen.
                Toasts.All($"Bonus specimen: {a.displayName}! (+{150})");
            }
            Core.Rumble.Pulse(0.3f, 0.5f, 0.25f);
        }

        void OnMaskChanged(int previous, int mask)
        {
            // Bit i stands for Objectives[i]. The cap of 31 keeps the shift below the sign bit, so
            // objectives after the 31st never sync. The loop only marks objectives complete and
            // never clears one.
            for (int i = 0; i < Objectives.Count && i < 31; i++)
                if ((mask & (1 << i)) != 0 && !Objectives[i].Completed)
                    Objectives[i].MirrorCompleted();
        }

        void OnObjectiveChanged(Objective o)
        {
            // The stinger plays on every peer; only the server toasts, and never for the
            // extraction objective itself.
            if (o.Completed)
            {
                AudioManager.PlayStinger("stinger_objective");
                if (Net.Net.IsServer && o is not ExtractObjective)
                    Toasts.All((o.isBonus ? "BONUS COMPLETE: " : "OBJECTIVE COMPLETE: ") + o.description);
            }
            if (Net.Net.IsServer)
            {
                if (NetGame.Instance && NetGame.Instance.IsSpawned)
                {
                    // Rebuilds the whole mask from scratch; for example, objectives 0 and 2
                    // complete gives 1 | 4 = 5.
                    int mask = 0;
                    for (int i = 0; i < Objectives.Count && i < 31; i++)
                        if (Objectives[i].Completed) mask |= (1 << i);
                    NetGame.Instance.ObjectiveMask.Value = mask;
                }
                // Opens extraction only once. All returns true on an empty set, so a mission with
                // no required objectives opens extraction on the first change.
                if (!extractionOpen &&
                    Objectives.Where(x => !x.isBonus && x is not ExtractObjective).All(x => x.Completed))
                {
                    extractionOpen = true;
                    if (extraction) extraction.Activate();
                    Toasts.All(Players > 1
                        ? "All objectives complete! Everyone get to the beam-up point!"
                        : "All objectives complete! Get to the beam-up point!");
                }
                // Completing the extraction objective is the only path to Succeed here.
                if (o is ExtractObjective && o.Completed) Succeed();
            }
            else
            {
                // mirror the extraction state locally for pings/visuals (the server owns it)
                if (!(o is ExtractObjective) &&
                    Objectives.Where(x => !x.isBonus && x is not ExtractObjective).All(x => x.Completed))
                    extractionOpen = true;
            }
            RefreshHud();
        }

        public void RefreshHud()
        {
            if (endless) return;   // EndlessDirector owns the HUD (puzzle + breaches)
            var list = new List<ObjectiveView>();
            bool open = extractionOpen || (NetGame.Instance && NetGame.Instance.ExtractionOpen.Value);
            // The extraction objective stays hidden until extraction opens, whether the local flag
            // or the networked ExtractionOpen says so.
            foreach (var o in Objectives)
                if (o is not ExtractObjective || open)
                    list.Add(new ObjectiveView { text = o.DisplayText, done = o.Completed,
                                                  bonus = o.isBonus, failed = o.Failed });
            PlayerHUD.Instance?.SetObjectives(list);
        }

        void Succeed()
        {
            if (Ended) return;
            var am = AlertManager.Instance;

            // Counted before the dungeon check, though only the standard path below uses them.
            int main = Objectives.Count(o => !o.isBonus && o.Completed);
            int bonusDone = Objectives.Count(o => o.isBonus && o.Completed);
            int bonusTotal = Objectives.Count(o => o.isBonus);

            // -- Dungeon Raid: the new rating (objectives + damage + speed) --
            var dungeon = Missions.Dungeon.DungeonDirector.Instance;
            // When a DungeonDirector exists, the dungeon rating replaces standard scoring and the
            // method returns after broadcasting. Fields are reused: stealthPoints carries damage
            // points, bonusDone and bonusTotal carry enemies down and total, and timesSpotted
            // carries rounded crew damage.
            if (dungeon)
            {
                if (dungeon.boss && dungeon.boss.Dead) Missions.Dungeon.DungeonRating.OnBossDown(dungeon.boss);
                int reqTotal = Objectives.Count(o => !(o is ExtractObjective));
                int reqDone = Objectives.Count(o => !(o is ExtractObjective) && o.Completed);
                float taken = Missions.Dungeon.DungeonRating.CrewDamageTaken();
                var res = Missions.Dungeon.DungeonRating.Compute(reqDone, reqTotal,
                    Missions.Dungeon.DungeonRating.EnemiesDown, Missions.Dungeon.DungeonRating.EnemiesTotal,
                    elapsed, Missions.Dungeon.DungeonRating.ParSeconds(dungeon), taken, Players);
                Broadcast(new ResultPayload {
                    success = true,
                    missionId = missionId,
                    objectivePoints = res.clear, speedPoints = res.speed, stealthPoints = res.damage,
                    total = res.total, stealth = 1,
                    bonusDone = Missions.Dungeon.DungeonRating.EnemiesDown,
                    bonusTotal = Missions.Dungeon.DungeonRating.EnemiesTotal,
                    timesSpotted = Mathf.RoundToInt(taken),   // "crew damage" for the dungeon HUD
                    playerCount = Players, timeSeconds = elapsed,
                    damageDealt = Mathf.RoundToInt(Missions.Dungeon.DungeonRating.DamageDealt),
                    clearPercent = Mathf.RoundToInt(res.clearFraction * 100f)
                });
                return;
            }

            // Without an AlertManager the stealth inputs fall back to zero sightings and no
            // police.
            var breakdown = Scoring.Compute(main, bonusDone, ExtraSpecimens, elapsed, parSeconds,
                am ? am.TimesSpotted : 0, am && am.EverCalledPolice, StunsUsed);

            var payload = new ResultPayload
            {
                success = true,
                missionId = missionId,
                objectivePoints = breakdown.objectivePoints, bonusPoints = breakdown.bonusPoints,
                specimenPoints = breakdown.specimenPoints, speedPoints = breakdown.speedPoints,
                stealthPoints = breakdown.stealthPoints, pacifistPoints = breakdown.pacifistPoints,
                total = breakdown.total, stealth = (byte)breakdown.stealth,
                bonusDone = bonusDone, bonusTotal = bonusTotal,
                timesSpotted = am ? am.TimesSpotted : 0,
                playerCount = Players, timeSeconds = elapsed,
            };
            Broadcast(payload);
        }

        /// <summary>Called by EndlessDirector once every alien is down: the run is over.
        /// The save reuses the two int slots (bonusDone = puzzles cleared,
        /// bonusTotal = aliens abducted). failed = false — there is no "bad" ending.</summary>
        public void EndEndless(int score, int puzzlePoints, int abductPoints, int puzzles, int abducted, int officersDown)
        {
            // Only the server may end the run, and only once.
            if (Ended || !Net.Net.IsServer) return;
            Broadcast(new ResultPayload
            {
                success = true,
                missionId = missionId,
                objectivePoints = puzzlePoints, specimenPoints = abductPoints, total = score,
                bonusDone = puzzles, bonusTotal = abducted,
                timesSpotted = officersDown,
                timeSeconds = elapsed, playerCount = Players, stealth = 1
            });
        }

        public void Fail(string reason)
        {
            // Clients ignore this; their failure arrives through the result RPC.
            if (Ended || !Net.Net.IsServer) return;
            Broadcast(new ResultPayload
            {
                success = false, missionId = missionId, failReason = reason,
                timeSeconds = elapsed, playerCount = Players
            });
        }

        /// <summary>
        /// Marks the mission ended on the network, sends the result RPC in multiplayer only, and
        /// runs the end sequence here. StartCoroutine runs EndSequence up to its first yield at
        /// once, so Ended is already true when this returns.
        /// </summary>
        void Broadcast(ResultPayload r)
        {
            if (NetGame.Instance && NetGame.Instance.IsSpawned)
            {
                NetGame.Instance.MissionEnded.Value = true;
                if (Net.Net.IsMultiplayer) NetGame.Instance.MissionResultRpc(r);
            }
            StartCoroutine(EndSequence(r));
        }

        /// <summary>NetGame RPC landing spot (static so NetGame never needs a reference).</summary>
        public static void ReceiveRemoteResult(ResultPayload r)
        {
            // Ignored when no controller is loaded or this peer has already ended, so a result
            // that also ran locally isn't shown twice.
            if (Instance && !Instance.Ended) Instance.StartCoroutine(Instance.EndSequence(r));
        }

        IEnumerator EndSequence(ResultPayload r)
        {
            // The guard makes the first payload win when several endings race.
            if (Ended) yield break;
            Ended = true;

            // The rank is always recomputed from the total by Scoring.RankFor rather than carried
            // in the payload.
            var result = new MissionResult
            {
                missionId = r.missionId.ToString(), success = r.success, failReason = r.failReason.ToString(),
                timeSeconds = r.timeSeconds, rating = (StealthRating)r.stealth,
                bonusDone = r.bonusDone, bonusTotal = r.bonusTotal, timesSpotted = r.timesSpotted,
                score = r.total, damageDealt = r.damageDealt, clearPercent = r.clearPercent, playerCount = r.playerCount,
                scoreBreakdown = new ScoreBreakdown {
                    objectivePoints = r.objectivePoints, bonusPoints = r.bonusPoints,
                    specimenPoints = r.specimenPoints, speedPoints = r.speedPoints,
                    stealthPoints = r.stealthPoints, pacifistPoints = r.pacifistPoints,
                    total = r.total, stealth = (StealthRating)r.stealth,
                    rank = Scoring.RankFor(r.total)
                }
            };

            // Pushes focus with the mouse unlocked so the results screen can be clicked; the
            // weapon is cancelled and the HUD hidden.
            InputFocus.Push(this, lockMouse:false);
            var ws = PlayerController.Instance ? PlayerController.Instance.GetComponent<WeaponSystem>() : null;
            if (ws) ws.CancelCurrent();
            AudioManager.StopMusic();
            AudioManager.PlayStinger(r.success ? "stinger_victory" : "stinger_fail");
            PlayerHUD.Instance?.SetHidden(true);

            if (r.success)
            {
                var pc = PlayerController.Instance;
                if (pc)
                {
                    pc.GetComponent<CharacterController>().enabled = false;
                    float t = 0, dur = 1.6f;
                    Vector3 from = pc.transform.position;
                    while (t < dur)
                    {
                        t += Time.deltaTime;
                        // Rise is 4t², so after the full 1.6 seconds the player is 1.6² × 4 =
                        // 10.24 units up.
                        pc.transform.position = from + Vector3.up * (t * t * 4f);
                        yield return null;
                    }
                }
            }
            else
            {
                yield return new WaitForSeconds(1.0f);
            }

            // The result reaches GameManager before the results screen is shown.
            if (GameManager.Instance) GameManager.Instance.ReportMissionResult(result);
            ResultsScreen.Show(result, info);
        }

        public void Retry()
        {
            // Clients return at once. The host reloads the current scene, through GameManager when
            // one exists.
            if (!Net.Net.IsServer) return;   // only the host drives the scene
            if (GameManager.Instance)
                GameManager.Instance.LoadScene(gameObject.scene.name);
            else SceneManager.LoadScene(gameObject.scene.name);
        }
    }
}
