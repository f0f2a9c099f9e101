/*
 * Boss fight logic: once Begin is called, the Brain coroutine runs phase 1 attacks, a shield
 * stretch, phase 2 attacks, a second shield stretch, then phase 3 attacks until death. A health
 * floor that each shield stretch lowers stops damage from skipping a phase, and the shield
 * stretches last until every arena pylon is destroyed. Attacks, drones and state are all sent as
 * BossArena events. On the server Update moves the boss and sends its state every 0.15 s; on other
 * machines ApplyState feeds that state back in and Update interpolates toward it. PlayDeath runs
 * the collapse effect locally on whichever machine calls it.
 */
using System.Collections;
using System.Collections.Generic;
using AlienGame.Core;
using AlienGame.Net;
using AlienGame.Weapons;
using UnityEngine;

namespace AlienGame.Boss
{
    /// <summary>
    /// The alien lord. Server-authoritative AI that mixes attack patterns (orb volleys, ground slams,
    /// beam sweeps, meteor showers) over three phases and raises a shield held by pylons and drones between phases.
    /// </summary>
    public class OverlordBoss : MonoBehaviour, IDamageable
    {
        /// <summary>
        /// Fixed damage id for the boss.
        /// </summary>
        public int DamageId => 1;
        /// <summary>
        /// Damage is refused before Begin, while the shield is up, and after death.
        /// </summary>
        public bool CanTakeDamage => active && !shielded && !dead;
        public float Health { get; private set; }
        public float MaxHealth => maxHealth;
        public bool Shielded => shielded;
        /// <summary>
        /// True during the 5 s stun window that ShieldPhase opens after each shield falls.
        /// </summary>
        public bool Vulnerable => Time.time < vulnerableUntil;
        public bool Dead => dead;
        /// <summary>
        /// Advanced by ShieldPhase on the server and copied by ApplyState elsewhere.
        /// </summary>
        public int Phase { get; private set; } = 1;

        /// <summary>
        /// Base value; Begin scales it once by player count.
        /// </summary>
        public float maxHealth = 3000;
        /// <summary>
        /// Phase 1 floor: with 3000 max health, health cannot go below 1980 until the first shield
        /// falls.
        /// </summary>
        float floorFraction = 0.66f; // health can't drop below this fraction of max in the current phase
        public Transform visual;
        public GameObject shieldBubble;
        public Transform arenaCenter;
        Quaternion visualRest = Quaternion.identity;

        bool active, shielded, dead;
        float vulnerableUntil, stateTimer, hoverAngle, flashUntil;
        /// <summary>
        /// pylonMask has bit i set while pylon i is alive; droneSeq numbers spawned drones.
        /// </summary>
        int pylonMask, droneSeq;
        Vector3 netPos;
        bool hasNetPos;
        Renderer[] renderers;
        /// <summary>
        /// Reused for every renderer, so emission is set per renderer without touching shared
        /// materials.
        /// </summary>
        MaterialPropertyBlock mpb;
        public event System.Action OnDefeated;

        void Awake()
        {
            Health = maxHealth;
            if (visual) visualRest = visual.localRotation;
            mpb = new MaterialPropertyBlock();
            // Takes renderers under visual when it is assigned, otherwise under the whole object.
            renderers = visual ? visual.GetComponentsInChildren<Renderer>() : GetComponentsInChildren<Renderer>();
            // Registered for its whole lifetime; OnDestroy unregisters it.
            Damageables.Register(this);
            if (shieldBubble) shieldBubble.SetActive(false);
        }

        void OnDestroy() { Damageables.Unregister(this); }

        public void Begin()
        {
            // Guard keeps a second Begin from scaling maxHealth again.
            if (active) return;
            // Each player beyond the first adds 60%: 3 players gives 1 + 0.6 × 2 = 2.2, so 3000
            // becomes 6600.
            int extra = Mathf.Max(1, Net.Net.PlayerCount);
            maxHealth *= 1f + 0.6f * (extra - 1);
            Health = maxHealth;
            active = true;
            Toasts.All("OVERLORD GORGAX: \"Puny Zib! Earth belongs to ME!\"");
            Audio.AudioManager.Play2D("alarm", 0.6f, 0.03f);
            StartCoroutine(Brain());
        }

        public void TakeDamage(float amount)
        {
            if (!CanTakeDamage) return;
            // Doubling happens before the floor clamp, so a stunned boss still cannot drop below
            // the floor.
            if (Vulnerable) amount *= 2f;
            // Phase 1 with 3000 max and 2000 health: a 100 hit gives Max(1980, 1900) = 1980.
            // Health can reach 0 only once the floor is 0.
            Health = Mathf.Max(maxHealth * floorFraction, Health - amount);
            flashUntil = Time.time + 0.08f;
            if (Health <= 0) Die();
        }

        void Die()
        {
            // Guard keeps death effects from running twice.
            if (dead) return;
            dead = true;
            active = false;
            // Ends Brain and any volley coroutines still firing.
            StopAllCoroutines();
            // Sends state first, so other machines receive health 0 before the Defeated event.
            SendState();
            BossArena.Send(BossEvent.Defeated, transform.position, Vector3.zero, 0, 0);
            Toasts.All("OVERLORD GORGAX HAS BEEN DEFEATED! The Moon is yours!");
            OnDefeated?.Invoke();
        }

        IEnumerator Brain()
        {
            // Each phase loop lets the current attack finish, then stops once health is within 1
            // of that phase's floor, which the floor clamp ensures health eventually reaches.
            yield return new WaitForSeconds(1.5f);
            // Phase 1
            while (Health > maxHealth * 0.66f + 1f) yield return Attack(1);
            // Phase 1 -> 2: shield up, arm the three pylons, summon drones until they're down.
            yield return ShieldPhase(350f, 3.6f, 1);
            // Reached only after the first shield stretch ends.
            Toasts.All("GORGAX: \"Enough games! Feel the BEAM!\"");
            // Phase 2
            while (Health > maxHealth * 0.33f + 1f) yield return Attack(2);
            // Phase 2 -> 3
            yield return ShieldPhase(480f, 2.6f, 2);
            // From here the floor is 0, so the loop runs until Die sets dead.
            Toasts.All("GORGAX IS ENRAGED! Watch the sky!");
            // Phase 3: relentless. Floor drops to 0 - the next shieldless stretch can finish it.
            while (!dead) yield return Attack(3);
        }

        IEnumerator Attack(int phase)
        {
            // Pause after every attack; it shrinks as phases advance.
            float restTime = phase == 1 ? 2.4f : phase == 2 ? 1.9f : 1.35f;
            // Range 3, 5 or 7 unlocks attacks by phase: phase 1 has volley or slam, phase 2 adds
            // the beam, and phase 3 adds meteors (picks 5 and 6).
            int pick = Random.Range(0, phase == 1 ? 3 : phase == 2 ? 5 : 7);
            switch (pick)
            {
                case 0: case 1: // volley of hostile orbs at the players
                    // Orb count and speed per phase: 5 at 9, 7 at 10.5, 9 at 12.
                    yield return Volley(phase == 1 ? 5 : phase == 2 ? 7 : 9, phase == 1 ? 9f : phase == 2 ? 10.5f : 12f);
                    break;
                case 2: // ground slam(s) beneath the boss
                    Slam(phase);
                    // Phase 3 slams twice, 0.9 s apart.
                    if (phase == 3) { yield return new WaitForSeconds(0.9f); Slam(phase); }
                    break;
                case 3: case 4: // beam sweep
                {
                    // The sweep turns one full circle in a random direction from a random start
                    // yaw.
                    float dur = phase == 1 ? 3.2f : phase == 2 ? 4.5f : 3.2f;
                    float startYaw = Random.Range(0f, 360f);
                    float sweep = Random.value < 0.5f ? 360f : -360f;
                    // The Vector3 packs start yaw, sweep degrees and duration.
                    BossArena.Send(BossEvent.BeamSweep, transform.position, new Vector3(startYaw, sweep, dur), 0, 45f);
                    // Waits out the sweep plus 1 s before resting.
                    yield return new WaitForSeconds(dur + 1f);
                    break;
                }
                default: // meteor shower on every player
                    // Four meteors per player, each within 6 units at ground height, with
                    // staggered values 1.4, 1.75, 2.1 and 2.45.
                    foreach (var p in BossArena.PlayerPositions())
                    {
                        for (int i = 0; i < 4; i++)
                        {
                            Vector2 off = Random.insideUnitCircle * 6f;
                            BossArena.Send(BossEvent.Meteor, new Vector3(p.x + off.x, 0, p.z + off.y), Vector3.zero, 0, 1.4f + i * 0.35f);
                        }
                    }
                    // Meteor attacks also spawn a drone while fewer than three are alive.
                    if (BossArena.Instance && BossArena.Instance.AliveDrones < 3) SpawnDrone();
                    break;
            }
            yield return new WaitForSeconds(restTime);
        }

        IEnumerator Volley(int count, float speed)
        {
            // Targets are read once, so players who join or leave mid-volley are not picked up.
            var targets = BossArena.PlayerPositions();
            if (targets.Count == 0) yield break;
            for (int i = 0; i < count; i++)
            {
                // Wraps over targets so a volley larger than the player count cycles through them;
                // an empty list ends the volley before this loop.
                var t = targets[i % targets.Count];
                Vector2 off = Random.insideUnitCircle * 4f;
                // Muzzle point sits 3 units above the boss with a random sideways offset of up to
                // 1.4.
                Vector3 from = transform.position + Vector3.up * 3f + transform.right * Random.Range(-1.4f, 1.4f);
                Vector3 to = t + new Vector3(off.x, 1f, off.y);
                // The small spherical jitter is added after normalising, so the direction is
                // normalised again when sent.
                Vector3 dir = (to - from).normalized + Random.insideUnitSphere * 0.12f;
                BossArena.Send(BossEvent.Orb, from, dir.normalized, 0, speed);
                // Shots are spaced 0.16 s apart, so a 9-orb volley takes about 1.44 s.
                yield return new WaitForSeconds(0.16f);
            }
        }

        void Slam(int phase)
        {
            Vector3 pos = transform.position;
            // Slams land at the arena centre's height, or at 0 without one.
            pos.y = arenaCenter ? arenaCenter.position.y : 0f;
            // Value per phase: 13, 15, 17.
            BossArena.Send(BossEvent.Slam, pos, Vector3.zero, 0,
                phase == 2 ? 15f : phase == 1 ? 13f : 17f);
        }

        IEnumerator ShieldPhase(float pylonHp, float droneEvery, int round)
        {
            // Blocks all damage through CanTakeDamage until every pylon is destroyed.
            shielded = true;
            Toasts.All("GORGAX RAISED HIS SHIELD! Melt the three shield pylons!");
            var arena = BossArena.Instance;
            pylonMask = 0;
            // Arms every pylon with pylonHp and sets one mask bit per pylon.
            for (int i = 0; i < arena.pylons.Length; i++)
            {
                arena.pylons[i].Arm(pylonHp);
                pylonMask |= 1 << i;
            }
            // First drone arrives after 1 s, first volley after 3 s.
            float droneTimer = 1f, volleyTimer = 3f;
            while (true)
            {
                // Rebuilt every frame from each pylon's Alive flag; an empty mask ends the shield
                // stretch.
                pylonMask = 0;
                for (int i = 0; i < arena.pylons.Length; i++) if (arena.pylons[i].Alive) pylonMask |= 1 << i;
                if (pylonMask == 0) break;
                droneTimer -= Time.deltaTime;
                volleyTimer -= Time.deltaTime;
                if (droneTimer <= 0f)
                {
                    droneTimer = droneEvery;
                    // Drone cap is 5 in the first shield stretch and 6 in the second.
                    if (arena.AliveDrones < 4 + round) SpawnDrone();
                }
                if (volleyTimer <= 0f)
                {
                    volleyTimer = round == 1 ? 3.5f : 2.6f;
                    // Runs as its own coroutine so pylon polling continues while the volley fires.
                    StartCoroutine(Volley(3 + round, 9f));
                }
                // One iteration per frame, which is what the deltaTime countdowns rely on.
                yield return null;
            }
            shielded = false;
            // Round 1 moves to phase 2, round 2 to phase 3.
            Phase = round + 1;
            // Each knocked-out shield lowers the health floor:
            // phase 2 can only be floored to a third, phase 3 right down to zero.
            floorFraction = round == 1 ? 0.33f : 0f;
            // The 5 s wait below means the next attack starts only when the stun window closes.
            vulnerableUntil = Time.time + 5f;
            Toasts.All("SHIELD DOWN! He's stunned - double damage for 5 seconds!");
            Audio.AudioManager.Play2D("pickup", 0.8f, 0.03f);
            yield return new WaitForSeconds(5f);
        }

        void SpawnDrone()
        {
            // Drone ids start at 101 and go up by one per spawn.
            droneSeq++;
            BossArena.Send(BossEvent.DroneSpawn, transform.position + Vector3.up * 3f, Vector3.zero, 100 + droneSeq, Random.Range(0f, 100f));
        }

        void Update()
        {
            // Only the server simulates movement and sends state; other machines follow received
            // positions.
            if (Net.Net.IsServer)
            {
                if (active && !dead)
                {
                    // Hover in slow circles over the arena centre; faster in later phases.
                    Vector3 ctr = arenaCenter ? arenaCenter.position : Vector3.zero;
                    // Angular speed in radians per second: at 0.22 one lap takes about 28.6 s.
                    float speed = Phase == 3 ? 0.42f : Phase == 2 ? 0.32f : 0.22f;
                    hoverAngle += Time.deltaTime * speed;
                    // While shielded the boss stays over the centre at height 6 instead of
                    // circling at radius 7.
                    float rx = shielded ? 0f : 7f, rz = shielded ? 0f : 7f;
                    Vector3 target = ctr + new Vector3(Mathf.Cos(hoverAngle) * rx, (shielded ? 6f : 2.4f) + Mathf.Sin(Time.time * 1.3f) * 0.4f, Mathf.Sin(hoverAngle) * rz);
                    // Closes a fraction of the gap each frame, so movement eases rather than
                    // snapping.
                    transform.position = Vector3.Lerp(transform.position, target, Time.deltaTime * 1.5f);
                    FaceNearest();
                    // Drones that are ready fire at a random player.
                    var arena = BossArena.Instance;
                    // Each drone that reports ready fires at a random player with up to 3 units of
                    // offset.
                    if (arena) foreach (var d in arena.Drones) if (d.ReadyToFire())
                    {
                        var plys = BossArena.PlayerPositions();
                        if (plys.Count > 0)
                        {
                            Vector2 off = Random.insideUnitCircle * 3f;
                            BossArena.Send(BossEvent.DroneShot, plys[Random.Range(0, plys.Count)] + new Vector3(off.x, 1f, off.y), Vector3.zero, d.Id, 0f);
                        }
                    }
                }
                // The state tick keeps running after the fight ends, so the last state goes on
                // being sent.
                stateTimer -= Time.deltaTime;
                if (stateTimer <= 0f)
                {
                    stateTimer = 0.15f;
                    SendState();
                    var arena = BossArena.Instance;
                    // Pylon fractions are sent only while shielded in multiplayer, and only for
                    // the first three pylons.
                    if (shielded && arena && arena.pylons.Length >= 3 && Net.Net.IsMultiplayer)
                        BossArena.Send(BossEvent.PylonHp, new Vector3(arena.pylons[0].Fraction, arena.pylons[1].Fraction, arena.pylons[2].Fraction), Vector3.zero, 0, 0);
                }
            }
            else if (hasNetPos)
            {
                // Other machines close the gap to the last received position at a faster rate than
                // the server's hover.
                transform.position = Vector3.Lerp(transform.position, netPos, Time.deltaTime * 8f);
                FaceNearest();
            }

            if (shieldBubble) shieldBubble.SetActive(shielded && !dead);
            bool flash = Time.time < flashUntil;
            if (renderers != null)
                foreach (var r in renderers)
                {
                    if (!r) continue;
                    r.GetPropertyBlock(mpb);
                    // Hit flash wins over the stun pulse, which swings between 0 and the full
                    // yellow tint; otherwise emission is black.
                    mpb.SetColor("_EmissionColor", flash ? new Color(1.2f, 0.4f, 0.2f) : Vulnerable ? new Color(0.4f, 0.4f, 0.1f) * (0.5f + Mathf.Sin(Time.time * 20f) * 0.5f) : Color.black);
                    r.SetPropertyBlock(mpb);
                }
            // Shakes while vulnerable, then eases back to the rest rotation.
            if (visual && Vulnerable)
                visual.localRotation = visualRest * Quaternion.Euler(Mathf.Sin(Time.time * 18f) * 4f, 0f, Mathf.Sin(Time.time * 13f) * 6f);
            else if (visual) visual.localRotation = Quaternion.Slerp(visual.localRotation, visualRest, Time.deltaTime * 5f);
        }

        void FaceNearest()
        {
            var plys = BossArena.PlayerPositions();
            if (plys.Count == 0) return;
            Vector3 best = plys[0];
            // Nearest player by squared distance; ties keep the earlier one.
            foreach (var p in plys) if ((p - transform.position).sqrMagnitude < (best - transform.position).sqrMagnitude) best = p;
            // Height is dropped, so the boss only turns around the vertical axis.
            Vector3 dir = best - transform.position; dir.y = 0;
            // Skips near-zero directions so LookRotation is never given a degenerate vector.
            if (dir.sqrMagnitude > 0.01f) transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(dir), Time.deltaTime * 3f);
        }

        void SendState()
        {
            int pyl = 0;
            var arena = BossArena.Instance;
            if (arena)
                for (int i = 0; i < arena.pylons.Length; i++) if (arena.pylons[i] && arena.pylons[i].Alive) pyl |= 1 << i;
            // Health, max health and phase travel in one Vector3, pylons as a bitmask and the
            // shield as 1 or 0.
            BossArena.Send(BossEvent.BossState, new Vector3(Health, maxHealth, Phase), transform.position, pyl, shielded ? 1f : 0f);
        }

        public void ApplyState(float hp, float max, int phase, bool shield, Vector3 pos, int pylons)
        {
            // The server keeps its own state and ignores incoming copies.
            if (Net.Net.IsServer) return;
            Health = hp; maxHealth = max; Phase = phase; shielded = shield; pylonMask = pylons;
            netPos = pos; hasNetPos = true;
            // Health 0 from the server marks the boss dead here too.
            if (hp <= 0f) dead = true;
        }

        /// <summary>Final death show on every machine: fireballs, spin, sink, drop.</summary>
        public void PlayDeath()
        {
            // Sets dead locally, so the update paths that check dead stop before the collapse
            // effect begins.
            dead = true;
            StartCoroutine(DeathShow());
        }

        IEnumerator DeathShow()
        {
            // Fourteen blasts 0.18 s apart take about 2.5 s.
            for (int i = 0; i < 14; i++)
            {
                BossAttacks.Explosion(transform.position + Vector3.up * 2.5f + Random.insideUnitSphere * 2.5f, 2.5f, false, 0f);
                Rumble.Pulse(0.6f, 1f, 0.15f);
                yield return new WaitForSeconds(0.18f);
            }
            float t = 0f;
            Vector3 from = transform.position;
            while (t < 1.4f)
            {
                t += Time.deltaTime;
                // Falls t² × 2: after 1.4 s the boss has sunk 3.92 units while rolling 40° per
                // second.
                transform.position = from + Vector3.down * (t * t * 2f);
                transform.Rotate(0f, 0f, 40f * Time.deltaTime);
                yield return null;
            }
            BossAttacks.Explosion(transform.position + Vector3.up * 1.5f, 7f, false, 0f);
            // The object is hidden at the end of the collapse, not destroyed.
            gameObject.SetActive(false);
        }
    }
}
