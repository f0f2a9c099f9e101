/*
 * Pooled spark particles. Emit takes spark transforms from a shared stack, or builds collider-less
 * capsules with one shared emissive material, and places them at the hit point. It then starts a
 * Fly coroutine for each one on a runner object created on first use. Fly moves the spark under
 * gravity, points it along its velocity and shrinks it to nothing over its life, then deactivates
 * it and pushes it back onto the pool.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace AlienGame.Weapons
{
    public static class ImpactSparks
    {
        private static Runner runner;
        private static Material mat;
        private static readonly Stack<Transform> pool = new Stack<Transform>();

        /// <summary>
        /// The runner is created on first use, and again whenever the existing one has been
        /// destroyed.
        /// </summary>
        private static Runner R => runner ? runner : (runner = new GameObject("ImpactSparks").AddComponent<Runner>());

        public static void Emit(Vector3 at, Vector3 normal, int count, Color color)
        {
            if (!mat) mat = Core.MaterialLibrary.Toon(new Color(1f, 0.6f, 0.2f), 0f, new Color(3f, 1.4f, 0.4f));
            for (int i = 0; i < count; i++)
            {
                Transform s = pool.Count > 0 ? pool.Pop() : null;
                // A popped entry may be a destroyed transform; in that case a new spark is built
                // instead.
                if (!s)
                {
                    GameObject g = GameObject.CreatePrimitive(PrimitiveType.Capsule);
                    Core.MaterialLibrary.SafeDestroy(g.GetComponent<Collider>());
                    g.name = "Spark";
                    Renderer r = g.GetComponent<Renderer>();
                    r.sharedMaterial = mat;
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    s = g.transform;
                }
                s.gameObject.SetActive(true);
                s.position = at + normal * 0.02f;
                s.localScale = new Vector3(0.012f, 0.012f, Random.Range(0.04f, 0.09f));
                // The direction is the surface normal jittered by up to 0.9, at a speed of 2.5 to
                // 6, plus an extra 0.5 to 2 upward.
                Vector3 v = (normal + Random.insideUnitSphere * 0.9f).normalized * Random.Range(2.5f, 6f) + Vector3.up * Random.Range(0.5f, 2f);
                R.StartCoroutine(Fly(s, v, Random.Range(0.25f, 0.55f)));
            }
        }

        private static IEnumerator Fly(Transform s, Vector3 v, float life)
        {
            float t = 0f;
            Vector3 baseScale = s.localScale;
            while (s && t < life)
            {
                float dt = Time.deltaTime; t += dt;
                v += Physics.gravity * dt;
                s.position += v * dt;
                if (v.sqrMagnitude > 0.01f) s.rotation = Quaternion.LookRotation(v);
                // The scale shrinks linearly over a life of 0.25 to 0.55 s.
                s.localScale = baseScale * (1f - t / life);
                yield return null;
            }
            // Only sparks that still exist go back to the pool.
            if (s) { s.gameObject.SetActive(false); pool.Push(s); }
        }

        private class Runner : MonoBehaviour { }
    }
}
