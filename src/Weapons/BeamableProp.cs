/*
 * Lets a rigidbody prop be carried through the IBeamable calls. BeginBeam switches off gravity and
 * raises damping. BeamTick springs the prop toward the hold point each step. EndBeam restores low
 * damping and applies the release velocity. Separately, hard collisions emit gameplay noise and an
 * impact sound scaled by speed and mass.
 */
using UnityEngine;
using AlienGame.Audio;
using AlienGame.Stealth;
using AlienGame.Net;

namespace AlienGame.Weapons
{
    /// <summary>
    /// Anything that can be grabbed by the tractor beam.
    /// Carrying holds it at the beam's hold point; impacts make noise.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    public class BeamableProp : MonoBehaviour, IBeamable
    {
        public bool beamable = true;
        public float impactNoiseScale = 1;
        public string impactSound = "impact_soft";

        Rigidbody rb;
        bool carried;
        float lastImpact;

        /// <summary>
        /// On a remote client the prop only needs an active GameObject, even if this component is
        /// disabled. Elsewhere the component itself must be active and enabled.
        /// </summary>
        public bool CanBeam => beamable && (Net.Net.IsRemoteClient ? gameObject.activeInHierarchy : isActiveAndEnabled);
        public float BeamMass => rb ? rb.mass : 1;
        Transform IBeamable.transform => transform;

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
            rb.linearDamping = 6;
            rb.angularDamping = 3;
        }

        public void BeamTick(Vector3 holdPoint, float dt)
        {
            // Spring toward the hold point
            var error = holdPoint - rb.worldCenterOfMass;
            // The target speed is 12 times the offset, capped at 14. For example, a 0.5 m offset
            // asks for 6 m/s, and a 2 m offset asks for 24, clamped to 14. With dt = 0.02 the
            // velocity moves 20% of the way toward that target each tick.
            rb.linearVelocity = Vector3.Lerp(rb.linearVelocity, Vector3.ClampMagnitude(error * 12, 14), dt * 10);
            // ForceMode.Acceleration ignores mass, so the rb.mass factor makes heavier props spin
            // up faster while held.
            rb.AddTorque(new Vector3(0.3f, 0.6f, 0.1f) * rb.mass * 0.4f, ForceMode.Acceleration);
        }

        public void EndBeam(Vector3 releaseVelocity)
        {
            carried = false;
            rb.useGravity = true;
            rb.linearDamping = 0.05f; rb.angularDamping = 0.05f;
            rb.linearVelocity = releaseVelocity;
        }

        void OnCollisionEnter(Collision c)
        {
            // dropped props / slamming into things is loud
            float impact = c.relativeVelocity.magnitude;
            // Hits slower than 2.5 m/s are ignored. A 0.2 s cooldown keeps a burst of bounces from
            // emitting repeatedly.
            if (impact < 2.5f || Time.time - lastImpact < 0.2f) return;
            lastImpact = Time.time;

            // heavier props are louder
            float noise = Mathf.Clamp(impact * 1.4f * impactNoiseScale * Mathf.Sqrt(rb.mass), 2, 16);
            NoiseSystem.Emit(transform.position, noise, NoiseKind.Impact, gameObject, false);
            // Volume rises linearly with impact speed and is full at 10 m/s.
            AudioManager.Play(impactSound, transform.position, Mathf.Clamp01(impact / 10f), 0.06f, 30);
        }
    }
}
