using System;
using AlienGame.Audio;
using AlienGame.Missions.Planets;
using AlienGame.Net;
using UnityEngine;

namespace AlienGame.Missions.Europa
{
    /// <summary>
    /// The geyser's launching half: while its hazard zone is on, rigidbodies in the capsule above the vent are
    /// thrown straight up with a little spin. Plays a sound locally when the vent starts blowing; the physics
    /// push runs on the host only.
    /// </summary>
    public class EuropaGeyserLaunch : MonoBehaviour
    {
        public HazardZone zone;
        public float radius = 1.8f;
        public float height = 4f;
        public float launchSpeed = 16f;

        readonly Collider[] buf = new Collider[24];
        /// <summary>
        /// The sound plays only on the change into On, not every frame while on.
        /// </summary>
        HazardZone.State last;

        /// <summary>Host only: raised for each body the geyser throws.</summary>
        public event Action<Rigidbody> Launched;

        void Update()
        {
            if (!zone) return;
            var s = zone.Current;
            if (s != last && s == HazardZone.State.On)
                AudioManager.PlayLocal("launch", transform.position + Vector3.up, 0.7f, 45f);
            last = s;
        }

        void FixedUpdate()
        {
            if (!zone || zone.Current != HazardZone.State.On || Net.Net.IsRemoteClient) return;
            var top = transform.position + Vector3.up * height;
            // Only 24 colliders are handled per step; any beyond that are ignored.
            int n = Physics.OverlapCapsuleNonAlloc(transform.position, top, radius, buf, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var rb = buf[i].attachedRigidbody;
                // Bodies already rising at 70% of launch speed (11.2 m/s by default) are skipped.
                // This keeps a body from being relaunched each step, even one with several
                // colliders.
                if (!rb || rb.isKinematic || rb.linearVelocity.y >= launchSpeed * 0.7f) continue;
                // Straight up, with a little spin so it tumbles on the way down.
                var v = rb.linearVelocity;
                v.y = launchSpeed;
                // Horizontal drift is cut to 30%, so the throw is close to vertical.
                v.x *= 0.3f;
                v.z *= 0.3f;
                rb.linearVelocity = v;
                // VelocityChange ignores mass, so every body gets the same spin.
                rb.AddTorque(new Vector3(3f, 5f, 2f), ForceMode.VelocityChange);
                Launched?.Invoke(rb);
            }
        }
    }
}
