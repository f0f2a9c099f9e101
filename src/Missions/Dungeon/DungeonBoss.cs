/*
 * Models a dungeon boss whose fight logic runs only on the server. BeginServer scales health,
 * marks the boss active and starts the subclass Brain coroutine, which uses the protected helpers
 * below to send shot, slam, beam and summon events through DungeonNet. TakeDamage applies armor,
 * advances phases and sends BossState at most once per 0.1 s, and Update keeps sending on that
 * schedule. On other peers ApplyState copies that state in and Update eases the transform toward
 * the received pose. OnDefeatedEvent marks the boss dead, plays the death effects and raises
 * Defeated.
 */
using System.Collections;
using System.Collections.Generic;
using AlienGame.Boss;
using AlienGame.Net;
using AlienGame.Weapons;
using UnityEngine;

namespace AlienGame.Missions.Dungeon
{
    // Base class for dungeon bosses. The boss brain runs on the server (host-authoritative,
    // like every other enemy); clients get health/phase/position at 10 Hz over the
    // boss state event. Outside weak windows only armorFactor of the damage gets through.
    public abstract class DungeonBoss : MonoBehaviour, IDamageable, IHealthDisplay
    {
        public string bossName = "BOSS";
        [Tooltip("Shown under the name on the boss bar")]
        public string bossTitle = "";
        public float maxHealth = 3000;
        [Tooltip("Share of damage that gets through outside its weak windows")]
        public float armorFactor = 0.35f;
        [Tooltip("Unique per level, e.g. 2000 + level * 10")]
        public int damageId = 2000;
        [Tooltip("Health fractions where the next phase starts (descending)")]
        public float[] phaseAt = { 0.66f, 0.33f };
        [Tooltip("Trophy room id for the wreck (baked by the builder with TrophyBaker.BakeCopy)")]
        public string trophyId = "";
        public DungeonRoom arena;
        public Transform visual;

        public int Phase { get; private set; } = 1;
        public float Health { get; protected set; }
        public float MaxHealth => maxHealth;
        public bool Active { get; private set; }
        public bool Dead { get; private set; }
        public event System.Action Defeated;

        protected abstract IEnumerator Brain();

        // ----- IDamageable -----
        public int DamageId => damageId;
        public bool CanTakeDamage => Active && !Dead;

        // ----- IHealthDisplay -----
        public string HealthName => bossName;
        public float HealthFraction => maxHealth > 0f ? Mathf.Clamp01(Health / maxHealth) : 0f;
        public bool ShowHealth => Active && !Dead;

        // True while a weak window is open (full damage)
        public virtual bool Vulnerable => false;

        /// <summary>
        /// Last pose received from the server; clients ease toward it each frame, while the
        /// server's Update returns before reading it.
        /// </summary>
        Vector3 netPos;
        float netYaw;
        /// <summary>
        /// Earliest time the next unforced BossState may go out; each send moves it 0.1 s ahead,
        /// which gives the 10 Hz rate.
        /// </summary>
        float sendAt;
        /// <summary>
        /// Set by BeginServer so that health scaling and the Brain coroutine happen at most once.
        /// </summary>
        bool begun;

        protected virtual void Awake()
        {
            Health = maxHealth;
            netPos = transform.position;
            netYaw = transform.eulerAngles.y;
            // Falls back to a child named "Visual", then to the boss's own transform; DefaultDeath
            // hides this object at the end.
            if (!visual) visual = transform.Find("Visual") ?? transform;
        }

        /// <summary>
        /// Every enabled boss, kept in step by OnEnable and OnDisable; AnyFighting skips entries
        /// that are destroyed, inactive or dead.
        /// </summary>
        static readonly List<DungeonBoss> live = new List<DungeonBoss>();
        public static bool AnyFighting
        {
            get
            {
                foreach (var b in live)
                    if (b && b.Active && !b.Dead) return true;
                return false;
            }
        }
        protected virtual void OnEnable() { Damageables.Register(this); live.Add(this); }
        protected virtual void OnDisable() { Damageables.Unregister(this); live.Remove(this); }

        // Starts the fight (server only)
        public void BeginServer()
        {
            if (begun || !Net.Net.IsServer) return;
            begun = true;
            // The begun guard means this multiplier touches the inspector value only once; Health
            // is reset so the fight opens at full scaled health.
            maxHealth *= BossScaling.HealthMul();
            Health = maxHealth;
            Active = true;
            // Forced, so clients get the scaled maximum and the active state at once, regardless
            // of the 0.1 s throttle.
            SendState(force: true);
            Toasts.All(bossName.ToUpper() + (string.IsNullOrEmpty(bossTitle) ? "" : ", " + bossTitle) + "!");
            StartCoroutine(Brain());
        }

        protected virtual void OnPhase(int phase) { }

        public void TakeDamage(float amount)
        {
            if (!CanTakeDamage) return;
            if (!Net.Net.IsServer) return;
            // A 100-point hit with armorFactor 0.35 removes 35 health outside a weak window and
            // 100 inside one.
            Health -= amount * (Vulnerable ? 1f : armorFactor);
            // Crosses every threshold this hit passed, in order. With maxHealth 3000 and phaseAt
            // {0.66, 0.33}, a drop from 2000 to 900 passes 1980 and 990, so Phase goes 1 to 2 to 3
            // and OnPhase runs for each; the Phase - 1 bound ends the loop after the last entry.
            while (Phase - 1 < phaseAt.Length && Health <= maxHealth * phaseAt[Phase - 1])
            {
                Phase++;
                OnPhase(Phase);
            }
            if (Health <= 0f)
            {
                Health = 0f;
                DefeatServer();
            }
            // Unforced, so a burst of hits costs at most one send per 0.1 s; the Update loop
            // carries the latest values after that.
            SendState(force: false);
        }

        // Dev button: lethal hit through the regular damage path.
        public void DebugKill()
        {
            // Starts the fight first if it has not begun; on a client both BeginServer and
            // TakeDamage return early.
            if (!begun) BeginServer();
            Health = 1f;
            // Moving past the last phase keeps the phase loop from firing OnPhase, so only the
            // defeat path runs.
            Phase = phaseAt.Length + 1;
            TakeDamage(9_999_999f);
        }

        void DefeatServer()
        {
            if (Dead) return;
            // Halts Brain so no further attacks are sent after the final state.
            StopAllCoroutines();
            // Final state first, then the death event.
            SendState(true);
            // DungeonDirector answers BossDefeated by calling OnDefeatedEvent and starting its
            // victory sequence.
            DungeonNet.Send(DungeonEvent.BossDefeated, transform.position, Vector3.zero, damageId, 0f);
        }

        protected virtual void Update()
        {
            if (Net.Net.IsServer)
            {
                // Keeps clients updated at 10 Hz even when nothing hits the boss, because the
                // packet also carries position and yaw.
                if (Active && !Dead && Time.time >= sendAt) SendState(false);
                return;
            }
            // A factor of 10 × deltaTime closes about a sixth of the gap per frame at 60 fps,
            // which smooths the 10 Hz updates.
            transform.position = Vector3.Lerp(transform.position, netPos, Time.deltaTime * 10f);
            transform.rotation = Quaternion.Slerp(transform.rotation,
                Quaternion.Euler(0f, netYaw, 0f), Time.deltaTime * 10f);
        }

        void SendState(bool force)
        {
            if (!force && Time.time < sendAt) return;
            sendAt = Time.time + 0.1f;
            // Health, maxHealth and phase travel packed in one Vector3; ApplyState unpacks them in
            // the same order.
            DungeonNet.Send(DungeonEvent.BossState,
                new Vector3(Health, maxHealth, Phase), transform.position,
                StateFlags(), transform.eulerAngles.y);
        }

        protected virtual int StateFlags() => 0;
        protected virtual void ApplyFlags(int flags) { }

        public void ApplyState(Vector3 hpMaxPhase, Vector3 pos, int flags, float yaw)
        {
            if (Net.Net.IsServer) return;
            Health = hpMaxPhase.x;
            // Kept at 1 or more so the boss bar always has a positive maximum.
            maxHealth = Mathf.Max(1f, hpMaxPhase.y);
            Phase = Mathf.RoundToInt(hpMaxPhase.z);
            // Any state packet marks the boss active on a client, which is how that client learns
            // the fight has started.
            Active = true;
            netPos = pos;
            netYaw = yaw;
            ApplyFlags(flags);
        }

        public void OnDefeatedEvent()
        {
            // The Dead check makes a repeated BossDefeated event harmless.
            if (Dead) return;
            Dead = true;
            Active = false;
            Health = 0f;
            StopAllCoroutines();
            OnDefeatedFx();
            Defeated?.Invoke();
        }

        protected virtual void OnDefeatedFx() { StartCoroutine(DefaultDeath()); }

        IEnumerator DefaultDeath()
        {
            // Six explosions 0.25 s apart, each within 2.5 units of a point 2 units above the
            // boss, take 1.5 s before the sink begins.
            for (int i = 0; i < 6; i++)
            {
                AlienGame.Boss.Mower.MowerAttacks.Explosion(transform.position
                    + Random.insideUnitSphere * 2.5f + Vector3.up * 2f, 1.6f, 0f, null);
                yield return new WaitForSeconds(0.25f);
            }
            float t = 0f;
            Vector3 p0 = transform.position;
            while (t < 1.5f)
            {
                t += Time.deltaTime;
                // Sinks with a quadratic ease-in: after the full 1.5 s the boss sits 2 × 1.5² =
                // 4.5 units lower.
                transform.position = p0 + Vector3.down * t * t * 2f;
                yield return null;
            }
            if (visual) visual.gameObject.SetActive(false);
        }

        // ----- helpers for brains -----
        protected Vector3 NearestPlayer(out float dist)
        {
            // With no players, the distance stays float.MaxValue and the point 5 units ahead of
            // the boss is returned.
            dist = float.MaxValue;
            Vector3 best = transform.position + transform.forward * 5f;
            foreach (var p in BossArena.PlayerPositions())
            {
                float d = Vector3.Distance(p, transform.position);
                if (d < dist) { dist = d; best = p; }
            }
            return best;
        }

        protected Vector3 RandomPlayer()
        {
            var ps = BossArena.PlayerPositions();
            return ps.Count > 0 ? ps[Random.Range(0, ps.Count)] : transform.position + transform.forward * 5f;
        }

        protected void Shoot(Vector3 from, Vector3 at, float speed, ShotStyle style, float damage)
        {
            DungeonNet.Send(DungeonEvent.Shot, from, (at - from).normalized * speed, (int)style, damage);
        }

        protected void Fan(Vector3 from, Vector3 at, int count, float spreadDeg, float speed,
                           ShotStyle style, float damage)
        {
            Vector3 dir = (at - from).normalized;
            for (int i = 0; i < count; i++)
            {
                // Spreads shots evenly across ±spreadDeg: count 5 with spread 30 gives -30, -15,
                // 0, 15 and 30 degrees. With count 1 the shot goes straight, which avoids dividing
                // by zero.
                float a = count == 1 ? 0f : Mathf.Lerp(-spreadDeg, spreadDeg, i / (float)(count - 1));
                Vector3 d = Quaternion.AngleAxis(a, Vector3.up) * dir;
                DungeonNet.Send(DungeonEvent.Shot, from, d * speed, (int)style, damage);
            }
        }

        protected void Slam(Vector3 at, float radius, float damage, float delay, ShotStyle style)
        {
            // Damage and delay ride in the Vector3 and radius in the float; DungeonDirector
            // unpacks them in that order.
            DungeonNet.Send(DungeonEvent.Slam, at, new Vector3(damage, delay, 0f), (int)style, radius);
        }

        protected void Beam(Vector3 from, Vector3 to, float dps, float seconds, ShotStyle style)
        {
            // Packs duration in milliseconds and style into one int. For example, 2.5 s with style
            // 3 gives 2500 × 16 + 3 = 40003, which DungeonDirector splits back with / 16 / 1000
            // and % 16. Styles must therefore stay below 16.
            DungeonNet.Send(DungeonEvent.Beam, from, to, Mathf.RoundToInt(seconds * 1000f) * 16 + (int)style, dps);
        }

        protected void Summon(DungeonEnemy e)
        {
            if (!e || e.Dead) return;
            e.WakeServer();
        }

        protected IEnumerator MoveTo(Vector3 goal, float seconds, Vector3? faceTowards = null)
        {
            Vector3 from = transform.position;
            float t = 0f;
            // Stops early if the boss dies, leaving it short of the goal; SmoothStep eases the
            // start and end of the move.
            while (t < seconds && !Dead)
            {
                t += Time.deltaTime;
                transform.position = Vector3.Lerp(from, goal, Mathf.SmoothStep(0f, 1f, t / seconds));
                if (faceTowards is Vector3 f) Face(f, 6f);
                yield return null;
            }
        }

        protected void Face(Vector3 p, float speed = 6f)
        {
            Vector3 d = p - transform.position;
            d.y = 0f;
            // Height is ignored, and targets within 0.1 units horizontally are skipped so
            // LookRotation never gets a near-zero vector.
            if (d.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.Slerp(transform.rotation,
                    Quaternion.LookRotation(d), Time.deltaTime * speed);
        }

        protected IEnumerator TurnTo(Vector3 p, float seconds)
        {
            float t = 0f;
            while (t < seconds && !Dead)
            {
                t += Time.deltaTime;
                Face(p, 5f);
                yield return null;
            }
        }
    }
}
