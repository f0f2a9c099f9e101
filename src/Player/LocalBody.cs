/*
 * Builds and drives the player's own first-person body. Build parents a new object under the
 * PlayerController, and Construct loads the player model, strips its colliders, attaches a
 * CharacterAnimator and dresses it once. LateUpdate then re-checks the saved cosmetics every 15
 * frames and feeds the animator speed, pose, aim and a lagged look yaw read from the controller.
 * It also re-attaches the held gadget when the weapon system's current weapon changes, and swaps
 * the renderers to one shared translucent material while the Cloak is active. Parts are put on
 * layer 14, held in FPBodyLayer.
 */
using AlienGame.AI;
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.Net;
using AlienGame.Save;
using AlienGame.Weapons;
using UnityEngine;

namespace AlienGame.Player
{
    /// <summary>The first-person avatar: the player model with hat/glasses anchors, dressed in
    /// the equipped cosmetics. Every part goes to a dedicated layer so the main camera never sees it.</summary>
    public class LocalBody : MonoBehaviour
    {
        private const int FPBodyLayer = 14;

        private Transform visual;
        private Transform hatAnchor;
        private Transform glassesAnchor;
        private Transform antennae;
        private Transform propeller;
        private GameObject hatGo;
        private GameObject glassesGo;
        private CharacterAnimator anim;
        private MaterialPropertyBlock mpb;
        private Renderer[] renderers;
        /// <summary>
        /// One material array per renderer, parallel to renderers, captured at the last ApplyLook
        /// so uncloaking can put the dressed materials back.
        /// </summary>
        private Material[][] originalMats;

        private PlayerController pc;
        private Cloak cloak;
        private Material cloakMat;
        private bool cloakShown;
        private string appliedHat, appliedGlasses, appliedOutfit, appliedFace;
        private WeaponSystem ws;
        private string heldId;
        public Transform Muzzle { get; private set; }
        private float lastYaw, yawLead;
        private Color appliedSkin;

        /// <summary>
        /// Sets pc and cloak before calling Construct, because ApplyLook and LateUpdate read them.
        /// </summary>
        public static LocalBody Build(PlayerController controller)
        {
            GameObject go = new GameObject("LocalBody");
            go.transform.SetParent(controller.transform, false);
            LocalBody lb = go.AddComponent<LocalBody>();
            lb.pc = controller;
            lb.cloak = controller.GetComponent<Cloak>();
            lb.Construct();
            return lb;
        }

        /// <summary>Depth-first transform lookup by name/prefix.</summary>
        private static Transform Find(Transform t, string n)
        {
            // Matches the exact name or the name followed by a dot and a suffix, so
            // "Propeller.001" also matches "Propeller". The first match in depth-first order is
            // returned, or null if none.
            if (t.name == n || t.name.StartsWith(n + ".")) return t;
            foreach (Transform c in t)
            {
                Transform hit = Find(c, n);
                if (hit) return hit;
            }
            return null;
        }

        private void Construct()
        {
            mpb = new MaterialPropertyBlock();

            GameObject model = Resources.Load<GameObject>("Models/AlienPlayer");
            // Without the model resource the component disables itself, so LateUpdate never runs
            // and the body stays empty.
            if (!model) { enabled = false; return; }
            visual = Object.Instantiate(model, transform).transform;
            visual.name = "Visual";
            visual.localScale = Vector3.one * 0.93f;
            hatAnchor = Find(visual, "HatAnchor");
            glassesAnchor = Find(visual, "GlassesAnchor");
            antennae = Find(visual, "Antennae");
            anim = visual.gameObject.AddComponent<CharacterAnimator>();
            anim.visualRoot = visual;
            anim.Setup();

            // Removes every collider under this object so the dressed model takes no part in
            // physics; Destroy takes effect at the end of the frame.
            foreach (Collider c in GetComponentsInChildren<Collider>())
                Destroy(c);

            // One material instance is shared by every renderer while cloaked, with its vertical
            // fade turned off.
            cloakMat = MaterialLibrary.BeamInstance(new Color(0.5f, 1.2f, 1.5f, 0.35f), 40f, 0.6f, 0.8f);
            cloakMat.SetFloat("_VerticalFade", 0f);

            ApplyLook(force: true);
        }

        /// <summary>Dresses the body in the equipped cosmetics — outfit + face + wearables.</summary>
        private void ApplyLook(bool force)
        {
            SaveData save = GameManager.Instance ? GameManager.Instance.Save : null;
            if (save == null || visual == null) return;
            string hat = save.equippedHat ?? "";
            string glasses = save.equippedGlasses ?? "";
            string outfit = save.equippedOutfit ?? "";
            string face = save.equippedFace ?? "";
            // Returns early when no equipped id and not the skin color changed since the last
            // application, which keeps the 15-frame poll cheap. Null ids became empty strings
            // above, so they compare equal to an empty slot.
            if (!force && hat == appliedHat && glasses == appliedGlasses &&
                outfit == appliedOutfit && face == appliedFace && save.skinColor == appliedSkin) return;
            appliedHat = hat; appliedGlasses = glasses; appliedOutfit = outfit; appliedFace = face;
            appliedSkin = save.skinColor;

            CosmeticDresser.Dress(visual, save.skinColor, outfit, face, FPBodyLayer);

            // Old wearables are destroyed before new ones are attached, and an empty id leaves
            // that slot without an object.
            if (hatGo) Destroy(hatGo);
            if (glassesGo) Destroy(glassesGo);
            hatGo = string.IsNullOrEmpty(hat) ? null : Cosmetics.Attach("Hat_" + hat, hatAnchor);
            glassesGo = string.IsNullOrEmpty(glasses) ? null : Cosmetics.Attach("Glasses_" + glasses, glassesAnchor);
            propeller = hatGo ? Find(hatGo.transform, "Propeller") : null;
            // Antennae show when no hat is attached or when the hat is propeller_cap; any other
            // hat hides them.
            if (antennae) antennae.gameObject.SetActive(hatGo == null || hat == "propeller_cap");

            // Renderers and materials are re-captured after dressing so originalMats matches the
            // new look. Resetting cloakShown makes the next LateUpdate re-apply cloakMat if the
            // cloak is still active.
            renderers = visual.GetComponentsInChildren<Renderer>(true);
            originalMats = new Material[renderers.Length][];
            for (int i = 0; i < renderers.Length; i++) originalMats[i] = renderers[i].sharedMaterials;
            Layers.SetLayerRecursive(gameObject, FPBodyLayer);
            cloakShown = false;
        }

        private void LateUpdate()
        {
            if (!pc || visual == null) return;
            // ApplyLook runs every 15th frame and does its work only when something changed.
            if (Time.frameCount % 15 == 0) ApplyLook(false);
            anim.Speed = pc.HorizontalSpeed;
            anim.Pose = pc.Seated ? CharPose.Sit : pc.IsCrouching ? CharPose.Crouch : CharPose.Idle;
            if (propeller) propeller.Rotate(0f, 720f * Time.deltaTime, 0f, Space.Self);

            if (!ws) ws = pc.GetComponent<WeaponSystem>();
            WeaponBase held = ws ? ws.Current : null;
            string id = held ? held.Id : "";
            // Re-attaches when the held id changes, and also whenever a weapon is held but no
            // Muzzle exists.
            if (id != heldId || (held && !Muzzle))
            {
                heldId = id;
                Muzzle = HeldGadget.Attach(visual, id, FPBodyLayer);
                if (held) HeldGadget.Tint(Muzzle, held.Color);
            }
            // Aiming pose only while a muzzle exists, the player isn't seated and the weapon wheel
            // isn't open.
            anim.AimRight = Muzzle && !pc.Seated && !(ws != null && ws.WheelOpen);

            // Yaw-follow lean: the body banks into turns and settles as the look swings
            // back — inertia made visible on a fast spin.
            float turnRate = Mathf.DeltaAngle(lastYaw, pc.Yaw) / Mathf.Max(Time.deltaTime, 0.0001f);
            lastYaw = pc.Yaw;
            // The turn rate in degrees per second is scaled by 0.12 and capped at ±35. A steady
            // 150°/s turn targets 18°, while a 90° snap in one 60 fps frame (5400°/s) caps at 35.
            // The factor deltaTime×6 (0.1 at 60 fps) eases the lean in and lets it settle to zero
            // once turning stops.
            yawLead = Mathf.Lerp(yawLead, Mathf.Clamp(turnRate * 0.12f, -35f, 35f),
                                 Time.deltaTime * 6f);
            // Head pitch follows 80% of the camera pitch, clamped to ±55°, so looking fully down
            // at 85° gives 55°.
            anim.LookPitch = Mathf.Clamp(pc.Pitch * 0.8f, -55f, 55f);
            anim.LookYaw = yawLead;

            bool cloaking = cloak && cloak.IsActive;
            // Materials change only when the cloak state flips. Cloaking fills every slot of each
            // renderer with cloakMat, uncloaking restores originalMats, and renderers destroyed
            // since capture are skipped.
            if (cloaking != cloakShown)
            {
                cloakShown = cloaking;
                for (int i = 0; i < renderers.Length; i++)
                {
                    if (!renderers[i]) continue;
                    if (cloaking)
                    {
                        var mats = new Material[renderers[i].sharedMaterials.Length];
                        for (int m = 0; m < mats.Length; m++) mats[m] = cloakMat;
                        renderers[i].sharedMaterials = mats;
                    }
                    else renderers[i].sharedMaterials = originalMats[i];
                }
            }
        }
    }
}
