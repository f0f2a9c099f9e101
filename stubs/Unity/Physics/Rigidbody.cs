// Stand-in for Unity's Rigidbody: only the members the game calls.
namespace UnityEngine
{
    /// <summary>
    /// Imitates a Unity rigid body whose only ground is the plane y = 0: forces change the velocity
    /// at once, and EngineUpdate moves each awake body by its velocity every frame, then settles it
    /// on that plane.
    /// </summary>
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum CollisionDetectionMode { Discrete = 0, Continuous = 1, ContinuousDynamic = 2, ContinuousSpeculative = 3 }
    public enum RigidbodyInterpolation { None = 0, Interpolate = 1, Extrapolate = 2 }

    [System.Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8,
        FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64,
        FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126
    }

    /// <summary>
    /// A body: its state round-trips. A dynamic body rests where it is put until a velocity, a force or WakeUp
    /// wakes it; awake, it moves by its velocity each frame, under gravity while above y = 0, and falls asleep
    /// when it comes to rest on the plane y = 0.
    /// </summary>
    public class Rigidbody : Component
    {
        Vector3 velocity;
        bool awake;

        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;
        public Vector3 linearVelocity
        {
            get => velocity;
            set { velocity = value; if (value.sqrMagnitude > 1e-8f) awake = true; }
        }
        public Vector3 angularVelocity { get; set; }
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public RigidbodyConstraints constraints { get; set; }

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 worldCenterOfMass => transform.position;

        public void MovePosition(Vector3 p) { transform.position = p; }
        public void MoveRotation(Quaternion r) { transform.rotation = r; }
        public void WakeUp() { awake = true; }
        public bool IsSleeping() { return isKinematic || !awake; }

        /// <summary>Changes the velocity at once by the force as the mode reads it.</summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            float m = Mathf.Max(1e-4f, mass), dt = Time.deltaTime;
            switch (mode)
            {
                case ForceMode.Force: linearVelocity += force * (dt / m); break;
                case ForceMode.Acceleration: linearVelocity += force * dt; break;
                case ForceMode.Impulse: linearVelocity += force / m; break;
                default: linearVelocity += force; break;
            }
        }

        /// <summary>
        /// This stub ignores the position, so the force never turns the body, unlike Unity, where a
        /// force applied off the centre of mass also adds torque.
        /// </summary>
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force) { AddForce(force, mode); }

        /// <summary>
        /// This stub's body is empty, unlike Unity, which changes the angular velocity.
        /// </summary>
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) { }

        protected internal override void EngineUpdate()
        {
            float dt = Time.deltaTime;
            if (isKinematic || !awake || dt <= 0f) return;
            Vector3 p = transform.position, v = velocity;
            if (useGravity && p.y > 0f) v += Physics.gravity * dt;
            if (linearDamping > 0f) v *= 1f / (1f + linearDamping * dt);
            if (v.sqrMagnitude < 1e-4f && p.y <= 0f) { velocity = Vector3.zero; awake = false; return; }
            Vector3 next = p + v * dt;
            if (p.y >= 0f && next.y < 0f)
            {
                next.y = 0f;
                v = new Vector3(v.x, 0f, v.z) * Mathf.Max(0f, 1f - 2f * dt);
            }
            else if (p.y == 0f && next.y <= 0f)
            {
                v = new Vector3(v.x, 0f, v.z) * Mathf.Max(0f, 1f - 2f * dt);
            }
            velocity = v;
            transform.position = next;
        }
    }
}
