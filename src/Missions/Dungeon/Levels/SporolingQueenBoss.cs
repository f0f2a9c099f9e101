/*
 * Runs a mushroom boss fight whose damage window depends on burning her nutrient pods, plus a
 * local puddle that slows the player. The server drives Brain, which picks attacks in a loop. Pod
 * hits go through PodHitServer to PodBurstServer, which either queues an eruption for Brain to run
 * or starts WiltRoutine. Persistent state is packed by StateFlags and unpacked by ApplyFlags;
 * one-off effects are sent with DungeonNet.Send and played in OnEvent, which is registered with
 * HiveEvents. The shared fields pendingEruptions, recovering, moving and burrowed coordinate the
 * coroutines. StickyGoo puddles share a static list, and the first one to update each frame sets
 * the local player's speed.
 */
using System.Collections;
using System.Collections.Generic;
using AlienGame.Audio;
using AlienGame.Boss;
using AlienGame.Boss.Mower;
using AlienGame.Core;
using Unity.Netcode;
using UnityEngine;

namespace AlienGame.Missions.Dungeon.Levels
{
    /// <summary>
    /// SPOROLING QUEEN - a huge mushroom boss rooted at her heart spot. While her
    /// NUTRIENT PODS are alive she's fed, and she can only be hurt while wilted:
    /// - she lobs SPORE fans, slams the ground under the players and sweeps a wisp beam;
    /// - burning a pod while others live makes her SHRIEK, BURROW and ERUPT under the
    ///   player nearest that pod (from phase 2 the eruption leaves STICKY GOO);
    /// - the LAST pod burned => she WILTS: her cap droops, her heart's GLOW pulses and
    ///   damage lands; after the wilt she returns to her heart and regrows pods.
    /// - phase 3 fills the hive with SPORE FOG and calls the dormant puffballs from the walls.
    /// State is snapshot-synced; pod HP and the effects go out as separate events.
    /// </summary>
    public class SporolingQueenBoss : DungeonBoss
    {
        /// <summary>
        /// Event kind codes sent through DungeonNet.Send; OnEvent's switch must use the same
        /// values, so each code must stay distinct.
        /// </summary>
        const byte EvPodHealth = 110, EvPodBurst = 111, EvPodRegrow = 112, EvBurrow = 113, EvWilt = 114, EvGoo = 115, EvFog = 116;

        /// <summary>
        /// Awake gives each pod its array index and a back-reference to the queen. StateFlags syncs
        /// only the first four pods, as bits 2 to 5.
        /// </summary>
        public NutrientPod[] pods;
        [Tooltip("Where she's rooted (her home spot)")]
        public Transform heart;
        public Transform cap, heartGlow, shell;   // visual bits
        [Tooltip("Puffballs parked (active but dormant) in the hive walls; she calls them in phase 3")]
        public List<DungeonEnemy> puffballs = new List<DungeonEnemy>();
        /// <summary>
        /// Length of the vulnerable window; WiltRoutine also waits this long before she returns
        /// home and regrows pods.
        /// </summary>
        public float wiltSeconds = 11f;
        /// <summary>
        /// Base pod health before player scaling in Brain: with 3 players, 240 × (1 + 0.35 × 2) =
        /// 408.
        /// </summary>
        public float podHealth = 240f;

        /// <summary>
        /// She is Vulnerable while Time.time is below this. The server sets it in WiltRoutine;
        /// clients set it from EvWilt or extend it briefly in ApplyFlags.
        /// </summary>
        float wiltedUntil;
        /// <summary>
        /// Dive and Surface set moving while they animate, and WiltRoutine waits for it to clear.
        /// While recovering is set, Brain idles until Regrow has run.
        /// </summary>
        bool burrowed, fog, moving, recovering;
        /// <summary>
        /// PodBurstServer sets this to 1 and Brain consumes it at the top of its loop. A nonzero
        /// value makes Interrupted true, so running pauses end early.
        /// </summary>
        int pendingEruptions;
        Vector3 eruptNear;
        /// <summary>
        /// Index of the next puffball to call. It only increases, so each entry is summoned at most
        /// once across all swarms.
        /// </summary>
        int puffSent;
        float nextSwarm;
        /// <summary>
        /// Throttle shared by all pods: pod health goes out at most once every 0.15 s, except the
        /// update that reaches zero.
        /// </summary>
        float podHpSendAt;
        /// <summary>
        /// Rest pose captured in Awake; Update eases the cap and shell back toward it when she is
        /// not wilted.
        /// </summary>
        Quaternion cap0;
        Vector3 shell0;

        // ---- public reads ----
        public override bool Vulnerable => Time.time < wiltedUntil;
        public bool Wilted { get { return Vulnerable; } }
        public bool Burrowed { get { return burrowed; } }
        /// <summary>
        /// True if any non-null pod is still alive; null array entries are skipped.
        /// </summary>
        public bool Fed { get { for (int i = 0; i < pods.Length; i++) if (pods[i] && pods[i].Alive) return true; return false; } }
        public bool ShieldWaves { get { return Phase >= 2; } }
        public bool FogOn { get { return fog; } }
        public int PodsAlive { get { int n = 0; for (int i = 0; i < pods.Length; i++) if (pods[i] && pods[i].Alive) n++; return n; } }

        protected override void Awake()
        {
            base.Awake();
            HiveEvents.Listen(OnEvent);
            // Pods need their index and queen set before any hit or event refers to them by index.
            for (int i = 0; i < pods.Length; i++) if (pods[i]) { pods[i].index = i; pods[i].queen = this; }
            if (cap) cap0 = cap.localRotation;
            if (shell) shell0 = shell.localScale;
        }

        /// <summary>
        /// Stops listening for events. If fog is on, scene fog is restored instantly because no
        /// coroutine can run on a destroyed object.
        /// </summary>
        void OnDestroy()
        {
            HiveEvents.Forget(OnEvent);
            if (fog) SetFog(false, true);
        }

        /// <summary>
        /// Bit layout: 1 = wilted, 2 = burrowed, 4&lt;&lt;i = pod i alive (i &lt; 4), 64 = fog.
        /// Example: wilted, pods 0 and 2 alive, fog on gives 1|4|16|64 = 85.
        /// </summary>
        protected override int StateFlags()
        {
            int f = (Wilted ? 1 : 0) | (burrowed ? 2 : 0) | (fog ? 64 : 0);
            for (int i = 0; i < pods.Length && i < 4; i++) if (pods[i] && pods[i].Alive) f |= 4 << i;
            return f;
        }

        protected override void ApplyFlags(int f)
        {
            // The flag carries no end time, so a client that is not already wilted pushes the
            // timer 0.3 s ahead and stays wilted while snapshots keep the bit set. A longer timer
            // from EvWilt is left untouched.
            if ((f & 1) != 0 && !Wilted) wiltedUntil = Time.time + 0.3f;
            burrowed = (f & 2) != 0;
            for (int i = 0; i < pods.Length && i < 4; i++) if (pods[i]) pods[i].SetAlive((f & (4 << i)) != 0);
            bool nf = (f & 64) != 0;
            // Fog is toggled only on a change, so snapshots do not restart the 4-second fade every
            // time.
            if (nf != fog) SetFog(nf, false);
        }

        /// <summary>
        /// Runs on every peer and eases the visuals toward the wilted or rest pose. Rates are
        /// scaled by deltaTime.
        /// </summary>
        protected override void Update()
        {
            base.Update();
            float w = Wilted ? 1f : 0f;
            // When wilted, the cap droops 28° about X and 8° about Z relative to its rest
            // rotation.
            if (cap) cap.localRotation = Quaternion.Slerp(cap.localRotation, cap0 * Quaternion.Euler(w * 28f, 0, w * 8f), Time.deltaTime * 3f);
            // When wilted, the shell squashes to 1.6× width, 0.25× height and 0.4× depth.
            if (shell) shell.localScale = Vector3.Lerp(shell.localScale, Wilted ? new Vector3(shell0.x * 1.6f, shell0.y * 0.25f, shell0.z * 0.4f) : shell0, Time.deltaTime * 5f);
            // When wilted, the glow scale pulses at 1.15 ± 0.12; otherwise it settles at 0.8.
            if (heartGlow) { float g = Wilted ? 1.15f + Mathf.Sin(Time.time * 7f) * 0.12f : 0.8f; heartGlow.localScale = Vector3.Lerp(heartGlow.localScale, Vector3.one * g, Time.deltaTime * 6f); }
            // When wilted, the visual sinks 0.4 and shakes sideways by 0.05; otherwise it bobs by
            // 0.08.
            if (visual && !Dead) visual.localPosition = Wilted ? new Vector3(Mathf.Sin(Time.time * 23f) * 0.05f, -0.4f, 0.0f) : Vector3.up * Mathf.Sin(Time.time * 1.3f) * 0.08f;
        }

        // ================================================================== brain
        protected override IEnumerator Brain()
        {
            // Pods start at full, player-scaled health. PlayerCount is floored at 1, so a count of
            // zero is treated as a single player.
            foreach (var p in pods)
                if (p)
                {
                    p.maxHealth = podHealth * (1f + 0.35f * (Mathf.Max(1, AlienGame.Net.Net.PlayerCount) - 1));
                    p.Health = p.maxHealth; p.SetAlive(true);
                }
            AlienGame.Net.Toasts.All("Her roots feed her from the NUTRIENT PODS. Burn the pods to cut her off!");
            yield return new WaitForSeconds(1.5f);

            // Each pass checks in priority order: a pending eruption (only when not wilted), then
            // idling during a wilt or recovery, then choosing an attack.
            while (!Dead)
            {
                // The counter is cleared before Erupt starts. A pod burst during the eruption sets
                // it again, so another eruption follows right after.
                if (pendingEruptions > 0 && !Wilted) { pendingEruptions = 0; yield return Erupt(eruptNear); continue; }
                if (Wilted || recovering) { yield return null; continue; }

                // In phase 3, swarms repeat every 16 s. They run as a separate coroutine, so
                // attacks continue meanwhile.
                if (Phase >= 3 && Time.time >= nextSwarm) { nextSwarm = Time.time + 16f; StartCoroutine(Swarm(2)); }

                float dist;
                Vector3 target = NearestPlayer(out dist);
                yield return TurnTo(target, 0.4f);
                // A pod may have burst or she may have wilted while turning, so the check is
                // repeated before attacking.
                if (Interrupted) continue;
                // A single roll picks the attack: below 0.4 is a fan (40%), below 0.75 are slams
                // (35%), otherwise a beam (25%). A player closer than 7 always gets the self-slam
                // instead.
                float ang = Random.value;
                Vector3 mouth = transform.position + Vector3.up * 6.4f + transform.forward * 1.6f;
                if (dist < 7f)
                {
                    Slam(transform.position, 6f, 20f, 1f, ShotStyle.Spore);
                    yield return Pause(1.6f);
                }
                else if (ang < 0.4f)
                {
                    // 5 shots, or 7 from phase 2. Phase 2 also adds a second fan of n − 2 shots at
                    // a random player.
                    int n = Phase >= 2 ? 7 : 5;
                    Fan(mouth, target + Vector3.up, n, 26f, 15f, ShotStyle.Spore, 9f);
                    yield return Pause(0.5f);
                    if (Phase >= 2) Fan(mouth, RandomPlayer() + Vector3.up, n - 2, 18f, 15f, ShotStyle.Spore, 9f);
                    yield return Pause(1.6f);
                }
                else if (ang < 0.75f)
                {
                    // Slam count is 2 + Phase, so 3 in phase 1 and 5 in phase 3. Each slam lands
                    // near a random player, jittered ±2.5 and set to her height.
                    int n = 2 + Phase;
                    for (int i = 0; i < n && !Dead; i++)
                    {
                        Vector3 at = RandomPlayer() + new Vector3(Random.Range(-2.5f, 2.5f), 0f, Random.Range(-2.5f, 2.5f));
                        at.y = transform.position.y;
                        Slam(at, 2.8f, 16f, 1.5f, ShotStyle.Spore);
                        yield return Pause(0.35f);
                    }
                    yield return Pause(1.6f);
                }
                else
                {
                    // The beam stays horizontal, 0.8 above her base, and runs 26 units toward the
                    // target.
                    Vector3 to = target; to.y = transform.position.y + 0.8f;
                    Vector3 from = transform.position + Vector3.up * 0.8f;
                    Beam(from, from + (to - from).normalized * 26f, 34f, 1.4f, ShotStyle.Wisp);
                    yield return Pause(2.4f);
                }
                // The gap between attacks shrinks with phase: 0.85 s, 0.6 s, then 0.35 s. It never
                // drops below 0.3 s.
                yield return Pause(Mathf.Max(0.3f, 1.1f - Phase * 0.25f));
            }
        }

        /// <summary>
        /// Pause checks this every frame, and Brain checks it after turning.
        /// </summary>
        bool Interrupted { get { return pendingEruptions > 0 || Wilted || recovering || Dead; } }
        /// <summary>
        /// Waits up to the given time but returns early once Interrupted is true; callers then
        /// continue with their next line.
        /// </summary>
        IEnumerator Pause(float seconds)
        {
            float t = 0f;
            while (t < seconds && !Interrupted) { t += Time.deltaTime; yield return null; }
        }

        // ------------------------------------------------------------ server API
        public void PodHitServer(NutrientPod p)
        {
            // Clamps health at zero and bursts the pod. PodBurstServer ignores pods that are
            // already dead, so further hits at zero do not burst again.
            if (p.Health <= 0f) { p.Health = 0f; PodBurstServer(p); }
            // Throttled health update; the zero-health update always goes out so clients see the
            // pod empty.
            if (Time.time >= podHpSendAt || p.Health <= 0f)
            {
                podHpSendAt = Time.time + 0.15f;
                DungeonNet.Send(EvPodHealth, new Vector3(p.Health, p.maxHealth, 0f), Vector3.zero, p.index, 0f);
            }
        }

        void PodBurstServer(NutrientPod p)
        {
            // Guards against bursting the same pod twice and against bursts after her death.
            if (!p.Alive || Dead) return;
            p.SetAlive(false);
            DungeonNet.Send(EvPodBurst, p.transform.position, Vector3.zero, p.index, 0f);
            // If any pod still lives, one eruption is queued near the burned pod. Example: with 3
            // pods, the first burn announces 2 left. Burning the last pod starts the wilt instead.
            if (Fed) { AlienGame.Net.Toasts.All($"A root is severed! ({PodsAlive} left) The Queen SHRIEKS and burrows - watch the ground!"); pendingEruptions = 1; eruptNear = p.transform.position; }
            else StartCoroutine(WiltRoutine());
        }

        /// <summary>
        /// The order matters. Queued eruptions are cleared and Brain is blocked. The routine then
        /// waits for any dive or surface to finish, surfaces her in place if she is burrowed, and
        /// waits out the wilt. Finally it moves her home if she is more than 1 unit away, regrows
        /// pods and unblocks Brain.
        /// </summary>
        IEnumerator WiltRoutine()
        {
            pendingEruptions = 0; recovering = true;
            wiltedUntil = Time.time + wiltSeconds;   // clients mirror this in OnEvent
            // She takes 4% of max health directly, followed by a nominal TakeDamage call.
            Health -= maxHealth * 0.04f;
            TakeDamage(0.01f);
            DungeonNet.Send(EvWilt, transform.position, Vector3.zero, 0, wiltSeconds);
            AlienGame.Net.Toasts.All("ALL ROOTS CUT! The Sporoling Queen WILTS - her heart is open: BURN IT!");
            // collapse here, regrow at the heart
            while (moving) yield return null;
            // If the wilt caught her underground, she surfaces where she is, at the floor height.
            if (burrowed) yield return Surface(new Vector3(transform.position.x, FloorY, transform.position.z));
            yield return new WaitForSeconds(wiltSeconds);
            // She may have died during the wilt; in that case there is no regrow.
            if (Dead) yield break;
            // crawl back to the heart spot and root again (if it wandered)
            if (heart && (transform.position - heart.position).sqrMagnitude > 1f)
            { yield return Dive(); transform.position = heart.position + Vector3.down * 8f; yield return Surface(heart.position); }
            // Regrow sends its own pod events, so it must run before recovering is cleared and
            // Brain resumes.
            Regrow();
            recovering = false;
        }

        /// <summary>
        /// Shuffles a copy of every pod with a Fisher–Yates pass and revives the first want of
        /// them. A null entry still uses up one of the picks, so fewer pods may come back. Example:
        /// 4 pods in phase 2 gives want = 3.
        /// </summary>
        void Regrow()
        {
            // regrow a random pick of pods (2, or 3 from phase 2), full health
            int want = Mathf.Min(pods.Length, Phase >= 2 ? 3 : 2);
            var dead = new List<NutrientPod>(pods);
            for (int i = 0; i < dead.Count; i++) { int r = Random.Range(i, dead.Count); (dead[i], dead[r]) = (dead[r], dead[i]); }
            for (int k = 0; k < want; k++)
            {
                var p = dead[k];
                if (!p) continue;
                p.Health = p.maxHealth; p.SetAlive(true);
                // Regrow and full-health events bypass the throttle so clients reset every revived
                // pod.
                DungeonNet.Send(EvPodRegrow, p.transform.position, Vector3.zero, p.index, 0f);
                DungeonNet.Send(EvPodHealth, new Vector3(p.Health, p.maxHealth, 0f), Vector3.zero, p.index, 0f);
            }
            AlienGame.Net.Toasts.All(Phase >= 2 ? $"She regrows {want} roots - the pods pulse SPORE SHIELDS now. Burn them between the waves!" : $"She regrows {want} roots! Cut them again!");
        }

        /// <summary>
        /// Server only. In phase 3, fog is set here for StateFlags, EvFog drives the fade, and the
        /// first swarm is called at once.
        /// </summary>
        protected override void OnPhase(int phase)   // server
        {
            if (phase == 2) AlienGame.Net.Toasts.All("SPOROLING QUEEN: \"Ssssporelings... SHIELD MY ROOTS!\"");
            if (phase == 3)
            {
                AlienGame.Net.Toasts.All("SPOROLING QUEEN: \"Breathe me in, little invaders!\" The hive fills with spore fog!");
                fog = true;
                DungeonNet.Send(EvFog, transform.position, Vector3.zero, 0, 1f);
                // Pushes the timed swarm in Brain 16 s ahead so it does not double up with the
                // swarm started here.
                nextSwarm = Time.time + 16f;
                StartCoroutine(Swarm(2));
            }
        }

        /// <summary>
        /// Summons up to n puffballs in list order, 0.5 s apart, stopping when the list runs out.
        /// Null or dead entries still use up an index. The toast plays whenever n &gt; 0, even if
        /// none were left.
        /// </summary>
        IEnumerator Swarm(int n)
        {
            for (int i = 0; i < n && puffSent < puffballs.Count; i++)
            {
                var p = puffballs[puffSent++];
                if (p && !p.Dead) Summon(p);
                yield return new WaitForSeconds(0.5f);
            }
            if (n > 0) AlienGame.Net.Toasts.All("Puffballs pour out of the hive walls!");
        }

        /// <summary>
        /// Sinks her 8 units over 0.9 s with SmoothStep easing. EvBurrow with 0 gives the lighter
        /// rumble. burrowed is set even if she dies mid-dive.
        /// </summary>
        IEnumerator Dive()
        {
            moving = true;
            DungeonNet.Send(EvBurrow, transform.position, Vector3.zero, 0, 0f);
            Vector3 from = transform.position;
            float t = 0f;
            while (t < 0.9f && !Dead)
            {
                t += Time.deltaTime;
                transform.position = from + Vector3.down * 8f * Mathf.SmoothStep(0f, 1f, t / 0.9f);
                yield return null;
            }
            burrowed = true; moving = false;
        }

        /// <summary>
        /// Teleports her 8 units under the target first, so she can rise anywhere after a dive.
        /// EvBurrow with 1 gives the heavier rumble. She rises over 0.45 s and is snapped exactly
        /// to the target at the end.
        /// </summary>
        IEnumerator Surface(Vector3 at)
        {
            moving = true;
            Vector3 under = new Vector3(at.x, at.y - 8f, at.z);
            transform.position = under;
            DungeonNet.Send(EvBurrow, at, Vector3.zero, 0, 1f);
            burrowed = false;
            float t = 0f;
            while (t < 0.45f && !Dead)
            {
                t += Time.deltaTime;
                transform.position = Vector3.Lerp(under, at, Mathf.SmoothStep(0f, 1f, t / 0.45f));
                yield return null;
            }
            transform.position = at; moving = false;
        }

        /// <summary>
        /// The eruption sequence is: dive, slam under the player nearest the burned pod, surface
        /// there, optionally leave goo, slam and fan, dive again, and rise at home. After each wait
        /// it stops if she has wilted or died.
        /// </summary>
        IEnumerator Erupt(Vector3 near)
        {
            yield return Dive();
            if (Dead) yield break;
            if (Wilted || Dead) yield break;   // interrupted (she wilted / died while burrowed)
            Vector3 target = transform.position;   // the player nearest where the pod burned
            // Finds the player nearest the burned pod by squared distance. With no players, best
            // stays at MaxValue and she targets the pod spot itself.
            float best = float.MaxValue;
            foreach (var p in BossArena.PlayerPositions())
            { float d = (p - near).sqrMagnitude; if (d < best) { best = d; target = p; } }
            if (best == float.MaxValue) target = near;
            float floorY = FloorY;
            // Height is set to the floor before and after ClampInside (called with 4), so the
            // target ends on the floor whatever the clamp returns.
            target.y = floorY; if (arena) target = arena.ClampInside(target, 4f); target.y = floorY;
            Slam(target, 3.8f, 26f, 1.6f, ShotStyle.Spore);
            yield return new WaitForSeconds(1.5f);
            if (Wilted || Dead) yield break;
            yield return Surface(target);
            // Goo is sent with 12, which SpawnGoo uses as the puddle lifetime in seconds.
            if (Phase >= 2) DungeonNet.Send(EvGoo, target, Vector3.zero, 0, 12f);
            yield return new WaitForSeconds(0.6f);
            if (!Wilted && !Dead)
            {
                Slam(transform.position, 5f, 18f, 0.9f, ShotStyle.Spore);
                yield return new WaitForSeconds(1.2f);
                Fan(transform.position + Vector3.up * 4.5f, NearestPlayer(out _) + Vector3.up, 6, 60f, 13f, ShotStyle.Spore, 8f);
                yield return new WaitForSeconds(1.4f);
            }
            // If she wilts here, she is left surfaced at the eruption spot; WiltRoutine later
            // walks her back to the heart.
            if (Wilted || Dead) yield break;   // wilted mid-eruption: the wilt routine takes over
            yield return Dive();
            yield return new WaitForSeconds(0.6f);
            if (Wilted || Dead) yield break;
            yield return Surface(Home);
        }

        /// <summary>
        /// Without a heart, home is wherever she currently stands.
        /// </summary>
        Vector3 Home { get { return heart ? heart.position : transform.position; } }
        float FloorY { get { return heart ? heart.position.y : 0f; } }

        // ============================================================== sim-side
        void OnEvent(byte kind, Vector3 pos, Vector3 a2, int idx, float val)
        {
            switch (kind)
            {
                case EvPodHealth:
                    // The server owns pod health, so only clients apply it. pos.x holds health and
                    // pos.y holds max health, which is floored at 1.
                    if (!AlienGame.Net.Net.IsServer && idx >= 0 && idx < pods.Length && pods[idx]) { pods[idx].Health = pos.x; pods[idx].maxHealth = Mathf.Max(1f, pos.y); }
                    break;
                case EvPodBurst:
                    // The pod index is bounds-checked, but the effects play even when the index is
                    // invalid.
                    if (idx >= 0 && idx < pods.Length && pods[idx]) pods[idx].SetAlive(false);
                    for (int i = 0; i < 5; i++) MowerAttacks.Puff(pos + Vector3.up * 1.8f + Random.insideUnitSphere * 1.2f, 1.6f, new Color(0.75f, 0.4f, 1.0f), 1.4f);
                    MowerAttacks.Explosion(pos + Vector3.up * 1.8f, 1.8f);
                    Rumble.Pulse(0.4f, 0.5f, 0.25f);
                    AudioManager.PlayLocal("alarm_beep", transform.position + Vector3.up * 5f, 0.8f, 80f);
                    break;
                case EvPodRegrow:
                    if (idx >= 0 && idx < pods.Length && pods[idx]) pods[idx].SetAlive(true);
                    MowerAttacks.Puff(pos + Vector3.up * 1.5f, 2.2f, new Color(0.3f, 1.0f, 0.85f), 1.2f);
                    break;
                case EvBurrow:
                    for (int i = 0; i < 6; i++) MowerAttacks.Puff(pos + new Vector3(Random.Range(-2.5f, 2.5f), 0.4f, Random.Range(-2.5f, 2.5f)), 1.5f, new Color(0.35f, 0.25f, 0.2f), 1.6f);
                    // val above 0.5 marks surfacing, which gets the stronger shake.
                    Rumble.Pulse(val > 0.5f ? 0.7f : 0.3f, 0.6f, 0.3f);
                    AudioManager.PlayLocal("impact_ceramic", pos, 0.9f, 70f);
                    break;
                case EvWilt:
                    // The server set its own timer in WiltRoutine, so only clients take the
                    // duration from val.
                    if (!AlienGame.Net.Net.IsServer) wiltedUntil = Time.time + val;
                    AudioManager.PlayStinger("stinger_objective", 0.7f);
                    break;
                case EvGoo: SpawnGoo(pos, val); break;
                case EvFog: SetFog(val > 0.5f, false); break;
            }
        }

        // --- spore goo puddles (STICKY drag while standing in them) ---
        public static void SpawnGoo(Vector3 at, float seconds)
        {
            var go = new GameObject("QueenGoo");
            go.layer = 12;
            go.transform.position = at;
            var trig = go.AddComponent<CapsuleCollider>();
            trig.isTrigger = true; trig.radius = 3.2f; trig.height = 1.2f; trig.center = Vector3.zero; trig.direction = 1;
            var art = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            MaterialLibrary.SafeDestroy(art.GetComponent<Collider>());
            art.transform.SetParent(go.transform, false);
            art.transform.localPosition = Vector3.up * 0.04f; art.transform.localScale = new Vector3(6.2f, 0.02f, 6.2f);
            // The material is created on first use and shared by every puddle through the static
            // field.
            if (!gooMat) gooMat = MaterialLibrary.Toon(new Color(0.75f, 0.85f, 0.2f), 0f, new Color(0.35f, 0.45f, 0.05f));
            art.GetComponent<Renderer>().sharedMaterial = gooMat;
            art.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var goo = go.AddComponent<StickyGoo>();
            // StickyGoo's Awake already stamped bornAt when it was added, so the lifetime counts
            // from spawn.
            goo.lifetime = seconds;
            goo.slow = 0.5f;
        }

        static Material gooMat;

        // --- global spore fog: a green-gold haze over the scene fog ---
        Color fog0; float fogStart0, fogEnd0; bool fogSaved;
        Coroutine fogCo;
        void SetFog(bool on, bool instant)
        {
            fog = on;
            if (!fogSaved) { fogSaved = true; fog0 = RenderSettings.fogColor; fogStart0 = RenderSettings.fogStartDistance; fogEnd0 = RenderSettings.fogEndDistance; }
            // Switches instantly when asked to, or when the object is inactive and cannot start a
            // coroutine.
            if (instant || !isActiveAndEnabled)
            { RenderSettings.fogColor = on ? new Color(0.32f, 0.40f, 0.18f) : fog0; RenderSettings.fogStartDistance = on ? 4f : fogStart0; RenderSettings.fogEndDistance = on ? 34f : fogEnd0; return; }
            // Stops any running fade so two fades never fight over RenderSettings.
            if (fogCo != null) StopCoroutine(fogCo);
            fogCo = StartCoroutine(FogRoutine(on));
        }
        /// <summary>
        /// Fades linearly over 4 s from the current values, so reversing mid-fade starts from where
        /// the fog is. Lerp clamps the slight overshoot of the final frame.
        /// </summary>
        IEnumerator FogRoutine(bool on)
        {
            Color c0 = RenderSettings.fogColor; float s0 = RenderSettings.fogStartDistance, e0 = RenderSettings.fogEndDistance;
            Color c1 = on ? new Color(0.32f, 0.40f, 0.18f) : fog0;
            float s1 = on ? 4f : fogStart0, e1 = on ? 34f : fogEnd0;
            float t = 0f;
            while (t < 4f)
            { t += Time.deltaTime; float a = t / 4f; RenderSettings.fogColor = Color.Lerp(c0, c1, a); RenderSettings.fogStartDistance = Mathf.Lerp(s0, s1, a); RenderSettings.fogEndDistance = Mathf.Lerp(e0, e1, a); yield return null; }
        }

        /// <summary>
        /// Clears the fog instantly and hides all pods on every peer. Only the server kills
        /// puffballs that are awake.
        /// </summary>
        protected override void OnDefeatedFx()
        {
            if (fog) SetFog(false, true);
            foreach (var p in pods) if (p) p.SetAlive(false);
            if (AlienGame.Net.Net.IsServer)
                foreach (var pb in puffballs) if (pb && !pb.Dead && pb.IsAwake) pb.DebugKill();
            StartCoroutine(Collapse());
        }

        /// <summary>
        /// Plays 7 puffs 0.25 s apart, with explosions on the even ones (4 in total). Then for 2.2
        /// s the cap tips and she sinks by 0.6·t², about 2.9 units by the end.
        /// </summary>
        IEnumerator Collapse()
        {
            for (int i = 0; i < 7; i++)
            {
                MowerAttacks.Puff(transform.position + Vector3.up * Random.Range(2f, 7f) + Random.insideUnitSphere * 2.5f, 2.4f, new Color(0.75f, 0.45f, 1.0f), 1.5f);
                if (i % 2 == 0) MowerAttacks.Explosion(transform.position + Vector3.up * 3f + Random.insideUnitSphere * 2f, 1.5f);
                yield return new WaitForSeconds(0.25f);
            }
            float t = 0f;
            Quaternion c0 = cap ? cap.localRotation : Quaternion.identity;
            Vector3 p0 = transform.position;
            while (t < 2.2f)
            { t += Time.deltaTime; if (cap) cap.localRotation = Quaternion.Slerp(c0, c0 * Quaternion.Euler(70f, 0f, 20f), t / 2.2f); transform.position = p0 + Vector3.down * t * t * 0.6f; yield return null; }
        }
    }

    /// <summary>A decaying puddle that slows the local player while their feet are inside it: speed x(slow).
    /// Purely local; all puddles are evaluated together once per frame.</summary>
    public class StickyGoo : MonoBehaviour
    {
        /// <summary>
        /// Speed multiplier while inside; where puddles overlap, the lowest value wins.
        /// </summary>
        [UnityEngine.RangeAttribute(0.1f, 1f)] public float slow = 0.45f;
        [Tooltip("Seconds before it melts away (0 = permanent)")]
        public float lifetime;
        public string label = "STICKY GOO! You're slowed";
        /// <summary>
        /// Every enabled puddle, shared by the once-per-frame evaluation.
        /// </summary>
        static readonly List<StickyGoo> all = new List<StickyGoo>();
        /// <summary>
        /// Frame on which Evaluate last ran, so only one puddle runs it each frame.
        /// </summary>
        static int evalFrame = -1;
        /// <summary>
        /// Whether goo currently owns SpeedMultiplier. Release resets it only when set, so a
        /// multiplier set elsewhere is left alone while no goo touches the player.
        /// </summary>
        static bool applied;
        public static bool LocalSlowed { get { return applied; } }

        Collider[] shapes;
        float bornAt;

        /// <summary>
        /// Colliders are captured once; colliders added later are not checked.
        /// </summary>
        void Awake() { shapes = GetComponentsInChildren<Collider>(); bornAt = Time.time; }
        void OnEnable() { all.Add(this); }
        void OnDisable()
        {
            all.Remove(this);
            // With no puddles left, nothing would call Evaluate again, so the slow is released
            // here.
            if (all.Count == 0) Release();
        }

        public bool Contains(Vector3 p)
        {
            if (shapes == null) return false;
            for (int i = 0; i < shapes.Length; i++)
            {
                var c = shapes[i];
                if (!c || !c.enabled) continue;
                // ClosestPoint returns the point itself when it lies inside, so a gap below 0.02
                // units counts as inside.
                if ((c.ClosestPoint(p) - p).sqrMagnitude < 0.0004f) return true;
            }
            return false;
        }

        void Update()
        {
            if (lifetime > 0f)
            {
                float age = Time.time - bornAt;
                if (age > lifetime) { Destroy(gameObject); return; }
                // Shrinks over the last 1.5 s. With 0.75 s left, k = 0.5 and the horizontal scale
                // is 0.6. The capsule scales too, so the slowing area shrinks with it.
                float k = Mathf.Clamp01((lifetime - age) / 1.5f);
                transform.localScale = new Vector3(Mathf.Lerp(0.2f, 1f, k), 1f, Mathf.Lerp(0.2f, 1f, k));
            }
            if (evalFrame == Time.frameCount) return;   // the first goo to update evaluates for all, once per frame
            evalFrame = Time.frameCount;
            Evaluate();
        }

        static void Evaluate()
        {
            var p = AlienGame.Player.PlayerController.Instance;
            if (!p) { applied = false; return; }     // no local player right now
            var feet = p.transform.position + Vector3.up * 0.15f;   // a little up - the shape sits at the floor
            float s = 1f;
            for (int i = 0; i < all.Count; i++)
            {
                var g = all[i];
                if (!g || !g.Contains(feet)) continue;
                // Keeps the strongest slow among all puddles the feet are in.
                s = Mathf.Min(s, g.slow);
            }
            if (s < 1f)
            {
                // Set every frame while inside, since Release resets it as soon as the player
                // leaves.
                p.SpeedMultiplier = s; applied = true;
                // show the label of the puddle we're standing in
                var hit = all.Find(g => g && g.Contains(feet));
                if (hit != null && !string.IsNullOrEmpty(hit.label))
                    AlienGame.Missions.Planets.HealthHUD.Warn(hit.label);
            }
            else Release();
        }

        static void Release()
        {
            if (!applied) return;
            applied = false;
            var p = AlienGame.Player.PlayerController.Instance;
            if (p) p.SpeedMultiplier = 1f;
        }
    }
}
