/*
 * Runs one mission from scene start to result screen. Start decides the headcount (the server
 * reads the lobby and clears the replicated state; a client waits for a fresh mission stamp),
 * drops and sorts the objectives for that headcount, hooks their events, then spawns or waits for
 * the local avatar, applies saved upgrades and plays the beam-down intro, after which Update
 * advances the clock. Objective changes flow through OnObjectiveChanged. On the server this
 * rebuilds the replicated completion mask, opens extraction and calls Succeed when the extract
 * objective completes. Succeed and Fail build a result payload, and Broadcast ends the mission
 * locally and sends it to clients, where ReceiveRemoteResult runs the same EndSequence. The
 * Objectives order is shared state: list index i is bit i of the mask on every machine.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using AlienGame.Core;
using AlienGame.Save;
using AlienGame.Audio;
using AlienGame.UI;
using AlienGame.Weapons;
using AlienGame.Net;
using AlienGame.Player;
using AlienGame.Stealth;
using Unity.Netcode;

namespace AlienGame.Missions
{
    /// <summary>
    /// Owns the mission flow: beam-down intro, timer, objectives, extraction
    /// zone and score.
    /// Multiplayer: the SERVER is referee. It replicates the objective mask and
    /// the clock, and announces the result to every client.
    /// </summary>
    public class MissionController : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points here, so a newer
        /// controller's registration is not wiped by an older one being destroyed.
        /// </summary>
        public static MissionController Instance { get; private set; }

        public string missionId = "m01_suburb";
        /// <summary>
        /// Scaled once in Start on the server by 12% per extra player, e.g. three players: 420 *
        /// 1.24 = 520.8 seconds.
        /// </summary>
        public float parSeconds = 420f;
        /// <summary>
        /// Copied into the static StealthTarget.AmbientVisibility in Start, so the last controller
        /// to start sets it for everyone.
        /// </summary>
        [Range(0f, 1f)] public float ambientVisibility = 0.4f;
        public Transform playerStart;
        public ExtractionZone extraction;
        public string musicSet = "mission";
        public string timeOfDay = "11:47 PM";
        public bool skipIntro;

        /// <summary>
        /// On the server this is the lobby count clamped to 1..5; a client copies the server's
        /// ScaledPlayers value, and it stays 1 if no NetGame exists.
        /// </summary>
        public int Players { get; private set; } = 1;
        public List<Objective> Objectives { get; private set; } = new List<Objective>();
        /// <summary>Targets of the abduction objectives. Abducting one of these
        /// counts through its objective, not as a bonus specimen.</summary>
        private readonly HashSet<Abductable> objectiveTargets = new HashSet<Abductable>();
        /// <summary>
        /// Set once on the server just before the zone is activated; a client sets it locally only
        /// to reveal the extract row on its HUD.
        /// </summary>
        private bool extractionOpen;
        /// <summary>
        /// Stays false until the intro finishes or is skipped, so the clock does not run during the
        /// beam-down.
        /// </summary>
        private bool running;
        private float elapsed;
        /// <summary>Local clock.</summary>
        public float ElapsedTime
        {
            get
            {
                // Remote client: the replicated clock from the server.
                if (Net.Net.IsRemoteClient && NetGame.Instance)
                    return NetGame.Instance.MissionElapsed.Value;
                return elapsed;
            }
        }
        // Server AND solo
        private float syncTimer;

        // --- 5-PLAYER SCALING --------------------------------------------------
        // Five hunters can't be sneaked around, and five sneakers can't be caught.
        // So the aliens get SHARPER per head added, and the time to
        // match gets a little longer. A solo player's mission is completely
        // untouched - `Players - 1` is zero.
        private MissionInfo info;

        /// <summary>The last mission stamp this client picked up.</summary>
        private static int lastSeenStamp;

        private void Awake()
        {
            // Overwrites any previous Instance without checking, so the most recent controller to
            // wake wins.
            Instance = this;

            // Every mission gets player-triggered alerts, whether or not one is
            // placed in the scene.
            if (!GetComponent<AI.AlertManager>()) gameObject.AddComponent<AI.AlertManager>();
        }

        /// <summary>
        /// Abductable.OnAnyAbducted is a static event, and the delegate keeps this object alive and
        /// callable after the scene is gone unless it is removed here. Removing a handler that was
        /// never added, as on a client, does nothing.
        /// </summary>
        private void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
            Abductable.OnAnyAbducted -= OnAnyAbducted;
            if (NetGame.Instance)
                NetGame.Instance.ObjectiveMask.OnValueChanged -= OnMaskChanged;
        }

        private IEnumerator Start()
        {
            // info may be null; Intro falls back to missionId and timeOfDay for the title card.
            info = MissionCatalog.Get(missionId);
            StealthTarget.AmbientVisibility = ambientVisibility;

            // ---------- WHO'S PLAYING ----------
            // Only the SERVER reads the lobby and writes the copy the aliens scale
            // from. A client reading its own (empty) lobby would say "1 player"
            // and use different alien stats than the server used.
            if (Net.Net.IsServer)
            {
                // For example, a lobby count of 7 becomes 5, and 0 becomes 1.
                Players = Mathf.Clamp(Net.Net.PlayerCount, 1, 5);
                if (NetGame.Instance && NetGame.Instance.IsSpawned)
                {
                    // Every replicated mission value is reset here, so clients do not pick up the
                    // previous mission's mask, clock or end flag.
                    NetGame.Instance.ScaledPlayers.Value = Players;
                    NetGame.Instance.ObjectiveMask.Value = 0;
                    NetGame.Instance.ExtractionOpen.Value = false;
                    NetGame.Instance.ExtractionProgress.Value = 0f;
                    NetGame.Instance.MissionEnded.Value = false;
                    NetGame.Instance.PoliceCalled.Value = false;
                    NetGame.Instance.TimesSpotted.Value = 0;
                    NetGame.Instance.MissionElapsed.Value = 0f;
                    // Bumping the stamp is what tells a waiting client that the values above
                    // belong to this mission.
                    NetGame.Instance.MissionStamp.Value++;
                }
            }
            else
            {
                // A CLIENT waits on the server's copy, keyed to a stamp it hasn't
                // seen yet.
                float wait = 0f;
                // Exits when a NetGame exists and its stamp differs from the one this client last
                // used, or after 4 seconds. lastSeenStamp is static, so it survives scene reloads.
                while (wait < 4f && (NetGame.Instance == null
                       || NetGame.Instance.MissionStamp.Value == lastSeenStamp))
                {
                    wait += Time.deltaTime;
                    yield return null;
                }
                // On timeout this still reads whatever the server copy holds; with no NetGame at
                // all, Players stays 1.
                if (NetGame.Instance)
                {
                    Players = NetGame.Instance.ScaledPlayers.Value;
                    lastSeenStamp = NetGame.Instance.MissionStamp.Value;
                }
            }

            // ---------- HEADCOUNT -> OBJECTIVES ----------
            var all = FindObjectsByType<Objective>(FindObjectsSortMode.None).ToList();
            // Objectives whose scaling rejects this headcount are deactivated. FindObjectsByType
            // skips inactive objects by default, so objectives already disabled in the scene are
            // never considered.
            foreach (var o in all)
                if (!o.ApplyScaling(Players)) o.gameObject.SetActive(false);

            // Required objectives sort before bonus ones (false before true), then by order, then
            // by name. This index is the mask bit, so the name tie-break keeps the list identical
            // on server and clients.
            Objectives = all.Where(o => o.gameObject.activeSelf)
                .OrderBy(o => o.isBonus).ThenBy(o => o.order).ThenBy(o => o.name).ToList();

            foreach (var o in Objectives)
            {
                o.Changed += OnObjectiveChanged;
                // Null target slots are skipped, and only these targets are excluded from bonus
                // specimen counting.
                if (o is AbductObjective ao)
                    foreach (var t in ao.targets)
                        if (t) objectiveTargets.Add(t);
            }

            // Abduction counting, police response and difficulty scaling happen on the server
            // only; clients learn results through the mask and the final payload.
            if (Net.Net.IsServer)
            {
                Abductable.OnAnyAbducted += OnAnyAbducted;

                var alert = GetComponent<AI.AlertManager>();
                alert.ScaleForPlayers(Players);
                // Police arriving after the mission has ended are ignored; otherwise a failed
                // dispatch ends the mission as a failure.
                alert.OnPoliceArrived += () => {
                    if (Ended) return;
                    if (!AI.PoliceSquad.Dispatch(Players))
                        Fail("The police showed up! The mothership had to pull you out.");
                };

                // More of them on site, so: more time earns its full points.
                parSeconds *= 1f + 0.12f * (Players - 1);
                // Each perceiver detects faster, e.g. five players: seeRate * 1.32.
                foreach (var p in AI.NPCPerception.All) p.seeRate *= 1f + 0.08f * (Players - 1);
            }
            else if (NetGame.Instance)
            {
                // An objective completed before this client arrived never fires
                // on its screen - but the mask is replicated, so the HUD can be
                // SHOWN the truth it was missing.
                NetGame.Instance.ObjectiveMask.OnValueChanged += OnMaskChanged;
                // Passing 0 as the previous value applies the already-replicated mask at once,
                // marking objectives finished before this client loaded.
                OnMaskChanged(0, NetGame.Instance.ObjectiveMask.Value);
            }

            // Locally-driven avatar, multiplayer included.
            PlayerController pc = null;
            if (Net.Net.Active)
            {
                // In a networked game the avatar is spawned elsewhere; this waits up to 10 seconds
                // for it, and pc stays null on timeout.
                float w = 0f;
                while ((pc = PlayerController.Instance) == null && w < 10f) { w += Time.deltaTime; yield return null; }
            }
            else
                pc = PlayerFactory.Create(playerStart ? playerStart.position : Vector3.zero,
                    playerStart ? playerStart.eulerAngles.y : 0f, true);

            // With no avatar, upgrades and the intro are skipped and the clock starts immediately.
            if (pc) ApplyUpgrades(pc);

            AudioManager.PlayMusic(musicSet);

            if (pc)
                yield return Intro(pc, pc.transform.position);
            else running = true;
        }

        /// <summary>Applies the player's permanent upgrades once, to the fresh avatar.</summary>
        private static void ApplyUpgrades(PlayerController pc)
        {
            // Returns early without a save or when the marker component already exists. Every
            // upgrade multiplies, so applying them twice would compound.
            var save = GameManager.Instance ? GameManager.Instance.Save : null;
            if (save == null || pc.GetComponent<UpgradesApplied>()) return;
            pc.gameObject.AddComponent<UpgradesApplied>();

            var energy = pc.GetComponent<PlayerEnergy>();
            // Stacks with mega_tank below: both give energy.max * 1.4 * 1.4 = 1.96 times the base.
            if (save.HasUpgrade("energy_tank")) energy.max *= 1.4f;
            if (save.HasUpgrade("regen")) energy.regenPerSecond *= 1.6f;
            if (save.HasUpgrade("quiet_feet")) { pc.walkNoise *= 0.6f; pc.sprintNoise *= 0.6f; pc.crouchNoise *= 0.6f; pc.landNoise *= 0.6f; }
            if (save.HasUpgrade("cloak_eff")) pc.GetComponent<Cloak>().drainPerSecond *= 0.6f;
            if (save.HasUpgrade("mega_tank")) energy.max *= 1.4f;
            if (save.HasUpgrade("jump_jets")) pc.jumpVelocity *= 1.3f;
            if (save.HasUpgrade("sprint_boost")) pc.sprintSpeed *= 1.2f;
            if (save.HasUpgrade("hover_tank")) pc.hoverEnergyPerSecond *= 0.6f;

            // Refills to the new maximum so the avatar starts at the raised capacity.
            energy.Refill(energy.max);

            var ws = pc.GetComponent<WeaponSystem>();
            // Without a WeaponSystem the weapon upgrades are skipped, but the energy and movement
            // upgrades above still apply.
            if (!ws) return;
            // Each weapon upgrade applies only if the weapon exists under that key and has the
            // matching type; otherwise it is silently skipped.
            if (save.HasUpgrade("stun_long") && ws.Get("stun") is StunRay sr) sr.stunSeconds *= 1.6f;
            if (save.HasUpgrade("hypno_fast") && ws.Get("hypno") is HypnoRay hr)
            {
                hr.chargeTime *= 0.5f;
                hr.hypnoSeconds *= 1.4f;
            }
            if (save.HasUpgrade("beam_strong") && ws.Get("tractor") is TractorBeam tb)
            {
                tb.drainPerSecond *= 0.6f;
                tb.throwSpeed *= 1.5f;
            }
            if (save.HasUpgrade("beam_range") && ws.Get("tractor") is TractorBeam tb2) tb2.range *= 1.5f;
            if (save.HasUpgrade("stun_eff") && ws.Get("stun") is StunRay sr2) sr2.energyCost *= 0.6f;
            if (save.HasUpgrade("hypno_range") && ws.Get("hypno") is HypnoRay hr2) hr2.range *= 1.6f;
            if (save.HasUpgrade("shrink_long") && ws.Get("shrink") is ShrinkRay shr) shr.duration *= 1.6f;
            if (save.HasUpgrade("decoy_cheap") && ws.Get("decoy") is HologramDecoy hd) hd.energyCost *= 0.5f;
            if (save.HasUpgrade("laser_overclock") && ws.Get("laser") is LaserGun lg)
            {
                lg.damagePerSecond *= 1.5f;
                lg.drainPerSecond *= 0.75f;
            }
        }

        private IEnumerator Intro(PlayerController pc, Vector3 ground)
        {
            // The objective list is filled whether or not the intro plays.
            RefreshHud();                               // objective list, on every client
            // Skipping the intro starts the clock at once with no title card, beam or input lock.
            if (skipIntro) { running = true; yield break; }

            // Input focus is pushed here and popped after the beam fades, so the player cannot
            // move during the descent.
            InputFocus.Push(this, releaseCursor: true);
            PlayerHUD.Instance?.SetHidden(true);

            // For example: "<location>  -  11:47 PM  -  3 aliens (harder!)".
            string sub = info != null ? info.location + "  -  " + timeOfDay : timeOfDay;
            if (Players > 1) sub += $"  -  {Players} aliens (harder!)";
            var card = TitleCard.Show(info != null ? "MISSION " + info.Code : "MISSION",
                                      info != null ? info.title : missionId, sub);

            // Beam of light for the beam-down.
            var beam = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            // The collider is removed so the beam cylinder does not block the avatar landing
            // inside it.
            MaterialLibrary.SafeDestroy(beam.GetComponent<Collider>());
            // Unity's cylinder primitive is 2 units tall, so a Y scale of 12 makes it 24 tall.
            // Centred 12 up, it spans from the ground to 24 units above.
            beam.transform.position = ground + Vector3.up * 12f;
            beam.transform.localScale = new Vector3(2.2f, 12f, 2.2f);
            var mat = MaterialLibrary.BeamInstance(new Color(0.5f, 2.2f, 1f, 0.8f), 10f, 2f, 1.2f);
            mat.SetFloat("_VerticalFade", 0f);
            beam.GetComponent<Renderer>().sharedMaterial = mat;
            var light = new GameObject("BeamLight").AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(0.5f, 1f, 0.6f);
            light.range = 9f;
            light.intensity = 4f;
            light.transform.position = ground + Vector3.up * 2f;
            AudioManager.Play2D("beam_down", 0.9f, 0.03f);

            var cc = pc.GetComponent<CharacterController>();
            float t = 0f, dur = 2.4f;
            Vector3 from = ground + Vector3.up * 7f;
            // An enabled CharacterController would fight direct transform writes, so it is turned
            // off while the avatar is placed by hand.
            cc.enabled = false;
            while (t < dur)
            {
                t += Time.deltaTime;
                // Eases from 7 units above the ground down to it over 2.4 seconds. SmoothStep
                // clamps t/dur past 1, and the position is snapped exactly to ground afterwards.
                pc.transform.position = Vector3.Lerp(from, ground, Mathf.SmoothStep(0f, 1f, t / dur));
                yield return null;
            }
            pc.transform.position = ground;
            cc.enabled = true;

            float fade = 0f;
            // Over 0.8 seconds the beam intensity goes from 1.2 to 0 and the light from 4 to 0
            // before both are destroyed.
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
            InputFocus.Pop(this);
            // The clock starts only now, after the full descent and fade.
            running = true;
            // Refreshed again once the HUD is visible.
            RefreshHud();

            // Tutorial hints are optional and start only after the intro.
            var tut = GetComponent<TutorialHints>();
            if (tut) tut.Begin();
        }

        private void Update()
        {
            // The clock stops once the mission has ended, so elapsed holds the time used for
            // scoring.
            if (!running || Ended) return;

            // Server (or solo) is the clock.
            if (Net.Net.IsServer)
            {
                elapsed += Time.deltaTime;

                // Level time, server's copy. Clients read the replicated one.
                syncTimer -= Time.deltaTime;
                // Pushed at most every 0.5 seconds, so a remote client's clock moves in steps.
                // syncTimer starts at 0, so the first running frame pushes at once.
                if (syncTimer <= 0f && NetGame.Instance && NetGame.Instance.IsSpawned)
                {
                    syncTimer = 0.5f;
                    NetGame.Instance.MissionElapsed.Value = elapsed;
                }
            }
        }

        // ---------- OBJECTIVES ----------------------------------------------------

        private void OnAnyAbducted(Abductable a)
        {
            // Objective targets are counted BY OBJECTIVE COMPLETION, not as bonus specimens.
            if (!objectiveTargets.Contains(a) && a.GetComponent<Collectible>() == null)
            {
                // Objective targets and collectibles are excluded. The toast shows a fixed +150,
                // while the score itself comes from Scoring.Compute using the ExtraSpecimens
                // count.
                ExtraSpecimens++;
                Net.Toasts.All($"Bonus specimen: {a.displayName}! (+{150})");
            }
            // The rumble fires for every abduction, objective targets included.
            Rumble.Pulse(0.3f, 0.5f, 0.25f);
        }

        private void OnMaskChanged(int previous, int mask)
        {
            // Bit i mirrors Objectives[i], limited to 31 bits so the shift never reaches the int
            // sign bit. Cleared bits are never undone, and already-completed objectives are left
            // alone.
            for (int i = 0; i < Objectives.Count && i < 31; i++)
                if ((mask & (1 << i)) != 0 && !Objectives[i].Completed)
                    Objectives[i].MirrorCompleted();
        }

        private void OnObjectiveChanged(Objective o)
        {
            if (o.Completed)
            {
                AudioManager.PlayStinger("stinger_objective", 0.8f);

                // Everyone sees who did what - the whole point of calling
                // objectives out in multiplayer.
                if (Net.Net.IsServer && !(o is ExtractObjective))
                    Net.Toasts.All((o.isBonus ? "BONUS COMPLETE: " : "OBJECTIVE COMPLETE: ") + o.description);
            }

            if (Net.Net.IsServer)
            {
                // The NetworkVariable is what every OTHER client - and a late
                // joiner - reads their own HUD from.
                if (NetGame.Instance && NetGame.Instance.IsSpawned)
                {
                    // Rebuilt from scratch on every change, e.g. objectives 0 and 2 done gives
                    // 0b101 = 5.
                    int mask = 0;
                    for (int i = 0; i < Objectives.Count && i < 31; i++)
                        if (Objectives[i].Completed) mask |= 1 << i;
                    NetGame.Instance.ObjectiveMask.Value = mask;
                }

                // Bonus and extract objectives do not gate extraction, and the extractionOpen
                // check makes this run once. With no required objectives, All is true for an empty
                // set, so extraction opens on the first change.
                if (!extractionOpen && Objectives.Where(x => !x.isBonus && !(x is ExtractObjective))
                                                 .All(x => x.Completed))
                {
                    extractionOpen = true;
                    if (extraction) extraction.Activate();
                    // The toast text differs only by player count.
                    Net.Toasts.All(Players > 1
                        ? "All objectives complete! Everyone get to the beam-up point!"
                        : "All objectives complete! Get to the beam-up point!");
                }

                // The extract objective completing ends the mission.
                if (o is ExtractObjective && o.Completed) Succeed();
            }
            else
            {
                // A CLIENT shows the extract row the moment the last objective falls.
                if (!(o is ExtractObjective) && Objectives
                        .Where(x => !x.isBonus && !(x is ExtractObjective)).All(x => x.Completed))
                    extractionOpen = true;
            }

            // Runs on both server and clients, so every HUD updates after each change.
            RefreshHud();
        }

        private void RefreshHud()
        {
            // The extract row is hidden until it's usable (single and multi alike).
            var rows = new List<ObjectiveView>();
            // Clients may never set extractionOpen themselves (e.g. late joiners), so the
            // replicated ExtractionOpen flag also reveals the row.
            bool extractOpen = extractionOpen || (NetGame.Instance != null && NetGame.Instance.ExtractionOpen.Value);
            for (int i = 0; i < Objectives.Count; i++)
            {
                var o = Objectives[i];
                // The extract row is left out entirely rather than shown greyed until extraction
                // opens.
                if (o is ExtractObjective && !extractOpen) continue;

                rows.Add(new ObjectiveView { text = o.DisplayText, done = o.Completed, bonus = o.isBonus, failed = o.Failed });
            }
            PlayerHUD.Instance?.SetObjectives(rows);
        }

        // ---------- RESULT --------------------------------------------------------

        /// <summary>How many extra abductables were grabbed as bonus specimens.</summary>
        public int ExtraSpecimens { get; private set; }
        /// <summary>Stuns used this mission.</summary>
        public int StunsUsed { get; set; }
        /// <summary>
        /// Set only in EndSequence, so Succeed, Fail and remote results are all blocked once any
        /// ending has started.
        /// </summary>
        public bool Ended { get; private set; }

        private void Succeed()
        {
            if (Ended) return;   // GUARD

            var alert = AI.AlertManager.Instance;
            // Completed required objectives, completed bonuses and total bonuses feed the score
            // and the result screen.
            int got = Objectives.Count(o => !o.isBonus && o.Completed);
            int bonus = Objectives.Count(o => o.isBonus && o.Completed);
            int bonusTotal = Objectives.Count(o => o.isBonus);

            // Without an AlertManager the result counts zero sightings and no police call.
            var s = Scoring.Compute(got, bonus, ExtraSpecimens, elapsed, parSeconds,
                alert ? alert.TimesSpotted : 0,
                alert && alert.EverCalledPolice, StunsUsed);

            var r = new Net.ResultPayload
            {
                success = true,
                missionId = missionId,
                objectivePoints = s.objectivePoints,
                bonusPoints = s.bonusPoints,
                specimenPoints = s.specimenPoints,
                speedPoints = s.speedPoints,
                stealthPoints = s.stealthPoints,
                pacifistPoints = s.pacifistPoints,
                total = s.total,
                stealth = (byte)s.stealth,
                bonusDone = bonus,
                bonusTotal = bonusTotal,
                timesSpotted = alert ? alert.TimesSpotted : 0,
                playerCount = Players,
                timeSeconds = elapsed,
            };
            // Success is decided only on the server, because Succeed is reached only from the
            // server branch of OnObjectiveChanged.
            Broadcast(r);
        }

        public void Fail(string reason)
        {
            // Clients cannot end the mission; they wait for the server's result.
            if (Ended || !Net.Net.IsServer) return;

            Broadcast(new Net.ResultPayload
            {
                success = false,
                missionId = missionId,
                failReason = reason,
                timeSeconds = elapsed,
                playerCount = Players,
            });
        }

        /// <summary>
        /// Sets the replicated end flag, sends the payload by RPC only in multiplayer, then runs
        /// the ending locally, so the server plays it too.
        /// </summary>
        private void Broadcast(Net.ResultPayload r)
        {
            if (NetGame.Instance && NetGame.Instance.IsSpawned)
            {
                NetGame.Instance.MissionEnded.Value = true;
                if (Net.Net.IsMultiplayer) NetGame.Instance.MissionResultRpc(r);
            }
            StartCoroutine(EndSequence(r));
        }

        /// <summary>A client receives the server's result and plays the same
        /// ending through it.</summary>
        public static void ReceiveRemoteResult(Net.ResultPayload r)
        {
            // Results arriving after the ending has started, or with no controller in the scene,
            // are dropped.
            if (!Instance || Instance.Ended) return;
            Instance.StartCoroutine(Instance.EndSequence(r));
        }

        private IEnumerator EndSequence(Net.ResultPayload r)
        {
            // EndSequence can be started by both Broadcast and ReceiveRemoteResult; only the first
            // one to run proceeds.
            if (Ended) yield break;  // a belt-and-braces guard
            Ended = true;

            // Rebuilds the full result from the payload alone, so a client shows exactly the
            // server's numbers, with the rank derived locally from the total.
            var result = new MissionResult
            {
                missionId = r.missionId.ToString(),
                success = r.success,
                failReason = r.failReason.ToString(),
                timeSeconds = r.timeSeconds,
                rating = (StealthRating)r.stealth,
                bonusDone = r.bonusDone,
                bonusTotal = r.bonusTotal,
                timesSpotted = r.timesSpotted,
                score = r.total,
                scoreBreakdown = new ScoreBreakdown
                {
                    objectivePoints = r.objectivePoints,
                    bonusPoints = r.bonusPoints,
                    specimenPoints = r.specimenPoints,
                    speedPoints = r.speedPoints,
                    stealthPoints = r.stealthPoints,
                    pacifistPoints = r.pacifistPoints,
                    total = r.total,
                    stealth = (StealthRating)r.stealth,
                    rank = Scoring.RankFor(r.total)
                }
            };

            // The cursor stays captured while the ending plays, and any weapon in use is
            // cancelled.
            InputFocus.Push(this, releaseCursor: false);
            var ws = PlayerController.Instance ? PlayerController.Instance.GetComponent<WeaponSystem>() : null;
            if (ws) ws.CancelCurrent();
            AudioManager.StopMusic();
            AudioManager.PlayStinger(r.success ? "stinger_victory" : "stinger_fail", 1f);
            PlayerHUD.Instance?.SetHidden(true);

            if (r.success)
            {
                // Beam back: lift the avatar off.
                var pc = PlayerController.Instance;
                if (pc)
                {
                    pc.GetComponent<CharacterController>().enabled = false;
                    float t = 0f;
                    Vector3 from = pc.transform.position;
                    while (t < 1.6f)
                    {
                        t += Time.deltaTime;
                        // Accelerating lift: height = 4t², so after 1.6 seconds the avatar is
                        // 10.24 units up.
                        pc.transform.position = from + Vector3.up * (t * t * 4f);
                        yield return null;
                    }
                }
            }
            else
            {
                // A failure has no animation, just a one-second pause before the results appear.
                yield return new WaitForSeconds(1f);
            }

            // The result is reported before the results screen is shown.
            if (GameManager.Instance) GameManager.Instance.ReportMissionResult(result);
            ResultsScreen.Show(result, info);
        }

        public void Retry()
        {
            // Only the server reloads the current scene by name; on a client Retry does nothing.
            if (!Net.Net.IsServer) return;   // server only
            if (GameManager.Instance)
                GameManager.Instance.LoadScene(gameObject.scene.name);
            else
                UnityEngine.SceneManagement.SceneManager.LoadScene(gameObject.scene.name);
        }
    }
}
