using AlienGame.Minigames;
using AlienGame.Net;
using AlienGame.Stealth;
using AlienGame.Weapons;
using UnityEngine;

namespace AlienGame.Missions.Rodeo
{
    /// <summary>
    /// The unattended MECHANICAL BULL. It bucks around its post - kinematic body, so
    /// it sweeps anyone unlucky in the radius - until it's powered down: by solving its
    /// control box terminal or by an EMP blast nearby. Once unpowered it becomes a free,
    /// beamable physics prop.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    public class BuckingBull : MonoBehaviour
    {
        public Transform bullBody;
        public MinigameStation controlBox;
        public float empRadius = 9f;
        public float buckSpeed = 1f;
        public Light statusLight;
        public bool Powered { get; private set; } = true;

        Rigidbody rb;
        BeamableProp beam;
        Quaternion rest;
        /// <summary>
        /// t is the buck phase, already scaled by buckSpeed.
        /// </summary>
        float t, scan;
        float sag;   // 0 = bucking, 1 = slumped

        void Awake()
        {
            rb = GetComponent<Rigidbody>();
            beam = GetComponent<BeamableProp>();
            if (bullBody) rest = bullBody.localRotation;
        }

        void Start() { if (Powered) Bolt(true); }

        // Powered bull: unbeamable and kinematic, so the bucking animation stays
        // deterministic. Unpowered: free, beamable physics prop.
        void Bolt(bool on)
        {
            if (beam) beam.beamable = !on;
            // Only the server switches kinematic; beamability is set on every peer.
            if (rb && Net.Net.IsServer) rb.isKinematic = on;
        }

        void Update()
        {
            if (Powered)
            {
                t += Time.deltaTime * buckSpeed;
                if (bullBody)
                {
                    // Two sines at different rates repeat together only after about 628 s of t.
                    // Yaw stays within ±60°.
                    float yaw = Mathf.Sin(t * 1.3f) * 35f + Mathf.Sin(t * 0.37f) * 25f;
                    // Max keeps the second term to upward kicks only, so pitch ranges from -12 to
                    // 22.
                    float pitch = Mathf.Sin(t * 3.1f) * 12f + Mathf.Max(0f, Mathf.Sin(t * 1.7f)) * 10f;
                    float roll = Mathf.Sin(t * 2.3f + 1f) * 8f;
                    bullBody.localRotation = rest * Quaternion.Euler(-pitch, yaw, roll);
                }
                scan -= Time.deltaTime;
                if (scan <= 0f)
                {
                    scan = 0.2f;
                    // This check runs every 0.2 s on every peer. Either the solved terminal or a
                    // nearby EMP blast powers the bull down.
                    if ((controlBox != null && controlBox.IsSolved) || RodeoEmp.BlastNear(transform.position, empRadius))
                        PowerDown();
                }
            }
            else if (bullBody && sag < 1f)
            {
                // sag reaches 1 in about 0.67 s. Slerping from the current rotation with a growing
                // factor eases the slump in.
                sag = Mathf.Min(1f, sag + Time.deltaTime * 1.5f);
                bullBody.localRotation = Quaternion.Slerp(bullBody.localRotation,
                    rest * Quaternion.Euler(8f, 12f, -6f), sag);
            }
        }

        public void PowerDown()
        {
            // Power-down is one-way; later calls return here.
            if (!Powered) return;
            Powered = false;
            Bolt(false);
            if (statusLight) statusLight.color = new Color(1f, 0.2f, 0.15f);
            Audio.AudioManager.PlayLocal("power_on", transform.position, 0.6f, 30f);
            // Noise and the toast come from the server only, while light, sound and Bolt run on
            // each peer.
            if (Net.Net.IsServer)
            {
                NoiseSystem.Emit(transform.position, 6f, NoiseKind.Impact, gameObject, false);
                Toasts.All("The mechanical bull sputters out... its bolts popped loose. BEAM IT UP!");
            }
        }
    }
}
