/*
 * Drives procedural poses for a segmented character rig every frame. Setup maps each expected
 * joint name to a transform under the visual root and records its rest rotation. Awake runs Setup,
 * and a change to visualRoot or isDog takes effect only after Setup runs again. Each LateUpdate
 * clears the target table, advances the gait phase from Speed, and lets HumanPose or DogPose fill
 * targets through Set, where a later Set for the same joint replaces an earlier one. It then eases
 * every found joint and the visual root toward those targets, and joints given no target ease back
 * to rest.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AlienGame.AI
{
    /// <summary>
    /// Procedural character animator. Characters are built as segmented rigs
    /// (a hierarchy of named pivot joints). This class looks up the joints by
    /// name and drives walk / idle / sit / cower / special poses by rotating
    /// them and bobbing the body.
    ///
    /// Attach to a character root that has a "Visual" child, or set visualRoot.
    /// </summary>
    public class CharacterAnimator : MonoBehaviour
    {
        /// <summary>
        /// Read by Setup to choose the joint list, and each frame to choose the phase formula and
        /// the pose routine.
        /// </summary>
        public bool isDog;
        /// <summary>
        /// The human branch divides this by 1.6, so the default gives a factor of exactly 1 there;
        /// the dog branch uses it raw.
        /// </summary>
        public float walkCycleSpeed = 1.6f;     // walk cycle rate multiplier
        /// <summary>
        /// HumanPose divides this by 32, so the default leaves its 26 to 42 degree swing unchanged;
        /// DogPose uses it directly, times 1.1.
        /// </summary>
        public float strideAngle = 32f;         // leg swing amplitude (degrees)
        /// <summary>
        /// If this is left unset, Setup uses a child named Visual or else this transform; in the
        /// latter case LateUpdate poses joints but never moves or turns the root.
        /// </summary>
        public Transform visualRoot;

        /// <summary>
        /// Names that Setup looks for; any ending in _L or _R has its z rotation negated in
        /// LateUpdate.
        /// </summary>
        private static readonly string[] HumanJoints =
        {
            "Hips", "Torso", "Head",
            "ArmUpper_L", "ArmUpper_R", "ArmLower_L", "ArmLower_R",
            "LegUpper_L", "LegUpper_R", "LegLower_L", "LegLower_R",
        };
        /// <summary>
        /// Ear_L and Ear_R are only given targets by the Bark and LookAround cases of DogPose.
        /// </summary>
        private static readonly string[] DogJoints =
        {
            "Body", "Head", "Tail", "Leg_FL", "Leg_FR", "Leg_BL", "Leg_BR", "Ear_L", "Ear_R",
        };

        /// <summary>
        /// Per-joint state that persists between frames; only the target table is rebuilt each
        /// frame.
        /// </summary>
        private class Joint
        {
            public Transform t;
            /// <summary>
            /// Captured at Setup; every frame's rotation is built on top of it, so a zero offset
            /// restores this pose exactly.
            /// </summary>
            public Quaternion rest;
            /// <summary>
            /// Smoothed Euler offset in degrees; it starts at zero, which is the rest pose.
            /// </summary>
            public Vector3 current;
        }

        /// <summary>
        /// Holds only the names that FindDeep actually found, so LateUpdate touches nothing that is
        /// absent from the rig.
        /// </summary>
        private readonly Dictionary<string, Joint> joints = new Dictionary<string, Joint>();
        /// <summary>
        /// Cleared at the start of every LateUpdate; a joint missing from it counts as a zero
        /// offset.
        /// </summary>
        private readonly Dictionary<string, Vector3> target = new Dictionary<string, Vector3>();
        /// <summary>
        /// Captured by Setup; the smoothed offset and Euler angles are applied relative to these.
        /// </summary>
        private Vector3 visualRestPos;
        private Quaternion visualRestRot;
        /// <summary>
        /// Smoothed versions of the off and eul values that the pose routines return through ref.
        /// </summary>
        private Vector3 visualOffset, visualEuler;
        /// <summary>
        /// phase accumulates in radians without wrapping. poseTime is the number of seconds since
        /// Pose last changed and drives the GetUp unroll.
        /// </summary>
        private float phase, poseTime;
        /// <summary>
        /// Compared with Pose each frame to detect a change; it starts at the enum's default value.
        /// </summary>
        private CharPose lastPose;

        public CharPose Pose { get; set; }
        public bool AimRight { get; set; }
        public float LookPitch { get; set; }
        public float LookYaw { get; set; }
        /// <summary>
        /// In HumanPose, walking blends in up to 1.2 and running blends in between 2.5 and 5. In
        /// both pose routines it also sets how fast the gait phase advances.
        /// </summary>
        public float Speed { get; set; }

        private void Awake()
        {
            // Runs before the first LateUpdate, so the joints are already mapped when posing
            // starts.
            Setup();
        }

        public void Setup()
        {
            // Clearing drops joints from the other list when Setup is called again after isDog
            // changes.
            joints.Clear();
            if (!visualRoot) visualRoot = transform.Find("Visual") ?? transform;
            visualRestPos = visualRoot.localPosition;
            visualRestRot = visualRoot.localRotation;
            string[] list = isDog ? DogJoints : HumanJoints;
            foreach (var n in list)
            {
                var t = FindDeep(visualRoot, n);
                // A joint that is not found is skipped without error; Set calls for it still write
                // targets but nothing applies them.
                if (t) joints[n] = new Joint { t = t, rest = t.localRotation };
            }
        }

        /// <summary>
        /// Depth-first search that checks the node itself before its children and returns the first
        /// match. A name matches exactly or with a dot suffix, so "Head.001" matches Head but
        /// "HeadTop" does not.
        /// </summary>
        private static Transform FindDeep(Transform t, string name)
        {
            if (t.name == name || t.name.StartsWith(name + ".")) return t;
            foreach (Transform c in t)
            {
                var f = FindDeep(c, name);
                if (f) return f;
            }
            return null;
        }

        /// <summary>
        /// Overwrites any earlier target for the joint this frame, which is how the pose switches
        /// override locomotion. The angles are Euler degrees, and y and z default to zero.
        /// </summary>
        private void Set(string joint, float x, float y = 0, float z = 0)
        {
            target[joint] = new Vector3(x, y, z);
        }

        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            // Resetting poseTime here makes the GetUp unroll start from zero each time that pose
            // is entered.
            if (Pose != lastPose)
            {
                poseTime = 0;
                lastPose = Pose;
            }
            poseTime += dt;

            // Nothing carries over between frames except the smoothed values in each Joint and in
            // visualOffset and visualEuler.
            target.Clear();
            Vector3 offTarget = Vector3.zero;
            Vector3 eulTarget = Vector3.zero;

            // Reaches 1 at Speed 1.2; for example, Speed 0.6 gives 0.5.
            float moving = Mathf.Clamp01(Speed / 1.2f);               // walking
            // Stays at 0 up to Speed 2.5 and reaches 1 at 5; for example, Speed 3.75 gives 0.5.
            float run = Mathf.Clamp01((Speed - 2.5f) / 2.5f);         // running
            // Humans advance the cycle at a capped rate that grows with speed and
            // stops when standing still; dogs advance it in proportion to speed.
            if (isDog)
            {
                // For example, Speed 1 with the default 1.6 advances 3.52π radians per second,
                // about 1.76 strides per second.
                phase += dt * Speed * walkCycleSpeed * 2.2f * Mathf.PI;
            }
            else
            {
                // Cycles per second: 0.5 at rest, 0.95 at Speed 1, and capped at 1.65 from Speed
                // of about 2.56 upward.
                float cyc = Mathf.Min(0.5f + Speed * 0.45f, 1.65f);
                // The final factor freezes the phase whenever Speed is at or below 0.05.
                phase += dt * cyc * (walkCycleSpeed / 1.6f) * 2f * Mathf.PI * (Speed > 0.05f ? 1f : 0f);
            }
            // The legs swing with s and bend their knees with c, so knee flexion runs a quarter
            // cycle apart from the swing.
            float s = Mathf.Sin(phase);
            float c = Mathf.Cos(phase);
            // Absolute game time, used for the idle and pose oscillations so they run even while
            // phase is frozen.
            float t = Time.time;

            if (isDog) DogPose(s, c, t, moving, ref offTarget, ref eulTarget);
            else HumanPose(s, c, t, moving, run, ref offTarget, ref eulTarget);

            // Frame-rate independent easing with a time constant of 1/12 second; at 60 fps this is
            // about 0.18, so each frame closes 18% of the remaining gap.
            float k = 1f - Mathf.Exp(-dt * 12f);
            foreach (var kv in joints)
            {
                // A missing key leaves cur at zero, so the joint drifts back to its rest rotation.
                target.TryGetValue(kv.Key, out Vector3 cur);
                // mirror lateral joints: the rig's L and R limbs are on opposite sides
                // of the body, so the same (roll/yaw) rotation swings them apart.
                string jn = kv.Key;
                // Only z is flipped; x and y values reach both sides unchanged.
                if (jn.EndsWith("_L") || jn.EndsWith("_R")) cur.z = -cur.z;
                var j = kv.Value;
                j.current = Vector3.Lerp(j.current, cur, k);
                // Post-multiplying applies the offset in the joint's own rest frame.
                j.t.localRotation = j.rest * Quaternion.Euler(j.current);
            }

            // Slower easing for the whole body, with a time constant of 1/8 second, or about 0.125
            // per frame at 60 fps.
            float k2 = 1f - Mathf.Exp(-dt * 8f);
            visualOffset = Vector3.Lerp(visualOffset, offTarget, k2);
            visualEuler = Vector3.Lerp(visualEuler, eulTarget, k2);
            // Skipped when the root is this transform, so the character's own object is never
            // moved or turned here.
            if (visualRoot != transform)
            {
                // Scaling by localScale.y keeps the offsets proportional; a scale of 2 turns the
                // sit drop of -0.42 into -0.84.
                visualRoot.localPosition = visualRestPos + visualOffset * visualRoot.localScale.y;
                visualRoot.localRotation = visualRestRot * Quaternion.Euler(visualEuler);
            }
        }

        /// <summary>
        /// Humanoid locomotion. Above walk speed the same joints get a longer
        /// stride, deeper knee bends, a deeper body bob, a forward lean that
        /// scales with speed, and more vigorous arm pumping.
        /// </summary>
        private void HumanPose(float s, float c, float t, float moving, float run, ref Vector3 off, ref Vector3 eul)
        {
            // At full walk with the default stride this is 26 degrees and at full run 42; the -run
            // * 8 terms below add a constant forward tilt to both thighs.
            float swing = Mathf.Lerp(26f, 42f, run) * moving * (strideAngle / 32f);
            Set("LegUpper_L", s * swing - run * 8f, 0f, 0f);
            Set("LegUpper_R", -s * swing - run * 8f, 0f, 0f);

            // knee tucks into a real bend during the forward swing (c<0 → L bends)
            float kneeMax = Mathf.Lerp(55f, 105f, run);
            float kneeBase = Mathf.Lerp(5f, 16f, run);
            // Only one knee bends at a time. At walk with c = -1, the left knee gets 55 + 5 = 60
            // degrees and the right knee only the 5-degree base.
            Set("LegLower_L", (Mathf.Max(0f, -c) * kneeMax + kneeBase) * moving, 0f, 0f);
            Set("LegLower_R", (Mathf.Max(0f, c) * kneeMax + kneeBase) * moving, 0f, 0f);

            // arms pump harder with speed; elbows bend more
            float armSwing = Mathf.Lerp(16f, 36f, run) * moving;
            float armBend = Mathf.Lerp(14f, 88f, run);
            // Each upper arm takes the opposite sign of s from the leg on its side, so arms
            // counter-swing the legs.
            Set("ArmUpper_L", -s * armSwing - run * 6f, 0f, 5f + moving * 2f);
            Set("ArmUpper_R", s * armSwing - run * 6f, 0f, -5f - moving * 2f);
            // At full run with s = -1 the left elbow reaches -6 - (88 + 12) = -106 degrees; the -6
            // holds even at rest.
            Set("ArmLower_L", -6f - (armBend + Mathf.Max(0f, -s) * 12f) * moving, 0f, 0f);
            Set("ArmLower_R", -6f - (armBend + Mathf.Max(0f, s) * 12f) * moving, 0f, 0f);

            // hips angle toward the supporting leg as the opposite leg passes,
            // like relaxing so the swinging leg doesn't drag the pelvis
            Set("Hips", 0f, -s * Mathf.Lerp(5f, 8f, run) * moving, c * 2.5f * moving);

            // forward running lean, strongest at the run cap
            float lean = Mathf.Lerp(2.5f, 11f, run) * moving;
            // The torso yaws with s, opposite in sign to the hips' yaw, giving a counter-twist.
            Set("Torso", lean, s * Mathf.Lerp(4f, 7f, run) * moving, -c * 1.5f * moving);
            // head held roughly level, with a slight counter-lean and a slow look-around when idle
            Set("Head", -lean * 0.7f + Mathf.Sin(t * 1.3f) * 1.5f, -s * 2f * moving + Mathf.Sin(t * 0.7f) * 4f * (1f - moving), 0f);

            // body bob, deeper when running
            off = new Vector3(0, (Mathf.Abs(c) - 0.6f) * Mathf.Lerp(0.045f, 0.1f, run) * moving, 0);

            // idle fidget glances / breathing
            if (moving < 0.1f)
            {
                // This block applies below Speed 0.12 and replaces the torso, hips and arm targets
                // set above; the legs and head keep their locomotion values.
                Set("Torso", Mathf.Sin(t * 2f) * 1.5f, 0, Mathf.Sin(t * 0.6f) * 1.5f);
                Set("Hips", 0, 0, Mathf.Sin(t * 0.6f) * 2.5f);
                Set("ArmUpper_L", Mathf.Sin(t * 0.9f) * 2f, 0, 6f);
                Set("ArmUpper_R", -Mathf.Sin(t * 0.9f) * 2f, 0, -6f);
                Set("ArmLower_L", -14f, 0, 0);
                Set("ArmLower_R", -14f, 0, 0);
            }

            // Runs after locomotion, so each case overrides only the joints it sets; any joint it
            // leaves alone keeps its walk or idle target, and a pose with no case here simply
            // walks.
            switch (Pose)
            {
                case CharPose.Sit:
                case CharPose.Watch:
                case CharPose.Nap:
                    Set("LegUpper_L", -90f, 0, 0); Set("LegUpper_R", -90f, 0, 0);
                    Set("LegLower_L", 90f, 0, 0); Set("LegLower_R", 90f, 0, 0);
                    Set("ArmUpper_L", -20f, 0, 10f); Set("ArmUpper_R", -20f, 0, -10f);
                    Set("ArmLower_L", -50f, 0, 0); Set("ArmLower_R", -50f, 0, 0);
                    Set("Torso", -8f, 0, 0);
                    // Watch and Nap first take the full sit pose above, then override only the
                    // joints they change.
                    if (Pose == CharPose.Watch) Set("ArmLower_R", -70f + Mathf.Sin(t * 0.5f) * 5f, 0, 0);
                    if (Pose == CharPose.Nap)
                    {
                        Set("Head", 25f + Mathf.Sin(t * 0.9f) * 6f, 0, 18f);
                        Set("Torso", -14f + Mathf.Sin(t * 0.9f) * 2f, 0, 0);
                        Set("ArmLower_L", -20f, 0, 0); Set("ArmLower_R", -20f, 0, 0);
                    }
                    // Replaces the walk bob entirely; the sit drop does not vary.
                    off = new Vector3(0, -0.42f, 0);
                    break;
                case CharPose.Drive:
                    Set("LegUpper_L", -78f, 0, 0); Set("LegUpper_R", -78f, 0, 0);
                    Set("LegLower_L", 62f, 0, 0); Set("LegLower_R", 62f, 0, 0);
                    Set("ArmUpper_L", -62f + Mathf.Sin(t * 3f) * 8f, 0, 12f);
                    Set("ArmUpper_R", -62f - Mathf.Sin(t * 3f) * 8f, 0, -12f);
                    Set("ArmLower_L", -38f, 0, 0); Set("ArmLower_R", -38f, 0, 0);
                    Set("Torso", 4f, Mathf.Sin(t * 1.5f) * 6f, 0);
                    Set("Head", -4f, Mathf.Sin(t * 0.8f) * 10f, 0);
                    // The engine-like bounce is scaled by moving, so it stops when Speed is zero.
                    off = new Vector3(0, 0.1f + Mathf.Abs(Mathf.Sin(t * 9f)) * 0.025f * moving, 0);
                    break;
                case CharPose.GetUp:
                {
                    // Squat up from sitting on the ground. k counts remaining tuck
                    // (1 = fully sitting…0 = standing), unrolled over 1.5 seconds.
                    float u = Mathf.Clamp01(poseTime / 1.5f);
                    // k stays at 1 for the first 0.525 seconds (u below 0.35), then eases to 0 at
                    // 1.5 seconds. At poseTime 1.0, u is 0.667, InverseLerp gives about 0.487,
                    // SmoothStep gives about 0.48, and k is about 0.52.
                    float k = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.35f, 1f, u));
                    Set("LegUpper_L", -95f * k, 0, 0); Set("LegUpper_R", -60f * k, 0, 0);
                    Set("LegLower_L", 120f * k, 0, 0); Set("LegLower_R", 95f * k, 0, 0);
                    Set("Torso", 55f * k + Mathf.Sin(poseTime * 9f) * 3f * k, 0, 0);
                    // The head nod grows as k falls and keeps going after 1.5 seconds for as long
                    // as Pose stays GetUp.
                    Set("Head", -25f * k + 10f * (1f - k) * Mathf.Sin(poseTime * 4f), 0, 0);
                    Set("ArmUpper_L", -70f * k, 0, 10f); Set("ArmUpper_R", -70f * k, 0, -10f);
                    Set("ArmLower_L", -10f * k, 0, 0); Set("ArmLower_R", -10f * k, 0, 0);
                    off = new Vector3(0, -0.5f * k, 0);
                    break;
                }
                case CharPose.Sleep:
                    // Sleep tips the whole visual root -90 degrees about x and shifts it 0.9 along
                    // z, instead of bending joints.
                    eul = new Vector3(-90f, 0, 0);
                    off = new Vector3(0, 0.25f, 0.9f);
                    Set("ArmUpper_L", 0, 0, 20f); Set("ArmUpper_R", 0, 0, -20f);
                    Set("Torso", Mathf.Sin(t * 1.2f) * 2f, 0, 0);
                    break;
                case CharPose.Cower:
                    Set("LegUpper_L", -100f, 0, 0); Set("LegUpper_R", -100f, 0, 0);
                    Set("LegLower_L", 130f, 0, 0); Set("LegLower_R", 130f, 0, 0);
                    Set("Torso", 35f, 0, 0);
                    Set("ArmUpper_L", -150f, 0, 30f); Set("ArmUpper_R", -150f, 0, -30f);
                    Set("ArmLower_L", -100f, 0, 0); Set("ArmLower_R", -100f, 0, 0);
                    Set("Head", 20f, Mathf.Sin(t * 25f) * 3f, 0);
                    off = new Vector3(Mathf.Sin(t * 40f) * 0.01f, -0.5f, 0);
                    break;
                case CharPose.Stunned:
                    // Stunned tips the root -88 degrees with a -0.85 z shift, the opposite
                    // direction from Sleep's shift.
                    eul = new Vector3(-88f, 0, 0);
                    off = new Vector3(0, 0.22f, -0.85f);
                    Set("ArmUpper_L", -10f, 0, 70f); Set("ArmUpper_R", -10f, 0, -70f);
                    Set("ArmLower_L", -20f, 0, 0); Set("ArmLower_R", -20f, 0, 0);
                    Set("LegUpper_L", 0, 0, 12f); Set("LegUpper_R", 0, 0, -12f);
                    Set("LegLower_L", 0, 0, 0); Set("LegLower_R", 0, 0, 0);
                    Set("Head", 0, Mathf.Sin(t * 2f) * 15f, 0);
                    break;
                case CharPose.Hypnotized:
                    Set("ArmUpper_L", -85f, 0, 5f); Set("ArmUpper_R", -85f, 0, -5f);
                    Set("ArmLower_L", 0, 0, 0); Set("ArmLower_R", 0, 0, 0);
                    Set("Head", 10f, 0, Mathf.Sin(t * 2f) * 12f);
                    Set("Torso", 0, 0, Mathf.Sin(t * 2f) * 4f);
                    break;
                case CharPose.Carried:
                    Set("ArmUpper_L", -160f + Mathf.Sin(t * 14f) * 30f, 0, 30f);
                    Set("ArmUpper_R", -160f + Mathf.Sin(t * 14f + 2f) * 30f, 0, -30f);
                    Set("LegUpper_L", Mathf.Sin(t * 12f) * 40f, 0, 0);
                    Set("LegUpper_R", -Mathf.Sin(t * 12f) * 40f, 0, 0);
                    Set("LegLower_L", 40f, 0, 0); Set("LegLower_R", 40f, 0, 0);
                    Set("Head", -20f, Mathf.Sin(t * 6f) * 30f, 0);
                    // The whole body sways about x and z at unrelated rates, so the motion never
                    // settles into a simple loop.
                    eul = new Vector3(Mathf.Sin(t * 3f) * 15f, 0, Mathf.Sin(t * 2.3f) * 20f);
                    break;
                case CharPose.Phone:
                    // Phone, Push and Cook leave the legs alone, so they still carry the walk
                    // cycle when Speed is above zero.
                    Set("ArmUpper_R", -40f, 0, -60f);
                    Set("ArmLower_R", -140f, 0, 0);
                    Set("Head", 0, 0, -12f);
                    Set("ArmUpper_L", 0, 0, 10f + Mathf.Sin(t * 6f) * 15f);
                    break;
                case CharPose.Push:
                    Set("ArmUpper_L", -70f, 0, 10f); Set("ArmUpper_R", -70f, 0, -10f);
                    Set("ArmLower_L", -20f, 0, 0); Set("ArmLower_R", -20f, 0, 0);
                    Set("Torso", 15f, 0, 0);
                    break;
                case CharPose.Cook:
                    Set("ArmUpper_R", -50f, 0, -10f);
                    Set("ArmLower_R", -60f + Mathf.Sin(t * 8f) * 25f, 0, 0);
                    Set("ArmUpper_L", -40f, 0, 10f); Set("ArmLower_L", -60f, 0, 0);
                    Set("Torso", 10f, 0, 0);
                    break;
                case CharPose.Crouch:
                {
                    // sneaking: a deep crouch with small careful steps. The legs
                    // swing only a little and the knees stay bent hard, so the body
                    // stays low to the ground even at full step speed.
                    float w = Mathf.Clamp01(moving * 1.5f);
                    // w reaches 1 at moving 0.667, which is Speed 0.8, so the crouch step reaches
                    // full amplitude well before walking speed.
                    float lift = 26f * w;   // small forward/back leg swing, both legs grounded
                    Set("LegUpper_L", -58f + s * lift, 0, 0);
                    Set("LegUpper_R", -58f - s * lift, 0, 0);
                    Set("LegLower_L", 84f + Mathf.Max(0f, -c) * 40f * w, 0, 0);   // knees stay bent hard
                    Set("LegLower_R", 84f + Mathf.Max(0f, c) * 40f * w, 0, 0);
                    Set("Hips", 0, -s * 6f * w, c * 6f * w);
                    Set("Torso", 30f + Mathf.Sin(t * 2f) * 1.5f, s * 10f * w, -c * 5f * w);   // held low and hunched over
                    float handPhase = Mathf.Sin(t * 7f) * 6f * w;
                    Set("ArmUpper_L", -62f - s * 14f * w + handPhase, 0, 18f);
                    Set("ArmUpper_R", -62f + s * 14f * w - handPhase, 0, -18f);
                    Set("ArmLower_L", -78f + handPhase, 0, 0);
                    Set("ArmLower_R", -78f - handPhase, 0, 0);
                    Set("Head", -24f, Mathf.Sin(t * 1.1f) * 25f * (1f - w * 0.5f), Mathf.Sin(t * 1.1f) * 6f);
                    // Holds the body about 0.3 low, with a bob of at most ±0.025 at full step.
                    off = new Vector3(0, -0.3f + (Mathf.Abs(c) - 0.5f) * 0.05f * w, 0);
                    break;
                }
                case CharPose.LookAround:
                    // The torso follows the head's yaw about 0.5 radians behind, at a quarter of
                    // its amplitude.
                    Set("Head", 0, Mathf.Sin(t * 1.8f) * 60f, 0);
                    Set("Torso", 0, Mathf.Sin(t * 1.8f - 0.5f) * 15f, 0);
                    Set("ArmUpper_L", 0, 0, 25f); Set("ArmUpper_R", 0, 0, -25f);
                    Set("ArmLower_L", -100f, 0, 0); Set("ArmLower_R", -100f, 0, 0);
                    break;
                case CharPose.Panic:
                    Set("ArmUpper_L", -170f + Mathf.Sin(t * 20f) * 20f, 0, 20f);
                    Set("ArmUpper_R", -170f + Mathf.Sin(t * 20f + 1f) * 20f, 0, -20f);
                    Set("ArmLower_L", -20f, 0, 0); Set("ArmLower_R", -20f, 0, 0);
                    Set("Head", -10f, Mathf.Sin(t * 10f) * 10f, 0);
                    break;
            }

            // gaze aiming (only when neutral-ish poses)
            if (LookPitch != 0 || LookYaw != 0)
            {
                if (Pose != CharPose.Stunned && Pose != CharPose.Carried && Pose != CharPose.Sleep)
                {
                    // Gaze adds to whatever target is already set. The head takes 75% of the pitch
                    // and 70% of the yaw and the torso takes the rest, so together they turn by
                    // the full amount. For example, LookYaw 40 gives the head 28 degrees and the
                    // torso 12.
                    target.TryGetValue("Head", out Vector3 h);
                    target.TryGetValue("Torso", out Vector3 tor);
                    target["Head"] = h + new Vector3(LookPitch * 0.75f, LookYaw * 0.7f, 0);
                    target["Torso"] = tor + new Vector3(LookPitch * 0.25f, LookYaw * 0.3f, 0);
                }
            }

            // right arm raised to aim a weapon
            if (AimRight && Pose != CharPose.Sit && Pose != CharPose.Stunned && Pose != CharPose.Carried)
            {
                // This runs last, so it replaces any right-arm target from the pose switch except
                // in the three excluded poses; LookPitch raises or lowers the aim at 60% strength.
                Set("ArmUpper_R", -82f + LookPitch * 0.6f + Mathf.Sin(t * 1.6f) * 1.5f, 6f, -4f);
                Set("ArmLower_R", -6f, 0, 0);
            }
        }

        /// <summary>
        /// Quadruped version of the pose step. It reads neither LookPitch, LookYaw nor AimRight, so
        /// gaze and aiming have no effect on dogs.
        /// </summary>
        private void DogPose(float s, float c, float t, float moving, ref Vector3 off, ref Vector3 eul)
        {
            // At full walk with the default stride this is 35.2 degrees.
            float a = strideAngle * moving * 1.1f;
            // Diagonal pairs swing together, front-left with back-right and front-right with
            // back-left, giving a trot.
            Set("Leg_FL", s * a, 0, 0); Set("Leg_BR", s * a, 0, 0);
            Set("Leg_FR", -s * a, 0, 0); Set("Leg_BL", -s * a, 0, 0);
            // wag the tail: faster when moving, still while barking or panicking
            float wag = Pose == CharPose.Bark || Pose == CharPose.Panic
                ? 0f
                : Mathf.Sin(t * (moving > 0.1f ? 18f : 10f)) * 35f;
            // -30 degrees holds the tail raised in x, while the wag swings it in y.
            Set("Tail", -30f, wag, 0);
            Set("Head", Mathf.Sin(t * 1.1f) * 4f, Mathf.Sin(t * 0.6f) * 12f, 0);
            Set("Body", 0, 0, s * 3f * moving);
            // Abs(s) makes the body bob twice per stride, up to 0.03 at full walk.
            off = new Vector3(0, Mathf.Abs(s) * 0.03f * moving, 0);

            switch (Pose)
            {
                case CharPose.Sit:
                case CharPose.Watch:
                    Set("Body", -25f, 0, 0);
                    Set("Leg_BL", -60f, 0, 0); Set("Leg_BR", -60f, 0, 0);
                    Set("Leg_FL", 25f, 0, 0); Set("Leg_FR", 25f, 0, 0);
                    off = new Vector3(0, -0.06f, 0);
                    break;
                case CharPose.GetUp:
                {
                    // same squat-to-stand unroll timing as the humanoid, starting from the dog sit pose
                    float u = Mathf.Clamp01(poseTime / 1.5f);
                    // The same k curve as the humanoid GetUp: held at 1 for 0.525 seconds, then
                    // eased to 0 by 1.5 seconds.
                    float k = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.35f, 1f, u));
                    Set("Leg_BL", -60f * k, 0, 0); Set("Leg_BR", -60f * k, 0, 0);
                    Set("Leg_FL", 25f * k, 0, 0); Set("Leg_FR", 25f * k, 0, 0);
                    Set("Body", -25f * k + Mathf.Sin(poseTime * 9f) * 3f * k, 0, 0);
                    Set("Head", -25f * k + 10f * (1f - k) * Mathf.Sin(poseTime * 4f), 0, 0);
                    off = new Vector3(0, -0.06f * k, 0);
                    break;
                }
                case CharPose.Sleep:
                    // Rolls the whole body 80 degrees about z, onto its side.
                    eul = new Vector3(0, 0, 80f);
                    off = new Vector3(0, -0.12f, 0);
                    Set("Tail", -10f, 0, 0);
                    break;
                case CharPose.Bark:
                {
                    // Rises from 0 to 1 and back every π/9 seconds, about 0.35 seconds, so each
                    // bark nod happens at that rate.
                    float barkBob = Mathf.Abs(Mathf.Sin(t * 9f));
                    Set("Head", -20f * barkBob, 0, 0); Set("Body", -5f * barkBob, 0, 0);
                    Set("Leg_FL", -10f, 0, 0); Set("Leg_FR", -10f, 0, 0);
                    Set("Ear_L", -30f * barkBob, 0, 0); Set("Ear_R", -30f * barkBob, 0, 0);
                    Set("Tail", -60f, 0, 0);
                    break;
                }
                case CharPose.Stunned:
                    // A 175-degree roll turns the dog nearly upside down, and the 0.38 lift keeps
                    // the body from sinking through the ground.
                    eul = new Vector3(0, 0, 175f);
                    off = new Vector3(0, 0.38f, 0);
                    Set("Leg_FL", -20f, 0, 0); Set("Leg_FR", 20f, 0, 0);
                    Set("Leg_BL", -20f, 0, 0); Set("Leg_BR", 20f, 0, 0);
                    break;
                case CharPose.Carried:
                case CharPose.Panic:
                    // Each leg is one radian further along the same 20 rad/s cycle, so all four
                    // legs paddle out of step.
                    Set("Leg_FL", Mathf.Sin(t * 20f) * 50f, 0, 0);
                    Set("Leg_FR", Mathf.Sin(t * 20f + 1f) * 50f, 0, 0);
                    Set("Leg_BL", Mathf.Sin(t * 20f + 2f) * 50f, 0, 0);
                    Set("Leg_BR", Mathf.Sin(t * 20f + 3f) * 50f, 0, 0);
                    eul = new Vector3(Mathf.Sin(t * 4f) * 15f, 0, Mathf.Sin(t * 3f) * 20f);
                    break;
                case CharPose.Hypnotized:
                    Set("Head", 0, 0, Mathf.Sin(t * 2f) * 20f);
                    Set("Tail", -10f, Mathf.Sin(t * 2f) * 10f, 0);
                    break;
                case CharPose.LookAround:
                    Set("Head", -10f, Mathf.Sin(t * 2.5f) * 50f, 0);
                    Set("Ear_L", -20f, 0, 0); Set("Ear_R", -20f, 0, 0);
                    break;
            }
        }
    }
}
