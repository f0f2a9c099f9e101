/*
 * Throws a projector sphere that settles, then shows an animated hologram for 9 s before removing
 * itself. Spawn builds the body, sets the logic flag and starts Run. Run waits for the projector
 * to come to rest, builds the hologram from primitives that share one material, animates it, and
 * emits Decoy noise only when logic is set. ActiveCount is raised in Run and lowered once in
 * OnDestroy.
 */
using System.Collections;

using UnityEngine;
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.Stealth;

namespace AlienGame.Weapons
{
    /// <summary>Tossed holo-decoy: lands, then forms a glitchy humanoid hologram that emits noise.</summary>
    public class DecoyInstance : MonoBehaviour
    {
        public const float Duration = 9f;
        public const float NoiseRadius = 13f;
        /// <summary>
        /// Raised when Run starts and lowered in OnDestroy, never below zero.
        /// </summary>
        public static int ActiveCount;
        bool logic, counted;

        IEnumerator Run(Rigidbody rb)
        {
            ActiveCount++;
            counted = true;
            float age = 0f;
            yield return new WaitForSeconds(0.25f);
            // The 2.5 s cap counts only after the 0.25 s wait, so settling takes at most about
            // 2.75 s; the threshold is a speed of roughly 0.22 m/s.
            while (age < 2.5f && rb.linearVelocity.sqrMagnitude > 0.05f)
            {
                age += Time.deltaTime;
                yield return null;
            }
            rb.isKinematic = true;
            transform.rotation = Quaternion.identity;

            // hologram
            var holo = new GameObject("Hologram").transform;
            holo.position = transform.position + Vector3.up * 0.1f;
            var mat = MaterialLibrary.BeamInstance(new Color(1.6f, 1.2f, 0.4f, 0.9f), 30f, 1.2f, 1.2f);
            mat.SetFloat("_VerticalFade", 0f);
            // Every part shares mat, so the intensity change below affects the whole figure at
            // once.
            GameObject Part(PrimitiveType type, Vector3 pos, Vector3 scale)
            {
                var g = GameObject.CreatePrimitive(type);
                MaterialLibrary.SafeDestroy(g.GetComponent<Collider>());
                g.transform.SetParent(holo, false);
                g.transform.localPosition = pos;
                g.transform.localScale = scale;
                g.GetComponent<Renderer>().sharedMaterial = mat;
                g.layer = 13;
                return g;
            }
            var head = Part(PrimitiveType.Capsule, new Vector3(0, 0.75f, 0), new Vector3(0.45f, 0.4f, 0.45f));
            var torso = Part(PrimitiveType.Sphere, new Vector3(0, 1.45f, 0), new Vector3(0.6f, 0.5f, 0.55f));
            var armL = Part(PrimitiveType.Capsule, new Vector3(-0.35f, 0.9f, 0), new Vector3(0.12f, 0.3f, 0.12f));
            var armR = Part(PrimitiveType.Capsule, new Vector3(0.35f, 0.9f, 0), new Vector3(0.12f, 0.3f, 0.12f));
            Part(PrimitiveType.Cylinder, new Vector3(0, 0.05f, 0), new Vector3(0.5f, 0.02f, 0.5f));  // base ring
            var light = new GameObject("HoloLight").AddComponent<Light>();
            light.transform.SetParent(holo, false);
            light.transform.localPosition = Vector3.up;
            light.color = new Color(1f, 0.8f, 0.4f); light.range = 4f; light.intensity = 2f;

            float t = 0f;
            float noiseTimer = 0f;
            // The loop follows the hologram and plays only if a clip loaded.
            var buzz = AudioManager.CreateLoop("decoy_loop", holo, 0.8f, true);
            if (buzz && buzz.clip) buzz.Play();
            while (t < Duration)
            {
                t += Time.deltaTime;
                noiseTimer -= Time.deltaTime;
                // The timer starts at 0, so the first noise comes on the first frame and then
                // every 1.5 s, about six times over the 9 s.
                if (logic && noiseTimer <= 0f)
                {
                    noiseTimer = 1.5f;
                    NoiseSystem.EmitLocal(holo.position, NoiseRadius, NoiseKind.Decoy, holo.gameObject, false);
                }
                // All the limb motion runs at 9 radians per second, and the arms are offset by 1.3
                // times that rate.
                float f = t * 9f;
                head.transform.localRotation = Quaternion.Euler(0, 0, Mathf.Sin(f) * 15f);
                torso.transform.localPosition = new Vector3(Mathf.Sin(f) * 0.1f, 1.45f + Mathf.Abs(Mathf.Sin(f)) * 0.08f, 0);
                armL.transform.localRotation = Quaternion.Euler(0, 0, 140f + Mathf.Sin(f * 1.3f) * 30f);
                armR.transform.localRotation = Quaternion.Euler(0, 0, -140f - Mathf.Sin(f * 1.3f + 1f) * 30f);
                holo.Rotate(0, 60 * Time.deltaTime, 0);
                // During the last second the brightness fades linearly (0.5 at t=8.5), with a
                // random flicker between 85% and 100%.
                mat.SetFloat("_Intensity", 1.2f * (t > 8f ? (9f - t) : 1f) * (0.85f + Random.value * 0.15f));
                yield return null;
            }
            Destroy(holo.gameObject);
            Destroy(gameObject);
        }

        void OnDestroy()
        {
            // The counted flag ensures a decoy is subtracted only if Run started, and only once.
            if (counted) { counted = false; ActiveCount = Mathf.Max(0, ActiveCount - 1); }
        }

        public static void Spawn(Vector3 pos, Vector3 vel, bool logic)
        {
            var holder = MaterialLibrary.Prim(PrimitiveType.Sphere, "DecoyProjector", null,
                pos, Vector3.one * 0.16f, new Color(1f, 0.8f, 0.3f), true, 0.012f);
            holder.layer = 13;              // projectile layer
            var rb = holder.AddComponent<Rigidbody>();
            rb.mass = 0.4f;
            // Continuous dynamic collision is used for the fast throw.
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            rb.linearVelocity = vel;
            var ac = holder.AddComponent<DecoyInstance>();
            // Set before the coroutine starts, because Run reads it from its first frame on.
            ac.logic = logic;
            ac.StartCoroutine(ac.Run(rb));
        }
    }
}
