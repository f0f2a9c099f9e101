/*
 * Runs a three-phase boss fight and a set of shield pylons. On the server, Begin starts the Brain
 * coroutine, which loops random attacks, blocks in a shield phase when health reaches a floor, and
 * then moves on to a harder phase. Attacks, drones and state go out as BossArena events. Every
 * 0.15 s the server sends a state packet that clients apply through ApplyState, and they smooth
 * toward the position it carries. Pylons are armed by the boss, count down their own hp, and act
 * as client mirrors through SetActive and SetClientFraction. The damage flash, the stun shake and
 * the death show run locally on every machine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using AlienGame.Audio;
using AlienGame.Weapons;
using AlienGame.Player;
using AlienGame.Net;
using AlienGame.Core;
using UnityEngine;

namespace AlienGame.Boss
{
    // All Overlord logic runs on the SERVER (the host in solo). Clients only mirror health & position
    // and play the spectacle the server triggers with plain RPCs.
    public class OverlordBoss : MonoBehaviour, IDamageable
    {
        public int DamageId => 1;   // the boss itself
        public event Action OnDefeated;
        public float maxHealth = 3000f;
        public int Phase { get; private set; } = 1;
        public bool CanTakeDamage => active && !shielded && !dead;
        public float Health { get; private set; }
        public float MaxHealth => maxHealth;
        public bool Shielded => shielded;
        public bool Vulnerable => Time.time < vulnerableUntil;
        public bool Dead => dead;

        public Transform visual;                // tilts/shakes when stunned
        public GameObject shieldBubble;
        public Transform arenaCenter;

        bool active, shielded, dead;
        float vulnerableUntil;
        float stateTimer;
        /// <summary>
        /// Health can never drop below maxHealth * floorFraction, so burst damage cannot skip a
        /// shield phase. The floor is 0.66 at first, 0.33 after the first shield and 0 after the
        /// second.
        /// </summary>
        float floorFraction = 0.66f;
        float hoverAngle;
        float flashUntil;
        int pylonMask;                          // client mirror for the HUD
        /// <summary>
        /// Counter used to give each spawned drone a fresh id of 100 + droneSeq, starting at 101,
        /// kept apart from the boss (1) and the pylons (10+).
        /// </summary>
        int droneSeq;
        /// <summary>
        /// Last position received from the server; only used on clients once hasNetPos is set.
        /// </summary>
        Vector3 netPos; bool hasNetPos;
        Quaternion visualRest = Quaternion.identity;
        Renderer[] renderers;
        MaterialPropertyBlock mpb;

        void Awake()
        {
            Health = maxHealth;
            if (visual) visualRest = visual.localRotation;
            mpb = new MaterialPropertyBlock();
            renderers = visual ? visual.GetComponentsInChildren<Renderer>() : GetComponentsInChildren<Renderer>();
            Damageables.Register(this);
            if (shieldBubble) shieldBubble.SetActive(false);
        }

        void OnDestroy() { Damageables.Unregister(this); }

        public void Begin()
        {
            if (active) return;
            // maxHealth is scaled in place; the active check above keeps repeated calls during a
            // fight from scaling it again.
            maxHealth *= BossScaling.HealthMul();
            Health = maxHealth;
            active = true;
            Toasts.All("OVERLORD GORGAX: \"Puny Zib! Earth belongs to ME!\"");
            AudioManager.Play2D("alarm", 0.6f, 0.03f);
            StartCoroutine(Brain());
        }

        public void TakeDamage(float amount)
        {
            if (!CanTakeDamage) return;
            if (Vulnerable) amount *= 2f;
            // Clamp example: with max 3000 and the 0.66 floor, a 200 hit at 2100 health gives
            // max(1980, 1900) = 1980. Health can only reach 0, and Die run, once the floor is 0.
            Health = Mathf.Max(maxHealth * floorFraction, Health - amount);
            flashUntil = Time.time + 0.08f;
            if (Health <= 0f) Die();
        }

        void Die()
        {
            if (dead) return;
            dead = true; active = false;
            // Stopping coroutines ends Brain and any running volleys. The final state is sent
            // before the Defeated event so clients see zero health.
            StopAllCoroutines();
            SendState();
            BossArena.Send(BossEvent.Defeated, transform.position, Vector3.zero, 0, 0f);
            Toasts.All("OVERLORD GORGAX HAS BEEN DEFEATED! The Moon is yours!");
            OnDefeated?.Invoke();
        }

        // ------------------------------------------------------------------- brain (server)

        IEnumerator Brain()
        {
            // Each loop stops 1 hp above its threshold because the floor clamp parks Health
            // exactly on it. Without the margin, floating-point rounding could keep a loop running
            // forever.
            yield return new WaitForSeconds(1.5f);
            // Phase 1 (100-66%): simple, take your time.
            while (Health > maxHealth * 0.66f + 1f) yield return Attack(1);
            // Shield 1: melt 3 pylons, deal with adds; afterwards a stunned Gorgax eats a big hit.
            yield return ShieldPhase(350f, 3.6f, 1);
            Toasts.All("GORGAX: \"Enough games! Feel the BEAM!\"");
            while (Health > maxHealth * 0.33f + 1f) yield return Attack(2);
            // Shield 2 + Enraged (last 33%).
            yield return ShieldPhase(480f, 2.6f, 2);
            Toasts.All("GORGAX IS ENRAGED! Watch the sky!");
            while (!dead) yield return Attack(3);
        }

        IEnumerator Attack(int phase)
        {
            // Later phases attack faster and draw from a wider pool: phase 1 rolls 0 to 2 (volley
            // 2/3, slam 1/3), phase 2 adds the beam (0 to 4), and phase 3 adds the meteor storm (0
            // to 6).
            float gap = phase == 1 ? 2.4f : phase == 2 ? 1.9f : 1.35f;
            int r = UnityEngine.Random.Range(0, phase == 1 ? 3 : phase == 2 ? 5 : 7);
            switch (r)
            {
                case 0: case 1: // plasma volley
                    yield return Volley(phase == 1 ? 5 : phase == 2 ? 7 : 9, phase == 1 ? 9f : phase == 2 ? 10.5f : 12f);
                    break;
                case 2: // ground slam
                    Slam(phase);
                    if (phase == 3) { yield return new WaitForSeconds(0.9f); Slam(phase); }
                    break;
                case 3: case 4: // death-ray sweep around the arena; shorter in phase 3
                    // Only phases 2 and 3 reach this case, so phase 2 sweeps for 4.5 s and phase 3
                    // for 3.2 s. The wait below adds 1 s after the beam ends.
                    float lifetime = phase == 2 ? 4.5f : 3.2f;
                    float startDeg = UnityEngine.Random.Range(0f, 360f);
                    float spin = UnityEngine.Random.value < 0.5f ? 360f : -360f;
                    // The direction vector carries start angle, spin in degrees per second, and
                    // lifetime; the float carries 45.
                    BossArena.Send(BossEvent.Beam, transform.position, new Vector3(startDeg, spin, lifetime), 0, 45f);
                    yield return new WaitForSeconds(lifetime + 1f);
                    break;
                default: // meteor storm — aimed at each player + a drone refresh
                    foreach (var p in BossArena.PlayerPositions())
                        for (int m = 0; m < 4; m++)
                        {
                            var off = UnityEngine.Random.insideUnitCircle * 6f;
                            // Each player gets four meteors within 6 units of their ground spot,
                            // with the float staggered at 1.4, 1.75, 2.1 and 2.45.
                            BossArena.Send(BossEvent.Meteor, new Vector3(p.x + off.x, 0f, p.z + off.y), Vector3.zero, 0,
                                1.4f + m * 0.35f);
                        }
                    // Drones are topped up only while fewer than three are alive, and only one per
                    // storm.
                    if (BossArena.Instance && BossArena.Instance.AliveDrones < 3) SpawnDrone();
                    break;
            }
            yield return new WaitForSeconds(gap);
        }

        IEnumerator Volley(int count, float speed)
        {
            // Targets are captured once, so the orbs are cycled round-robin over the players
            // present when the volley starts. With no players, nothing fires.
            var targets = BossArena.PlayerPositions();
            if (targets.Count == 0) yield break;
            for (int i = 0; i < count; i++)
            {
                var off = UnityEngine.Random.insideUnitCircle * 4f;
                var t = targets[i % targets.Count];
                Vector3 target = t + new Vector3(off.x, 1f, off.y);
                Vector3 start = transform.position + Vector3.up * 3f + transform.right * UnityEngine.Random.Range(-1.4f, 1.4f);
                // Random jitter of up to 0.12 is added to the unit direction before it is
                // normalized again, scattering orbs around each aimed point.
                Vector3 dir = (target - start).normalized + UnityEngine.Random.insideUnitSphere * 0.12f;
                BossArena.Send(BossEvent.Orb, start, dir.normalized, 0, speed);
                yield return new WaitForSeconds(0.16f);
            }
        }

        void Slam(int phase)
        {
            // The shockwave starts under the boss, at the arena centre's height or at 0 when there
            // is no centre.
            Vector3 c = transform.position; c.y = arenaCenter ? arenaCenter.position.y : 0f;
            float speed = phase == 1 ? 13f : phase == 2 ? 15f : 17f;
            BossArena.Send(BossEvent.Shockwave, c, Vector3.zero, 0, speed);
        }

        IEnumerator ShieldPhase(float pylonHp, float droneEvery, int round)
        {
            shielded = true;
            Toasts.All("GORGAX RAISED HIS SHIELD! Melt the three shield pylons!");
            BossArena arena = BossArena.Instance;
            pylonMask = 0;
            // Every pylon is armed, and the mask starts with one bit per pylon.
            for (int i = 0; i < arena.pylons.Length; i++) { arena.pylons[i].Arm(pylonHp); pylonMask |= 1 << i; }
            float droneTimer = 1f, volleyTimer = 3f;
            // While there are ANY pylons, he keeps working (chaffed) and pressures you.
            while (true)
            {
                pylonMask = 0;
                // The alive mask is rebuilt each frame; the phase ends as soon as no pylon is
                // alive.
                for (int i = 0; i < arena.pylons.Length; i++) if (arena.pylons[i].Alive) pylonMask |= 1 << i;
                if (pylonMask == 0) break;   // all three — shield down

                droneTimer -= Time.deltaTime;
                volleyTimer -= Time.deltaTime;
                // Drones spawn every droneEvery seconds up to 4 + round alive (5, then 6). Volleys
                // run as separate coroutines, so they overlap this loop.
                if (droneTimer <= 0f) { droneTimer = droneEvery; if (arena.AliveDrones < 4 + round) SpawnDrone(); }
                if (volleyTimer <= 0f) { volleyTimer = round == 1 ? 3.5f : 2.6f; StartCoroutine(Volley(3 + round, 9f)); }
                yield return null;
            }
            // Once the shield is down: advance the phase, lower the health floor, and open a 5 s
            // window of double damage while Brain waits out the stun.
            shielded = false;
            Phase = round + 1;
            floorFraction = round == 1 ? 0.33f : 0f;
            vulnerableUntil = Time.time + 5f;
            Toasts.All("SHIELD DOWN! He's stunned - double damage for 5 seconds!");
            AudioManager.Play2D("pickup", 0.8f, 0.03f);
            yield return new WaitForSeconds(5f);
        }

        void SpawnDrone()
        {
            droneSeq++;
            BossArena.Send(BossEvent.DroneSpawn, transform.position + Vector3.up * 3f, Vector3.zero,
                100 + droneSeq, UnityEngine.Random.Range(0f, 100f));
        }

        // ------------------------------------------------------------------- every frame

        void Update()
        {
            if (Net.Net.IsServer)
            {
                if (active && !dead)
                {
                    Vector3 center = arenaCenter ? arenaCenter.position : Vector3.zero;
                    // hover around the center; higher when shielded, faster in later phases
                    float speed = Phase == 3 ? 0.42f : Phase == 2 ? 0.32f : 0.22f;
                    hoverAngle += Time.deltaTime * speed;
                    float radius = shielded ? 0f : 7f;   // sits dead-center while shielded, otherwise circles
                    float height = (shielded ? 6f : 2.4f) + Mathf.Sin(Time.time * 1.3f) * 0.4f;
                    Vector3 target = center + new Vector3(Mathf.Cos(hoverAngle) * radius, height, Mathf.Sin(hoverAngle) * radius);
                    // Lerping at 1.5 per second also eases the boss into the centre when the
                    // shield rises and back out to radius 7 when it drops.
                    transform.position = Vector3.Lerp(transform.position, target, Time.deltaTime * 1.5f);
                    FaceNearest();

                    // drones in the arena shoot a random player
                    BossArena arena = BossArena.Instance;
                    if (arena)
                        foreach (var d in arena.Drones)
                        {
                            // ReadyToFire restarts a drone's cooldown when it returns true. A shot
                            // skipped for lack of players still waits out the full cooldown.
                            if (!d.ReadyToFire()) continue;
                            var tgts = BossArena.PlayerPositions();
                            if (tgts.Count == 0) continue;
                            var off = UnityEngine.Random.insideUnitCircle * 3f;
                            BossArena.Send(BossEvent.DroneShot,
                                tgts[UnityEngine.Random.Range(0, tgts.Count)] + new Vector3(off.x, 1f, off.y),
                                Vector3.zero, d.Id, 0f);
                        }
                }

                stateTimer -= Time.deltaTime;
                if (stateTimer <= 0f)
                {
                    // State goes out about 6.7 times per second, including outside an active
                    // fight.
                    stateTimer = 0.15f;
                    SendState();
                    // Pylon fractions ride along so the HUD plate can show all three bars. Flags alone
                    // carry alive/dead.
                    BossArena arena = BossArena.Instance;
                    // Only the first three pylon fractions are packed into the vector, and only in
                    // multiplayer while shielded.
                    if (shielded && arena && arena.pylons.Length >= 3 && Net.Net.IsMultiplayer)
                        BossArena.Send(BossEvent.PylonHp, new Vector3(
                            arena.pylons[0].Fraction, arena.pylons[1].Fraction, arena.pylons[2].Fraction),
                            Vector3.zero, 0, 0f);
                }
            }
            else if (hasNetPos)
            {
                // Clients chase the last received position quickly, hiding the gaps between 0.15 s
                // updates.
                transform.position = Vector3.Lerp(transform.position, netPos, Time.deltaTime * 8f);
                FaceNearest();
            }

            // Runs on every machine, so clients show the bubble from the mirrored shield flag.
            if (shieldBubble) shieldBubble.SetActive(shielded && !dead);

            // damage flash + vulnerable pulse (cosmetic, runs on everyone)
            bool flash = Time.time < flashUntil;
            if (renderers != null)
                foreach (var r in renderers)
                {
                    if (!r) continue;
                    r.GetPropertyBlock(mpb);
                    // A property block changes emission per renderer without touching shared
                    // materials. The hit flash wins over the vulnerable pulse, which swings from 0
                    // to full strength about three times a second.
                    mpb.SetColor("_EmissionColor",
                        flash ? new Color(1.2f, 0.4f, 0.2f)
                        : Vulnerable ? new Color(0.4f, 0.4f, 0.1f) * (0.5f + Mathf.Sin(Time.time * 20f) * 0.5f)
                        : Color.black);
                    r.SetPropertyBlock(mpb);
                }
            // While vulnerable the visual wobbles around its rest rotation; afterwards it eases
            // back.
            if (visual && Vulnerable)
                visual.localRotation = visualRest *
                    Quaternion.Euler(Mathf.Sin(Time.time * 18f) * 4f, 0f, Mathf.Sin(Time.time * 13f) * 6f);
            else if (visual)
                visual.localRotation = Quaternion.Slerp(visual.localRotation, visualRest, Time.deltaTime * 5f);
        }

        void FaceNearest()
        {
            var targets = BossArena.PlayerPositions();
            if (targets.Count == 0) return;
            // Picks the nearest player by squared distance and turns only around the vertical
            // axis, since y is zeroed.
            Vector3 best = targets[0];
            foreach (var t in targets)
                if ((t - transform.position).sqrMagnitude < (best - transform.position).sqrMagnitude) best = t;
            Vector3 d = best - transform.position; d.y = 0f;
            if (d.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(d), Time.deltaTime * 3f);
        }

        void SendState()
        {
            int pyl = 0;
            BossArena arena = BossArena.Instance;
            if (arena)
                for (int i = 0; i < arena.pylons.Length; i++)
                    if (arena.pylons[i] && arena.pylons[i].Alive) pyl |= 1 << i;
            // Packs health, max health and phase into one vector, with the pylon alive bits as the
            // int and the shield flag as 1 or 0.
            BossArena.Send(BossEvent.State, new Vector3(Health, maxHealth, Phase), transform.position, pyl, shielded ? 1f : 0f);
        }

        public void ApplyState(float hp, float max, int phase, bool shield, Vector3 pos, int pylons)
        {
            // The server owns the state, so its values are never overwritten.
            if (Net.Net.IsServer) return;
            Health = hp; maxHealth = max; Phase = phase; shielded = shield; pylonMask = pylons;
            netPos = pos; hasNetPos = true;
            // A mirrored health of zero marks the boss dead on the client, and active then follows
            // as its opposite.
            if (hp <= 0f) dead = true;
            active = !dead;
        }

        public void PlayDeath() { dead = true; StartCoroutine(DeathShow()); }

        IEnumerator DeathShow()
        {
            // 14 blasts 0.18 s apart (about 2.5 s), then a 1.4 s accelerating fall of t² * 2 (3.92
            // units), then one large blast and hiding.
            for (int i = 0; i < 14; i++)
            {
                BossAttacks.Explosion(transform.position + Vector3.up * 2.5f + UnityEngine.Random.insideUnitSphere * 2.5f, 2.5f, false, 0f);
                Rumble.Pulse(0.6f, 1f, 0.15f);
                yield return new WaitForSeconds(0.18f);
            }
            float t = 0f; Vector3 from = transform.position;
            while (t < 1.4f)
            {
                t += Time.deltaTime;
                transform.position = from + Vector3.down * (t * t * 2f);
                transform.Rotate(0f, 0f, 40f * Time.deltaTime);
                yield return null;
            }
            BossAttacks.Explosion(transform.position + Vector3.up * 1.5f, 7f, false, 0f);
            gameObject.SetActive(false);
        }
    }

    // A shield pylon around the arena center; hp mirrors to all clients. While armed it shows a
    // health fraction on the HUD.
    public class ShieldPylon : MonoBehaviour, IDamageable, IHealthDisplay
    {
        /// <summary>
        /// The index also sets the bob phase in Update, so the pylons don't bob in step.
        /// </summary>
        public int index;                        // 0..2 -> DamageId 10 + index
        public Transform visual;
        public LineRenderer tether;              // to the arena center while active
        public Transform tetherTarget;           // arena center

        bool armed; float hp, maxHp;
        Vector3 restPos;
        Collider[] cols;

        public int DamageId => 10 + index;
        public bool CanTakeDamage => armed && hp > 0f;
        public bool Alive => armed && hp > 0f;

        void Awake()
        {
            Damageables.Register(this);
            cols = GetComponentsInChildren<Collider>();
            if (visual) restPos = visual.localPosition;
            // Starts hidden with colliders off until Arm or SetActive(true).
            SetActive(false);
        }

        void OnDestroy() { Damageables.Unregister(this); }

        public void Arm(float health)
        {
            // clientFraction is reset so a host-side HUD starts full for the new round.
            maxHp = hp = health;
            armed = true;
            clientFraction = 1f;
            SetActive(true);
        }

        public void TakeDamage(float amount)
        {
            if (!CanTakeDamage) return;
            hp -= amount;
            // Destruction only disarms the pylon; its visual, colliders and tether stay until
            // SetActive(false).
            if (hp <= 0f)
            {
                hp = 0f; armed = false;
                BossAttacks.Explosion(transform.position + Vector3.up * 2.4f, 3f, false, 0f);
                AlienGame.Net.Toasts.All("Shield pylon destroyed!");
            }
        }

        public void SetActive(bool on)
        {
            // Clients don't simulate hp: the armed flag follows visibility, and switching from
            // armed to off replays the destruction blast locally.
            if (!Net.Net.IsServer)
            {
                if (armed && !on) BossAttacks.Explosion(transform.position + Vector3.up * 2.4f, 3f, false, 0f);
                armed = on;
                // Giving clients a token 1 hp makes Alive, CanTakeDamage and ShowHealth true while
                // the pylon is shown.
                if (on && hp <= 0f) hp = 1f;   // let clients trace the lasers + the HUD plate show up
            }
            if (visual) visual.gameObject.SetActive(on);
            if (cols != null) foreach (var c in cols) if (c) c.enabled = on;
            if (tether) tether.enabled = on;
        }

        void Update()
        {
            if (!armed || !visual) return;
            // Bobs 0.08 units around the rest position and keeps the tether drawn from the pylon's
            // top to the centre.
            visual.localPosition = restPos + Vector3.up * (Mathf.Sin(Time.time * 2f + index) * 0.08f);
            if (tether && tetherTarget)
            {
                tether.SetPosition(0, transform.position + Vector3.up * 2.45f);
                tether.SetPosition(1, tetherTarget.position + Vector3.up * 2.5f);
            }
        }

        /// <summary>
        /// Returns 0 before the first Arm, so no division by zero occurs.
        /// </summary>
        public float Fraction => maxHp > 0f ? hp / maxHp : 0f;

        // IHealthDisplay
        public string HealthName => "SHIELD PYLON";
        float clientFraction = 1f;
        /// <summary>
        /// The server reads its real hp; clients show the last value passed to SetClientFraction.
        /// </summary>
        public float HealthFraction => Net.Net.IsServer ? Fraction : clientFraction;
        public bool ShowHealth => armed && hp > 0f;
        public void SetClientFraction(float f) { clientFraction = f; }
    }
}
