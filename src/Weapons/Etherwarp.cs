using AlienGame.Core;
using AlienGame.Net;
using UnityEngine;

namespace AlienGame.Weapons
{
    /// <summary>
    /// Point at something and pull the trigger: you blink to (roughly) where you're looking,
    /// on top of a crate, a roof edge, a ledge. Costs a third of your energy.
    /// </summary>
    public class Etherwarp : WeaponBase
    {
        public const string WeaponId = "etherwarp";
        public float range = 55f;
        [Tooltip("How far above the aimed point we'll look for a surface to stand on (climbing walls, crates, roofs)")]
        public float maxClimb = 12f;

        public override string Id => WeaponId;
        public override string DisplayName => "Etherwarp";
        public override string Description => "Point and fire to warp on top of whatever you're aiming at. Costs a third of your energy.";
        public override Color Color => new Color(0.7f, 0.45f, 1f);
        public override string Icon => "EW";
        public override float Cooldown => 0.6f;
        /// <summary>
        /// A third of the energy pool's max, e.g. a 100 max costs about 33.3. 33 is used when there
        /// is no energy component.
        /// </summary>
        float EnergyCost => energy ? energy.max / 3f : 33f;
        public override string AimHint => aimHint;

        Transform marker;
        Material markerMat;
        bool hasTarget;
        Vector3 target;
        string aimHint;

        public override void Init(Player.PlayerController controller, Camera camera, Player.FirstPersonHands h)
        {
            base.Init(controller, camera, h);
            // The marker is a root object, not a child of the weapon, so it can sit at the landing
            // spot. It has to be destroyed separately, as OnDestroy does.
            marker = new GameObject("EtherwarpMarker").transform;
            // Ring and ghost share this one material instance, so a single SetFloat in Tick drives
            // both.
            markerMat = MaterialLibrary.BeamInstance(new Color(1.4f, 0.8f, 2.2f, 0.8f), 6f, 1.5f, 1.2f);
            markerMat.SetFloat("_VerticalFade", 0f);
            var ring = MaterialLibrary.Prim(PrimitiveType.Cylinder, "Ring", marker, new Vector3(0, 0.03f, 0), new Vector3(1, 0.02f, 1));
            ring.GetComponent<Renderer>().sharedMaterial = markerMat;
            var ghost = MaterialLibrary.Prim(PrimitiveType.Cylinder, "Ghost", marker, new Vector3(0, 0.9f, 0), new Vector3(0.55f, 0.9f, 0.55f));
            ghost.GetComponent<Renderer>().sharedMaterial = markerMat;
            foreach (var r in marker.GetComponentsInChildren<Renderer>())
            {
                r.gameObject.layer = 13;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            marker.gameObject.SetActive(false);
        }
        void OnDestroy() { if (marker) Destroy(marker.gameObject); }

        public override void OnUnequip()
        {
            base.OnUnequip();
            if (marker) marker.gameObject.SetActive(false);
        }

        public override void Tick(float dt)
        {
            // Cleared every tick so the hint disappears as soon as the weapon is unequipped or no
            // landing is found.
            aimHint = null;
            if (!IsEquipped || !marker) return;
            hasTarget = FindLanding(out target);
            marker.gameObject.SetActive(hasTarget);
            if (!hasTarget) return;
            marker.position = target;
            marker.rotation = Quaternion.Euler(0, Time.time * 90f, 0);
            // With no energy component this is false, so the marker stays dim.
            bool affordable = energy && energy.Current >= EnergyCost;
            // When affordable it pulses between 0.85 and 1.35. Otherwise it holds a fixed dim
            // 0.35.
            markerMat.SetFloat("_Intensity", affordable ? 1.1f + Mathf.Sin(Time.time * 6f) * 0.25f : 0.35f);
            aimHint = affordable ? InputHints.Label(HintAction.Fire) + ": Etherwarp" : "Etherwarp: not enough energy";
        }

        public override void FireDown()
        {
            if (!Ready) return;
            if (!hasTarget && !FindLanding(out target)) { Audio.AudioManager.PlayUI("ui_deny", 0.4f); return; }
            // Recomputes the landing at fire time so the warp uses the current aim, not the target
            // from the last Tick.
            if (!FindLanding(out target)) { Audio.AudioManager.PlayUI("ui_deny", 0.4f); return; }
            // Energy is spent only once a landing exists, and the cooldown starts only after it is
            // paid.
            if (!Spend(EnergyCost)) return;
            lastUse = Time.time;
            if (cloak) cloak.Break();
            // Captured before Warp so the departure flash and noise happen where the player stood.
            Vector3 from = pc.transform.position;
            Flash(from);
            pc.Warp(target);
            Flash(target);
            hands.AddRecoil(new Vector3(0, 0.02f, -0.06f), 2f);
            Rumble.Pulse(0.4f, 0.6f, 0.15f);
            Audio.AudioManager.Play2D("beam_arrive", 0.8f, 0.05f);
            GameActions.Noise(from, 4f, Stealth.NoiseKind.Impact, pc.gameObject, true);
            GameActions.Noise(target, 4f, Stealth.NoiseKind.Impact, pc.gameObject, true);
        }

        /// <summary>
        /// Find where to blink: follow the aim ray until it hits something, then prefer the point on
        /// top of what you hit (for a floor/ledge) or over its edge, above it. Returns the feet spot
        /// (slightly above the surface) that has room for your capsule. Aiming at an NPC finds nothing.
        /// </summary>
        bool FindLanding(out Vector3 landing)
        {
            landing = default;
            if (!Physics.Raycast(AimRay, out RaycastHit hit, range, Layers.AimMask, QueryTriggerInteraction.Ignore)) return false;
            if (hit.collider.GetComponentInParent<AI.NPCBrain>()) return false;          // can't teleport on patrol heads
            int mask = Layers.SightBlockers;
            // A normal.y above 0.6 means a slope under about 53 degrees, which counts as something
            // to stand on.
            if (hit.normal.y > 0.6f)
                return Fits(hit.point, out landing);                                   // hit a floor/ledge/roof
            // aimed at a wall: go over the top of it
            Vector3 over = hit.point - new Vector3(hit.normal.x, 0, hit.normal.z).normalized * 0.3f;
            // Over is 0.3 m past the hit, into the wall. A hit on a ceiling has no horizontal
            // normal, so over is just the hit point.
            float limit = hit.point.y + maxClimb;
            // A ceiling found 0.3 m out from the wall caps the climb. A beam 3 m above the hit
            // starts the top search at 2.95 m, not at maxClimb.
            if (Physics.Raycast(hit.point + hit.normal * 0.3f, Vector3.up, out RaycastHit up, maxClimb, mask, QueryTriggerInteraction.Ignore))
                limit = Mathf.Min(limit, up.point.y - 0.05f);
            // The top must be walkable and no more than 5 cm below the hit, so the search can't
            // settle under the aimed point.
            if (Physics.Raycast(new Vector3(over.x, limit, over.z), Vector3.down, out RaycastHit top, maxClimb + 0.5f, mask, QueryTriggerInteraction.Ignore)
                && top.normal.y > 0.6f && top.point.y >= hit.point.y - 0.05f && Fits(top.point, out landing)) return true;
            // otherwise drop down in front of the wall
            if (Physics.Raycast(hit.point + hit.normal * 0.7f + Vector3.up * 0.5f, Vector3.down, out RaycastHit far, 30f, mask, QueryTriggerInteraction.Ignore)
                && far.normal.y > 0.6f && Fits(far.point, out landing)) return true;
            return false;
        }

        /// <summary>Is there room for the player's capsule standing at this feet point (with a couple of sidesteps)?</summary>
        bool Fits(Vector3 feet, out Vector3 landing)
        {
            // in the endless arena, only land where there's a roof overhead (keeps you inside)
            if (Missions.Endless.EndlessDirector.Instance
                && !Physics.Raycast(feet + Vector3.up * 0.3f, Vector3.up, 9f, Layers.SightBlockers, QueryTriggerInteraction.Ignore))
            { landing = default; return false; }
            var cc = pc.GetComponent<CharacterController>();
            // Defaults of 0.35 radius and 1.8 height apply when there is no CharacterController.
            float r = cc ? cc.radius : 0.35f;
            float h = cc ? cc.height : 1.8f;
            int mask = Layers.SightBlockers;
            foreach (var off in new[] { Vector3.zero, Vector3.forward, Vector3.back, Vector3.left, Vector3.right })
            {
                // Sidesteps follow world axes, r + 0.1 apart (0.45 m with the default radius).
                // Each try is lifted 5 cm, and the lifted point is what gets returned.
                Vector3 f = feet + off * (r + 0.1f) + Vector3.up * 0.05f;
                // With the defaults the sphere centres sit at 0.37 and 1.45 with radius 0.3325.
                // That leaves about 9 cm between the capsule and the surface, so the floor itself
                // never counts as overlap.
                if (!Physics.CheckCapsule(f + Vector3.up * (r + 0.02f), f + Vector3.up * (h - r), r * 0.95f, mask, QueryTriggerInteraction.Ignore))
                { landing = f; return true; }
            }
            landing = default; return false;
        }

        static void Flash(Vector3 at)
        {
            var f = new GameObject("WarpFlash") { transform = { position = at + Vector3.up } };
            var l = f.AddComponent<Light>();
            l.color = new Color(0.75f, 0.5f, 1f);
            l.range = 6f;
            l.intensity = 5f;
            // The flash light lives for 0.18 s.
            Destroy(f, 0.18f);
            Audio.AudioManager.PlayLocal("cloak_off", at, 0.6f, 20f);
        }
    }
}
