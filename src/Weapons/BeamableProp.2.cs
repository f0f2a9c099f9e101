/*
 * Lets the beam pick up, carry and release a rigidbody, and turns hard collisions into stealth
 * noise and sound. The beam calls BeginBeam once, then BeamTick on each step, then EndBeam with a
 * release velocity, and these calls switch the body between the carry settings and normal physics.
 */
using UnityEngine;
using AlienGame.Audio;
using AlienGame.Stealth;

namespace AlienGame.Weapons
{
    /// <summary>Physics object the beam can pick up, lift, fling. Makes noise when it slams around.</summary>
    [RequireComponent(typeof(Rigidbody))]
    public class BeamableProp : MonoBehaviour, IBeamable
    {
        public float impactNoiseScale = 1f;
        public string impactSound = "impact_soft";
        public bool beamable = true;

        /// <summary>
        /// Remote clients only need the object to be active in the hierarchy; elsewhere the
        /// component itself must also be enabled.
        /// </summary>
        public bool CanBeam { get { return beamable && (Net.Net.IsRemoteClient ? gameObject.activeInHierarchy : isActiveAndEnabled); } }
        Transform IBeamable.transform { get { return base.transform; } }
        /// <summary>
        /// Before Awake caches the body, the mass reads as 1.
        /// </summary>
        public float BeamMass { get { return rb ? rb.mass : 1f; } }

        Rigidbody rb;
        bool carried;
        float lastImpact;

        void Awake()
        {
            rb = GetComponent<Rigidbody>();
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
        }

        public void BeginBeam()
        {
            carried = true;
            rb.useGravity = false;
            rb.linearDamping = 6f;
            rb.angularDamping = 3f;
        }
        public void BeamTick(Vector3 holdPoint, float dt)
        {
            // spring toward hold point
            Vector3 toTarget = (holdPoint - rb.worldCenterOfMass) * 12f;
            rb.linearVelocity = Vector3.Lerp(rb.linearVelocity, Vector3.ClampMagnitude(toTarget, 14f), dt * 10f);
            // Adds a constant tumble while the prop is held.
            rb.AddTorque(new Vector3(0.3f, 0.6f, 0.1f) * rb.mass * 0.4f, ForceMode.Acceleration);
        }
        public void EndBeam(Vector3 releaseVelocity)
        {
            carried = false;
            rb.useGravity = true;
            rb.linearDamping = 0.05f;
            rb.angularDamping = 0.05f;
            // Gravity and near-zero damping are restored before the release velocity is applied,
            // so the throw keeps its speed.
            rb.linearVelocity = releaseVelocity;
        }

        void OnCollisionEnter(Collision c)
        {
            float speed = c.relativeVelocity.magnitude;
            // Impacts below 2.5 m/s, or within 0.2 s of the last impact, are ignored.
            if (speed < 2.5f || Time.time - lastImpact < 0.2f) return;
            lastImpact = Time.time;
            // At speed 5, scale 1 and mass 4, the volume is 5*1.4*2 = 14; results are clamped to
            // the range 2 to 16. The audio volume is speed/10, capped at 1.
            float vol = Mathf.Clamp(speed * 1.4f * impactNoiseScale * Mathf.Sqrt(rb.mass), 2f, 16f);
            NoiseSystem.Emit(transform.position, vol, NoiseKind.Impact, gameObject, false);
            AudioManager.Play(impactSound, transform.position, Mathf.Clamp01(speed / 10f), 0.06f, 30);
        }
    }
}
