using System.Collections.Generic;
using UnityEngine;

namespace AlienGame.Missions.Dungeon
{
    /// <summary>
    /// Procedural animation for dungeon enemies — the Visual child bobs, banks
    /// and rocks while it moves, feet stride when a limb is named arm/leg, the
    /// drone's rotors spin, the swimmer's tail sweeps, the turret's head sweeps.
    /// Purely local and additive: the enemy's preserved base local pose is the
    /// resting point, so wake/attack poses stack on top.
    /// </summary>
    [DisallowMultipleComponent]
    public class EnemyAnimator : MonoBehaviour
    {
        /// <summary>
        /// rot and pos hold the rest pose captured in Start. Every limb except the spinners is
        /// rebuilt from it each frame, so offsets never pile up.
        /// </summary>
        private struct Limb
        {
            public Transform t;
            public Quaternion rot;
            public Vector3 pos;
            public int kind; // 0 arm, 1 leg, 2 head, 3 rotor/barrel/prop, 4 wing/fin, 5 tail/tentacle
            public float side; // -1 left / 0 / +1
        }

        private DungeonEnemy enemy;
        private Transform visual;
        private Vector3 basePos, baseScale;
        private Quaternion baseRot;
        private Vector3 lastPos, smoothVel;
        private float phase, seed, lastAwake;
        private float lookYaw, lookGoal, nextLook;
        private readonly List<Limb> limbs = new List<Limb>();
        private bool wasAwake;

        const int ArmK = 0, LegK = 1, HeadK = 2, SpinK = 3, WingK = 4, TailK = 5;

        public static readonly List<EnemyAnimator> All = new List<EnemyAnimator>();
        void OnEnable() { All.Add(this); DungeonAttacks.Fired += OnFired; }
        void OnDisable() { All.Remove(this); DungeonAttacks.Fired -= OnFired; }

        // A shot or slam fired from this enemy (near its body or its muzzle)
        // drives the wind-up / recoil poses below.
        private void OnFired(Vector3 from, bool slam, float delay)
        {
            if (!enemy || enemy.Dead || !visual) return;
            // Walkers are matched about 1 unit up, near the torso. Drones and swimmers are matched
            // at their pivot.
            var origin = transform.position + Vector3.up * (enemy.kind == EnemyKind.Drone || enemy.kind == EnemyKind.Swimmer ? 0f : 1f);
            // A slam matches within its radius, but never less than 2.6. For example, a slamRadius
            // of 4 matches within 4.
            float reach = slam ? Mathf.Max(2.6f, enemy.slamRadius) : 2.6f;
            // A shot is only ignored when it is outside reach of the body and also more than about
            // 0.71 (√0.5) from the muzzle.
            if ((from - origin).sqrMagnitude > reach * reach
                && (!enemy.muzzle || (from - enemy.muzzle.position).sqrMagnitude > 0.5f)) return; // not ours

            // The clamp keeps the wind-up between 0.2 and 1.2 seconds, which also keeps the
            // division by slamDelay below away from zero.
            if (slam) { slamAt = Time.time; slamDelay = Mathf.Clamp(delay, 0.2f, 1.2f); }
            else recoilAt = Time.time;
        }

        // The crew scored a hit: a sharp flinch on top of the mumble.
        public void Flinch() { flinchAt = Time.time; }
        /// <summary>
        /// Starting at -9 puts every pose window in the past, so nothing plays on spawn.
        /// </summary>
        private float wakeAt = -9f, recoilAt = -9f, slamAt = -9f, slamDelay = 0.5f, flinchAt = -9f;
        private Renderer[] visRenderers;
        private bool AnyVisible()
        {
            // The renderer list is cached on first use. Renderers added under Visual later are not
            // seen.
            if (visRenderers == null) visRenderers = visual.GetComponentsInChildren<Renderer>();
            foreach (var r in visRenderers) if (r && r.isVisible) return true;
            return false;
        }

        void Awake()
        {
            enemy = GetComponent<DungeonEnemy>();
            visual = transform.Find("Visual");
            // The seed is in 0 to 10 and desyncs enemies. It also fixes each enemy's flinch side
            // (above or below 5).
            seed = Random.value * 10f;
            phase = seed;
        }

        void Start()
        {
            if (!visual) { enabled = false; return; }
            basePos = visual.localPosition;
            baseRot = visual.localRotation;
            baseScale = visual.localScale;
            lastPos = transform.position;

            // Inactive children are scanned too, so limbs that are shown later still animate.
            foreach (var t in visual.GetComponentsInChildren<Transform>(true))
            {
                if (t == visual) continue;
                var words = Split(t.name);
                bool Has(params string[] w) { foreach (var x in w) if (words.Contains(x)) return true; return false; }
                // The muzzle is never moved by a limb pose.
                if (Has("muzzle")) continue;
                // The first match wins. For example, "ArmBarrel" becomes a spinner, not an arm.
                int kind =
                    Has("rotor", "rotors", "propeller", "fan", "fans", "barrel", "barrels") ? SpinK :
                    Has("arm", "arms", "hand", "hands", "claw", "claws") ? ArmK :
                    Has("leg", "legs", "foot", "feet") ? LegK :
                    Has("head") ? HeadK :
                    Has("wing", "wings", "fin", "fins") ? WingK :
                    Has("tail", "tentacle", "tentacles") ? TailK : -1;
                if (kind < 0) continue;
                // Matching uses whole words. "RotorL" is left (+1), and a plain "Claw" is 0.
                float side = Has("l", "left") ? 1f : Has("r", "right") ? -1f : 0f;
                limbs.Add(new Limb { t = t, rot = t.localRotation, pos = t.localPosition, kind = kind, side = side });
            }
        }

        void LateUpdate()
        {
            if (!visual || !enemy) return;
            // Nothing is written after death, so the pose no longer holds the parts in place.
            if (enemy.Dead) return; // let pieces fly freely
            // Sleeping enemies nobody can see skip the per-frame work until they wake...
            if (!enemy.IsAwake && !wasAwake && !AnyVisible()) { lastPos = transform.position; return; }
            // The dt floor keeps the velocity division finite on zero-time frames.
            float dt = Mathf.Max(Time.deltaTime, 1e-4f);
            // Speed comes from world motion — the controller rotates the shell to
            // face the player without a single step, which would read as walking.
            var rawVel = (transform.position - lastPos) / dt;
            lastPos = transform.position;
            // 900 is 30 m/s squared. Anything faster is treated as a jump, not a walk.
            if (rawVel.sqrMagnitude > 900f) rawVel = Vector3.zero; // arena rebuild / teleport jolt
            // This exponential smoothing is frame-rate independent and settles in about 1/8 s.
            smoothVel = Vector3.Lerp(smoothVel, rawVel, 1f - Mathf.Exp(-dt * 8f));
            var localVel = transform.InverseTransformDirection(smoothVel);
            // Only horizontal speed counts. The floor of 1 stops a zero moveSpeed from dividing by
            // zero.
            float speed01 = Mathf.Clamp01(new Vector2(smoothVel.x, smoothVel.z).magnitude / Mathf.Max(1f, enemy.moveSpeed));
            if (enemy.IsAwake && !wasAwake) wakeAt = Time.time;
            wasAwake = enemy.IsAwake;

            Vector3 addPos = Vector3.zero, addEuler = Vector3.zero, addScale = Vector3.one;
            bool fast = enemy.kind == EnemyKind.Brute;
            float rate = fast ? 5.5f : enemy.kind == EnemyKind.Exploder ? 13f : 9f;
            // The gait runs at 1.6 rad/s when still and rises toward the kind's rate at full
            // speed.
            phase += dt * Mathf.Lerp(1.6f, rate, speed01);

            switch (enemy.kind)
            {
                case EnemyKind.Drone:
                    // Hovering bob; bank into lateral/airspeed, rotors handled by kind==rotor.
                    addPos.y += Mathf.Sin(phase * 1.3f) * 0.14f;
                    addEuler.z = Mathf.Clamp(-localVel.x * 7f, -28f, 28f) + Mathf.Sin(phase * 0.9f) * 3f;
                    addEuler.x = Mathf.Clamp(localVel.z * 4f, -15f, 18f);
                    break;

                case EnemyKind.Swimmer:
                    // Body sweep; the tail flicks its strongest where the arc bends.
                    addEuler.y = Mathf.Sin(phase * 2.2f) * Mathf.Lerp(8f, 18f, speed01);
                    addEuler.z = Mathf.Sin(phase * 2.2f + 1.2f) * 6f;
                    addPos.y += Mathf.Sin(phase * 0.8f) * 0.08f;
                    break;

                case EnemyKind.Turret:
                    // Barrel/head sweep handled below; the body stays planted.
                    if (!enemy.IsAwake) addEuler.y = Mathf.Sin(Time.time * 0.6f + seed) * 35f;
                    addScale.y += Mathf.Sin(Time.time * 2f + seed) * 0.01f;
                    break;

                default: // walking rigs (soldier, brute, exploder)
                    float stride = Mathf.Sin(phase);
                    float amp = speed01 * (fast ? 0.16f : 0.11f);
                    addPos.y += Mathf.Abs(stride) * amp;          // bob on each footfall
                    addEuler.z = stride * speed01 * (fast ? 7f : 9f);   // roll into the step
                    // A sleeping walker leans an extra 6° forward.
                    addEuler.x = speed01 * (fast ? 6f : 10f) + (enemy.IsAwake ? 0f : 6f); // lean forward
                    // Standing still: a slow mechanical breath — no "frozen model" look.
                    float idle = Mathf.Sin(Time.time * (enemy.IsAwake ? 2.6f : 1.4f) + seed) * (1f - speed01);
                    addScale.y += idle * 0.025f;
                    addScale.x -= idle * 0.012f;
                    addScale.z -= idle * 0.012f;
                    // Exploder charging chests flutter the sac violently.
                    if (enemy.kind == EnemyKind.Exploder && enemy.IsAwake)
                    {
                        float flutter = 0.05f + 0.05f * Mathf.Sin(Time.time * 14f);
                        addScale += Vector3.one * flutter;
                        // This jitter is random per frame, not seeded.
                        addEuler += new Vector3(Random.Range(-2f, 2f), 0f, Random.Range(-2f, 2f));
                    }
                    // Hunting looks: while slow, the body swings toward a random
                    // bearing of its own — scanning around.
                    if (speed01 < 0.15f && Time.time > nextLook)
                    {
                        lookGoal = Random.Range(-28f, 28f);
                        nextLook = Time.time + Random.Range(1.2f, 3.2f);
                    }
                    if (speed01 >= 0.15f) lookGoal = 0f; // moving: face the way of travel
                    // The look turns at most 60° per second.
                    lookYaw = Mathf.MoveTowards(lookYaw, lookGoal, dt * 60f);
                    addEuler.y += enemy.IsAwake ? lookYaw * 0.35f : lookYaw * 0.6f;
                    break;
            }

            // Wake-up twitch, then an attack wind: lean back or crouch before a
            // strike/shot, and a bigger flourish right on the swing-through.
            float sinceWake = Time.time - wakeAt;
            if (sinceWake < 0.45f)
            {
                // A half sine over 0.45 s peaks at 0.225 s with a 0.35 lift.
                float k = Mathf.Sin(sinceWake / 0.45f * Mathf.PI);
                addPos.y += k * 0.35f;
                addScale += new Vector3(-0.06f, 0.12f, -0.06f) * k; // stretches as it stirs
            }

            float sinceSlam = Time.time - slamAt;
            if (sinceSlam < slamDelay + 0.35f)
            {
                if (sinceSlam < slamDelay)
                {
                    // Wind: rear back and squash, building for the strike.
                    float k = Mathf.SmoothStep(0f, 1f, sinceSlam / slamDelay);
                    addEuler.x -= 18f * k;
                    addPos.y -= 0.08f * k;
                    addScale += new Vector3(0.06f, -0.1f, 0.06f) * k;
                }
                else
                {
                    // Strike: snap forward past neutral and flatten wide.
                    float k = 1f - (sinceSlam - slamDelay) / 0.35f;
                    addEuler.x += 24f * k;
                    addPos.z += 0.35f * k;
                    addScale += new Vector3(0.12f, -0.16f, 0.12f) * k;
                }
            }

            // Firing: a quick recoil over the body mumble.
            float recoil = Time.time - recoilAt;
            if (recoil < 0.22f)
            {
                float k = 1f - recoil / 0.22f;
                addPos.z -= 0.12f * k;
                addEuler.x -= 7f * k;
            }

            // Crew hit: a sharp flinch back, sideways twist, and a slight swell.
            float hurt = Time.time - flinchAt;
            if (hurt < 0.25f)
            {
                float k = Mathf.Sin(hurt / 0.25f * Mathf.PI);
                addEuler.x -= 10f * k;
                addEuler.z += 6f * k * (seed > 5f ? 1 : -1);
                addScale += Vector3.one * 0.04f * k;
            }

            // Stun replaces pitch and roll but keeps yaw, so the facing and scanning look stay.
            if (enemy.Stunned)
            {
                // Twitch instead of walking.
                addEuler = new Vector3(Mathf.Sin(Time.time * 18f) * 8f, addEuler.y,
                                       Mathf.Cos(Time.time * 15f) * 8f);
            }

            // Offsets are rotated by the rest rotation, so they act in the visual's own frame.
            visual.localPosition = basePos + baseRot * addPos;
            visual.localRotation = baseRot * Quaternion.Euler(addEuler);
            // addScale starts at one and multiplies the rest scale per axis.
            visual.localScale = Vector3.Scale(baseScale, addScale);

            AnimateLimbs(speed01, dt);
        }

        private void AnimateLimbs(float speed01, float dt)
        {
            if (limbs.Count == 0) return;
            // Arms and legs share this swing. Their side signs put the left and right limbs out of
            // phase.
            float amp = Mathf.Sin(phase) * Mathf.Lerp(6f, 32f, speed01);
            // Mid-strike / mid-shot: named arms throw forward-back instead of walking.
            bool winding = Time.time - slamAt < slamDelay + 0.35f ||
                           Time.time - recoilAt < 0.22f;
            foreach (var l in limbs)
            {
                if (!l.t) continue;
                switch (l.kind)
                {
                    case SpinK:
                        // Spinners accumulate on their current rotation rather than the rest pose:
                        // 4 turns a second when awake, 1 when asleep.
                        l.t.localRotation = l.t.localRotation *
                            Quaternion.Euler(0f, (enemy.IsAwake ? 1440f : 360f) * dt, 0f);
                        break;
                    case ArmK:
                        float ax = (l.side == 0f ? 1f : l.side) * amp;
                        // Arms are pulled back to -70° during a slam wind-up. During the strike or
                        // a recoil they go to +40°.
                        if (winding) ax = Time.time - slamAt < slamDelay ? -70f : 40f;
                        l.t.localRotation = l.rot * Quaternion.Euler(ax, 0f, 0f);
                        break;
                    case LegK:
                        l.t.localRotation = l.rot * Quaternion.Euler(-(l.side == 0f ? 1f : l.side) * amp, 0f, 0f);
                        break;
                    case HeadK:
                        l.t.localRotation = l.rot * Quaternion.Euler(Mathf.Sin(Time.time * 1.7f + seed) * 4f, lookYaw, 0f);
                        break;
                    case WingK:
                        l.t.localRotation = l.rot * Quaternion.Euler(0f, 0f, Mathf.Sin(Time.time * 16f + seed) * 22f * (l.side == 0f ? 1f : l.side));
                        break;
                    case TailK:
                        l.t.localRotation = l.rot * Quaternion.Euler(0f, Mathf.Sin(phase * 1.4f) * 20f, 0f);
                        break;
                }
            }
        }

        // camelCase/digits split into lowercase words ("RotorL" -> rotor, l).
        private static HashSet<string> Split(string s)
        {
            // "RotorL" becomes "rotor l". Non-letters split words, so "Arm2" gives "arm".
            var words = new HashSet<string>(System.Text.RegularExpressions.Regex.Split(
                System.Text.RegularExpressions.Regex.Replace(s, "([a-z0-9])([A-Z])", "$1 $2").ToLowerInvariant(), "[^a-z]+"));
            return words;
        }
    }
}
