/*
 * Procedurally animates either a humanoid or a dog rig. Each frame it writes Euler-angle targets
 * for named joints and eases every found joint toward its target, relative to the joint's rest
 * rotation. Setup, run from Awake, finds those joints under the visual root. It also decides
 * whether the root may be moved and records how far the lowest foot sits above the visual's
 * parent. LateUpdate advances a gait phase from Speed. It then lets HumanPose (plus SwimPose while
 * SwimBlend is set) or DogPose fill the shared target dictionary and a root offset and tilt, and
 * smooths everything in. For planted human poses it finally slides the visual vertically to keep
 * the feet at their recorded height.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AlienGame.AI
{
    public class CharacterAnimator : MonoBehaviour
    {
        /// <summary>
        /// Selects the dog joint list, DogPose and the dog tempo, and disables foot grounding;
        /// Setup reads it, so changing it later needs Setup to run again.
        /// </summary>
        public bool isDog;
        public Transform visualRoot;
        /// <summary>
        /// Captured in Setup as the neutral transform of the visual; the smoothed offset and tilt
        /// are always applied on top of these, never accumulated.
        /// </summary>
        Vector3 visualRestPos;
        Quaternion visualRestRot;

        public CharPose Pose { get; set; }
        public bool AimRight { get; set; }
        /// <summary>
        /// Added to Head and Torso pitch by the look overlay, and tilts the raised right arm when
        /// AimRight is set.
        /// </summary>
        public float LookPitch { get; set; } // degrees
        public float LookYaw { get; set; }
        public float Speed { get; set; }
        public float SwimBlend { get; set; } // 0..1

        /// <summary>
        /// Humans scale their tempo by walkCycleSpeed / 1.6, so the default leaves the human
        /// formula unchanged; dogs multiply by it directly.
        /// </summary>
        public float walkCycleSpeed = 1.6f; // cycles/sec at full speed
        /// <summary>
        /// Humans scale thigh swing by strideAngle / 32; dogs use strideAngle * 1.1 * moving as the
        /// leg swing amplitude.
        /// </summary>
        public float strideAngle = 32f;

        /// <summary>
        /// Holds only the names actually found under visualRoot, so targets set for absent joints
        /// are simply never applied.
        /// </summary>
        readonly Dictionary<string, Joint> joints = new Dictionary<string, Joint>();
        static readonly string[] HumanJoints = { "Hips", "Torso", "Head", "ArmUpper_L", "ArmUpper_R", "ArmLower_L", "ArmLower_R", "LegUpper_L", "LegUpper_R", "LegLower_L", "LegLower_R" };
        static readonly string[] DogJoints = { "Body", "Head", "Tail", "Leg_FL", "Leg_FR", "Leg_BL", "Leg_BR", "Ear_L", "Ear_R" };

        /// <summary>
        /// rest is the local rotation captured at Setup; current is the smoothed Euler offset,
        /// applied as rest * Euler(current).
        /// </summary>
        class Joint { public Transform t; public Quaternion rest; public Vector3 current; }

        void Awake() { Setup(); }

        public void Setup()
        {
            joints.Clear();
            // Falls back to a child named "Visual", else to this transform itself.
            if (!visualRoot) visualRoot = transform.Find("Visual") ?? transform;
            visualRestPos = visualRoot.localPosition;
            visualRestRot = visualRoot.localRotation;
            // Joints not present in the hierarchy are skipped without error.
            foreach (var n in isDog ? DogJoints : HumanJoints)
            {
                var t = FindDeep(visualRoot, n);
                if (t) joints[n] = new Joint { t = t, rest = t.localRotation };
            }
            // NPC/Player put their own Y motion on the visual (posture bob, stagger) around the
            // ground ref; the animator only offsets when it owns the actor root.
            canOffset = visualRoot != transform || (visualRoot.parent && !GetComponent<NPCBrain>() && !GetComponent<UnityEngine.AI.NavMeshAgent>() && !GetComponent<CharacterController>());
            // Feet ground lock: remember the resting relationship so steps never float/sink.
            CollectFeet();
            // FeetMinY yields infinity when no usable foot renderer exists; grounding also needs a
            // parent to measure against. Either failure leaves hasRestFoot false.
            float rest = FeetMinY();
            hasRestFoot = !float.IsInfinity(rest) && GroundRef;
            if (hasRestFoot) restFootOffset = rest - GroundRef.position.y;
        }
        /// <summary>
        /// Parent of the visual root, or null when it has none; foot heights are stored and
        /// corrected relative to its Y.
        /// </summary>
        Transform GroundRef => visualRoot && visualRoot.parent ? visualRoot.parent : null;
        float restFootOffset;
        bool hasRestFoot;
        float feetRefreshAt;

        readonly List<Renderer> feet = new List<Renderer>();
        /// <summary>
        /// Gathers renderers under both lower legs, inactive ones included, leaving out particle
        /// and line renderers; it stays empty for dogs.
        /// </summary>
        void CollectFeet()
        {
            feet.Clear();
            if (isDog) return; // dogs keep the root pass
            foreach (var n in new[] { "LegLower_L", "LegLower_R" })
                if (joints.TryGetValue(n, out var j))
                    foreach (var r in j.t.GetComponentsInChildren<Renderer>(true))
                        if (!(r is ParticleSystemRenderer) && !(r is LineRenderer)) feet.Add(r);
        }
        /// <summary>
        /// Lowest world-space bounds bottom among foot renderers that are enabled and active;
        /// positive infinity if there are none.
        /// </summary>
        float FeetMinY()
        {
            float m = float.PositiveInfinity;
            foreach (var r in feet)
                if (r && r.enabled && r.gameObject.activeInHierarchy) m = Mathf.Min(m, r.bounds.min.y);
            return m;
        }
        /// <summary>
        /// Poses in which the feet should stay planted. Every other value, including Sit, Drive,
        /// Sleep, Stunned, Carried and GetUp, returns false, and foot grounding is skipped for it.
        /// </summary>
        static bool StandsOnFeet(CharPose p)
        {
            switch (p)
            {
                case CharPose.Idle: case CharPose.Crouch: case CharPose.Cower: case CharPose.LookAround:
                case CharPose.Phone: case CharPose.Push: case CharPose.Cook: case CharPose.Hypnotized:
                case CharPose.Panic: case CharPose.Dance: return true;
                default: return false;
            }
        }

        /// <summary>
        /// Depth-first search that checks a node before its children. It matches the exact name or
        /// the name followed by a dot suffix, such as "Head.001", and returns the first hit.
        /// </summary>
        static Transform FindDeep(Transform t, string name)
        {
            if (t.name == name || t.name.StartsWith(name + ".")) return t;
            foreach (Transform c in t) { var r = FindDeep(c, name); if (r) return r; }
            return null;
        }

        /// <summary>
        /// Per-frame joint targets in degrees, cleared at the start of each LateUpdate; a joint
        /// with no entry eases back toward its rest rotation.
        /// </summary>
        readonly Dictionary<string, Vector3> target = new Dictionary<string, Vector3>();
        /// <summary>
        /// Gait angle in radians, accumulated without wrapping; it only feeds Sin and Cos.
        /// </summary>
        float phase;
        /// <summary>
        /// Seconds since Pose last changed; drives the 1.5 s GetUp rise.
        /// </summary>
        float poseTime;
        CharPose lastPose;
        /// <summary>
        /// Smoothed root offset (scaled by localScale.y when applied) and root Euler tilt.
        /// </summary>
        Vector3 visualOffset, visualEuler;

        /// <summary>
        /// Overwrites any earlier target for the joint, so later calls in a frame win; the pose
        /// switches rely on this to replace gait values.
        /// </summary>
        void Set(string joint, float x, float y = 0f, float z = 0f) { target[joint] = new Vector3(x, y, z); }

        void LateUpdate()
        {
            float dt = Time.deltaTime;
            if (Pose != lastPose) { poseTime = 0f; lastPose = Pose; }
            poseTime += dt;
            target.Clear();

            var offTarget = Vector3.zero;
            var eulTarget = Vector3.zero;

            // moving reaches 1 at Speed 1.2; run stays 0 until Speed 2.5 and reaches 1 at 5. Speed
            // 3.75 gives moving 1 and run 0.5.
            float moving = Mathf.Clamp01(Speed / 1.2f);
            float run = Mathf.Clamp01((Speed - 2.5f) / 2.5f);

            // Gait tempo rises with speed instead of only stretching the stride.
            phase += dt * (isDog ? Speed * walkCycleSpeed * 2.2f * Mathf.PI : Mathf.Min(0.5f + Speed * 0.45f, 1.65f) * (walkCycleSpeed / 1.6f) * 2f * Mathf.PI * (Speed > 0.05f ? 1f : 0f));
            float s = Mathf.Sin(phase), c = Mathf.Cos(phase);
            float t = Time.time;

            if (isDog)
                DogPose(s, c, t, moving, ref offTarget, ref eulTarget);
            else
            {
                HumanPose(s, c, t, moving, run, ref offTarget, ref eulTarget);
                // Swimming applies only to humans and must follow HumanPose, since it blends over
                // the targets and root values that HumanPose left.
                if (SwimBlend > 0.01f) SwimPose(t, ref offTarget, ref eulTarget);
            }

            // Smooth into joints
            float k = 1f - Mathf.Exp(-dt * 12f);
            // Uses k = 1 − exp(−12·dt), a frame-rate independent ease: at 60 fps about 18% of the
            // remaining gap is closed each frame.
            foreach (var kv in joints)
            {
                // A missing target comes back as zero, which eases the joint back to rest.
                target.TryGetValue(kv.Key, out var tv);
                bool left = kv.Key.EndsWith("_L");
                bool right = kv.Key.EndsWith("_R");
                // Roll (z) is negated for every joint whose name ends in _L or _R before
                // smoothing, so pose code gives side joints their roll before this flip.
                if (left || right) tv.z = -tv.z;
                kv.Value.current = Vector3.Lerp(kv.Value.current, tv, k);
                // Rotation is always rebuilt from the rest rotation, so errors never build up
                // across frames.
                kv.Value.t.localRotation = kv.Value.rest * Quaternion.Euler(kv.Value.current);
            }

            // The root eases more slowly (rate 8) than the joints. Smoothing continues even when
            // the root may not be moved, so the values stay current.
            float k2 = 1f - Mathf.Exp(-dt * 8f);
            visualOffset = Vector3.Lerp(visualOffset, offTarget, k2);
            visualEuler = Vector3.Lerp(visualEuler, eulTarget, k2);
            // Without root ownership, nothing on the root is touched and foot grounding is
            // skipped.
            if (!canOffset) return;
            // Multiplying by localScale.y keeps offsets that are sized for a unit-scale model in
            // proportion when the visual is scaled.
            visualRoot.localPosition = visualRestPos + visualOffset * visualRoot.localScale.y;
            visualRoot.localRotation = visualRestRot * Quaternion.Euler(visualEuler);

            // Ground the feet: slide the visual so the lowest foot meets the terrain (gait, bob,
            // slopes) — skipped while deliberately seated or following a swim task (which adds its
            // own orientation/depth). Mesh is unskinned, so bounds follow the bones (refreshed every 2s).
            if (!isDog && hasRestFoot && StandsOnFeet(Pose) && SwimBlend < 0.05f)
            {
                // Re-collects the foot renderers every 2 s, so renderers added or toggled under
                // the legs are picked up.
                if (Time.time > feetRefreshAt) { feetRefreshAt = Time.time + 2f; CollectFeet(); }
                float fy = FeetMinY();
                if (!float.IsInfinity(fy))
                {
                    // err is the rest foot height (parent Y + restFootOffset) minus the current
                    // lowest foot. With parent at 0, offset 0.02 and the foot at 0.07, err is
                    // −0.05 and the visual drops 0.05 m. Gaps of 1.5 or more are ignored, and the
                    // shift is applied in world space after this frame's local offset.
                    float err = GroundRef.position.y + restFootOffset - fy;
                    if (Mathf.Abs(err) < 1.5f) visualRoot.position += Vector3.up * err;
                }
            }
        }

        // Buoyant paddling: horizontal breaststroke arms, flutter legs, body near-prone and
        // drifting forward with swells; blends over the current pose (which supplies the Y offset).
        bool canOffset;
        /// <summary>
        /// The nested helper lerps each joint's existing target toward the swim target by the
        /// clamped blend b, starting from zero where no target exists. The root tilt and offset are
        /// lerped the same way, toward 72° of pitch and a raised, slightly backward offset.
        /// </summary>
        void SwimPose(float t, ref Vector3 off, ref Vector3 eul)
        {
            float b = Mathf.Clamp01(SwimBlend);
            float stroke = Mathf.Sin(t * 7f), glide = Mathf.Sin(t * 2.4f);
            void n(string j, float x, float y = 0f, float z = 0f) { target.TryGetValue(j, out var cur); target[j] = Vector3.Lerp(cur, new Vector3(x, y, z), b); }
            // legs: flutter kick
            n("LegUpper_L", stroke * 22f); n("LegUpper_R", -stroke * 22f);
            // Each knee keeps 18° of bend and adds up to 20° only during its own half of the kick.
            n("LegLower_L", 18f + Mathf.Max(0, stroke) * 20f); n("LegLower_R", 18f + Mathf.Max(0, -stroke) * 20f);
            // arms: breaststroke sweep off to the sides
            n("ArmUpper_L", -120f + glide * 35f, 0f, 25f + glide * 20f); n("ArmUpper_R", -120f + glide * 35f, 0f, -25f - glide * 20f);
            n("ArmLower_L", -25f); n("ArmLower_R", -25f);
            n("Torso", 0f); n("Hips", 0f, 0f, stroke * 3f); n("Head", -55f);
            eul = Vector3.Lerp(eul, new Vector3(72f, 0f, Mathf.Sin(t * 1.2f) * 4f), b);            // toes-down-ish float
            off = Vector3.Lerp(off, new Vector3(0f, 0.95f, -0.2f), b);                             // held up above bob
        }

        // Human biped: arms counter-swing opposite, legs always opposite.
        void HumanPose(float s, float c, float t, float moving, float run, ref Vector3 off, ref Vector3 eul)
        {
            // Thighs — contralateral, knees lead the swing
            float thigh = Mathf.Lerp(26f, 42f, run) * moving * (strideAngle / 32f);
            // The two thighs swing in opposite phase, and running pitches both back by up to 8°.
            // At walk (moving 1, run 0) the swing is ±26°.
            Set("LegUpper_L", s * thigh - run * 8f);
            Set("LegUpper_R", -s * thigh - run * 8f);
            // Each knee bends only on the half cycle where its cosine term is positive, peaking at
            // knee + kneeMin: 60° at walk and 121° at full run.
            float knee = Mathf.Lerp(55f, 105f, run), kneeMin = Mathf.Lerp(5f, 16f, run);
            Set("LegLower_L", (Mathf.Max(0f, -c) * knee + kneeMin) * moving);
            Set("LegLower_R", (Mathf.Max(0f, c) * knee + kneeMin) * moving);
            // Arms counter-swing
            float arm = Mathf.Lerp(16f, 36f, run) * moving;
            float elbow = Mathf.Lerp(14f, 88f, run);
            Set("ArmUpper_L", -s * arm - run * 6f, 0f, 5f + moving * 2f);
            Set("ArmUpper_R", s * arm - run * 6f, 0f, -5f - moving * 2f);
            Set("ArmLower_L", -6f - (elbow + Mathf.Max(0f, -s) * 12f) * moving);
            Set("ArmLower_R", -6f - (elbow + Mathf.Max(0f, s) * 12f) * moving);
            // Trunk: contralateral counter-twist (pelvis leads the swing side), load lean forward
            Set("Hips", 0f, -s * Mathf.Lerp(5f, 8f, run) * moving, c * 2.5f * moving);
            // The forward lean grows from 2.5° to 11° with run; the head pitches back by 70% of
            // it. The root bob set below spans −0.027 to +0.018 at walk.
            float lean = Mathf.Lerp(2.5f, 11f, run) * moving;
            Set("Torso", lean, s * Mathf.Lerp(4f, 7f, run) * moving, -c * 1.5f * moving);
            // Idle head sway fades in as moving falls, so a standing character slowly glances side
            // to side.
            Set("Head", -lean * 0.7f + Mathf.Sin(t * 1.3f) * 1.5f, -s * 2f * moving + Mathf.Sin(t * 0.7f) * 4f * (1f - moving));
            // Vertical bob
            off = new Vector3(0f, (Mathf.Abs(c) - 0.6f) * Mathf.Lerp(0.045f, 0.1f, run) * moving, 0f);

            // Idle breathing + sway
            if (moving < 0.1f)
            {
                // Below moving 0.1 this idle set replaces the torso, hips and arm targets; the
                // legs keep their gait values, which are near zero there.
                Set("Torso", Mathf.Sin(t * 2f) * 1.5f, 0f, Mathf.Sin(t * 0.6f) * 1.5f);
                Set("Hips", 0f, 0f, Mathf.Sin(t * 0.6f) * 2.5f);
                Set("ArmUpper_L", Mathf.Sin(t * 0.9f) * 2f, 0f, 6f); Set("ArmUpper_R", -Mathf.Sin(t * 0.9f) * 2f, 0f, -6f);
                Set("ArmLower_L", -14f); Set("ArmLower_R", -14f);
            }

            // Runs after the gait and idle targets, so each case overrides only the joints it
            // sets. Cases that assign off replace the walking bob.
            switch (Pose)
            {
                case CharPose.Sit: case CharPose.Watch: case CharPose.Nap:
                    Set("LegUpper_L", -90f); Set("LegUpper_R", -90f);
                    Set("LegLower_L", 90f); Set("LegLower_R", 90f);
                    Set("ArmUpper_L", -20f, 0, 10f); Set("ArmUpper_R", -20f, 0, -10f);
                    Set("ArmLower_L", -50f); Set("ArmLower_R", -50f);
                    Set("Torso", -8f);
                    if (Pose == CharPose.Watch) { Set("ArmLower_R", -70f + Mathf.Sin(t * 0.5f) * 5f); }
                    if (Pose == CharPose.Nap)
                    {
                        Set("Head", 25f + Mathf.Sin(t * 0.9f) * 6f, 0f, 18f);
                        Set("Torso", -14f + Mathf.Sin(t * 0.9f) * 2f);
                        Set("ArmLower_L", -20f); Set("ArmLower_R", -20f);
                    }
                    // Lowers the root 0.42 for seating. Sit, Watch and Nap are not foot-planted
                    // poses, so grounding does not undo this.
                    off = new Vector3(0f, -0.42f, 0f);
                    break;

                case CharPose.Drive:
                    Set("LegUpper_L", -78f); Set("LegUpper_R", -78f);
                    Set("LegLower_L", 62f); Set("LegLower_R", 62f);
                    Set("ArmUpper_L", -62f + Mathf.Sin(t * 3f) * 8f, 0, 12f); Set("ArmUpper_R", -62f - Mathf.Sin(t * 3f) * 8f, 0, -12f);
                    Set("ArmLower_L", -38f); Set("ArmLower_R", -38f);
                    Set("Torso", 4f, Mathf.Sin(t * 1.5f) * 6f);
                    Set("Head", -4f, Mathf.Sin(t * 0.8f) * 10f);
                    off = new Vector3(0f, 0.1f + Mathf.Abs(Mathf.Sin(t * 9f)) * 0.025f * moving, 0f);
                    break;

                case CharPose.GetUp:
                {
                    // Stand up over ~1.5s with a little wobble.
                    float prog = Mathf.Clamp01(poseTime / 1.5f);
                    // a stays 1 for the first 35% (0.525 s) and then smooth-steps to 0 at 1.5 s.
                    // At poseTime 0.9, prog is 0.6, the inverse lerp gives 0.385, and a ≈ 0.67.
                    float a = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.35f, 1f, prog));
                    Set("LegUpper_L", -95f * a); Set("LegUpper_R", -60f * a);
                    Set("LegLower_L", 120f * a); Set("LegLower_R", 95f * a);
                    Set("Torso", 55f * a + Mathf.Sin(poseTime * 9f) * 3f * a);
                    Set("Head", -25f * a + 10f * (1f - a) * Mathf.Sin(poseTime * 4f));
                    Set("ArmUpper_L", -70f * a, 0, 10f); Set("ArmUpper_R", -70f * a, 0, -10f);
                    Set("ArmLower_L", -10f * a); Set("ArmLower_R", -10f * a);
                    off = new Vector3(0f, -0.50f * a, 0f);
                }
                break;

                case CharPose.Sleep:
                    // Pitches the whole root −90° and shifts it so the body lies on its back.
                    eul = new Vector3(-90f, 0, 0);
                    off = new Vector3(0f, 0.25f, 0.9f);
                    Set("ArmUpper_L", 0, 0, 20f); Set("ArmUpper_R", 0, 0, -20f);
                    Set("Torso", Mathf.Sin(t * 1.2f) * 2f);
                    break;

                // Cower is a planted pose, so foot grounding still runs after this −0.5 lowering
                // and re-levels the feet.
                case CharPose.Cower:
                    Set("LegUpper_L", -100f); Set("LegUpper_R", -100f);
                    Set("LegLower_L", 130f); Set("LegLower_R", 130f);
                    Set("Torso", 35f);
                    Set("ArmUpper_L", -150f, 0, 30f); Set("ArmUpper_R", -150f, 0, -30f);
                    Set("ArmLower_L", -100f); Set("ArmLower_R", -100f);
                    Set("Head", 20f, Mathf.Sin(t * 25f) * 3f);
                    off = new Vector3(Mathf.Sin(t * 40f) * 0.01f, -0.5f, 0f);
                    break;

                case CharPose.Stunned:
                    // Lies the root on its back like Sleep, but shifted the opposite way along z,
                    // with limbs splayed.
                    eul = new Vector3(-88f, 0, 0);
                    off = new Vector3(0f, 0.22f, -0.85f);
                    Set("ArmUpper_L", -10f, 0, 70f); Set("ArmUpper_R", -10f, 0, -70f);
                    Set("ArmLower_L", -20f); Set("ArmLower_R", -20f);
                    Set("LegUpper_L", 0, 0, 12f); Set("LegUpper_R", 0, 0, -12f);
                    Set("LegLower_L", 0); Set("LegLower_R", 0);
                    Set("Head", 0, Mathf.Sin(t * 2f) * 15f);
                    break;

                case CharPose.Hypnotized:
                    Set("ArmUpper_L", -85f, 0, 5f); Set("ArmUpper_R", -85f, 0, -5f);
                    Set("ArmLower_L", 0); Set("ArmLower_R", 0);
                    Set("Head", 10f, 0, Mathf.Sin(t * 2f) * 12f);
                    Set("Torso", 0, 0, Mathf.Sin(t * 2f) * 4f);
                    break;

                case CharPose.Carried:
                    Set("ArmUpper_L", -160f + Mathf.Sin(t * 14f) * 30f, 0, 30f);
                    Set("ArmUpper_R", -160f + Mathf.Sin(t * 14f + 2f) * 30f, 0, -30f);
                    Set("LegUpper_L", Mathf.Sin(t * 12f) * 40f);
                    Set("LegUpper_R", -Mathf.Sin(t * 12f) * 40f);
                    Set("LegLower_L", 40f); Set("LegLower_R", 40f);
                    Set("Head", -20f, Mathf.Sin(t * 6f) * 30f);
                    eul = new Vector3(Mathf.Sin(t * 3f) * 15f, 0, Mathf.Sin(t * 2.3f) * 20f);
                    break;

                case CharPose.Phone:
                    Set("ArmUpper_R", -40f, 0, -60f); Set("ArmLower_R", -140f);
                    Set("Head", 0, 0, -12f);
                    Set("ArmUpper_L", 0, 0, 10f + Mathf.Sin(t * 6f) * 15f);
                    break;

                case CharPose.Push:
                    Set("ArmUpper_L", -70f, 0, 10f); Set("ArmUpper_R", -70f, 0, -10f);
                    Set("ArmLower_L", -20f); Set("ArmLower_R", -20f);
                    Set("Torso", 15f);
                    break;

                case CharPose.Cook:
                    Set("ArmUpper_R", -50f, 0, -10f); Set("ArmLower_R", -60f + Mathf.Sin(t * 8f) * 25f);
                    Set("ArmUpper_L", -40f, 0, 10f); Set("ArmLower_L", -60f);
                    Set("Torso", 10f);
                    break;

                case CharPose.Crouch:
                {
                    float f = Mathf.Clamp01(moving * 1.5f);
                    float t2 = 18f * f;
                    Set("LegUpper_L", -68f + s * t2, 0, 4f);
                    Set("LegUpper_R", -68f - s * t2, 0, 4f);
                    Set("LegLower_L", 108f + Mathf.Max(0, -c) * 22f * f);
                    Set("LegLower_R", 108f + Mathf.Max(0, c) * 22f * f);
                    Set("Hips", 0, -s * 4f * f, c * 3f * f);
                    Set("Torso", 24f + Mathf.Sin(t * 1.6f) * 1.2f, s * 5f * f, -c * 2f * f);
                    Set("ArmUpper_L", -34f - s * 8f * f, 0, 14f); Set("ArmUpper_R", -34f + s * 8f * f, 0, -14f);
                    Set("ArmLower_L", -38f); Set("ArmLower_R", -38f);
                    Set("Head", -20f, Mathf.Sin(t * 0.9f) * 14f * (1f - f));
                    off = Vector3.zero;
                }
                break;

                case CharPose.LookAround:
                    Set("Head", 0, Mathf.Sin(t * 1.8f) * 60f);
                    Set("Torso", 0, Mathf.Sin(t * 1.8f - 0.5f) * 15f);
                    Set("ArmUpper_L", 0, 0, 25f); Set("ArmUpper_R", 0, 0, -25f);
                    Set("ArmLower_L", -100f); Set("ArmLower_R", -100f);
                    break;

                case CharPose.Dance:
                {
                    float wave = Mathf.Sin(t * 8f);
                    Set("Hips", 0, wave * 18f, wave * 6f);
                    Set("Torso", -6f, -wave * 12f, -wave * 4f);
                    Set("LegUpper_L", -18f - Mathf.Max(0, wave) * 25f, 0, 10f);
                    Set("LegUpper_R", -18f - Mathf.Max(0, -wave) * 25f, 0, -10f);
                    Set("LegLower_L", 30f + Mathf.Max(0, wave) * 35f);
                    Set("LegLower_R", 30f + Mathf.Max(0, -wave) * 35f);
                    // True during the first 2 s of every 4 s, which switches the right arm between
                    // the raised and the low pattern.
                    bool wave2 = Mathf.Repeat(t, 4f) < 2f; // alternate arm up-wave / down-weave
                    Set("ArmUpper_R", wave2 ? -160f : -60f + wave * 15f, 0, wave2 ? -25 : -15);
                    Set("ArmLower_R", wave2 ? -5 : -90);
                    Set("ArmUpper_L", -50f, 0, 20f);
                    Set("ArmLower_L", -80f + Mathf.Sin(t * 16f) * 25f);
                    Set("Head", -8f, wave * 10f, -wave * 6f);
                    off = new Vector3(0f, -0.06f - Mathf.Abs(wave) * 0.04f, 0f);
                }
                break;

                case CharPose.Panic:
                    Set("ArmUpper_L", -170f + Mathf.Sin(t * 20f) * 20f, 0, 20f);
                    Set("ArmUpper_R", -170f + Mathf.Sin(t * 20f + 1f) * 20f, 0, -20f);
                    Set("ArmLower_L", -20f); Set("ArmLower_R", -20f);
                    Set("Head", -10f, Mathf.Sin(t * 10f) * 10f);
                    break;
            }

            // Look-at overlay: yaw onto chest/head (only when not sleeping/stunned/carried)
            if ((LookPitch != 0 || LookYaw != 0) && Pose != CharPose.Stunned && Pose != CharPose.Carried && Pose != CharPose.Sleep)
            {
                // Adds the look on top of whatever the pose set. Head takes 75% of the pitch and
                // 70% of the yaw and Torso the rest, so together they cover the full look angles.
                target.TryGetValue("Head", out var h0); target.TryGetValue("Torso", out var b0);
                target["Head"] = h0 + new Vector3(LookPitch * 0.75f, LookYaw * 0.7f, 0);
                target["Torso"] = b0 + new Vector3(LookPitch * 0.25f, LookYaw * 0.3f, 0);
            }

            // Holding something in hand: raise the right arm forward, following the look pitch
            if (AimRight && Pose != CharPose.Sit && Pose != CharPose.Stunned && Pose != CharPose.Carried)
            {
                // Overrides the right arm after the look overlay; Sit, Stunned and Carried are
                // excluded.
                Set("ArmUpper_R", -82f + LookPitch * 0.6f + Mathf.Sin(t * 1.6f) * 1.5f, 6f, -4f);
                Set("ArmLower_R", -6f, 0, 0);
            }
        }

        void DogPose(float s, float c, float t, float moving, ref Vector3 off, ref Vector3 eul)
        {
            // Leg swing amplitude; diagonal leg pairs share a sign so they move together in a
            // trot.
            float a = strideAngle * moving * 1.1f;
            // Diagonal pairs trot together
            Set("Leg_FL", s * a); Set("Leg_BR", s * a);
            Set("Leg_FR", -s * a); Set("Leg_BL", -s * a);
            // Wagging stops for Bark and Panic and uses 18 rad/s instead of 10 while moving.
            float wag = Pose == CharPose.Bark || Pose == CharPose.Panic ? 0 : Mathf.Sin(t * (moving > 0.1f ? 18f : 10f)) * 35f;
            Set("Tail", -30f, wag, 0);
            Set("Head", Mathf.Sin(t * 1.1f) * 4f, Mathf.Sin(t * 0.6f) * 12f, 0);
            Set("Body", 0, 0, s * 3f * moving);
            // The bob rises twice per gait cycle, up to 0.03 at full movement.
            off = new Vector3(0f, Mathf.Abs(s) * 0.03f * moving, 0f);

            // As with humans, these cases override the trot targets set above.
            switch (Pose)
            {
                case CharPose.Sit: case CharPose.Watch:
                    Set("Body", -25f); Set("Leg_BL", -60f); Set("Leg_BR", -60f); Set("Leg_FL", 25f); Set("Leg_FR", 25f);
                    off = new Vector3(0f, -0.06f, 0f);
                    break;
                case CharPose.GetUp:
                {
                    float prog = Mathf.Clamp01(poseTime / 1.5f);
                    // Same timing as the human GetUp: held sitting for 0.525 s, then easing up
                    // until 1.5 s.
                    float rise = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.35f, 1f, prog));
                    Set("Leg_BL", -60f * rise); Set("Leg_BR", -60f * rise);
                    Set("Leg_FL", 25f * rise); Set("Leg_FR", 25f * rise);
                    Set("Body", -25f * rise + Mathf.Sin(poseTime * 9f) * 3f * rise);
                    Set("Head", -25f * rise + 10f * (1f - rise) * Mathf.Sin(poseTime * 4f));
                    off = new Vector3(0f, -0.06f * rise, 0f);
                    break;
                }
                case CharPose.Sleep:
                    eul = new Vector3(0, 0, 80f); off = new Vector3(0f, -0.12f, 0f);
                    Set("Tail", -10);
                    break;
                case CharPose.Bark:
                {
                    // Bark pulse: the absolute sine repeats every π/9 s, about 0.35 s.
                    float b = Mathf.Abs(Mathf.Sin(t * 9f));
                    Set("Head", -20f * b); Set("Body", -5f * b);
                    Set("Leg_FL", -10f); Set("Leg_FR", -10f);
                    Set("Ear_L", -30f * b); Set("Ear_R", -30f * b);
                    Set("Tail", -60f);
                }
                break;
                case CharPose.Stunned:
                    // Rolls the root 175° onto its back and raises it 0.38 so it does not sink
                    // into the ground.
                    eul = new Vector3(0f, 0f, 175f); off = new Vector3(0f, 0.38f, 0f);
                    Set("Leg_FL", -20); Set("Leg_FR", 20); Set("Leg_BL", -20); Set("Leg_BR", 20);
                    break;
                case CharPose.Carried: case CharPose.Panic:
                    // Carried and Panic share frantic paddling, each leg offset one radian in
                    // phase from the last.
                    Set("Leg_FL", Mathf.Sin(t * 20f) * 50f); Set("Leg_FR", Mathf.Sin(t * 20f + 1f) * 50f);
                    Set("Leg_BL", Mathf.Sin(t * 20f + 2f) * 50f); Set("Leg_BR", Mathf.Sin(t * 20f + 3f) * 50f);
                    eul = new Vector3(Mathf.Sin(t * 4) * 15f, 0, Mathf.Sin(t * 3) * 20f);
                    break;
                case CharPose.Hypnotized:
                    Set("Head", 0, 0, Mathf.Sin(t * 2f) * 20f);
                    Set("Tail", -10, Mathf.Sin(t * 2f) * 10f);
                    break;
                case CharPose.LookAround:
                    Set("Head", -10f, Mathf.Sin(t * 2.5f) * 50f);
                    Set("Ear_L", -20f); Set("Ear_R", -20f);
                    break;
            }
        }
    }
}
