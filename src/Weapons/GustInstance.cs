/*
 * Applies a gust in a cone and plays its leaf effect. Server knocks down each active, beamable NPC
 * that is in the cone, has a clear line of sight and was not knocked in the last 2.5 s. It then
 * shoves non-kinematic rigidbodies in the cone, except the player's, and emits noise at most every
 * half second. Visual launches pooled leaf cubes, each flown by a Fly coroutine on a hidden Runner
 * object. Fly returns each cube to the pool when it is done, and live tracks how many cubes are in
 * flight.
 */
using System.Collections.Generic;
using AlienGame.AI;
using AlienGame.Core;
using AlienGame.Missions;
using AlienGame.Stealth;
using UnityEngine;

namespace AlienGame.Weapons
{
    /// <summary>
    /// The Gust's server-side cone: a wedge in front of the emitter. Anyone caught is knocked down
    /// for a beat and anything loose in it gets a windy shove. Rate-limited per NPC so holding the
    /// button doesn't keep a guard down permanently.
    /// </summary>
    public static class GustInstance
    {
        public const float Range = 11f;
        public const float HalfAngle = 32f;            // degrees
        public const float KnockSeconds = 1.3f;

        /// <summary>
        /// This holds the time each NPC was last knocked down. It is cleared completely once it
        /// passes 64 entries, which also resets every NPC's cooldown.
        /// </summary>
        static readonly Dictionary<NPCBrain, float> lastKnock = new Dictionary<NPCBrain, float>();

        /// <summary>
        /// NPC, prop and hologram layers are removed from the mask, so only other geometry can
        /// block the line of sight to an NPC.
        /// </summary>
        static int WallMask => Layers.AimMask & ~((1 << Layers.NPC) | (1 << Layers.Props) | (1 << Layers.Hologram));

        public static void Server(Vector3 origin, Vector3 dir)
        {
            // A near-zero direction falls back to world forward, so the normalised direction is
            // never NaN.
            dir = dir.sqrMagnitude > 0.001f ? dir.normalized : Vector3.forward;
            // The cone test compares the dot product with cos(32°), about 0.848. Anything wider
            // fails.
            float cos = Mathf.Cos(HalfAngle * Mathf.Deg2Rad);
            int hit = 0;
            // NPCs in the cone
            var all = Object.FindObjectsByType<NPCBrain>(FindObjectsSortMode.None);
            for (int i = 0; i < all.Length; i++)
            {
                var n = all[i];
                if (!n || !n.isActiveAndEnabled || !n.CanBeam) continue;
                // The NPC is aimed at 0.9 m above its pivot, and the same point is used for the
                // linecast.
                Vector3 rel = n.transform.position + Vector3.up * 0.9f - origin;
                float dist = rel.magnitude;
                // The dist < 0.01 guard prevents dividing by zero for an NPC standing on the
                // origin.
                if (dist > Range || dist < 0.01f || Vector3.Dot(rel / dist, dir) < cos) continue;
                if (Physics.Linecast(origin, n.transform.position + Vector3.up * 0.9f, WallMask, QueryTriggerInteraction.Ignore)) continue;
                if (lastKnock.TryGetValue(n, out float last) && Time.time - last < 2.5f) continue;
                lastKnock[n] = Time.time;
                // The knockdown is given a point 2.5 m back along the gust direction and 0.4 m
                // below the NPC.
                n.EmpKnockdown(n.transform.position - dir * 2.5f + Vector3.down * 0.4f, KnockSeconds, false);
                hit++;
            }
            if (hit > 0 && MissionController.Instance) MissionController.Instance.StunsUsed += hit;

            // loose physics in the cone (crates, balls, dropped dishes...)
            var seen = new HashSet<Rigidbody>();
            // This sphere is a broad first pass. Each body found is then checked against the exact
            // range and angle test.
            foreach (var col in Physics.OverlapSphere(origin + dir * Range * 0.5f, Range * 0.55f, ~0, QueryTriggerInteraction.Ignore))
            {
                var rb = col.attachedRigidbody;
                // seen.Add returns false for a body already handled, so a body with several
                // colliders is shoved only once.
                if (!rb || rb.isKinematic || !seen.Add(rb)) continue;
                if (rb.GetComponentInParent<Player.PlayerController>()) continue;
                Vector3 rel = rb.worldCenterOfMass - origin;
                float d = rel.magnitude;
                if (d > Range || d < 0.01f || Vector3.Dot(rel / d, dir) < cos) continue;
                // The push falls from 9 at the origin to 3 at full range, divided by the square
                // root of the mass with a floor of 1. A 4 kg crate at 5.5 m gets 6 / 2 = 3.
                float mag = Mathf.Lerp(9f, 3f, d / Range) / Mathf.Max(1f, Mathf.Sqrt(rb.mass));
                // VelocityChange ignores mass, so the square-root division above is the only mass
                // scaling. An extra upward push of 35% lifts the body.
                rb.AddForce(dir * mag + Vector3.up * mag * 0.35f, ForceMode.VelocityChange);
            }
            // Noise is limited to once per 0.5 s, however often Server runs.
            if (Time.time - lastNoise > 0.5f)
            {
                lastNoise = Time.time;
                NoiseSystem.EmitLocal(origin, 14f, NoiseKind.Weapon, null, true);
            }
            if (lastKnock.Count > 64) lastKnock.Clear();
        }
        static float lastNoise;

        /// <summary>Client cosmetics: a small cone of leaves streaming with the wind.</summary>
        public static void Visual(Vector3 origin, Vector3 dir)
        {
            // If the Runner was destroyed, it is rebuilt and the counter and pool are reset, since
            // the pooled transforms may be gone too.
            if (!runner) { runner = new GameObject("GustFx").AddComponent<Runner>(); live = 0; pool.Clear(); }
            dir = dir.sqrMagnitude > 0.001f ? dir.normalized : Vector3.forward;
            // Each call adds at most six cubes and stops once 120 are in flight.
            for (int i = 0; i < 6 && live < 120; i++)
            {
                Transform t = null;
                while (pool.Count > 0 && !t) t = pool.Pop();
                if (!t)
                {
                    var o = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    MaterialLibrary.SafeDestroy(o.GetComponent<Collider>());
                    o.name = "Leaf";
                    o.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    t = o.transform;
                }
                t.gameObject.SetActive(true);
                t.position = origin + dir * 0.3f;
                t.rotation = Random.rotation;
                // The first cube of each batch is a thin white streak that flies straight along
                // the direction at 24 m/s.
                bool streak = i == 0;
                t.localScale = streak ? new Vector3(0.025f, 0.025f, 0.9f) : new Vector3(0.11f, 0.015f, 0.07f);
                t.GetComponent<Renderer>().sharedMaterial = streak
                    ? MaterialLibrary.Toon(new Color(0.85f, 1f, 0.9f), 0f)
                    : MaterialLibrary.Toon(LeafColors[Random.Range(0, LeafColors.Length)], 0f);
                // A leaf is tilted by up to ±25.6° (0.8 × 32) around a random axis, at 14 to 20
                // m/s.
                Vector3 v = Quaternion.AngleAxis(Random.Range(-HalfAngle, HalfAngle) * 0.8f, Random.onUnitSphere) * dir * Random.Range(14f, 20f);
                if (streak) { v = dir * 24f; t.rotation = Quaternion.LookRotation(dir); }
                live++;
                runner.StartCoroutine(Fly(t, v, streak));
            }
        }

        static System.Collections.IEnumerator Fly(Transform t, Vector3 v, bool streak)
        {
            float a = 0f, life = streak ? 0.35f : 0.55f;
            Vector3 spin = Random.insideUnitSphere * 900f;
            Vector3 s0 = t.localScale;
            while (t && a < life)
            {
                a += Time.deltaTime;
                t.position += v * Time.deltaTime;
                // Speed falls by about 3.7% per frame at 60 fps. Leaves also drift upward.
                v *= 1f - 2.2f * Time.deltaTime;
                if (!streak) { v += Vector3.up * 1.5f * Time.deltaTime; t.Rotate(spin * Time.deltaTime); }
                // Scale shrinks cubically: at half its life a cube is 87.5% of its size, and at
                // the end it reaches zero.
                t.localScale = s0 * (1f - Mathf.Pow(a / life, 3f));
                yield return null;
            }
            // live goes down even if the cube was destroyed, which keeps the 120 cap accurate.
            live--;
            if (t) { t.gameObject.SetActive(false); pool.Push(t); }
        }

        static readonly Color[] LeafColors = new[]
        {
            new Color(0.35f, 0.75f, 0.25f), new Color(0.55f, 0.85f, 0.3f),
            new Color(0.85f, 0.6f, 0.2f), new Color(0.7f, 0.35f, 0.15f),
        };
        static readonly Stack<Transform> pool = new Stack<Transform>();
        static int live;
        static Runner runner;
        class Runner : MonoBehaviour { }
    }
}
