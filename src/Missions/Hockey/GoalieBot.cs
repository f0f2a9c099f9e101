using UnityEngine;
using AlienGame.Audio;
using AlienGame.Net;
using AlienGame.Player;
using AlienGame.UI;
using AlienGame.Weapons;

namespace AlienGame.Missions.Hockey
{
    /// <summary>
    /// The hockey goalie robot: slides along the goal line (clamped to its crease width),
    /// sweeping or tracking the puck, faster on higher levels. A stun shorts it out for
    /// two to five seconds, leaving the net open.
    /// </summary>
    public class GoalieBot : MonoBehaviour, IStunnable
    {
        [Tooltip("Centre of the goal line; the robot slides along this transform's local X")]
        public Transform goalLine;
        public float range = 0.85f;          // half-width of its crease
        public float baseSpeed = 1.25f;      // m/s at level 0
        public float trackDistance = 9f;     // how deep into the ice it reads the puck
        [Tooltip("Inside this many metres of the crease centre, IT owns the crease")]
        public float creaseRadius = 2.1f;
        public Rigidbody puck;
        public Renderer visor;
        public Light lamp;

        public int Level { get; set; }
        public bool Stunned => stunTimer > 0f;

        private float offset;
        private float stunTimer;
        private float sweepT;
        private float creaseCooldown;
        /// <summary>
        /// NaN means there is no committed aim. It is reset whenever the puck leaves the tracking
        /// zone.
        /// </summary>
        private float committed = float.NaN;   // snapshotted offset while the puck is inbound
        private Vector3 basePos;
        private Quaternion baseRot;

        // A player who walks into the crease gets body-checked out of it.
        void CreaseCheck(float dt)
        {
            // The cooldown keeps running even when there is no player, so it stays current.
            creaseCooldown -= dt;
            var p = PlayerController.Instance;
            if (!p || !goalLine || creaseCooldown > 0f) return;
            var lp = goalLine.InverseTransformPoint(p.transform.position);
            // The crease is goal-local: below 1.2 m and no deeper than 1.4 m behind the line. In
            // front, it is within a half-disc of creaseRadius, and behind, within a band of that
            // width.
            bool inCrease = lp.y < 1.2f && lp.z > -1.4f && new Vector2(lp.x, Mathf.Max(0f, lp.z)).magnitude < creaseRadius
                            && Mathf.Abs(lp.x) < creaseRadius;
            if (!inCrease) return;
            // The 0.8 s cooldown stops the shove from repeating every frame while the player is
            // being pushed out.
            creaseCooldown = 0.8f;
            // The player is pushed outwards, upwards, and sideways away from the centre. At x == 0
            // the push goes to +right.
            var shove = goalLine.forward * 7f + goalLine.right * Mathf.Sign(lp.x == 0 ? 1f : lp.x) * 1.5f + Vector3.up * 3.5f;
            p.Shove(shove);
            AudioManager.PlayLocal("zap", p.transform.position, 0.6f, 30f);
            PlayerHUD.Instance?.ShowToast("BZZT! The goalie robot body-checks you out of the crease. Shoot from outside it!");
        }

        void Start()
        {
            basePos = transform.position;
            baseRot = transform.rotation;
        }

        public void Stun(float seconds, Vector3 hitPoint, Vector3 direction)
        {
            // Stuns are clamped to 2-5 s, and a new stun never shortens one already running.
            stunTimer = Mathf.Max(stunTimer, Mathf.Clamp(seconds, 2f, 5f));
            AudioManager.Play("zap_hit", transform.position + Vector3.up, 0.8f, 0.06f, 30f);
            Toasts.All("The goalie robot is shorted out! SHOOT!");
        }

        void Update()
        {
            float dt = Time.deltaTime;
            CreaseCheck(dt);
            // the visor flickers while stunned
            if (visor)
            {
                float w = Stunned ? (Mathf.Repeat(Time.time * 8f, 1f) > 0.5f ? 1f : 0.1f) : 1f;
                visor.enabled = w > 0.5f;
            }
            if (lamp) lamp.intensity = Stunned ? 0f : 1.2f + Mathf.Sin(Time.time * 6f) * 0.4f;

            // Movement is server-only. The visor and lamp effects above run on every peer.
            if (!Net.Net.IsServer || !goalLine) return;

            if (stunTimer > 0f)
            {
                stunTimer -= dt;
                // slumped and twitching
                transform.rotation = baseRot * Quaternion.Euler(
                    Mathf.Sin(Time.time * 40f) * 4f, 0f, Mathf.Sin(Time.time * 33f) * 6f);
                return;
            }

            // At level 2 the slide speed is 1.6×base (2 m/s) and the sweep rate is 1.4 rad/s.
            float speed = baseSpeed * (1f + 0.3f * Level);
            sweepT += dt * (0.9f + 0.25f * Level);
            float target = Mathf.Sin(sweepT) * range;

            // if the puck is in front of the goal, it tracks the puck rather than sweeping
            if (puck && puck.gameObject.activeInHierarchy)
            {
                var lp = goalLine.InverseTransformPoint(puck.position);
                if (lp.z > 0.2f && lp.z < trackDistance && Mathf.Abs(lp.x) < 6f)
                {
                    // Above 4 m/s (16 squared) the robot keeps its earlier target, so a deflection
                    // mid-shot can get past it.
                    if (puck.linearVelocity.sqrMagnitude > 16f
                        && !float.IsNaN(committed))
                        target = committed;                 // already in the shot - commit, don't chase a deflection
                    else
                    {
                        // Aiming at 75% of the puck's lateral offset, clamped to the crease,
                        // leaves the corners reachable.
                        target = Mathf.Clamp(lp.x * 0.75f, -range, range);
                        committed = target;
                    }
                }
                else committed = float.NaN;
            }
            // Speed caps how quickly it reaches the target, so fast shots to the corners can beat
            // it.
            offset = Mathf.MoveTowards(offset, target, speed * dt);

            var p = goalLine.position + goalLine.right * offset + goalLine.forward * 0.35f;
            // Height is pinned to the starting Y. The robot sits 0.35 m in front of the line.
            transform.position = new Vector3(p.x, basePos.y, p.z);
            // tilts sideways as it pushes off
            transform.rotation = baseRot * Quaternion.Euler(0f, 0f, -(target - offset) * 8f);
        }
    }
}
