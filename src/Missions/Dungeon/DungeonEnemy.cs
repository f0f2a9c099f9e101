/*
 * Runs one dungeon enemy: the server alone decides wake-up, damage, stun, death and attacks, and
 * turns each decision into a DungeonNet event. Health, awake, stun and dead state change only in
 * OnWake, OnHit and OnDie, so the server's own copy follows the same path as every other machine.
 * On the server, Update picks the nearest player in reach and runs one branch per kind. That
 * branch uses MoveTo for navmesh walking, Steer for free flight or swimming, Face for turning, and
 * TryShoot or a Slam event for attacks. All these branches share one nextAttack cooldown.
 */
using System;
using System.Collections;
using AlienGame.Audio;
using AlienGame.Boss;
using AlienGame.Boss.Mower;
using AlienGame.Core;
using AlienGame.Net;
using AlienGame.Player;
using AlienGame.Weapons;
using UnityEngine;
using UnityEngine.AI;

namespace AlienGame.Missions.Dungeon
{
    /// <summary>
    /// One authored enemy. Host drives the AI; everyone else just mirrors
    /// position plus a little health/stun/death messages. The whole brain is
    /// in one switch on <see cref="kind"/> so tuning a roster against the
    /// bosses is a single scan.
    /// </summary>
    public class DungeonEnemy : MonoBehaviour, IDamageable, IStunnable, IHealthDisplay
    {
        public string displayName = "Sentry";
        /// <summary>
        /// Chooses the whole behaviour branch in Update and also tunes the stun cap, slam windup
        /// and death explosion size.
        /// </summary>
        public EnemyKind kind = EnemyKind.Grunt;
        public ShotStyle style = ShotStyle.Laser;
        public float maxHealth = 120f;
        public float moveSpeed = 3.5f;
        [Tooltip("Damage per hit (shot, swipe or slam)")]
        public float damage = 10f;
        /// <summary>
        /// Shooters and Drones also derive their preferred standoff distance from this value. The
        /// Swimmer only shoots between 6 and this distance.
        /// </summary>
        public float attackRange = 12f;      // ranged start distance
        /// <summary>
        /// The enemy halts only once the nearest eligible player is beyond 1.5 times this value, so
        /// it stops at 45 by default.
        /// </summary>
        public float aggroRange = 30f;
        public float fireInterval = 1.8f;
        public float projectileSpeed = 16f;
        [Tooltip("Flyers: height above the floor")]
        public float hoverHeight = 2.4f;
        [Tooltip("Slam radius (Grunt/Brute/Exploder/Swimmer)")]
        public float slamRadius = 2.2f;
        [Tooltip("Muzzle for shots (defaults to the chest)")]
        public Transform muzzle;
        public bool stunnable = true;

        [Tooltip("Room it belongs to (set by DungeonRoom on Awake)")]
        public DungeonRoom room;

        public Action<DungeonEnemy> Defeated;

        NetEntity ne;
        NavMeshAgent agent;
        Transform visual;
        Renderer[] renderers;
        MaterialPropertyBlock mpb;
        /// <summary>
        /// stunUntil, flashUntil and nextAttack are absolute Time.time deadlines. strafeFlip is the
        /// time the strafe sign next reverses, and hitSendAt throttles Damage events.
        /// </summary>
        float stunUntil, nextAttack, flashUntil, strafeFlip, hitSendAt;
        float pendingHp = -1f;
        /// <summary>
        /// Is +1 or -1 and picks which side Shooters strafe and Drones orbit.
        /// </summary>
        int strafe = 1;
        /// <summary>
        /// Holds the last emission state written to the renderers (0 off, 1 hit flash, 2 stun). It
        /// starts at -1 so the first UpdateFlash always writes.
        /// </summary>
        int flashState = -1;
        Vector3 vel;
        EnemyAnimator anim;

        static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");

        public float Health { get; private set; }
        public bool Dead { get; private set; }
        public bool IsAwake { get; private set; }
        public bool Stunned => Time.time < stunUntil;
        /// <summary>
        /// Offsets by 100000 so these ids sit apart from small ids. Without a NetEntity it falls
        /// back to the low 16 bits of the instance id, which range from 0 to 65535.
        /// </summary>
        public int DamageId => 100000 + (ne ? ne.id : (GetInstanceID() & 0xFFFF));
        public bool CanTakeDamage => !Dead && IsAwake;
        public string HealthName => displayName;
        public float HealthFraction => maxHealth > 0 ? Mathf.Clamp01(Health / maxHealth) : 0;
        public bool ShowHealth => !Dead && IsAwake;

        bool Flies => kind == EnemyKind.Drone;
        bool Swims => kind == EnemyKind.Swimmer;

        void Awake()
        {
            ne = GetComponent<NetEntity>();
            agent = GetComponent<NavMeshAgent>();
            // Falls back to the root when there is no "Visual" child. In that case hiding it on
            // death hides the whole object.
            visual = transform.Find("Visual") ?? transform;
            renderers = visual.GetComponentsInChildren<Renderer>(true);
            mpb = new MaterialPropertyBlock();
            Health = maxHealth;
            if (agent)
            {
                agent.speed = moveSpeed;
                agent.acceleration = 20;
                agent.angularSpeed = 540;
                agent.stoppingDistance = 0.5f;
            }
            if (!room) room = GetComponentInParent<DungeonRoom>();
            // Added at runtime so the authored prefabs don't have to be re-saved.
            anim = GetComponent<EnemyAnimator>();
            if (!anim) anim = gameObject.AddComponent<EnemyAnimator>();
        }

        void OnEnable() => Damageables.Register(this);
        void OnDisable() => Damageables.Unregister(this);

        void Start()
        {
            // A little more life per friend and a little more pressure back,
            // so co-op feels earned rather than free.
            int crew = Mathf.Max(1, Net.Net.PlayerCount);
            // For two players, 120 becomes 120 × 1.35 × 1.15 = 186.3. A solo player still gets 120
            // × 1.15 = 138. This runs once in Start, after Awake has already copied the unscaled
            // value into Health.
            maxHealth *= (1f + 0.35f * (crew - 1)) * 1.15f;
            // A shorter interval means faster attacks: 1.8 becomes 1.53.
            fireInterval *= 0.85f;
            moveSpeed *= 1.08f;
            if (agent) agent.speed = moveSpeed;
            Health = maxHealth;
            // Client mirrors: navmesh off (it would fight the replicated
            // transform), the host's stream does the animating.
            if (Net.Net.IsRemoteClient && agent) agent.enabled = false;
        }

        // ---- wake ------------------------------------------------------

        public void WakeServer()
        {
            // This only announces the wake and schedules the first attack 0.8 to 1.8 s out.
            // IsAwake stays false here and is only set by OnWake.
            if (IsAwake || Dead || !Net.Net.IsServer) return;
            DungeonNet.Send(DungeonEvent.Wake, transform.position, Vector3.zero,
                ne ? ne.id : 0, 0f);
            nextAttack = Time.time + UnityEngine.Random.Range(0.8f, 1.8f);
        }

        public void OnWake()
        {
            IsAwake = true;
            AudioManager.PlayLocal("alarm_beep", transform.position, 0.35f, 30f);
        }

        // ---- damage ----------------------------------------------------

        public void TakeDamage(float amount)   // server only
        {
            // The check also needs IsAwake, so a sleeping enemy ignores damage. DebugKill sets it
            // first for that reason.
            if (!CanTakeDamage || !Net.Net.IsServer) return;
            // A stunned enemy takes 1.5 times damage, so a 10-point hit deals 15.
            if (Stunned) amount *= 1.5f;
            Health -= amount;
            // Health is clamped to 0, and DieServer only sends the Die event. Dead and the death
            // effects wait for OnDie.
            if (Health <= 0) { Health = 0; DieServer(); return; }
            // Small drones take a lot of bullets; don't send one snapshot each.
            if (Time.time >= hitSendAt)
            {
                // Hits inside the 0.12 s window still lower Health here. The next event that goes
                // out carries the latest value, so no damage is lost, only intermediate snapshots.
                hitSendAt = Time.time + 0.12f;
                DungeonNet.Send(DungeonEvent.Damage, new Vector3(Health, maxHealth, 0),
                    Vector3.zero, ne ? ne.id : 0, 0f);
            }
        }

        public void Stun(float seconds, Vector3 hitPoint, Vector3 direction)
        {
            if (!stunnable || Dead || !Net.Net.IsServer) return;
            // The requested length is capped at 2 s for a Brute and 3.5 s for everything else. For
            // example, a 5 s stun on a Brute becomes 2 s.
            float dur = Mathf.Min(seconds, kind == EnemyKind.Brute ? 2f : 3.5f);
            if (!IsAwake) WakeServer();
            // A stun deals no damage. It resends the current health with the duration in the third
            // component, which OnHit reads as stunSeconds. A sleeping enemy is woken first.
            DungeonNet.Send(DungeonEvent.Damage, new Vector3(Health, maxHealth, dur),
                Vector3.zero, ne ? ne.id : 0, 0f);
        }

        public void DebugKill() { if (!IsAwake) IsAwake = true; TakeDamage(Health + 1); }

        void DieServer()
        {
            if (Dead) return;
            DungeonNet.Send(DungeonEvent.Die, transform.position, Vector3.zero,
                ne ? ne.id : 0, 0f);
        }

        // ---- client application ----------------------------------------

        public void OnHit(float hp, float max, float stunSeconds)
        {
            Health = hp;
            // Floors the value at 1 so HealthFraction never divides by zero.
            maxHealth = Mathf.Max(max, 1f);
            // A stun stops the navmesh agent and skips the hit flash. Update restarts the agent on
            // the server once the stun has run out.
            if (stunSeconds > 0f)
            {
                stunUntil = Time.time + stunSeconds;
                if (agent && agent.enabled && agent.isOnNavMesh) agent.isStopped = true;
            }
            else
            {
                flashUntil = Time.time + 0.12f;
                if (anim) anim.Flinch();
            }
        }

        public void OnDie()
        {
            // Guards against a repeated Die event re-running the explosions, the callbacks and the
            // score count.
            if (Dead) return;
            Dead = true;
            Health = 0;
            // Bit 1 of the entity flags marks the enemy dead.
            if (ne) ne.flags |= 1;
            // Exploder pops; everything pops a little smaller.
            MowerAttacks.Explosion(transform.position + Vector3.up * (Flies ? 0f : 0.8f),
                kind == EnemyKind.Brute ? 1.6f : 1f, 0f, null);
            if (kind == EnemyKind.Exploder)
                MowerAttacks.Explosion(transform.position + Vector3.up * 0.5f,
                    slamRadius, 0f, null);

            // These run before Destroy so listeners, the rating and the room see the enemy while
            // it still exists. DungeonRating adds maxHealth, which includes the co-op scaling, to
            // DamageDealt.
            Defeated?.Invoke(this);
            DungeonRating.OnEnemyDown(this);
            room?.OnEnemyDown(this);

            if (agent) agent.enabled = false;
            foreach (var c in GetComponentsInChildren<Collider>()) c.enabled = false;
            // The object lingers for 0.6 s with its colliders off and its visual hidden.
            Destroy(gameObject, 0.6f);
            if (visual) visual.gameObject.SetActive(false);
        }

        // ---- per-frame -------------------------------------------------

        void Update()
        {
            // Runs before the Dead check so a flash still resolves on the frame death arrives.
            UpdateFlash();
            if (Dead) return;

            // Client: only the wobble, the host moves everything.
            if (!Net.Net.IsServer) { if (Stunned) StunWobble(); return; }
            if (!IsAwake) return;
            if (Stunned) { StunWobble(); return; }
            // Resumes the agent that StunWobble or OnHit stopped, once the stun has expired.
            if (agent && agent.enabled && agent.isOnNavMesh && agent.isStopped)
                agent.isStopped = false;

            var target = NearestTarget(out float dist);
            // Null means no player is in this enemy's room or within 8 m of it.
            if (target == null) return;
            var tp = target.Value;
            var delta = tp - transform.position;
            // The flat vector drops height so facing and strafing stay level. dist is still full
            // 3D distance to the chest.
            var flat = new Vector3(delta.x, 0f, delta.z);
            if (dist > aggroRange * 1.5f) { Halt(); return; }  // everyone backed off

            switch (kind)
            {
                case EnemyKind.Grunt:
                case EnemyKind.Brute:
                case EnemyKind.Exploder:
                    // Melee kinds stop at 60% of slamRadius (1.32 for 2.2), while Exploders close
                    // to 1.2. They attack once within slamRadius + 0.6, which is 2.8 by default.
                    MoveTo(tp, kind == EnemyKind.Exploder ? 1.2f : slamRadius * 0.6f);
                    Face(flat);
                    if (dist < slamRadius + 0.6f && Time.time >= nextAttack)
                    {
                        nextAttack = Time.time + fireInterval;
                        float windup = kind == EnemyKind.Brute ? 0.9f
                            : kind == EnemyKind.Exploder ? 0.6f : 0.45f;
                        // Grunts and Brutes centre the slam half a radius ahead. Exploders centre
                        // it on themselves.
                        var at = kind == EnemyKind.Exploder
                            ? transform.position                 // pop on yourself
                            : transform.position + flat.normalized * (slamRadius * 0.5f);
                        // The Slam event carries damage and windup in b, style in the int, and the
                        // radius in the float.
                        DungeonNet.Send(DungeonEvent.Slam, at,
                            new Vector3(damage, windup, 0), (int)style, slamRadius);
                        // DieServer is delayed by the windup so the explosion and the death land
                        // together.
                        if (kind == EnemyKind.Exploder)
                            Invoke(nameof(DieServer), windup);   // dies in its own slam
                    }
                    break;

                case EnemyKind.Shooter:
                    // Back off to range while strafing.
                    if (Time.time > strafeFlip) { strafe = -strafe; strafeFlip = Time.time + UnityEngine.Random.Range(1.2f, 2.6f); }
                    // With the default 12, the desired distance is 8.4, clamped to between 5 and
                    // 16.
                    float want = Mathf.Clamp(attackRange * 0.7f, 5f, 16f);
                    var strafeDir = Vector3.Cross(Vector3.up, flat.normalized) * strafe;
                    // The goal is 3 m sideways plus 60% of the range error along the line to the
                    // target. At dist 12 that is 2.16 m forward; when closer than 8.4 it becomes
                    // negative and backs the enemy away.
                    var goal = transform.position + strafeDir * 3f
                        + flat.normalized * (dist - want) * 0.6f;
                    MoveTo(goal, 0.3f);
                    Face(flat);
                    TryShoot(tp, dist);
                    break;

                case EnemyKind.Turret:
                    Face(flat);
                    // The three shots share one cooldown and one line-of-sight check.
                    TryShoot(tp, dist, burst: 3);
                    break;

                case EnemyKind.Drone:
                    if (Time.time > strafeFlip) { strafe = -strafe; strafeFlip = Time.time + UnityEngine.Random.Range(1.5f, 3f); }
                    var orbit = Vector3.Cross(Vector3.up, flat.normalized) * strafe;
                    // The drone holds 7.2 m back from the target by default (60% of attackRange,
                    // clamped to 5–10), offset 2 m to the orbit side.
                    var hover = tp + -flat.normalized * Mathf.Clamp(attackRange * 0.6f, 5f, 10f) + orbit * 2f;
                    // The hover height follows the floor under the goal point rather than the
                    // drone's current height.
                    hover.y = GroundY(hover) + hoverHeight;
                    Steer(hover);
                    Face(flat);
                    TryShoot(tp, dist);
                    break;

                case EnemyKind.Swimmer:
                    // The goal is kept inside the water so the swimmer chases only as far as the
                    // water goes.
                    var target2 = WaterVolume.ClampInWater(tp + Vector3.up * 0.8f);
                    Steer(target2);
                    if (delta.sqrMagnitude > 0.01f)
                        transform.rotation = Quaternion.Slerp(transform.rotation,
                            Quaternion.LookRotation(delta), Time.deltaTime * 4);
                    // Slamming takes priority within slamRadius + 0.8 (3 m by default). Shooting
                    // is used only between 6 m and attackRange, so 3 to 6 m is a pure chase.
                    if (dist < slamRadius + 0.8f && Time.time >= nextAttack)
                    {
                        nextAttack = Time.time + fireInterval;
                        DungeonNet.Send(DungeonEvent.Slam, transform.position,
                            new Vector3(damage, 0.35f, 0), (int)style, slamRadius);
                    }
                    else if (dist > 6f && dist < attackRange)
                        TryShoot(tp, dist);
                    break;
            }
        }

        void TryShoot(Vector3 tp, float dist, int burst = 1)
        {
            // Out of range, still on cooldown, or with no line of sight, the method returns
            // without touching nextAttack, so it tries again next frame.
            if (dist > attackRange || Time.time < nextAttack) return;
            var from = muzzle ? muzzle.position
                : transform.position + Vector3.up * (Flies || Swims ? 0 : 1.2f);
            // Checks line of sight against the environment mask with layer 11 removed.
            if (Physics.Linecast(from, tp, DungeonAttacks.EnvMask & ~(1 << 11),
                    QueryTriggerInteraction.Ignore))
                return;
            nextAttack = Time.time + fireInterval;
            // The spread radius is 0.3 × (shot number), so 0.3, 0.6 and 0.9 m for a burst of
            // three.
            for (int i = 0; i < burst; i++)
            {
                // Aim at the target with a touch of spread that widens with
                // each shot of the burst.
                var dir = (tp
                    + UnityEngine.Random.insideUnitSphere * 0.6f * (i + 1) * 0.5f
                    - from).normalized;
                var v = dir * projectileSpeed;
                // Burst shots go out at 0, 0.18 and 0.36 s through the coroutine. A single shot
                // sends immediately.
                if (burst > 1) StartCoroutine(Delayed(i * 0.18f, from, v));
                else DungeonNet.Send(DungeonEvent.Shoot, from, v, (int)style, damage);
            }
        }

        IEnumerator Delayed(float t, Vector3 from, Vector3 v)
        {
            yield return new WaitForSeconds(t);
            // A burst stops early if the enemy dies mid-burst. The muzzle is read again so later
            // shots leave from where the muzzle has moved to.
            if (Dead) yield break;
            DungeonNet.Send(DungeonEvent.Shoot, muzzle ? muzzle.position : from,
                v, (int)style, damage);
        }

        Vector3? NearestTarget(out float dist)
        {
            dist = float.MaxValue; Vector3? best = null;
            foreach (var pos in BossArena.PlayerPositionsThisFrame())
            {
                var p = pos + Vector3.up * 1;     // chest for the delta
                float d = Vector3.Distance(p, transform.position);
                // Stay on this deck unless they're close.
                if (room && !room.Contains(pos) && d > 8f) continue;
                if (d < dist) { dist = d; best = p; }
            }
            return best;
        }

        void MoveTo(Vector3 p, float stop)
        {
            if (agent && agent.enabled && agent.isOnNavMesh)
            {
                agent.stoppingDistance = stop;
                // ~10Hz repath, staggered per enemy.
                if ((Time.frameCount % 6) == (GetInstanceID() & 3))
                    agent.SetDestination(p);
                return;
            }
            // Without a usable agent, the enemy slides flat toward the point at moveSpeed with no
            // pathing and stops within the stop distance.
            var d = p - transform.position; d.y = 0;
            if (d.magnitude > stop)
                transform.position += d.normalized * moveSpeed * Time.deltaTime;
        }

        void Halt()
        {
            if (agent && agent.enabled && agent.isOnNavMesh) agent.ResetPath();
            vel = Vector3.zero;
        }

        /// <summary>
        /// Direct steering for the fliers (no navmesh): pull to the goal, damp,
        /// and shove out of anything along the way. Height is the goal's.
        /// </summary>
        void Steer(Vector3 goal)
        {
            var want = goal - transform.position;
            // Within 0.5 m the desired velocity is zero, so the flier settles instead of
            // jittering.
            want = want.magnitude > 0.5f ? want.normalized * moveSpeed : Vector3.zero;
            // Probes 1.6 m ahead along the current velocity and adds the wall normal at full speed
            // to push off it.
            if (vel.sqrMagnitude > 0.1f && Physics.SphereCast(transform.position, 0.4f,
                vel.normalized, out var hit, 1.6f, DungeonAttacks.EnvMask, QueryTriggerInteraction.Ignore))
                want += hit.normal * moveSpeed;            // steer off the wall
            // Acceleration is capped at 3 × moveSpeed per second, which gives the flier its drift.
            vel = Vector3.MoveTowards(vel, want, moveSpeed * 3f * Time.deltaTime);
            var p = transform.position + vel * Time.deltaTime;
            // The result is clamped inside the room with a 0.6 margin, and into the water for
            // swimmers, after the move is computed.
            if (room) p = room.ClampInside(p, 0.6f);
            if (Swims) p = WaterVolume.ClampInWater(p);
            transform.position = p;
        }

        float GroundY(Vector3 p)
        {
            // Casts down from 3 m above the point across 30 m. With no hit it uses the room floor,
            // or 0 when there is no room.
            if (Physics.Raycast(p + Vector3.up * 3, Vector3.down, out var hit, 30f,
                DungeonAttacks.EnvMask, QueryTriggerInteraction.Ignore))
                return hit.point.y;
            return room ? room.Floor : 0f;
        }

        void Face(Vector3 flat)
        {
            if (flat.sqrMagnitude < 0.01f) return;
            transform.rotation = Quaternion.Slerp(transform.rotation,
                Quaternion.LookRotation(flat), Time.deltaTime * 6f);
        }

        void StunWobble()
        {
            if (agent && agent.enabled && agent.isOnNavMesh) agent.isStopped = true;
        }

        void UpdateFlash()
        {
            // While stunned, the emission blinks with a 0.25 s period. A hit flash lasts 0.12 s
            // after OnHit.
            bool on = Time.time < flashUntil || (Stunned && (Mathf.Repeat(Time.time * 4f, 1f) < 0.5f));
            int state = on ? (Stunned ? 2 : 1) : 0;
            // Renderers are only touched when the state changes, not every frame.
            if (renderers == null || state == flashState) return;
            flashState = state;
            foreach (var r in renderers)
            {
                if (!r) continue;
                if (on)
                {
                    mpb.Clear();
                    mpb.SetColor(EmissionId,
                        Stunned ? new Color(0.4f, 0.8f, 1.5f) : new Color(1.5f, 1.5f, 1.5f));
                    r.SetPropertyBlock(mpb);
                }
                else r.SetPropertyBlock(null);
            }
        }
    }
}
