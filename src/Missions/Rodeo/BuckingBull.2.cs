using UnityEngine;
using AlienGame.Audio;
using AlienGame.Minigames;
using AlienGame.Net;
using AlienGame.Stealth;
using AlienGame.Weapons;

namespace AlienGame.Missions.Rodeo
{
    /// <summary>
    /// The mechanical bull: bucks in its pen while powered, bolted down so the
    /// beam can't take it. Solving its control box or an EMP pop nearby powers
    /// it down, and then it can be beamed up.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    public class BuckingBull : MonoBehaviour
    {
        public bool Powered { get; private set; } = true;
        public Transform bullBody;               // the model - gets the angry rocking
        public MinigameStation controlBox;       // solving it powers the bull down
        public Light statusLight;
        public float empRadius = 9f;
        public float buckSpeed = 1f;

        Rigidbody rb;
        BeamableProp beam;
        Quaternion rest;
        float t, scan, sag;

        void Awake()
        {
            rb = GetComponent<Rigidbody>();
            beam = GetComponent<BeamableProp>();
            if (bullBody) rest = bullBody.localRotation;
        }

        void Start()
        {
            // Bolted in Start rather than Awake so BeamableProp and Net are set up before the
            // flags change.
            if (Powered) Bolt(true);                   // ride mode: beam can't take it
        }

        void Bolt(bool on)
        {
            if (beam) beam.beamable = !on;
            // Kinematic is only set on the server, which owns the physics; clients just lose
            // beamability.
            if (rb && Net.Net.IsServer) rb.isKinematic = on;
        }

        void Update()
        {
            if (Powered)
            {
                t += Time.deltaTime * buckSpeed;
                if (bullBody)
                {
                    // a few incommensurate sines = a crazed, never-repeating rock
                    float pitch = Mathf.Sin(t * 1.3f) * 35f + Mathf.Sin(t * 0.37f) * 25f;
                    // The Max term only ever adds roll to one side, so the rock leans unevenly.
                    float roll = Mathf.Sin(t * 3.1f) * 12f + Mathf.Max(0f, Mathf.Sin(t * 1.7f)) * 10f;
                    float yaw = Mathf.Sin(t * 2.3f + 1f) * 8f;
                    bullBody.localRotation = rest * Quaternion.Euler(-roll, pitch, yaw);
                }
                scan -= Time.deltaTime;
                if (scan <= 0f)
                {
                    scan = 0.2f;
                    // Both the control box and EMP are polled every 0.2 s, not per frame.
                    if ((controlBox && controlBox.IsSolved) || RodeoEmp.BlastNear(transform.position, empRadius))
                        PowerDown();
                }
            }
            else if (bullBody && sag < 1f)                 // slumped pose
            {
                // sag reaches 1 in about 0.67 s; the growing Slerp factor lands it exactly on the
                // slumped pose.
                sag = Mathf.Min(1f, sag + Time.deltaTime * 1.5f);
                bullBody.localRotation = Quaternion.Slerp(bullBody.localRotation, rest * Quaternion.Euler(8f, 12f, -6f), sag);
            }
        }

        public void PowerDown()
        {
            // Guard makes repeated calls from the scan, the box and an EMP harmless.
            if (!Powered) return;
            Powered = false;
            Bolt(false);                                    // beamable again
            if (statusLight) statusLight.color = new Color(1f, 0.2f, 0.15f);
            // The sound plays on every peer that runs PowerDown; the noise and toast are server
            // only so they fire once.
            AudioManager.PlayLocal("power_on", transform.position, 0.6f, 30f);
            if (Net.Net.IsServer)
            {
                NoiseSystem.Emit(transform.position, 6f, NoiseKind.Impact, gameObject, false);
                Toasts.All("The mechanical bull sputters out... its bolts popped loose. BEAM IT UP!");
            }
        }
    }

    /// <summary>An abduct objective tied to the mechanical bull.</summary>
    public class BullAbductObjective : AbductObjective
    {
        public BuckingBull bull;
    }
}
