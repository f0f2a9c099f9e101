// Stand-in for Unity's Physics queries and their result types: only the members the game calls; queries find nothing.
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

    /// <summary>A batched raycast: like every query here, it hits nothing.</summary>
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

        public static JobHandle ScheduleBatch(NativeArray<RaycastCommand> commands, NativeArray<RaycastHit> results,
            int minCommandsPerJob, int maxHits, JobHandle dependsOn = default)
        {
            for (int i = 0; i < results.Length; i++) results[i] = default;
            return dependsOn;
        }
    }

    /// <summary>Physics settings and queries; there is no collision world, so every query finds nothing.</summary>
    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        const int All = DefaultRaycastLayers;
        const QueryTriggerInteraction Global = QueryTriggerInteraction.UseGlobal;
        const float Inf = float.PositiveInfinity;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Inf, int layerMask = All,
            QueryTriggerInteraction queryTriggerInteraction = Global) { return false; }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Inf,
            int layerMask = All, QueryTriggerInteraction queryTriggerInteraction = Global) { hitInfo = default; return false; }

        public static bool Raycast(Ray ray, float maxDistance = Inf, int layerMask = All,
            QueryTriggerInteraction queryTriggerInteraction = Global) { return false; }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Inf, int layerMask = All,
            QueryTriggerInteraction queryTriggerInteraction = Global) { hitInfo = default; return false; }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Inf, int layerMask = All,
            QueryTriggerInteraction queryTriggerInteraction = Global) { return new RaycastHit[0]; }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = All,
            QueryTriggerInteraction queryTriggerInteraction = Global) { return false; }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = All,
            QueryTriggerInteraction queryTriggerInteraction = Global) { hitInfo = default; return false; }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Inf,
            int layerMask = All, QueryTriggerInteraction queryTriggerInteraction = Global) { hitInfo = default; return false; }

        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = Inf, int layerMask = All,
            QueryTriggerInteraction queryTriggerInteraction = Global) { hitInfo = default; return false; }

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Inf,
            int layerMask = All, QueryTriggerInteraction queryTriggerInteraction = Global) { return new RaycastHit[0]; }

        public static int SphereCastNonAlloc(Ray ray, float radius, RaycastHit[] results, float maxDistance = Inf,
            int layerMask = All, QueryTriggerInteraction queryTriggerInteraction = Global) { return 0; }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = Global) { return new Collider[0]; }

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results,
            int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = Global) { return 0; }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = All,
            QueryTriggerInteraction queryTriggerInteraction = Global) { return false; }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = All,
            QueryTriggerInteraction queryTriggerInteraction = Global) { return false; }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true) { }
    }
}
