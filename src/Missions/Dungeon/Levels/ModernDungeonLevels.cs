/*
 * Runs a set of timed dungeon hazards and decorations, each an independent MonoBehaviour driven by
 * the level clock (Time.timeSinceLevelLoad plus a per-instance phase). The crusher, bowling lane
 * and claw work out their motion from the position inside a repeating cycle, so a given time
 * always gives the same pose. The gear instead adds up its angle when it is tied to a boss, and
 * moves a rider with CharacterController.Move. Each hazard polls PlayerController.Instance every
 * frame and tests a footprint around itself. On contact it calls DungeonAttacks.Hurt, pc.Shove,
 * AudioManager.PlayLocal and sometimes Rumble.Pulse; the disco floor and callout mirror are visual
 * only.
 */
using AlienGame.Audio;
using AlienGame.Boss.Mower;
using AlienGame.Core;
using AlienGame.Player;
using UnityEngine;

namespace AlienGame.Missions.Dungeon.Levels
{
    /// <summary>A big stamping piston over a fixed spot in the hall. Cycle: up (warn) → slam → hold → rise.
    /// A lamp shows the stage. The slam hurts whoever stands under it and pushes them out of the footprint.</summary>
    public class PistonCrusher : MonoBehaviour
    {
        /// <summary>
        /// Current maps the cycle time to one of these stages, and the lamp colour and head jitter
        /// follow from it.
        /// </summary>
        public enum Stage { Up, Warning, Down }

        /// <summary>
        /// Offset added upward to head0, so the head's lowered pose is whatever local position it
        /// had at Awake.
        /// </summary>
        [Tooltip("Height of the head's underside when raised (local)")] public float raisedY = 4.2f;
        public Transform head;
        public float period = 4f;
        public float warnSeconds = 0.9f;
        public float phase;
        [Tooltip("Half size of the slam footprint (local x/z)")] public Vector2 half = new Vector2(1.4f, 1.4f);
        public float damage = 30f;
        public Renderer lamp;
        [Tooltip("Optional steam puff shown at impact")] public GameObject puff;

        /// <summary>
        /// Seconds from the start of each cycle: drop until 0.16, hold until 0.71, then a 1.3 s
        /// rise. With period 4 the head reaches the top at 2.01 and rests until the warning begins.
        /// </summary>
        const float Drop = 0.16f, Hold = 0.55f, Rise = 1.3f;
        Vector3 head0;
        /// <summary>
        /// Minus one means no previous frame yet, so the first Update can never report a slam.
        /// </summary>
        float lastT = -1;
        /// <summary>
        /// Minus one matches no stage, so the first Update always assigns a lamp material.
        /// </summary>
        int lampState = -1;

        void Awake() { if (head) head0 = head.localPosition; }

        /// <summary>
        /// Repeat wraps into [0, period); for example, 9.5 s after load with phase 0 and period 4
        /// gives 1.5.
        /// </summary>
        public float CycleTime => Mathf.Repeat(Time.timeSinceLevelLoad + phase, period);

        public Stage Current
        {
            get
            {
                // Down is tested first and wins any overlap. With period 4 and warnSeconds 0.9:
                // below 0.71 is Down, above 3.1 is Warning, and the rest is Up, which includes the
                // rise.
                float t = CycleTime;
                if (t < Drop + Hold) return Stage.Down;
                if (t > period - warnSeconds) return Stage.Warning;
                return Stage.Up;
            }
        }

        public float HeightAt(float t)
        {
            // The drop eases in with k squared, so it speeds up as it falls; at t = 0.08, k = 0.5
            // and the height is 4.2 × 0.75 = 3.15.
            if (t < Drop) { float k = t / Drop; return Mathf.Lerp(raisedY, 0, k * k); }
            if (t < Drop + Hold) return 0;
            float rt = t - Drop - Hold;
            // The rise uses SmoothStep over Rise seconds, easing out of the floor and into the
            // top.
            if (rt < Rise) return Mathf.Lerp(0, raisedY, Mathf.SmoothStep(0, 1, rt / Rise));
            return raisedY;
        }

        public bool Covers(Vector3 world)
        {
            // The test is in local space, so it follows the crusher's rotation and scale. The
            // footprint is padded by 0.35 on x and z, and the vertical band runs from -0.5 to 2.6.
            Vector3 l = transform.InverseTransformPoint(world);
            return Mathf.Abs(l.x) < half.x + 0.35f && Mathf.Abs(l.z) < half.y + 0.35f && l.y > -0.5f && l.y < 2.6f;
        }

        void Update()
        {
            float t = CycleTime;
            float h = HeightAt(t);
            var s = Current;
            // While warning, the head shakes by up to 0.04 on x and z, using two sine waves at
            // different rates.
            if (head) head.localPosition = head0 + Vector3.up * h + (s == Stage.Warning ? new Vector3(Mathf.Sin(Time.time * 70f), 0, Mathf.Cos(Time.time * 63f)) * 0.04f : Vector3.zero);
            // Same encoding as lampState (0 up, 1 down, 2 warning), so the material is reassigned
            // only when the stage changes.
            int st = s == Stage.Down ? 1 : s == Stage.Warning ? 2 : 0;
            if (lamp && st != lampState)
            {
                lampState = st;
                var c = st == 2 ? new Color(1f, 0.15f, 0.08f) : st == 1 ? new Color(1f, 0.55f, 0.1f) : new Color(0.35f, 0.9f, 0.4f);
                lamp.sharedMaterial = MaterialLibrary.Toon(c, 0f, c * 2.2f);
            }
            if (puff) puff.SetActive(t < Drop + Hold);
            // Fires once per cycle, on the frame that crosses Drop. It also fires when the cycle
            // wrapped and a long frame already passed Drop. For example, lastT 0.12 and t 0.18
            // slams, as does lastT 3.9 and t 0.2.
            bool slam = lastT >= 0 && (lastT < Drop && t >= Drop || lastT > t && t >= Drop);
            lastT = t;
            var pc = PlayerController.Instance;
            // The head, lamp and puff are already updated above, so they keep animating even with
            // no player.
            if (!pc) return;
            // Outside the slam frame, a player standing under the lowered head (below 1.9) is
            // pushed out at zero speed, so they cannot stand inside the pressed footprint.
            if (slam)
            {
                AudioManager.PlayLocal("impact_metal", transform.position + Vector3.up, 0.8f, 35f);
                if (Covers(pc.transform.position + Vector3.up * 0.2f)) { DungeonAttacks.Hurt(damage, "CRUSHED!"); ShoveOut(pc, 11f); }
            }
            else if (s == Stage.Down && h < 1.9f && Covers(pc.transform.position + Vector3.up * 0.2f)) ShoveOut(pc, 0f);
        }

        /// <summary>
        /// Picks the axis on which the player lies proportionally furthest from the centre. With
        /// half (1.4, 1.4) and a local point of (0.9, 0.3), 0.64 beats 0.21, so the push is along
        /// +x by 1.4 + 0.75 − 0.9 = 1.25.
        /// </summary>
        void ShoveOut(PlayerController pc, float speed)
        {
            Vector3 l = transform.InverseTransformPoint(pc.transform.position);
            bool xAxis = Mathf.Abs(l.x) / half.x > Mathf.Abs(l.z) / half.y;
            Vector3 lp = xAxis ? new Vector3(Mathf.Sign(l.x + 0.001f), 0, 0) : new Vector3(0, 0, Mathf.Sign(l.z + 0.001f));
            float pen = xAxis ? half.x + 0.75f - Mathf.Abs(l.x) : half.y + 0.75f - Mathf.Abs(l.z);
            var cc = pc.GetComponent<CharacterController>();
            // Move is collision-aware and can stop at a wall, which is why coverage is checked
            // again below.
            if (cc && cc.enabled && pen > 0) cc.Move(transform.TransformDirection(lp) * pen);
            // If still covered, it tries four exits: the chosen side, the opposite side, then the
            // two sides with x and z swapped. Each puts the player 0.75 beyond the footprint edge
            // on that axis and tests a slightly thinner capsule, ignoring triggers and layers 8,
            // 12 and 14. The first clear spot is used as a teleport, with the controller disabled
            // around the direct position write.
            if (cc && Covers(pc.transform.position + Vector3.up * 0.2f))
            {
                const int blockers = ~((1 << 8) | (1 << 12) | (1 << 14));
                Vector3[] tries = { lp, -lp, new Vector3(lp.z, 0, lp.x), -new Vector3(lp.z, 0, lp.x) };
                foreach (var dir in tries)
                {
                    bool dx = Mathf.Abs(dir.x) > 0.5f;
                    var l2 = transform.InverseTransformPoint(pc.transform.position);
                    if (dx) l2.x = Mathf.Sign(dir.x) * (half.x + 0.75f); else l2.z = Mathf.Sign(dir.z) * (half.y + 0.75f);
                    var w = transform.TransformPoint(l2);
                    float r = cc.radius * 0.9f;
                    if (!Physics.CheckCapsule(w + Vector3.up * (r + 0.1f), w + Vector3.up * (cc.height - r), r, blockers, QueryTriggerInteraction.Ignore)) { cc.enabled = false; pc.transform.position = w; cc.enabled = true; lp = dir; break; }
                }
            }
            // Horizontal speed is capped at 8, and lift of 3 is added only above speed 5. The
            // slam's 11 gives 8 out and 3 up; the zero-speed push gives no shove.
            pc.Shove(transform.TransformDirection(lp) * Mathf.Min(speed, 8f) + Vector3.up * (speed > 5 ? 3f : 0));
        }
    }

    /// <summary>The revolving gear drum. With a gate boss it stays still until the boss is active and has reached gatePhase, then spins up;
    /// without one it turns on the level clock. A rider is carried along by CharacterController.Move rather than by parenting.</summary>
    [DefaultExecutionOrder(-50)]
    public class RotatingGear : MonoBehaviour
    {
        /// <summary>
        /// The sign sets the turn direction; with a gate boss, this is the spin it ramps toward.
        /// </summary>
        public float degreesPerSecond = 18f;
        public float phase;
        public DungeonBoss gateBoss;
        public int gatePhase = 3;

        /// <summary>
        /// The yaw is applied on top of this, so any tilt the gear starts with is kept.
        /// </summary>
        Quaternion baseRot;
        /// <summary>
        /// spin is the current rate while boss-gated. ridingUntil is a short grace time that keeps
        /// carrying after the foot ray misses.
        /// </summary>
        float angle, spin, ridingUntil;
        /// <summary>
        /// Carry displacement that has built up but not yet been applied to the player.
        /// </summary>
        Vector3 pending;
        /// <summary>
        /// DebugWanted sums the degrees turned while carrying. DebugCarried sums the player's
        /// actual angle change around the centre after each Move.
        /// </summary>
        public float DebugCarried, DebugWanted;
        public float Angle => angle;
        public bool Spinning => gateBoss ? Mathf.Abs(spin) > 0.5f : Mathf.Abs(degreesPerSecond) > 0.01f;

        /// <summary>
        /// Without a boss, the angle is seeded from the clock, so the first Update's step is one
        /// frame's turn.
        /// </summary>
        void Awake() { baseRot = transform.rotation; if (!gateBoss) angle = (Time.timeSinceLevelLoad + phase) * degreesPerSecond; }

        void Update()
        {
            float before = angle;
            if (gateBoss)
            {
                // The gear turns only while the boss is active, alive and at gatePhase or later,
                // and otherwise spins down. The ramp is 0.4 × |rate| per second, reaching full
                // speed in 2.5 s.
                float target = gateBoss.Active && !gateBoss.Dead && gateBoss.Phase >= gatePhase ? degreesPerSecond : 0f;
                spin = Mathf.MoveTowards(spin, target, Time.deltaTime * Mathf.Abs(degreesPerSecond) * 0.4f);
                angle += spin * Time.deltaTime;
            }
            else angle = (Time.timeSinceLevelLoad + phase) * degreesPerSecond;
            float d = angle - before;
            // Repeat keeps the rotation angle within 0–360 while angle itself keeps growing.
            transform.rotation = Quaternion.AngleAxis(Mathf.Repeat(angle, 360f), Vector3.up) * baseRot;
            // A step of 30 degrees or more turns the gear but is not applied to the rider.
            if (Mathf.Abs(d) > 0.0001f && Mathf.Abs(d) < 30f) Carry(d);
        }

        /// <summary>Is this controller's foot on one of this gear's faces?</summary>
        public bool PlayerOn(PlayerController pc)
        {
            if (!pc) return false;
            var cc = pc.GetComponent<CharacterController>();
            // Rising faster than 1 unit/s counts as leaving the gear.
            if (!cc || !cc.enabled || pc.Velocity.y > 1f) return false;
            const int mask = ~((1 << 8) | (1 << 10) | (1 << 12) | (1 << 14));
            // The ray starts 0.3 above the feet and reaches 0.3 below them, skipping triggers and
            // layers 8, 10, 12 and 14.
            if (!Physics.Raycast(pc.transform.position + Vector3.up * 0.3f, Vector3.down, out var h, 0.6f, mask, QueryTriggerInteraction.Ignore)) return false;
            // Any collider under this transform counts as the gear.
            return h.collider && h.collider.transform.IsChildOf(transform);
        }

        /// <summary>
        /// Rotates the player's flat offset from the centre by deg about world up and keeps the
        /// difference. At 2 units out, a 0.36° step is about 0.0126 units.
        /// </summary>
        void Carry(float deg)
        {
            var pc = PlayerController.Instance;
            // If the player is neither on the gear nor inside the grace window, any unapplied
            // carry is dropped.
            if (PlayerOn(pc)) ridingUntil = Time.time + 0.15f;
            else if (Time.time > ridingUntil || !pc || pc.Velocity.y > 1f) { pending = Vector3.zero; return; }
            var cc = pc.GetComponent<CharacterController>();
            // pending is included, so movement not yet applied is rotated along with the position.
            Vector3 rel = pc.transform.position + pending - transform.position; rel.y = 0;
            pending += Quaternion.AngleAxis(deg, Vector3.up) * rel - rel;
            DebugWanted += Mathf.Abs(deg);
            // Below 4 mm the step keeps building up, which matters near the centre where each
            // frame's arc is tiny.
            if (pending.sqrMagnitude < 0.004f * 0.004f) return;
            Vector3 before = pc.transform.position - transform.position; before.y = 0;
            // pending is cleared whether or not Move achieved the whole step.
            cc.Move(pending); pending = Vector3.zero;
            Vector3 after = pc.transform.position - transform.position; after.y = 0;
            DebugCarried += Vector3.Angle(before, after);
        }
    }

    /// <summary>The bowling lane: balls roll from one end to the other on a fixed clock and knock the player aside as they pass.
    /// A lamp at the launch end lights just before a ball comes.</summary>
    public class BowlingLane : MonoBehaviour
    {
        /// <summary>
        /// Used directly as world positions for the balls, which are lifted by ballRadius.
        /// </summary>
        public Vector3 from, to;
        [Tooltip("The balls (one per slot in the period)")] public Transform[] balls;
        public float ballRadius = 1f;
        public float rollSeconds = 3f;
        public float period = 4.4f;
        public float phase;
        public float damage = 16f;
        public float knock = 10f;
        [Tooltip("Lamp at the launch end, lit just before a ball comes")] public GameObject warnLamp;
        public float warnSeconds = 0.9f;
        /// <summary>
        /// One cooldown shared by all balls: after any hit, no ball can hit again for 1 s.
        /// </summary>
        float hitReady;

        float Clock => Time.timeSinceLevelLoad + phase;

        /// <summary>Where ball i is at clock time t, or null if it's off between runs.</summary>
        public Vector3? BallAt(int i, float t)
        {
            // Floored at 1 so the spacing math never divides by zero.
            int n = Mathf.Max(1, balls != null ? balls.Length : 1);
            // Ball i is offset by i·period/n, which spaces the balls evenly. With period 4.4 and
            // rollSeconds 3, each ball rolls for 3 s and is hidden for 1.4 s.
            float local = Mathf.Repeat(t + i * period / n, period);
            if (local > rollSeconds) return null;
            return Vector3.Lerp(from, to, local / rollSeconds) + Vector3.up * ballRadius;
        }

        void Update()
        {
            float t = Clock;
            bool due = false;
            int n = balls != null ? balls.Length : 0;
            var pc = PlayerController.Instance;
            for (int i = 0; i < n; i++)
            {
                var ball = balls[i];
                if (!ball) continue;
                var at = BallAt(i, t);
                // Lights the lamp when any ball is within warnSeconds of restarting its run, using
                // the same local time as BallAt.
                if (Mathf.Repeat(t + i * period / n, period) > period - warnSeconds) due = true;
                if (ball.gameObject.activeSelf != at.HasValue) ball.gameObject.SetActive(at.HasValue);
                if (!at.HasValue) continue;
                var dir = (to - from).normalized;
                ball.position = at.Value;
                // Spins at lane speed over radius, converted to degrees, around the axis that
                // makes it roll forward. A 10 unit lane over 3 s with radius 1 gives about 191°/s.
                ball.Rotate(Vector3.Cross(Vector3.up, dir), ((to - from).magnitude / rollSeconds) / ballRadius * Mathf.Rad2Deg * Time.deltaTime, Space.World);
                if (pc && Time.time >= hitReady)
                {
                    // Measures from roughly the player's middle, 0.9 above the feet, against
                    // radius plus 0.45.
                    Vector3 rel = pc.transform.position + Vector3.up * 0.9f - at.Value;
                    if (rel.magnitude < ballRadius + 0.45f)
                    {
                        hitReady = Time.time + 1f;
                        // The side push points away from the ball, so the player goes along the
                        // lane and aside at half strength, plus 6 up.
                        var side = Vector3.Cross(Vector3.up, dir); if (Vector3.Dot(side, rel) < 0) side = -side;
                        pc.Shove(dir * knock + side * knock * 0.5f + Vector3.up * 6f);
                        DungeonAttacks.Hurt(damage, "STRIKE!");
                        AudioManager.PlayLocal("impact_metal", at.Value, 1f, 40f);
                        Rumble.Pulse(0.6f, 0.8f, 0.25f);
                    }
                }
            }
            if (warnLamp && warnLamp.activeSelf != due) warnLamp.SetActive(due);
        }
    }

    /// <summary>A pop bumper: touch it and it kicks you away, stings a little and flashes its cap.</summary>
    public class Bumper : MonoBehaviour
    {
        [Tooltip("Horizontal kick speed")] public float kick = 14f;
        public float lift = 5f;
        public float damage = 4f;   // it stings
        public float radius = 1.1f;
        public Transform visual;
        public Renderer cap;
        public int Hits { get; private set; }

        /// <summary>
        /// ready is a 0.35 s re-kick cooldown. pop is the flash amount, which falls from 1 to 0 in
        /// 0.25 s.
        /// </summary>
        float ready, pop;
        Material capMat;
        /// <summary>
        /// Shared by every bumper and built only once.
        /// </summary>
        static Material flashMat;

        void Awake()
        {
            if (!visual) visual = transform.Find("Visual");
            // The cap's own material is kept here to restore it after the flash.
            if (cap) capMat = cap.sharedMaterial;
            if (!flashMat) flashMat = MaterialLibrary.Toon(Color.white, 0f, new Color(3.0f, 2.6f, 1.6f));
        }

        public bool Touches(Vector3 p)
        {
            var rel = p - transform.position;
            float y = rel.y; rel.y = 0;
            // A horizontal distance test within a vertical band from -0.6 to 2.2 around the base.
            return y > -0.6f && y < 2.2f && rel.magnitude < radius + 0.55f;
        }

        void Update()
        {
            pop = Mathf.MoveTowards(pop, 0f, Time.deltaTime * 4f);
            // Swells up to 18% at the peak of a hit.
            if (visual) visual.localScale = Vector3.one * (1f + pop * 0.18f);
            // Flashes while pop is above 0.3, which is the first 0.175 s after a hit.
            if (cap) cap.sharedMaterial = pop > 0.3f ? flashMat : capMat;
            var pc = PlayerController.Instance;
            if (!pc || Time.time < ready || !Touches(pc.transform.position)) return;
            ready = Time.time + 0.35f;
            Hits++;
            var dir = pc.transform.position - transform.position; dir.y = 0;
            // If the player is almost exactly at the centre, they are kicked opposite to the way
            // they face.
            if (dir.sqrMagnitude < 0.01f) dir = -pc.transform.forward;
            pc.Shove(dir.normalized * kick + Vector3.up * lift);
            DungeonAttacks.Hurt(damage, "BUMPER!");
            pop = 1f;
            AudioManager.PlayLocal("impact_metal", transform.position + Vector3.up, 0.8f, 30f);
            AudioManager.PlayLocal("score_tick", transform.position + Vector3.up, 0.9f, 30f);
            Rumble.Pulse(0.3f, 0.5f, 0.12f);
        }
    }

    /// <summary>Overhead gantry that moves the claw over one of its floor spots and drops it there.
    /// A ring marks the spot from late in the move until the claw lands.</summary>
    public class ClawDropper : MonoBehaviour
    {
        [Tooltip("Floor points it drops on (world)")] public Vector3[] spots;
        [Tooltip("Gantry bridge (moves along Z), trolley (moves along X on it), claw (drops along Y under the trolley)")]
        public Transform bridge, trolley, claw;
        public GameObject ring;
        public float clawUpY = -0.5f, clawDownY = -6.6f;
        public float moveSeconds = 1.6f, warnSeconds = 1.3f, dropSeconds = 0.3f, holdSeconds = 0.7f, riseSeconds = 1f;
        public float radius = 2.2f, damage = 20f;
        public float phase;

        /// <summary>
        /// The last cycle whose impact was already handled, so each landing hits once.
        /// </summary>
        int hitCycle = -1;

        /// <summary>
        /// Defaults sum to 1.6 + 1.3 + 0.3 + 0.7 + 1 = 4.9 s.
        /// </summary>
        public float Cycle => moveSeconds + warnSeconds + dropSeconds + holdSeconds + riseSeconds;

        float Clock => Time.timeSinceLevelLoad + phase;

        /// <summary>Which spot cycle n heads for — deterministic, never the same twice running.</summary>
        public int SpotOf(int cycle)
        {
            if (spots == null || spots.Length == 0) return 0;
            // The cast keeps the low 32 bits of the 64-bit product.
            uint u = (uint)(cycle * 2654435761L) ^ 1540483477u;
            uint v = u ^ (u >> 15);
            int pick = (int)(v % (uint)spots.Length);
            if (spots.Length > 1 && pick == SpotRaw(cycle - 1)) pick = (pick + 1) % spots.Length;
            return pick;
        }
        /// <summary>
        /// The same hash as SpotOf, without the step-on adjustment.
        /// </summary>
        int SpotRaw(int cycle)
        {
            uint u = (uint)(cycle * 2654435761L) ^ 1540483477u;
            uint v = u ^ (u >> 15);
            return (int)(v % (uint)spots.Length);
        }

        public Vector3 TargetAt(float t) => spots[SpotOf(Mathf.FloorToInt(t / Cycle))];

        /// <summary>
        /// Time within a cycle at which the claw reaches the floor; 3.2 s with the defaults.
        /// </summary>
        public float LandsAt => moveSeconds + warnSeconds + dropSeconds;

        void Update()
        {
            if (spots == null || spots.Length == 0) return;
            float t = Clock;
            int cycle = Mathf.FloorToInt(t / Cycle);
            float ct = t - cycle * Cycle;
            // Each move starts from the previous cycle's spot and eases to this cycle's spot
            // during moveSeconds.
            var from = spots[SpotOf(cycle - 1)];
            var to = spots[SpotOf(cycle)];
            var target = ct < moveSeconds ? Vector3.Lerp(from, to, Mathf.SmoothStep(0, 1, ct / moveSeconds)) : to;
            // The bridge follows only z; the trolley follows x and z; both keep their heights.
            if (bridge) bridge.position = new Vector3(bridge.position.x, bridge.position.y, target.z);
            if (trolley) trolley.position = new Vector3(target.x, trolley.position.y, target.z);   // X in world, Y fixed under the gantry
            // wt is the time since the warning ended, and stays negative until then.
            float cy = clawUpY, wt = ct - moveSeconds - warnSeconds;
            if (wt >= 0)
            {
                // The drop speeds up with k squared, holds at the bottom, then rises with
                // SmoothStep back to clawUpY.
                if (wt < dropSeconds) { float k = wt / dropSeconds; cy = Mathf.Lerp(clawUpY, clawDownY, k * k); }
                else if (wt < dropSeconds + holdSeconds) cy = clawDownY;
                else cy = Mathf.Lerp(clawDownY, clawUpY, Mathf.SmoothStep(0, 1, (wt - dropSeconds - holdSeconds) / riseSeconds));
            }
            if (claw) claw.localPosition = new Vector3(0, cy, 0);   // local: the trolley does the X/Z
            // The ring shows from 60% of the move until the claw lands; with the defaults, that is
            // 0.96 s to 3.2 s.
            bool show = ct >= moveSeconds * 0.6f && wt < dropSeconds;
            if (ring)
            {
                if (ring.activeSelf != show) ring.SetActive(show);
                ring.transform.position = to + Vector3.up * 0.04f;
                // The ring diameter is twice the radius, pulsing by ±8% around 85%.
                float r = radius * 2f * (0.85f + Mathf.Sin(Time.time * 12f) * 0.08f);
                ring.transform.localScale = new Vector3(r, 0.01f, r);
            }
            // Handled once per cycle at touchdown; by then target equals this cycle's spot.
            if (wt >= dropSeconds && hitCycle != cycle)
            {
                hitCycle = cycle;
                AlienGame.Boss.Mower.MowerAttacks.Puff(target + Vector3.up * 0.3f, 1.4f, new Color(1f, 0.6f, 0.9f), 0.5f);
                AudioManager.PlayLocal("impact_metal", target, 1f, 50f);
                var pc = PlayerController.Instance;
                if (pc)
                {
                    var d = pc.transform.position - target; float dy = d.y; d.y = 0;
                    // Hits within radius horizontally and 2 vertically, pushing the player away
                    // from the spot. If they are dead centre, the push goes toward −z.
                    if (d.magnitude < radius && Mathf.Abs(dy) < 2f) { DungeonAttacks.Hurt(damage, "GRABBED!"); pc.Shove((d.sqrMagnitude > 0.01f ? d.normalized : -Vector3.forward) * 9f + Vector3.up * 6f); }
                }
            }
        }
    }

    /// <summary>A disco floor: the tiles light up in changing patterns on the beat. Nothing about it hurts.</summary>
    public class DiscoFloor : MonoBehaviour
    {
        public Renderer[] tiles;
        public int columns = 10;
        public float beat = 0.6f;
        public Color[] palette = { new Color(1f, 0.2f, 0.75f), new Color(0.25f, 0.9f, 1f), new Color(1f, 0.85f, 0.2f), new Color(0.55f, 0.3f, 1f) };

        MaterialPropertyBlock mpb;
        int lastBeat = -1;

        void Awake() { mpb = new MaterialPropertyBlock(); }

        void Update()
        {
            if (tiles == null || tiles.Length == 0) return;
            // b is the beat index, and tiles are recoloured only when it changes.
            int b = Mathf.FloorToInt(Time.timeSinceLevelLoad / beat);
            if (b == lastBeat) return;
            lastBeat = b;
            // The pattern switches every 8 beats, cycling through 0, 1 and 2.
            int routine = (b / 8) % 3;
            for (int i = 0; i < tiles.Length; i++)
            {
                var t = tiles[i]; if (!t) continue;
                // Tiles are treated as a row-major grid, columns wide. Routine 1 rings out from
                // (columns/2, columns/2), routine 0 makes moving diagonals, and routine 2
                // scrambles with a mod 11 mix.
                int a = i % columns, z = i / columns, key;
                switch (routine) { case 1: key = Mathf.Abs(a - columns / 2) + Mathf.Abs(z - columns / 2) + b; break; case 0: key = (a + z + b); break; default: key = (a * 7 + z * 13 + b * 5) % 11; break; }
                // Routines 0 and 1 leave one key value in four dark; routine 2 leaves one in three
                // dark.
                bool lit = routine == 2 ? (key % 3) != 0 : ((key % 4) != 3);
                var c = palette[Mathf.Abs(key) % palette.Length];
                // A property block per tile lets the tiles keep a shared material while each shows
                // its own colour.
                mpb.Clear();
                mpb.SetColor("_BaseColor", lit ? c : c * 0.15f);
                mpb.SetColor("_EmissionColor", lit ? c * 1.4f : c * 0.05f);
                t.SetPropertyBlock(mpb);
            }
        }
    }

    /// <summary>Mirrors the owner's readout onto a TextMesh.</summary>
    [RequireComponent(typeof(TextMesh))]
    public class CalloutMirror : MonoBehaviour
    {
        /// <summary>
        /// Its callout's text and colour are copied every LateUpdate.
        /// </summary>
        public RouletteFloor source;
        TextMesh tm;
        void Awake() { tm = GetComponent<TextMesh>(); }
        void LateUpdate()
        {
            if (!source || !source.callout || !tm) return;
            // The text is written only when it differs; the colour is copied every frame.
            if (tm.text != source.callout.text) tm.text = source.callout.text;
            tm.color = source.callout.color;
        }
    }
}
