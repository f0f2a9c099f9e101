// Stand-in for Unity's joints and Cloth: only the members the game calls; nothing is simulated.
namespace UnityEngine
{
    public struct SoftJointLimit
    {
        public float limit { get; set; }
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
    }

    public class CharacterJoint : Joint
    {
        public bool enableProjection { get; set; }
        public SoftJointLimit lowTwistLimit { get; set; }
        public SoftJointLimit highTwistLimit { get; set; }
        public SoftJointLimit swing1Limit { get; set; }
        public SoftJointLimit swing2Limit { get; set; }
    }

    public struct ClothSkinningCoefficient
    {
        public float maxDistance;
    }

    public struct ClothSphereColliderPair
    {
        public SphereCollider first;
        public SphereCollider second;

        public ClothSphereColliderPair(SphereCollider a, SphereCollider b) { first = a; second = b; }
    }

    /// <summary>Cloth: holds its settings; its vertices are the skinned mesh's, one coefficient each.</summary>
    public class Cloth : Component
    {
        ClothSkinningCoefficient[] coeffs;

        public bool useGravity { get; set; } = true;
        public float damping { get; set; }
        public float stretchingStiffness { get; set; } = 1f;
        public float bendingStiffness { get; set; }
        public float friction { get; set; } = 0.5f;
        public float worldVelocityScale { get; set; } = 0.5f;
        public float worldAccelerationScale { get; set; } = 1f;
        public float sleepThreshold { get; set; } = 0.1f;
        public bool useTethers { get; set; } = true;
        public Vector3 randomAcceleration { get; set; }
        public CapsuleCollider[] capsuleColliders { get; set; } = new CapsuleCollider[0];
        public ClothSphereColliderPair[] sphereColliders { get; set; } = new ClothSphereColliderPair[0];

        /// <summary>
        /// In this stub this gives the skinned mesh's shared vertices, or an empty array when there
        /// is none, whereas Unity gives the cloth's simulated vertex positions.
        /// </summary>
        public Vector3[] vertices
        {
            get
            {
                var smr = GetComponent<SkinnedMeshRenderer>();
                return smr && smr.sharedMesh ? smr.sharedMesh.vertices : new Vector3[0];
            }
        }

        public ClothSkinningCoefficient[] coefficients
        {
            get
            {
                if (coeffs == null || coeffs.Length != vertices.Length) coeffs = new ClothSkinningCoefficient[vertices.Length];
                return (ClothSkinningCoefficient[])coeffs.Clone();
            }
            set { coeffs = value == null ? null : (ClothSkinningCoefficient[])value.Clone(); }
        }

        /// <summary>
        /// This does nothing in this stub, whereas Unity clears the cloth's record of transform
        /// motion.
        /// </summary>
        public void ClearTransformMotion() { }
    }
}
