/*
 * Runs a hazard area each frame. It works out Off, Warning or On from a repeating time cycle and
 * toggles the matching visuals. It can also move the zone along a looping waypoint path. While the
 * zone is On and the local player's feet or head point lies inside one of its child colliders, it
 * applies damage, launch and push to that player. Each client handles only its own player.
 */
using UnityEngine;

namespace AlienGame.Missions.Planets
{
    /// <summary>An environmental hazard area: optionally cycles on/off with a warning phase, hurts,
    /// launches or pushes the local player inside it, and can move along a path.</summary>
    public class HazardZone : MonoBehaviour
    {
        public enum State { Off, Warning, On }

        [Tooltip("Warning flashed on screen while it hurts you")]
        public string label = "DANGER!";
        public float damagePerSecond = 20f;
        [Tooltip("One-off damage the moment you enter / it fires on you (lightning, eruption)")]
        public float hitDamage = 0f;
        [Header("Cycle (0 = always on)")]
        public float onSeconds = 0f;
        public float offSeconds = 0f;
        [Tooltip("Telegraph before it switches on")]
        public float warnSeconds = 1.2f;
        public float phase = 0f;            // stagger zones
        [Header("Forces")]
        [Tooltip("Vertical speed given to the player while active (geysers)")]
        public float launchSpeed = 0f;
        [Tooltip("World-space push per second (wind)")]
        public Vector3 push = Vector3.zero;
        [Header("Movement (dust devils)")]
        public Vector3[] path;
        public float pathSpeed = 2f;
        [Header("Visuals")]
        [Tooltip("Enabled only while active (flames, lightning bolt, jet of water)")]
        public GameObject[] activeVisuals;
        [Tooltip("Enabled only during the warning phase")]
        public GameObject[] warnVisuals;

        public State Current
        {
            get
            {
                // Either duration at zero or below means the zone is always On, and warnSeconds is
                // ignored.
                if (onSeconds <= 0 || offSeconds <= 0) return State.On;
                float cycle = onSeconds + offSeconds;
                float t = Mathf.Repeat(Time.timeSinceLevelLoad + phase, cycle);
                if (t < onSeconds) return State.On;
                // For example, with on 2, off 3 and warn 1.2 the cycle is 5. It is On for t under
                // 2, Off from 2 to 3.8, then Warning until 5. On is tested first, so a warning can
                // never cut into the On time.
                if (t > cycle - warnSeconds) return State.Warning;
                return State.Off;
            }
        }

        private Collider[] shapes;
        private bool wasInside, wasActive;
        private int pathIndex;
        private float hurtCooldown;

        private void Awake()
        {
            // Colliders are gathered once here, so ones added later are never tested.
            shapes = GetComponentsInChildren<Collider>();
        }

        public bool Contains(Vector3 p)
        {
            foreach (var c in shapes)
                if (c && c.enabled && (c.ClosestPoint(p) - p).sqrMagnitude < 0.0004f) return true;
            return false;
        }

        private void Update()
        {
            var state = Current;
            bool active = state == State.On;

            if (activeVisuals != null) foreach (var g in activeVisuals) if (g && g.activeSelf != active) g.SetActive(active);
            if (warnVisuals != null) foreach (var g in warnVisuals) if (g && g.activeSelf != (state == State.Warning)) g.SetActive(state == State.Warning);

            if (path != null && path.Length > 1)
            {
                var target = path[pathIndex];
                transform.position = Vector3.MoveTowards(transform.position, target, pathSpeed * Time.deltaTime);
                // A waypoint within about 0.22 m counts as reached, and the index wraps so the
                // path loops.
                if ((transform.position - target).sqrMagnitude < 0.05f) pathIndex = (pathIndex + 1) % path.Length;
            }

            var pc = Player.PlayerController.Instance;
            var env = PlanetEnvironment.Instance;
            var h = env ? env.Health : (pc ? pc.GetComponent<Player.PlayerHealth>() : null);
            // Clearing wasInside here makes the next time inside count as a fresh entry for
            // hitDamage.
            if (!pc || !h || h.Dead || !Core.InputFocus.PlayerHasFocus) { wasInside = false; return; }
            var done = MissionController.Instance;
            if (done && done.Ended) return;

            var feet = pc.transform.position + Vector3.up * 0.2f;
            var head = pc.transform.position + Vector3.up * 1.2f;
            bool inside = active && (Contains(feet) || Contains(head));

            if (inside)
            {
                // hitDamage fires on entering, or when the zone switches On with the player
                // already inside.
                if (!wasInside || !wasActive)
                {
                    if (hitDamage > 0f) h.Damage(hitDamage);
                }
                if (damagePerSecond > 0f)
                {
                    hurtCooldown -= Time.deltaTime;
                    // Damage comes in quarter-second ticks: at 20 per second that is 5 hp every
                    // 0.25 s. The cooldown is not reset on leaving, so leftover time carries into
                    // the next entry.
                    if (hurtCooldown <= 0f) { hurtCooldown = 0.25f; h.Damage(damagePerSecond * 0.25f); }
                }
                // The shove is the gap up to launchSpeed. For example, at launchSpeed 10 and an
                // upward speed of 2 the shove is 8. At 8 or more upward there is no shove.
                if (launchSpeed > 0f && pc.Velocity.y < launchSpeed * 0.8f)
                    pc.Shove(Vector3.up * (launchSpeed - pc.Velocity.y));
                // Scaling by deltaTime makes push a per-second rate.
                if (push != Vector3.zero) pc.Shove(push * Time.deltaTime);
                if (!string.IsNullOrEmpty(label) && (damagePerSecond > 0f || hitDamage > 0f))
                    HealthHUD.Warn(label);
            }
            wasInside = inside;
            wasActive = active;
        }
    }
}
