// Stand-in for Unity's Physics queries and their result types: only the members the game calls; queries test the colliders as plain geometry.
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Jobs;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Rigidbody rigidbody => collider ? collider.attachedRigidbody : null;
        public Transform transform => collider ? collider.transform : null;
    }

    public struct ContactPoint
    {
        public Vector3 point { get; set; }
    }

    public class Collision
    {
        public Vector3 relativeVelocity { get; set; }
        public Rigidbody rigidbody { get; set; }
        /// <summary>
        /// In this stub this returns an all-default ContactPoint for any index, whereas Unity
        /// returns the contact recorded for that index.
        /// </summary>
        public ContactPoint GetContact(int index) { return default; }
    }

    public class ControllerColliderHit
    {
        public Vector3 normal { get; set; }
        public Collider collider { get; set; }
    }

    public struct QueryParameters
    {
        public int layerMask;
        public bool hitMultipleFaces;
        public QueryTriggerInteraction hitTriggers;
        public bool hitBackfaces;

        public QueryParameters(int layerMask = Physics.DefaultRaycastLayers, bool hitMultipleFaces = false,
            QueryTriggerInteraction hitTriggers = QueryTriggerInteraction.UseGlobal, bool hitBackfaces = false)
        {
            this.layerMask = layerMask;
            this.hitMultipleFaces = hitMultipleFaces;
            this.hitTriggers = hitTriggers;
            this.hitBackfaces = hitBackfaces;
        }
    }

    /// <summary>A batched raycast: each command is a Physics.Raycast, run at once.</summary>
    public struct RaycastCommand
    {
        public Vector3 from;
        public Vector3 direction;
        public QueryParameters queryParameters;
        public float distance;

        public RaycastCommand(Vector3 from, Vector3 direction, QueryParameters queryParameters, float distance = float.MaxValue)
        {
            this.from = from;
            this.direction = direction;
            this.queryParameters = queryParameters;
            this.distance = distance;
        }

        /// <summary>
        /// In this stub this runs every command at once and returns dependsOn, whereas Unity
        /// schedules a job and returns its handle. It also writes only the nearest hit of each
        /// command, at slot i * maxHits, and leaves the other slots default, whereas Unity fills up
        /// to maxHits hits per command.
        /// </summary>
        public static JobHandle ScheduleBatch(NativeArray<RaycastCommand> commands, NativeArray<RaycastHit> results,
            int minCommandsPerJob, int maxHits, JobHandle dependsOn = default)
        {
            for (int i = 0; i < results.Length; i++) results[i] = default;
            for (int i = 0; i < commands.Length; i++)
            {
                var c = commands[i];
                Physics.Raycast(c.from, c.direction, out var hit, c.distance, c.queryParameters.layerMask, c.queryParameters.hitTriggers);
                results[i * maxHits] = hit;
            }
            return dependsOn;
        }
    }

    /// <summary>
    /// Physics settings and queries. A query tests the shapes of the active, enabled colliders on the mask's layers
    /// (triggers as the query asks, or as queriesHitTriggers says), nearest first. A single cast, as Unity's, skips the
    /// colliders it starts in; the All and NonAlloc sphere casts report them at distance 0. Nothing is simulated.
    /// </summary>
    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        const int All = DefaultRaycastLayers;
        const QueryTriggerInteraction Global = QueryTriggerInteraction.UseGlobal;
        const float Inf = float.PositiveInfinity;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static bool queriesHitTriggers { get; set; } = true;

        /// <summary>
        /// Sweeps a sphere of the radius (0 for a ray) along the direction: one hit per collider that it touches within
        /// the distance, nearest first; those it starts in come at distance 0, point zero and normal against the sweep,
        /// if overlaps is set.
        /// </summary>
        static List<RaycastHit> Sweep(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask,
            QueryTriggerInteraction triggers, bool overlaps)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            bool hitTriggers = triggers == QueryTriggerInteraction.Collide || triggers == Global && queriesHitTriggers;
            foreach (var c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0 || c.isTrigger && !hitTriggers) continue;
                var shape = c.Shape;
                float t = shape.Sweep(origin, dir, radius, maxDistance);
                if (t < 0f || t == 0f && !overlaps) continue;
                Vector3 normal = -dir, point = t == 0f ? Vector3.zero : shape.Closest(origin + dir * t, out normal);
                hits.Add(new RaycastHit { point = point, normal = normal, distance = t, collider = c });
            }
            return hits.OrderBy(h => h.distance).ToList();
        }

        static bool First(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        /// <summary>The colliders within the radius of the segment from point0 to point1.</summary>
        static Collider[] Overlap(Vector3 point0, Vector3 point1, float radius, int layerMask, QueryTriggerInteraction triggers)
        {
            return Sweep(point0, point1 - point0, radius, (point1 - point0).magnitude, layerMask, triggers, true).Select(h => h.collider).ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Inf, int layerMask = All,
            QueryTriggerInteraction queryTriggerInteraction = Global)
            => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Inf,
            int layerMask = All, QueryTriggerInteraction queryTriggerInteraction = Global)
            => First(Sweep(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

        public static bool Raycast(Ray ray, float maxDistance = Inf, int layerMask = All,
            QueryTriggerInteraction queryTriggerInteraction = Global)
            => Raycast(ray.origin, ray.direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Inf, int layerMask = All,
            QueryTriggerInteraction queryTriggerInteraction = Global)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>
        /// In this stub the hits come sorted nearest first, whereas Unity does not promise any
        /// order.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Inf, int layerMask = All,
            QueryTriggerInteraction queryTriggerInteraction = Global)
            => Sweep(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, false).ToArray();

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = All,
            QueryTriggerInteraction queryTriggerInteraction = Global)
            => Linecast(start, end, out _, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = All,
            QueryTriggerInteraction queryTriggerInteraction = Global)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Inf,
            int layerMask = All, QueryTriggerInteraction queryTriggerInteraction = Global)
            => First(Sweep(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = Inf, int layerMask = All,
            QueryTriggerInteraction queryTriggerInteraction = Global)
            => SphereCast(ray.origin, radius, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Inf,
            int layerMask = All, QueryTriggerInteraction queryTriggerInteraction = Global)
            => Sweep(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();

        public static int SphereCastNonAlloc(Ray ray, float radius, RaycastHit[] results, float maxDistance = Inf,
            int layerMask = All, QueryTriggerInteraction queryTriggerInteraction = Global)
        {
            var hits = Sweep(ray.origin, ray.direction, radius, maxDistance, layerMask, queryTriggerInteraction, true);
            int n = System.Math.Min(hits.Count, results.Length);
            hits.CopyTo(0, results, 0, n);
            return n;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = Global)
            => Overlap(position, position, radius, layerMask, queryTriggerInteraction);

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results,
            int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = Global)
        {
            var found = Overlap(point0, point1, radius, layerMask, queryTriggerInteraction);
            int n = System.Math.Min(found.Length, results.Length);
            System.Array.Copy(found, results, n);
            return n;
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = All,
            QueryTriggerInteraction queryTriggerInteraction = Global)
            => Overlap(start, end, radius, layerMask, queryTriggerInteraction).Length > 0;

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = All,
            QueryTriggerInteraction queryTriggerInteraction = Global)
            => Overlap(position, position, radius, layerMask, queryTriggerInteraction).Length > 0;

        /// <summary>
        /// This does nothing in this stub, whereas Unity stops the two colliders from colliding
        /// with each other.
        /// </summary>
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true) { }
    }
}
