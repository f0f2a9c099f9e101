/*
 * Throws a small projector sphere that flies under physics until it settles or its flight timer
 * runs out. It then freezes and builds a spinning, walking hologram robot that lasts Duration
 * seconds. Every copy plays the loop sound and the animation, but only a copy spawned with logic
 * set emits decoy noise. ActiveCount tracks running decoys: Run increments it, and OnDestroy
 * decrements it once, guarded by counted. Disabling the projector destroys it along with its
 * hologram, which ends the run early.
 */
using System.Collections;
using UnityEngine;
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.Stealth;

namespace AlienGame.Weapons
{
    /// <summary>
    /// A thrown projector that lands and shows a walking holographic robot for a few seconds.
    /// logic = the copy that emits decoy noise; visual-only copies just play the hologram.
    /// </summary>
    public class DecoyInstance : MonoBehaviour
    {
        public const float Duration = 9;
        public const float NoiseRadius = 13;

        /// <summary>Number of decoys currently running.</summary>
        public static int ActiveCount;
        bool logic;

        public static void Spawn(Vector3 pos, Vector3 vel, bool logic)
        {
            var proj = MaterialLibrary.Prim(PrimitiveType.Sphere, "DecoyProjector", null, pos, Vector3.one * 0.16f,
                new Color(1f, 0.8f, 0.3f), true, 0.012f);
            proj.layer = 13;
            var rb = proj.AddComponent<Rigidbody>();
            // Continuous dynamic detection keeps this small, fast body from passing through thin
            // geometry.
            rb.mass = 0.4f; rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            rb.linearVelocity = vel;
            var di = proj.AddComponent<DecoyInstance>(); di.logic = logic;
            di.StartCoroutine(di.Run(rb));
        }

        bool counted;
        Transform holo;

        void OnDisable()
        {
            // A disabled projector's run has ended, so it goes away along with its hologram.
            if (holo) Destroy(holo.gameObject);
            Destroy(gameObject);
        }

        void OnDestroy()
        {
            // The counted guard makes each decoy decrement at most once. The Max keeps the count
            // from going negative.
            if (counted) { counted = false; ActiveCount = Mathf.Max(0, ActiveCount - 1); }
        }

        IEnumerator Run(Rigidbody rb)
        {
            // A decoy counts as active from the moment its run starts, including the flight.
            ActiveCount++; counted = true;
            // fly up to 2.5 s, or until it stops moving
            float flyTimer = 0;
            // Without this wait, a throw that starts slower than the threshold would freeze at the
            // throw point. Flight can therefore last up to 2.75 s in all.
            yield return new WaitForSeconds(0.25f);
            // A squared speed of 0.05 is about 0.22 m/s.
            while (flyTimer < 2.5f && rb.linearVelocity.sqrMagnitude > 0.05f) { flyTimer += Time.deltaTime; yield return null; }
            // Making it kinematic stops it drifting or being pushed while the hologram plays.
            rb.isKinematic = true;
            transform.rotation = Quaternion.identity;

            // The hologram is a separate root object, not a child of the projector, so it is
            // destroyed explicitly here at the end and in OnDisable.
            holo = new GameObject("Hologram").transform;
            holo.position = transform.position + Vector3.up * 0.1f;
            var mat = MaterialLibrary.BeamInstance(new Color(1.6f, 1.2f, 0.4f, 0.9f), 30, 1.2f, 1.2f);
            mat.SetFloat("_VerticalFade", 0);

            // Each part drops its collider and shares one material, so the single intensity change
            // below drives the whole hologram.
            Transform Part(PrimitiveType type, Vector3 pos, Vector3 scale)
            {
                var p = GameObject.CreatePrimitive(type);
                MaterialLibrary.SafeDestroy(p.GetComponent<Collider>());
                p.transform.SetParent(holo, false);
                p.transform.localPosition = pos;
                p.transform.localScale = scale;
                p.GetComponent<Renderer>().sharedMaterial = mat;
                p.layer = 13;
                return p.transform;
            }
            var body = Part(PrimitiveType.Capsule, new Vector3(0, 0.75f, 0), new Vector3(0.45f, 0.4f, 0.45f));
            var head = Part(PrimitiveType.Sphere, new Vector3(0, 1.45f, 0), new Vector3(0.6f, 0.5f, 0.55f));
            var armL = Part(PrimitiveType.Capsule, new Vector3(-0.35f, 0.9f, 0), new Vector3(0.12f, 0.3f, 0.12f));
            var armR = Part(PrimitiveType.Capsule, new Vector3(0.35f, 0.9f, 0), new Vector3(0.12f, 0.3f, 0.12f));
            Part(PrimitiveType.Cylinder, new Vector3(0, 0.05f, 0), new Vector3(0.5f, 0.02f, 0.5f)); // projector base ring

            var light = new GameObject("HoloLight").AddComponent<Light>();
            light.transform.SetParent(holo, false);
            light.transform.localPosition = Vector3.up;
            light.color = new Color(1f, 0.8f, 0.4f); light.range = 4; light.intensity = 2;

            float t = 0, noiseTimer = 0;
            var loop = AudioManager.CreateLoop("decoy_loop", holo, 0.8f, true);
            // The loop plays only if a clip was found.
            if (loop && loop.clip) loop.Play();
            while (t < Duration)
            {
                t += Time.deltaTime; noiseTimer -= Time.deltaTime;
                // noiseTimer starts at 0, so noise fires on the first frame and then every 1.5 s.
                // Over 9 seconds that is six emissions, at about 0, 1.5, …, 7.5 s.
                if (logic && noiseTimer <= 0) { noiseTimer = 1.5f; NoiseSystem.EmitLocal(holo.position, NoiseRadius, NoiseKind.Decoy, holo.gameObject, false); }
                // A phase rate of 9 rad/s gives a sway cycle of about 0.7 s.
                float walk = t * 9;
                body.localRotation = Quaternion.Euler(0, 0, Mathf.Sin(walk) * 15);
                head.localPosition = new Vector3(Mathf.Sin(walk) * 0.1f, 1.45f + Mathf.Abs(Mathf.Sin(walk)) * 0.08f, 0);
                // The arms swing ±30° around 140° and mirror each other, with the right arm offset
                // by one radian.
                armL.localRotation = Quaternion.Euler(0, 0, 140 + Mathf.Sin(walk * 1.3f) * 30);
                armR.localRotation = Quaternion.Euler(0, 0, -140 - Mathf.Sin(walk * 1.3f + 1) * 30);
                holo.Rotate(0, 60 * Time.deltaTime, 0);
                // flicker, fading out over the last second
                mat.SetFloat("_Intensity", 1.2f * (t > Duration - 1 ? Duration - t : 1) * (0.85f + Random.value * 0.15f));
                yield return null;
            }
            // Destroying the projector also runs OnDestroy, which releases its ActiveCount slot.
            Destroy(holo.gameObject); Destroy(gameObject);
        }
    }
}
