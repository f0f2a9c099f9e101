// Stand-in for Unity's colliders and CharacterController: only the members the game calls.
namespace UnityEngine
{
    [System.Flags]
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    /// <summary>
    /// A convex shape in world space: the points within radius of a box of half size half about center, turned by
    /// rotation. A box has radius 0, a sphere half size 0, a capsule a half size along its axis only.
    /// </summary>
    internal struct ColliderShape
    {
        public Vector3 center, half;
        public Quaternion rotation;
        public float radius;

        /// <summary>The signed distance from the surface, negative inside.</summary>
        public float Distance(Vector3 p)
        {
            Vector3 q = Quaternion.Inverse(rotation) * (p - center);
            var d = new Vector3(Mathf.Abs(q.x) - half.x, Mathf.Abs(q.y) - half.y, Mathf.Abs(q.z) - half.z);
            return Vector3.Max(d, Vector3.zero).magnitude + Mathf.Min(Mathf.Max(d.x, Mathf.Max(d.y, d.z)), 0f) - radius;
        }

        /// <summary>The surface point nearest to p (from inside the box, its nearest face) and the outward normal there.</summary>
        public Vector3 Closest(Vector3 p, out Vector3 normal)
        {
            Vector3 q = Quaternion.Inverse(rotation) * (p - center);
            var c = new Vector3(Mathf.Clamp(q.x, -half.x, half.x), Mathf.Clamp(q.y, -half.y, half.y), Mathf.Clamp(q.z, -half.z, half.z));
            Vector3 n = q - c;
            if (n.sqrMagnitude > 1e-8f) n = n.normalized;
            else
            {
                float dx = Mathf.Abs(q.x) - half.x, dy = Mathf.Abs(q.y) - half.y, dz = Mathf.Abs(q.z) - half.z;
                n = dx >= dy && dx >= dz ? new Vector3(Mathf.Sign(q.x), 0f, 0f) : dy >= dz ? new Vector3(0f, Mathf.Sign(q.y), 0f) : new Vector3(0f, 0f, Mathf.Sign(q.z));
                c = Vector3.Scale(c, Vector3.one - Vector3.Scale(n, n)) + Vector3.Scale(n, half);
            }
            normal = rotation * n;
            return center + rotation * (c + n * radius);
        }

        /// <summary>
        /// How far a sphere of radius r moves from o along the unit direction d until it touches the shape (0 when it
        /// starts touching), or -1 when it does not within max. The signed distance along a line is convex, so
        /// stepping by the distance, or by the secant of the last two steps where that is longer, never passes the
        /// first touch, and a distance that stops falling means no touch.
        /// </summary>
        public float Sweep(Vector3 o, Vector3 d, float r, float max)
        {
            // Only the stretch of the line within the shape's bounding sphere, grown by r, can touch it.
            Vector3 m = o - center;
            float b = Vector3.Dot(m, d), reach = half.magnitude + radius + r, disc = b * b - m.sqrMagnitude + reach * reach;
            if (disc < 0f) return -1f;
            float t = Mathf.Max(0f, -b - Mathf.Sqrt(disc)), end = Mathf.Min(max, -b + Mathf.Sqrt(disc));
            float lastT = t, lastGap = 0f;
            for (int i = 0; i < 64 && t <= end; i++)
            {
                float gap = Distance(o + d * t) - r;
                if (gap < 1e-3f) return t;
                float step = gap;
                if (i > 0)
                {
                    float slope = (gap - lastGap) / (t - lastT);
                    if (slope >= 0f) return -1f;
                    step = Mathf.Max(gap, -gap / slope);
                }
                lastT = t;
                lastGap = gap;
                t += step;
            }
            return -1f;
        }
    }

    /// <summary>A collider: holds its shape; its bounds are the shape's box in world space, empty while it is off.</summary>
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        internal virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.zero);

        public Bounds bounds => enabled && gameObject.activeInHierarchy ? Renderer.WorldBox(transform, LocalBounds) : new Bounds(Vector3.zero, Vector3.zero);

        /// <summary>The shape in world space: by default the box of the local bounds, scaled and turned with the transform.</summary>
        internal virtual ColliderShape Shape
        {
            get
            {
                var b = LocalBounds;
                return new ColliderShape { center = transform.TransformPoint(b.center), half = Vector3.Scale(b.extents, Scale), rotation = transform.rotation };
            }
        }

        internal Vector3 Scale
        {
            get
            {
                var s = transform.lossyScale;
                return new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
            }
        }

        /// <summary>A capsule along the local axis (0 x, 1 y, 2 z): its radius scales with the larger of the other two scales.</summary>
        internal ColliderShape Capsule(Vector3 center, float radius, float height, int axis)
        {
            Vector3 s = Scale, dir = axis == 0 ? Vector3.right : axis == 2 ? Vector3.forward : Vector3.up;
            float r = radius * (axis == 0 ? Mathf.Max(s.y, s.z) : axis == 2 ? Mathf.Max(s.x, s.y) : Mathf.Max(s.x, s.z));
            float along = height * 0.5f * Vector3.Dot(s, dir);
            return new ColliderShape { center = transform.TransformPoint(center), half = dir * Mathf.Max(0f, along - r), rotation = transform.rotation, radius = r };
        }

        /// <summary>The position itself when it is inside the shape, else the nearest point of the shape's surface.</summary>
        public Vector3 ClosestPoint(Vector3 position)
        {
            var shape = Shape;
            return shape.Distance(position) <= 0f ? position : shape.Closest(position, out _);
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

        internal override ColliderShape Shape => new ColliderShape
        {
            center = transform.TransformPoint(center), rotation = transform.rotation, radius = radius * Mathf.Max(Scale.x, Mathf.Max(Scale.y, Scale.z))
        };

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

        internal override ColliderShape Shape => Capsule(center, radius, height, direction);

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

        internal override ColliderShape Shape => Capsule(center, radius, height, 1);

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
