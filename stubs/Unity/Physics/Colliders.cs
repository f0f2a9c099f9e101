// Stand-in for Unity's colliders and CharacterController: only the members the game calls.
namespace UnityEngine
{
    [System.Flags]
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    /// <summary>A collider: holds its shape; its bounds are the shape's box in world space.</summary>
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        internal virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.zero);

        public Bounds bounds => Renderer.WorldBox(transform, LocalBounds);

        /// <summary>The nearest point of the bounds.</summary>
        public Vector3 ClosestPoint(Vector3 position)
        {
            var b = bounds;
            Vector3 c = b.center, e = b.extents;
            return new Vector3(Mathf.Clamp(position.x, c.x - e.x, c.x + e.x), Mathf.Clamp(position.y, c.y - e.y, c.y + e.y),
                Mathf.Clamp(position.z, c.z - e.z, c.z + e.z));
        }

        /// <summary>The local bounds of the MeshFilter's mesh, if there is one.</summary>
        internal Bounds? MeshBounds()
        {
            var mf = GetComponent<MeshFilter>();
            return mf && mf.sharedMesh ? mf.sharedMesh.bounds : (Bounds?)null;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override Bounds LocalBounds => new Bounds(center, size);

        protected internal override void EngineAwake()
        {
            if (MeshBounds() is Bounds b) { center = b.center; size = b.size; }
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override Bounds LocalBounds => new Bounds(center, Vector3.one * (radius * 2f));

        protected internal override void EngineAwake()
        {
            if (MeshBounds() is Bounds b)
            {
                center = b.center;
                radius = Mathf.Max(b.extents.x, Mathf.Max(b.extents.y, b.extents.z));
            }
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>The axis of the capsule: 0 x, 1 y, 2 z.</summary>
        public int direction { get; set; } = 1;

        internal override Bounds LocalBounds
        {
            get
            {
                float d = radius * 2f, h = Mathf.Max(height, d);
                return new Bounds(center, direction == 0 ? new Vector3(h, d, d) : direction == 2 ? new Vector3(d, d, h) : new Vector3(d, h, d));
            }
        }

        protected internal override void EngineAwake()
        {
            if (MeshBounds() is Bounds b)
            {
                center = b.center;
                height = b.size.y;
                radius = Mathf.Max(b.extents.x, b.extents.z);
            }
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }

        internal override Bounds LocalBounds => sharedMesh ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);

        protected internal override void EngineAwake()
        {
            var mf = GetComponent<MeshFilter>();
            if (mf) sharedMesh = mf.sharedMesh;
        }
    }

    /// <summary>
    /// A character capsule. Move translates the transform; a capsule whose bottom reaches y = 0 stands on that
    /// plane and is grounded.
    /// </summary>
    public class CharacterController : Collider
    {
        public float height { get; set; } = 2f;
        public float radius { get; set; } = 0.5f;
        public Vector3 center { get; set; }
        public float stepOffset { get; set; } = 0.3f;
        public float slopeLimit { get; set; } = 45f;
        public bool isGrounded { get; private set; }
        public Vector3 velocity { get; private set; }

        internal override Bounds LocalBounds => new Bounds(center, new Vector3(radius * 2f, Mathf.Max(height, radius * 2f), radius * 2f));

        public CollisionFlags Move(Vector3 motion)
        {
            if (!enabled) return CollisionFlags.None;
            Vector3 start = transform.position, p = start + motion;
            float foot = center.y - height * 0.5f;
            isGrounded = p.y + foot <= 0f;
            if (isGrounded) p.y = 0f - foot;
            transform.position = p;
            float dt = Time.deltaTime;
            velocity = dt > 0f ? (p - start) / dt : Vector3.zero;
            return isGrounded ? CollisionFlags.Below : CollisionFlags.None;
        }
    }
}
