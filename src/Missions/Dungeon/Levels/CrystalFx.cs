/*
 * Spawns two kinds of short-lived crystal effects, flying shatter shards and a pulsing beam with a
 * point light at its far end, by building GameObjects at runtime. Each effect is animated by a
 * coroutine that runs on one hidden Runner object, created on first use. Every spawned object is
 * recorded in the shared live list through Track, so ClearAll can destroy whatever is left and
 * stop every running animation. SegmentDistance is a separate geometry helper that measures how
 * close a point is to a beam segment.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Mower = AlienGame.Boss.Mower;

namespace AlienGame.Missions.Dungeon.Levels
{
    /// <summary>Crystal fx: shatter shards + the beam line renderer
    /// (objects built from scratch - no prefabs).</summary>
    public static class CrystalFx
    {
        static Runner runner;
        /// <summary>
        /// Unity's destroyed-object check makes this rebuild the host object if the previous one
        /// was destroyed, for example on a scene change, so coroutines always get a living runner.
        /// </summary>
        static Runner R { get { return runner ? runner : (runner = new GameObject("CrystalFx").AddComponent<Runner>()); } }

        /// <summary>Drops every shard, beam and active coroutine the crystals left behind.</summary>
        public static void ClearAll()
        {
            foreach (var g in live) if (g) Object.Destroy(g);
            live.Clear();
            // Stopping the coroutines keeps them from running further frames, and the loop above
            // has already destroyed what they would animate.
            if (runner) runner.StopAllCoroutines();
        }
        /// <summary>
        /// Entries already destroyed by their own coroutines are pruned before each add, so the
        /// list does not keep growing with dead references.
        /// </summary>
        static GameObject Track(GameObject g) { live.RemoveAll(x => !x); live.Add(g); return g; }

        // shatter - elongated shards fly, bounce, fade
        public static void Shatter(Vector3 at, float size, Color c, int n)
        {
            var mat = AlienGame.Core.MaterialLibrary.Toon(c, 0f, c * 2.2f);
            for (int i = 0; i < n; i++)
            {
                var s = GameObject.CreatePrimitive(PrimitiveType.Cube);
                // The collider is removed so the shards never take part in physics, and Fly moves
                // them by hand instead.
                AlienGame.Core.MaterialLibrary.SafeDestroy(s.GetComponent<Collider>());
                s.name = "Shard";
                s.transform.position = at + Random.insideUnitSphere * size * 0.4f;
                s.transform.rotation = Random.rotation;
                // The shard size k is 12-30% of size, and the shard is stretched 1.4k tall by 0.4k
                // wide; with size 2 the largest shard is 0.24 × 0.84 × 0.24.
                float k = Random.Range(0.12f, 0.3f) * size;
                s.transform.localScale = new Vector3(k * 0.4f, k * 1.4f, k * 0.4f);
                var rend = s.GetComponent<Renderer>(); rend.sharedMaterial = mat; rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                Track(s);
                // The launch direction is biased upward, and the speed is 4-9 scaled by √size, so
                // size 4 gives 8-18 units per second.
                var v = (Random.insideUnitSphere + Vector3.up * 0.8f).normalized * Random.Range(4f, 9f) * Mathf.Sqrt(size);
                R.StartCoroutine(Fly(s.transform, v, Random.Range(0.9f, 1.5f)));
            }
            Mower.MowerAttacks.Puff(at, size * 0.9f, Color.Lerp(c, Color.white, 0.6f), 0.4f);
        }
        static IEnumerator Fly(Transform t, Vector3 v, float life)
        {
            // Each shard spins on its own random axis at up to 720 degrees per second.
            float age = 0f; Vector3 spin = Random.insideUnitSphere * 720f; Vector3 s0 = t.localScale;
            while (t && age < life)
            {
                age += Time.deltaTime;
                // The shard falls under a hand-applied gravity of 18 units/s².
                v += Vector3.down * 18f * Time.deltaTime;
                t.position += v * Time.deltaTime;
                // The plane y = 0.05 acts as the floor: a falling shard keeps 30% of its vertical
                // speed, pointing up, and loses half of its horizontal speed.
                if (t.position.y < 0.05f && v.y < 0){ v.y = -v.y*0.3f; v.x *= 0.5f; v.z *= 0.5f; } // bounce
                t.Rotate(spin * Time.deltaTime);
                // The shard keeps full scale until its last 0.3 s, then shrinks linearly; with
                // life 1.2 it starts shrinking at 0.9 and is half size at 1.05.
                t.localScale = s0 * Mathf.Clamp01((life - age) / 0.3f);
                yield return null;
            }
            if (t) Object.Destroy(t.gameObject);
        }

        // beam - the LineRenderer energy bar + a light at the destination
        public static void Beam(Vector3 a, Vector3 b, Color c, float width, float seconds)
        {
            var go = new GameObject("PrismBeam");
            var lr = go.AddComponent<LineRenderer>();
            lr.positionCount = 2; lr.SetPosition(0, a); lr.SetPosition(1, b);
            // HDR beam material instance, destroyed together with the beam
            var mat = AlienGame.Core.MaterialLibrary.BeamInstance(new Color(c.r * 3, c.g * 3, c.b * 3, 0.95f), 3, 4, 2.5f);
            // Sets this shader property to 0 on the per-beam material instance before the renderer
            // uses it.
            mat.SetFloat("_VerticalFade", 0f);
            lr.sharedMaterial = mat;
            lr.numCapVertices = 3; lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var lit = new GameObject("L").AddComponent<Light>();
            // The light is parented with worldPositionStays false and then moved to b, so it sits
            // at the destination and is destroyed along with the beam object.
            lit.transform.SetParent(go.transform, false); lit.transform.position = b;
            lit.type = LightType.Point; lit.range = 8; lit.intensity = 5; lit.color = c;
            Track(go);
            R.StartCoroutine(BeamLife(lr, width, seconds, mat));
        }
        static IEnumerator BeamLife(LineRenderer lr, float width, float seconds, Material m)
        {
            float t = 0f;
            while (lr && t < seconds)
            {
                t += Time.deltaTime;
                float f = t / seconds;
                // The width ramps up over the first 15% of the lifetime, holds until 60%, then
                // falls linearly to zero, with an 8% sine flicker on top; at f = 0.8 the envelope
                // is 1 - 0.2/0.4 = 0.5.
                lr.widthMultiplier = width * (f < 0.15f ? f / 0.15f : 1f - Mathf.Max(0f, (f - 0.6f) / 0.4f)) * (1f + Mathf.Sin(t * 50f) * 0.08f);
                yield return null;
            }
            if (lr) Object.Destroy(lr.gameObject); if (m) Object.Destroy(m);
        }

        // distance from point p to segment a-b
        public static float SegmentDistance(Vector3 p, Vector3 a, Vector3 b)
        {
            // t is the projection of p onto the segment, clamped to 0..1 so the nearest point
            // stays between a and b, and the Max guard makes a zero-length segment measure the
            // distance to a; for a=(0,0,0), b=(10,0,0), p=(12,3,0), t clamps to 1 and the result
            // is √13 ≈ 3.61.
            var ab = b - a; float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / Mathf.Max(0.0001f, ab.sqrMagnitude));
            return (a + ab * t - p).magnitude;
        }
        /// <summary>
        /// A static list shared by every effect, and the only record ClearAll has of what to
        /// destroy.
        /// </summary>
        static readonly List<GameObject> live = new List<GameObject>();
        /// <summary>
        /// An empty behaviour that exists only to host coroutines.
        /// </summary>
        class Runner : MonoBehaviour { }
    }
}
