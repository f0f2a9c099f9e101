/*
 * Raises a lava object over a box area and damages the local player standing in it while it is
 * hot. Level computes a 0–1 flood level plus warning and hot flags. It takes these from
 * ForgeClock's shared cycle, or, when period is not positive, from a one-way ramp that starts when
 * the floor wakes. Update turns them into lava height, visibility, the telegraph object and damage
 * ticks. An optional boss gates all of it by activity, phase and death.
 */
using UnityEngine;
using AlienGame.Player;

namespace AlienGame.Missions.Dungeon.Levels
{
    /// <summary>Rising/falling lava floors over a box area. Purely clock-driven,
    /// so remote players see the same level (each client runs it; only the
    /// victim client does damage).</summary>
    public class MagmaFloor : MonoBehaviour
    {
        [Tooltip("World-space box that burns while flooded")]
        public Bounds area;
        public Transform lava;            // raised/lowered over `area`
        public float lowY = -1.2f, highY = 0.05f;
        public float period = 10f;        // cycle length
        public float warn = 2.2f;         // glow telegraph, then on until period - off
        public float on = 4f;
        public float phase;
        public float damagePerSecond = 40f;
        public string label = "MAGMA!";
        [Tooltip("Shown during the telegraph (glowing cracks)")]
        public GameObject warnVisual;

        public DungeonBoss boss;                 // this floor only boils with THIS boss...
        public int fromPhase;                    // ...and only once it's at/past this phase
        /// <summary>
        /// With no boss, or with fromPhase at 1 or less, the floor is always awake.
        /// </summary>
        bool Awake_ => !boss || fromPhase <= 1 || (boss.Active && boss.Phase >= fromPhase);
        public bool Hot { get { Level(out bool h, out _); return h; } }

        /// <summary>
        /// The x and z edges are exclusive, and the vertical test reaches one unit below the box's
        /// bottom.
        /// </summary>
        public bool Contains(Vector3 p) => p.x > area.min.x && p.x < area.max.x
            && p.z > area.min.z && p.z < area.max.z && p.y < area.max.y && p.y > area.min.y - 1f;

        float awakeAt = -1f;
        /// <summary>0 cool, 1 flooded. period &lt;= 0: permanent once awake.</summary>
        float Level(out bool hot, out bool warning)
        {
            hot = warning = false;
            if (boss && boss.Dead) return 0f;
            // Resetting awakeAt makes the permanent ramp start again from zero the next time the
            // floor wakes.
            if (!Awake_) { awakeAt = -1f; return 0f; }
            if (period <= 0f)
            {
                if (awakeAt < 0f) awakeAt = Time.time;
                float since = Time.time - awakeAt;
                warning = since < warn; hot = since >= warn;
                // With warn 2.2, one second after waking gives a level of about 0.45 with the
                // warning flag. From 2.2 seconds on the level stays at 1 and the floor is hot.
                return Mathf.Clamp01(since / Mathf.Max(0.1f, warn));
            }
            var step = ForgeClock.At(period, warn, on, phase, out float t);
            if (step == ForgeClock.Step.Warn) { warning = true; return Mathf.SmoothStep(0f, 0.85f, t); }
            if (step == ForgeClock.Step.On)
            {
                hot = t < 0.85f;
                // In On, damage stops at t 0.85 while the lava drains. For example, t 0.9 gives a
                // level of about 0.67 that is not hot.
                return t < 0.85f ? Mathf.Lerp(0.85f, 1f, Mathf.Min(1f, t * 6f)) : Mathf.Lerp(1f, 0f, (t - 0.85f) / 0.15f);
            }
            return 0f;
        }

        void Update()
        {
            float level = Level(out bool hot, out bool warning);
            if (lava)
            {
                // With the defaults, level 0.5 puts the lava at y -0.575. Levels at or below 0.01
                // hide the object entirely.
                var p = lava.position; p.y = Mathf.Lerp(lowY, highY, level); lava.position = p;
                bool show = level > 0.01f;
                if (lava.gameObject.activeSelf != show) lava.gameObject.SetActive(show);
            }
            if (warnVisual && warnVisual.activeSelf != (warning || hot)) warnVisual.SetActive(warning || hot);
            if (!hot || !ForgeClock.LocalPlayerAlive(out var pc)) return;
            if (!Contains(pc.transform.position + Vector3.up * 0.1f)) return;
            // tick starts at zero, so the first hot frame inside the area hurts at once. After
            // that, each 0.25 seconds deals a quarter of damagePerSecond, which is 10 per tick at
            // 40.
            tick -= Time.deltaTime;
            if (tick > 0f) return;
            tick = 0.25f;
            DungeonAttacks.Hurt(damagePerSecond * 0.25f, label);
        }
        float tick;

        void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(1f, 0.3f, 0f);
            Gizmos.DrawWireCube(area.center, area.size);
        }
    }
}
