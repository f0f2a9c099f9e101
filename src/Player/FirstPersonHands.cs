using System.Collections.Generic;
using UnityEngine;
using AlienGame.Core;

namespace AlienGame.Player
{
    /// <summary>First-person hands rig. Procedural finger curl, movement sway/bob on both
    /// hands, recoil kick on firing, a short reach on use, the current weapon model in the
    /// right hand and a posed left hand. All motion is procedural transform animation.</summary>
    public class FirstPersonHands : MonoBehaviour
    {
        /// <summary>
        /// Down lowers the left hand and hides it. Every other pose raises it.
        /// </summary>
        public enum LeftPose { Down, Cast, Beam, Reach }

        [System.Serializable]
        public class HandRig
        {
            public Transform root;
            public Vector3 basePos;
            public Quaternion baseRot;
            public Transform palm;
            /// <summary>
            /// Index 0 is the thumb. It gets smaller bend angles in AnimateFingers.
            /// </summary>
            public Transform[] segA = new Transform[4]; // thumb, finger1..3
            public Transform[] segB = new Transform[4];
            public Quaternion[] restA = new Quaternion[4];
            public Quaternion[] restB = new Quaternion[4];
            public float[] curl = new float[4];
            public float[] targetCurl = new float[4];
        }

        public HandRig right = new HandRig();
        public HandRig left = new HandRig();

        [Header("Feel")]
        public float swayAmount = 0.012f;
        public float swaySmooth = 9f;
        public float bobAmount = 0.018f;

        /// <summary>The gadget prop in the right hand. Its muzzle is the source point for
        /// shots (see MuzzlePosition).</summary>
        public Transform gadget;
        public Transform gadgetMuzzle;
        public Renderer gadgetGlow;
        /// <summary>
        /// Brought back whenever a weapon id has no model.
        /// </summary>
        Transform defaultGadget;
        Transform defaultMuzzle;
        Renderer defaultGlow;
        Transform held;
        string heldId;
        PlayerController pc;
        Vector3 swayPos, swayVel;
        float bobPhase;
        Vector3 recoilPos, recoilVel;
        float recoilRot, recoilRotVel;
        LeftPose leftPose = LeftPose.Down;
        float leftBlend;
        float lowered, targetLowered; // 1 = hands fully lowered
        float reachTimer;
        Color glowColor = new Color(0.4f, 1f, 0.5f);
        MaterialPropertyBlock mpb;

        public void Init(PlayerController controller)
        {
            pc = controller;
            // SetupRig must run first. It captures baseRot, which the right-hand turn below then
            // changes.
            SetupRig(right);
            SetupRig(left);
            // Blender builds the hands pointing UP; turn them so the backs face the camera with
            // fingertips ahead.
            if (right.root) right.baseRot *= Quaternion.Euler(0f, 0f, -90f);
            defaultGadget = gadget;
            defaultMuzzle = gadgetMuzzle;
            defaultGlow = gadgetGlow;
            mpb = new MaterialPropertyBlock();
            // Includes inactive children, so hidden parts are also covered by the cloak swap.
            GetComponentsInChildren<Renderer>(true, handRenderers);
            foreach (var r in handRenderers)
            {
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                originalMats[r] = r.sharedMaterials; // snapshot BEFORE any cloak swap
            }
            var glowSh = Shader.Find("AlienGame/Beam");
            if (glowSh)
            {   // cloak = visible but see-through: iridescent wire-glass
                cloakMat = new Material(glowSh);
                cloakMat.SetColor("_Color", new Color(0.5f, 1.2f, 1.5f, 0.5f));
                cloakMat.SetFloat("_Bands", 40f);
                cloakMat.SetFloat("_ScrollSpeed", 0.6f);
                cloakMat.SetFloat("_Fresnel", 2.5f);
                cloakMat.SetFloat("_VerticalFade", 0f);   // whole-model shimmer, not a muzzle glow
                cloakMat.SetFloat("_Intensity", 0.9f);
            }
            var cloak = controller.GetComponent<Player.Cloak>();
            if (cloak) cloak.OnChanged += SetCloaked;
            // landing thud into the viewmodel
            controller.OnLanded += h => AddRecoil(new Vector3(0f, -0.03f - h * 0.04f, 0f), 0f);
            if (GameManager.Instance) SetSkinColor(GameManager.Instance.Save.skinColor);
        }

        // Exported names may carry a prefix ("Mesh__Palm") or a numeric suffix ("Palm.001"),
        // so match loosely.
        static Transform FindDeep(Transform t, string name)
        {
            // Checks this node before its children, so the first depth-first match wins.
            if (t.name == name || t.name.EndsWith("_" + name) || t.name.StartsWith(name + ".")) return t;
            foreach (Transform c in t)
            {
                var f = FindDeep(c, name);
                if (f) return f;
            }
            return null;
        }

        void SetupRig(HandRig rig)
        {
            // A rig without a root keeps its defaults, and LateUpdate skips it.
            if (!rig.root) return;
            rig.basePos = rig.root.localPosition;
            rig.baseRot = rig.root.localRotation;
            // Fall back to the hand root when there is no palm bone.
            rig.palm = FindDeep(rig.root, "Palm") ?? rig.root;
            string[] names = { "Thumb", "Finger1", "Finger2", "Finger3" };
            for (int i = 0; i < 4; i++)
            {
                rig.segA[i] = FindDeep(rig.root, names[i] + "_A");
                rig.segB[i] = FindDeep(rig.root, names[i] + "_B");
                // Missing bones leave their slots null, and AnimateFingers skips them.
                if (rig.segA[i]) rig.restA[i] = rig.segA[i].localRotation;
                if (rig.segB[i]) rig.restB[i] = rig.segB[i].localRotation;
            }
        }

        public void SetGadgetColor(Color c)
        {
            // Kept so that a weapon equipped later gets the same colour (see SetWeapon).
            glowColor = c;
            if (gadgetGlow)
            {
                // Reading the block first keeps any other overrides already on it.
                gadgetGlow.GetPropertyBlock(mpb);
                mpb.SetColor("_EmissionColor", c * 2.2f);
                mpb.SetColor("_BaseColor", c);
                gadgetGlow.SetPropertyBlock(mpb);
            }
        }

        public void SetWeapon(string id)
        {
            if (heldId == id) return;
            if (!right.root) return;
            // Stored before the prefab check, so a missing model is not loaded again until the id
            // changes.
            heldId = id;

            // Drop the old renderers from the cloak lists before destroying them, so a later cloak
            // swap does not reuse them.
            if (held) { foreach (var r in held.GetComponentsInChildren<Renderer>(true)) { handRenderers.Remove(r); originalMats.Remove(r); } Destroy(held.gameObject); held = null; }
            var prefab = Resources.Load<GameObject>("Models/Weapons/Gun_" + id);
            if (!prefab)
            {   // no model: fall back to the default gadget
                if (defaultGadget) { defaultGadget.gameObject.SetActive(true); gadget = defaultGadget; }
                gadgetMuzzle = defaultMuzzle;
                gadgetGlow = defaultGlow;
                SetGadgetColor(glowColor);
                return;
            }
            if (defaultGadget) defaultGadget.gameObject.SetActive(false);

            // spawn loose, then snap so its grip socket sits in the palm, along the fingers
            var rigPos = right.root.localPosition; var rigRot = right.root.localRotation;
            // Place the grip against the rest pose rather than the current sway or recoil pose,
            // then restore the animated pose.
            right.root.localPosition = right.basePos; right.root.localRotation = right.baseRot;
            held = Instantiate(prefab).transform;
            held.name = "Held_" + id;
            held.position = right.root.position + right.root.rotation * GripInHand;
            held.rotation = right.root.rotation * Quaternion.Euler(0f, 0f, 90f);
            // True keeps the snapped world pose while it is reparented.
            held.SetParent(right.palm ? right.palm : right.root, true);
            right.root.localPosition = rigPos; right.root.localRotation = rigRot;
            // Layer 10 is the layer the main camera never draws, so only the hands camera renders
            // the weapon.
            Core.Layers.SetLayerRecursive(held.gameObject, Layers.FPHands);
            // The viewmodel carries no colliders into the world.
            foreach (var col in held.GetComponentsInChildren<Collider>()) Destroy(col);
            foreach (var r in held.GetComponentsInChildren<Renderer>(true))
            {
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                handRenderers.Add(r);   // so the cloak swap covers the held weapon too
                originalMats[r] = r.sharedMaterials;   // snapshot its own materials
            }

            gadget = held;
            // Without a "Muzzle" child, MuzzlePosition falls back to a point 0.5 ahead.
            gadgetMuzzle = FindDeep(held, "Muzzle");
            var glow = FindDeep(held, "Glow");
            // A weapon without a "Glow" child just gets no tint.
            gadgetGlow = glow ? glow.GetComponent<Renderer>() : null;
            SetGadgetColor(glowColor);
            AddRecoil(new Vector3(0f, -0.05f, 0f), -0.6f); // pull-out kick
        }

        public void SetLeftPose(LeftPose pose) { leftPose = pose; }

        /// <summary>Colour the hands to the player's skin: every material whose name starts
        /// with "SKIN_" gets the colour through a per-material property block.</summary>
        public void SetSkinColor(Color c)
        {
            var block = new MaterialPropertyBlock();
            foreach (var r in GetComponentsInChildren<Renderer>(true))
            {
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    // One property block per material slot, so only SKIN_ slots change.
                    if (!mats[i] || !mats[i].name.StartsWith("SKIN_")) continue;
                    r.GetPropertyBlock(block, i);
                    Net.CosmeticDresser.ApplySkin(block, c, mats[i]);
                    r.SetPropertyBlock(block, i);
                }
            }
        }

        public void ResetLeft() { leftPose = LeftPose.Down; }

        public void SetLowered(bool lower) { targetLowered = lower ? 1f : 0f; }

        public void AddRecoil(Vector3 kick, float rotKick)
        {
            // Kicks are added to velocity, not position, and the spring in LateUpdate brings them
            // back. A landing with h = 1 gives a kick of -0.07, which becomes -2.1 of velocity.
            recoilVel += kick * 30f;
            recoilRotVel += rotKick * 30f;
        }

        /// <summary>The gun hand briefly reaches forward (about half a second).</summary>
        public void PlayReach() { reachTimer = 0.45f; }

        /// <summary>World position of the held gadget's muzzle — the source point for shots.</summary>
        public bool HasMuzzle => gadgetMuzzle;
        /// <summary>
        /// With no muzzle, shots start 0.5 ahead of this transform.
        /// </summary>
        public Vector3 MuzzlePosition => gadgetMuzzle ? gadgetMuzzle.position : transform.position + transform.forward * 0.5f;

        readonly List<Renderer> handRenderers = new List<Renderer>();
        readonly Dictionary<Renderer, Material[]> originalMats = new Dictionary<Renderer, Material[]>();
        Material cloakMat;

        void SetCloaked(bool on)
        {
            foreach (var r in handRenderers)
            {
                // Without cloakMat, turning the cloak on falls to the restore branch, and the
                // hands keep their own look.
                if (!r) continue;
                if (on && cloakMat)
                {   // fresh array at swap time so a weapon change during cloak isn't clobbered
                    var m = new Material[r.sharedMaterials.Length];
                    for (int i = 0; i < m.Length; i++) m[i] = cloakMat;
                    r.sharedMaterials = m;
                }
                else if (originalMats.TryGetValue(r, out var mats)) r.sharedMaterials = mats;
            }
        }

        // Held weapon's grip offset relative to the right hand root.
        static readonly Vector3 GripInHand = new Vector3(0f, -0.046f, 0.092f);

        void LateUpdate()
        {
            float dt = Time.deltaTime;
            // Zero dt (paused) freezes the hands instead of feeding zero time into SmoothDamp and
            // the springs.
            if (dt <= 0f) return;

            // Sway: offset the hands against mouse motion
            Vector2 look = GameInput.GameplayEnabled ? GameInput.Look.ReadValue<Vector2>() : Vector2.zero;
            // A look delta of 10 gives 10 × 0.012 × 0.05 = 0.006, capped at 0.05.
            Vector3 swayTarget = new Vector3(-look.x, -look.y, 0f) * swayAmount * 0.05f;
            swayTarget = Vector3.ClampMagnitude(swayTarget, 0.05f);
            // Smooth time is 1/swaySmooth: about 0.11 s at 9.
            swayPos = Vector3.SmoothDamp(swayPos, swayTarget, ref swayVel, 1f / swaySmooth);

            // Bob: run-cycle phase driven by move amount and grounded-ness
            float moveAmt = pc ? pc.MoveAmount : 0f;
            // With no controller the hands act as if grounded.
            bool grounded = !pc || pc.IsGrounded;
            float hz = (pc && pc.IsSprinting) ? 14f : (pc && pc.IsCrouching ? 6f : 9.5f);
            // The phase advances only on the ground, at full rate from a move amount of 0.5 up.
            if (grounded) bobPhase += dt * hz * Mathf.Clamp01(moveAmt * 2f);
            // Airborne bob keeps 20% of its amplitude. The Hand Bob setting off keeps the hands
            // still; without a GameManager the bob defaults to on.
            bool bobOn = GameManager.Instance == null || GameManager.Instance.Save.settings.cameraBob;
            float amp = bobOn ? bobAmount * Mathf.Clamp01(moveAmt * 1.6f) * (grounded ? 1f : 0.2f) : 0f;
            // The x swing runs once per cycle. Abs(sin) makes the y dip always downward, twice per
            // cycle.
            Vector3 bob = new Vector3(Mathf.Cos(bobPhase) * amp, -Mathf.Abs(Mathf.Sin(bobPhase)) * amp, 0f);

            float idleBreath = Mathf.Sin(Time.time * 1.6f) * 0.003f;

            // Recoil spring (settles back to rest)
            recoilVel += (-recoilPos * 180f - recoilVel * 18f) * dt;
            // Velocity is updated before position. Stiffness 180 with damping 18 (16 for rotation)
            // is underdamped, so a kick overshoots slightly before it settles.
            recoilPos += recoilVel * dt;
            recoilRotVel += (-recoilRot * 180f - recoilRotVel * 16f) * dt;
            recoilRot += recoilRotVel * dt;

            // Lowering or raising the hands takes 0.25 s.
            lowered = Mathf.MoveTowards(lowered, targetLowered, dt * 4f);
            Vector3 dip = new Vector3(0f, -0.35f, -0.05f) * Mathf.SmoothStep(0f, 1f, lowered);

            // ── right hand: gun hand ──
            if (right.root)
            {
                float reach = 0f;
                if (reachTimer > 0f)
                {
                    reachTimer -= dt;
                    // Rises from 0 to 1 at the halfway point (about 0.22 s) and returns to 0 as
                    // the timer runs out.
                    reach = Mathf.Sin((1f - reachTimer / 0.45f) * Mathf.PI);
                }
                right.root.localPosition = right.basePos + swayPos + bob + recoilPos + dip
                    + new Vector3(0f, idleBreath, 0f)
                    + new Vector3(-0.04f, 0.03f, 0.12f) * reach;
                right.root.localRotation = Quaternion.Euler(
                    -recoilRot * 12f - reach * 10f,
                    swayPos.x * 300f,
                    swayPos.x * 200f) * right.baseRot;

                right.targetCurl[0] = held ? 0.7f : 0.55f; // thumb
                // Recoil squeezes the trigger finger: a recoilRot of 0.25 or more adds the full
                // 0.35.
                right.targetCurl[1] = (held ? 0.62f : 0.45f) + Mathf.Clamp01(recoilRot * 4f) * 0.35f; // trigger finger
                right.targetCurl[2] = held ? 0.92f : 0.85f;
                right.targetCurl[3] = held ? 0.95f : 0.9f;
                AnimateFingers(right, dt);
            }

            // ── left hand pose ──
            if (left.root)
            {
                float targetBlend = leftPose == LeftPose.Down ? 0f : 1f;
                // Raising or lowering the left hand takes 0.2 s. Hiding waits until the blend is
                // almost 0.
                leftBlend = Mathf.MoveTowards(leftBlend, targetBlend, dt * 5f);
                float b = Mathf.SmoothStep(0f, 1f, leftBlend);

                Vector3 downPos = new Vector3(-0.08f, -0.45f, -0.1f);
                float beamJitter = leftPose == LeftPose.Beam ? Mathf.Sin(Time.time * 30f) * 0.004f : 0f;
                left.root.localPosition = left.basePos + downPos * (1f - b) + swayPos * 1.2f + bob * 0.8f + dip
                    + new Vector3(beamJitter, beamJitter, 0f);
                left.root.localRotation = left.baseRot * Quaternion.Euler(0f, swayPos.x * 300f, -swayPos.x * 200f);

                float curl = leftPose switch
                {
                    LeftPose.Cast => -0.15f + Mathf.Sin(Time.time * 6f) * 0.05f, // wibbling open palm
                    LeftPose.Beam => 0.1f, // clawed, bracing
                    LeftPose.Reach => 0.35f,
                    _ => 0.4f
                };
                // Every finger, thumb included, gets the same curl for a pose.
                for (int i = 0; i < 4; i++) left.targetCurl[i] = curl;
                // hide the left hand when it is fully down
                left.root.gameObject.SetActive(leftBlend > 0.01f);
                AnimateFingers(left, dt);
            }
        }

        void AnimateFingers(HandRig rig, float dt)
        {
            for (int i = 0; i < 4; i++)
            {
                // Frame-rate dependent easing. Once dt × 14 reaches 1 (frames of about 71 ms or
                // longer), Lerp snaps straight to the target.
                rig.curl[i] = Mathf.Lerp(rig.curl[i], rig.targetCurl[i], dt * 14f);
                // At full curl the thumb bends 45°/40° and the fingers 75°/85°. A negative curl,
                // as in Cast, bends them slightly backward.
                float aAngle = rig.curl[i] * (i == 0 ? 45f : 75f);
                float bAngle = rig.curl[i] * (i == 0 ? 40f : 85f);
                if (rig.segA[i]) rig.segA[i].localRotation = rig.restA[i] * Quaternion.Euler(aAngle, 0f, 0f);
                if (rig.segB[i]) rig.segB[i].localRotation = rig.restB[i] * Quaternion.Euler(bAngle, 0f, 0f);
            }
        }
    }
}
