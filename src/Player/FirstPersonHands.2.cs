/*
 * Drives the first-person hand rig each frame on top of rest poses captured once. Init records
 * each hand's rest transform and finger joints through SetupRig, caches every hand renderer with
 * its original materials, and hooks the cloak and landing events; it also creates the property
 * block SetGadgetColor uses, so Init needs to run first. SetWeapon swaps the weapon instance under
 * the right palm and keeps the renderer cache in step, so SetCloaked can swap and restore
 * materials. LateUpdate sums sway, bob, spring recoil, lowering and reach into each hand root's
 * local pose, then AnimateFingers eases finger curls toward the targets it set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace AlienGame.Player
{
    /// <summary>
    /// Real first-person hands. Two alien arms are parented to the hands camera,
    /// so you see your own fist at the bottom of the screen instead of a detached
    /// floating gadget.
    ///
    /// Each hand carries articulated fingers (two segments per digit) driven by a
    /// grip curl amount. Weapons load as normal meshes and are placed in the right
    /// hand, so switching guns swaps what the hand is holding. The off-hand has its
    /// own poses. The hands sway with mouse motion, bob when walking, and kick back
    /// on every shot.
    /// </summary>
    public class FirstPersonHands : MonoBehaviour
    {
        /// <summary>
        /// Per-hand state; the segment, rest and curl arrays are parallel and indexed by digit.
        /// </summary>
        [Serializable]
        public class HandRig
        {
            public Transform root;
            public Transform palm;
            /// <summary>
            /// Rest pose captured by SetupRig; LateUpdate rebuilds the root pose from it every
            /// frame, so offsets never accumulate.
            /// </summary>
            public Vector3 basePos;
            public Quaternion baseRot;
            // Two segments per finger: [index] = 0 thumb, 1..3 fingers
            public Transform[] segA = new Transform[4];
            public Transform[] segB = new Transform[4];
            public Quaternion[] restA = new Quaternion[4];
            public Quaternion[] restB = new Quaternion[4];
            /// <summary>
            /// Current curl, eased toward targetCurl by AnimateFingers; LateUpdate only writes the
            /// targets.
            /// </summary>
            public float[] curl = new float[4];
            public float[] targetCurl = new float[4];
        }

        public HandRig right = new HandRig();
        public HandRig left = new HandRig();
        /// <summary>
        /// Whatever the right hand currently holds: the default gadget or the instantiated weapon.
        /// </summary>
        public Transform gadget;
        public Transform gadgetMuzzle;
        public Renderer gadgetGlow;
        public enum LeftPose { Down, Cast, Beam, Reach }

        [Header("Feel")]
        public float swayAmount = 0.012f;
        public float swaySmooth = 9f;
        public float bobAmount = 0.018f;

        /// <summary>
        /// Kept so a missing weapon prefab can fall back to the built-in gadget.
        /// </summary>
        Transform defaultGadget;
        Transform held;
        string heldId;
        PlayerController pc;
        Vector3 swayPos, swayVel;
        float bobPhase;
        /// <summary>
        /// Recoil spring state, written by AddRecoil as a velocity impulse and integrated in
        /// LateUpdate.
        /// </summary>
        Vector3 recoilPos, recoilVel;
        float recoilRot, recoilRotVel;
        LeftPose leftPose = LeftPose.Down;
        /// <summary>
        /// 0 means the off-hand is lowered at the hip, 1 means raised; eased over 0.2 s.
        /// </summary>
        float leftBlend;

        // where the weapon's grip sits relative to the hand root at rest
        static readonly Vector3 GripInHand = new Vector3(0, -0.046f, 0.092f);
        float lowered, targetLowered, reachTimer;
        Color glowColor = new Color(0.4f, 1f, 0.5f);
        readonly List<Renderer> handRenderers = new List<Renderer>();
        /// <summary>
        /// Cached material arrays that SetCloaked restores when the cloak turns off.
        /// </summary>
        readonly Dictionary<Renderer, Material[]> originalMats = new Dictionary<Renderer, Material[]>();
        MaterialPropertyBlock mpb;
        Material cloakMat;

        public void Init(PlayerController controller)
        {
            pc = controller;
            SetupRig(right);
            SetupRig(left);

            // roll the right hand's rest pose a quarter turn about its local Z
            if (right.root)
                right.baseRot *= Quaternion.Euler(0f, 0f, -90f);

            defaultGadget = gadget;
            mpb = new MaterialPropertyBlock();

            // Includes inactive children, so disabled parts are still cached for cloaking.
            GetComponentsInChildren(true, handRenderers);
            foreach (var r in handRenderers)
            {
                r.shadowCastingMode = ShadowCastingMode.Off;
                originalMats[r] = r.sharedMaterials;
            }

            // If this shader is not found, cloakMat stays null and cloaking leaves the hands
            // unchanged.
            var cloakShader = Shader.Find("AlienGame/Beam");
            if (cloakShader)
            {
                cloakMat = new Material(cloakShader);
                cloakMat.SetColor("_Color", new Color(0.5f, 1.2f, 1.5f, 0.5f));
                cloakMat.SetFloat("_Bands", 40);
                cloakMat.SetFloat("_ScrollSpeed", 0.6f);
                cloakMat.SetFloat("_Fresnel", 2.5f);
                cloakMat.SetFloat("_VerticalFade", 0);
                cloakMat.SetFloat("_Intensity", 0.9f);
            }
            var cl = controller.GetComponent<Cloak>();
            if (cl) cl.OnChanged += SetCloaked;

            // A harder landing dips the hands further: hard = 1 gives a kick of -0.07, which
            // becomes a velocity of -2.1.
            controller.OnLanded += (hard) =>
            {
                AddRecoil(new Vector3(0, -0.03f - hard * 0.04f, 0), 0f);
            };

            if (Core.GameManager.Instance)
                SetSkinColor(Core.GameManager.Instance.Save.skinColor);
        }

        // find a rig node, tolerating Unity's ".001" import renames and prefixed node names
        static Transform FindDeep(Transform t, string name)
        {
            // Depth-first and pre-order, so the first match in child order wins; matches an exact
            // name, a prefixed name such as "X_Palm", or a renamed "Palm.001".
            if (t.name == name || t.name.EndsWith("_" + name) || t.name.StartsWith(name + "."))
                return t;
            foreach (Transform c in t)
            {
                var f = FindDeep(c, name);
                if (f) return f;
            }
            return null;
        }

        void SetupRig(HandRig rig)
        {
            // Without a root the rig is left empty, and LateUpdate skips that hand.
            if (!rig.root) return;
            rig.basePos = rig.root.localPosition;
            rig.baseRot = rig.root.localRotation;
            // A rig without a Palm node falls back to holding items on the root.
            rig.palm = FindDeep(rig.root, "Palm") ?? rig.root;
            var names = new[] { "Thumb", "Finger1", "Finger2", "Finger3" };
            for (int i = 0; i < 4; i++)
            {
                rig.segA[i] = FindDeep(rig.root, names[i] + "_A");
                rig.segB[i] = FindDeep(rig.root, names[i] + "_B");
                // Rest rotations are stored once so each frame's curl is applied relative to them
                // instead of stacking.
                if (rig.segA[i]) rig.restA[i] = rig.segA[i].localRotation;
                if (rig.segB[i]) rig.restB[i] = rig.segB[i].localRotation;
            }
        }

        public void SetGadgetColor(Color c)
        {
            // The colour is remembered even with no glow renderer, so SetWeapon can reapply it to
            // the next weapon's glow.
            glowColor = c;
            if (gadgetGlow)
            {
                gadgetGlow.GetPropertyBlock(mpb);
                mpb.SetColor("_EmissionColor", c * 2.2f);
                mpb.SetColor("_BaseColor", c);
                gadgetGlow.SetPropertyBlock(mpb);
            }
        }

        public void SetWeapon(string id)
        {
            // Re-selecting the same weapon does nothing; with no right hand the id is not
            // recorded.
            if (heldId == id || !right.root) return;
            heldId = id;

            if (held)
            {
                foreach (var r in held.GetComponentsInChildren<Renderer>(true))
                {
                    // Drops the old weapon's renderers from the caches before destroying them, so
                    // cloaking no longer touches them.
                    handRenderers.Remove(r);
                    originalMats.Remove(r);
                }
                Destroy(held.gameObject);
                held = null;
            }

            var prefab = Resources.Load<GameObject>("Models/Weapons/Gun_" + id);
            if (!prefab)
            {
                // With no prefab for this id, the default gadget comes back and becomes the held
                // item.
                if (defaultGadget) { defaultGadget.gameObject.SetActive(true); gadget = defaultGadget; }
                return;
            }
            if (defaultGadget) defaultGadget.gameObject.SetActive(false);

            // place the weapon against the hand in its rest pose, then restore
            // the hand's current animated pose
            var savedPos = right.root.localPosition;
            var savedRot = right.root.localRotation;
            // Places the weapon against the rest pose so the grip offset does not depend on the
            // current sway or recoil.
            right.root.localPosition = right.basePos;
            right.root.localRotation = right.baseRot;
            held = Instantiate(prefab).transform;
            held.name = "Held_" + id;
            held.position = right.root.position + right.root.rotation * GripInHand;
            // The +90° roll cancels the -90° roll that Init added to baseRot, so the weapon
            // follows the hand's unrolled rest orientation.
            held.rotation = right.root.rotation * Quaternion.Euler(0, 0, 90f);
            // Keeps the world placement just computed; restoring the animated pose afterwards then
            // carries the weapon with the hand.
            held.SetParent(right.palm ? right.palm : right.root, true);
            right.root.localPosition = savedPos;
            right.root.localRotation = savedRot;
            Core.Layers.SetLayerRecursive(held.gameObject, 10); // first-person hands layer
            foreach (var col in held.GetComponentsInChildren<Collider>()) Destroy(col);
            foreach (var r in held.GetComponentsInChildren<Renderer>(true))
            {
                r.shadowCastingMode = ShadowCastingMode.Off;
                handRenderers.Add(r);
                originalMats[r] = r.sharedMaterials;
            }
            gadget = held;
            gadgetMuzzle = FindDeep(held, "Muzzle");
            var gl = FindDeep(held, "Glow");
            gadgetGlow = gl ? gl.GetComponent<Renderer>() : null;
            SetGadgetColor(glowColor);
            // A small downward dip with a negative rotation kick plays on every weapon swap.
            AddRecoil(new Vector3(0, -0.05f, 0), -0.6f);
        }

        public void SetLeftPose(LeftPose pose)
        {
            leftPose = pose;
        }

        // ---------------------------------------------------- per-player colours
        public void SetSkinColor(Color c)
        {
            var mpb = new MaterialPropertyBlock();
            foreach (var r in GetComponentsInChildren<Renderer>(true))
            {
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    // Only material slots named with the SKIN_ prefix get the tint, each through
                    // its own per-slot property block.
                    if (!mats[i] || !mats[i].name.StartsWith("SKIN_")) continue;
                    r.GetPropertyBlock(mpb, i);
                    Net.CosmeticDresser.ApplySkin(mpb, c, mats[i]);
                    r.SetPropertyBlock(mpb, i);
                }
            }
        }

        public void ResetLeft() { leftPose = LeftPose.Down; }
        public void SetLowered(bool lower) { targetLowered = lower ? 1f : 0f; }

        /// <summary>
        /// Kicks act as velocity impulses, scaled by 30: a kick of (0, -0.05, 0) adds (0, -1.5, 0)
        /// to recoilVel.
        /// </summary>
        public void AddRecoil(Vector3 kick, float rotKick)
        {
            recoilVel += kick * 30f;
            recoilRotVel += rotKick * 30f;
        }

        public void PlayReach() { reachTimer = 0.45f; }
        /// <summary>
        /// With no muzzle, shots start 0.5 units ahead of the hands object.
        /// </summary>
        public Vector3 MuzzlePosition => gadgetMuzzle ? gadgetMuzzle.position : transform.position + transform.forward * 0.5f;

        void SetCloaked(bool on)
        {
            foreach (var r in handRenderers)
            {
                if (!r) continue;
                // Every slot gets the cloak material, and the slot count is kept so the original
                // array can be restored as it was.
                if (on && cloakMat)
                {
                    var mats = new Material[r.sharedMaterials.Length];
                    for (int i = 0; i < mats.Length; i++) mats[i] = cloakMat;
                    r.sharedMaterials = mats;
                }
                else if (originalMats.TryGetValue(r, out var mats))
                    r.sharedMaterials = mats;
            }
        }

        void LateUpdate()
        {
            float dt = Time.deltaTime;
            // A paused frame (zero timeScale) leaves the hands frozen.
            if (dt <= 0f) return;

            Vector2 look = Core.GameInput.GameplayEnabled ? Core.GameInput.Look.ReadValue<Vector2>() : Vector2.zero;
            // A look delta of 10 on x gives -10 × 0.012 × 0.05 = -0.006; the clamp caps the offset
            // at 0.05 length.
            Vector3 targetSway = new Vector3(-look.x, -look.y, 0f) * swayAmount * 0.05f;
            targetSway = Vector3.ClampMagnitude(targetSway, 0.05f);
            swayPos = Vector3.SmoothDamp(swayPos, targetSway, ref swayVel, 1f / swaySmooth);

            float move = pc ? pc.MoveAmount : 0f;
            bool grounded = pc == null || pc.IsGrounded;
            // The bob rate is 14 when sprinting, 6 when crouching and 9.5 otherwise; the phase
            // only advances on the ground and reaches full speed at a MoveAmount of 0.5.
            float freq = pc && pc.IsSprinting ? 14f : (pc && pc.IsCrouching ? 6f : 9.5f);
            if (grounded) bobPhase += dt * freq * Mathf.Clamp01(move * 2f);
            float bobAmt = bobAmount * Mathf.Clamp01(move * 1.6f) * (grounded ? 1f : 0.2f);
            // x swings with the cosine while y dips with |sin|, so the hand dips twice per
            // side-to-side cycle.
            Vector3 bob = new Vector3(Mathf.Cos(bobPhase) * bobAmt, -Mathf.Abs(Mathf.Sin(bobPhase)) * bobAmt, 0f);
            float idleSway = Mathf.Sin(Time.time * 1.6f) * 0.003f;

            // Damped spring with stiffness 180 and damping 18 (16 for rotation); both sit below
            // the critical 2√180 ≈ 26.8, so the kick overshoots slightly before settling.
            recoilVel += (-recoilPos * 180f - recoilVel * 18f) * dt;
            recoilPos += recoilVel * dt;
            recoilRotVel += (-recoilRot * 180f - recoilRotVel * 16f) * dt;
            recoilRot += recoilRotVel * dt;

            // Lowering completes in 0.25 s; SmoothStep eases both ends of the drop.
            lowered = Mathf.MoveTowards(lowered, targetLowered, dt * 4f);
            Vector3 lower = new Vector3(0f, -0.35f, -0.05f) * Mathf.SmoothStep(0f, 1f, lowered);

            if (right.root)
            {
                // reach bias: right hand physically moves toward the aim point
                float reach = 0f;
                if (reachTimer > 0f)
                {
                    reachTimer -= dt;
                    // The reach offset runs 0 → 1 → 0 over 0.45 s and peaks when 0.225 s remain.
                    reach = Mathf.Sin((1f - reachTimer / 0.45f) * Mathf.PI);
                }
                right.root.localPosition = right.basePos + swayPos + bob + recoilPos + lower
                    + new Vector3(0f, idleSway, 0f)
                    + new Vector3(-0.04f, 0.03f, 0.12f) * reach;
                // A horizontal sway of -0.006 gives -1.8° of yaw and -1.2° of roll; the euler term
                // pre-multiplies, so it rotates in the parent's frame.
                right.root.localRotation = Quaternion.Euler(-recoilRot * 12f - reach * 10f, swayPos.x * 300f, swayPos.x * 200f) * right.baseRot;

                // grip: tighter while holding a weapon
                right.targetCurl[0] = held ? 0.7f : 0.55f;           // thumb wraps the grip
                // Only a positive rotational recoil tenses the index: recoilRot 0.25 adds the full
                // 0.35, while the -0.6 kick from a swap adds nothing.
                right.targetCurl[1] = (held ? 0.62f : 0.45f) + Mathf.Clamp01(recoilRot * 4f) * 0.35f; // index tenses on kick
                right.targetCurl[2] = held ? 0.92f : 0.85f;
                right.targetCurl[3] = held ? 0.95f : 0.9f;           // pinky curls hardest
                AnimateFingers(right, dt);
            }

            if (left.root)
            {
                // Any pose other than Down raises the off-hand.
                float target = leftPose == LeftPose.Down ? 0f : 1f;
                leftBlend = Mathf.MoveTowards(leftBlend, target, dt * 5f);
                float blend = Mathf.SmoothStep(0f, 1f, leftBlend);
                // off-hand idles low at the hip, raises for these actions
                Vector3 lowIdle = new Vector3(-0.08f, -0.45f, -0.1f);
                // Beam adds a 4 mm tremor at 30 rad/s.
                float chatter = leftPose == LeftPose.Beam ? Mathf.Sin(Time.time * 30f) * 0.004f : 0f;
                // The off-hand takes more sway and less bob than the right hand, and no recoil.
                left.root.localPosition = left.basePos
                    + lowIdle * (1f - blend)
                    + swayPos * 1.2f + bob * 0.8f + lower
                    + new Vector3(chatter, chatter, 0);
                // Base rotation comes first here, so the sway turns in the hand's own frame and
                // its roll is mirrored.
                left.root.localRotation = left.baseRot * Quaternion.Euler(0f, swayPos.x * 300f, -swayPos.x * 200f);

                // cast/beam: open palm; reach: relaxed point
                float grip = leftPose switch
                {
                    LeftPose.Cast => -0.15f + Mathf.Sin(Time.time * 6f) * 0.05f,
                    LeftPose.Beam => 0.1f,
                    LeftPose.Reach => 0.35f,
                    _ => 0.4f,
                };
                // All four digits share one curl; the negative Cast value bends them back to open
                // the palm.
                for (int i = 0; i < 4; i++) left.targetCurl[i] = grip;

                // Hidden once the blend is nearly zero, and shown again as soon as a pose raises
                // it.
                left.root.gameObject.SetActive(leftBlend > 0.01f);
                AnimateFingers(left, dt);
            }
        }

        void AnimateFingers(HandRig rig, float dt)
        {
            for (int i = 0; i < 4; i++)
            {
                // The Lerp factor clamps at 1, so a long frame snaps straight to the target.
                rig.curl[i] = Mathf.Lerp(rig.curl[i], rig.targetCurl[i], dt * 14f);
                // At full curl, finger segments bend 75° and 85° and the thumb 45° and 40°; a
                // pinky at 0.9 bends 67.5° and 76.5°.
                float ang = rig.curl[i] * (i == 0 ? 45f : 75f);
                float ang2 = rig.curl[i] * (i == 0 ? 40f : 85f);
                if (rig.segA[i]) rig.segA[i].localRotation = rig.restA[i] * Quaternion.Euler(ang, 0, 0);
                if (rig.segB[i]) rig.segB[i].localRotation = rig.restB[i] * Quaternion.Euler(ang2, 0, 0);
            }
        }
    }
}
