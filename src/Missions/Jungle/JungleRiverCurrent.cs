using AlienGame.Net;
using UnityEngine;

namespace AlienGame.Missions.Jungle
{
    /// <summary>The jungle river's current: floaters caught in the channel are buoyed up to the
    /// surface and drift downstream toward the waterfall.
    /// Host-driven (remote clients just see the shoved bodies replicate).</summary>
    public class JungleRiverCurrent : MonoBehaviour
    {
        [Tooltip("Water volume pieces (world space)")]
        public Bounds[] channel = new Bounds[0];
        public float surfaceY = -0.3f;
        public Vector3 flow = new Vector3(2.4f, 0, 0);
        public float buoyancy = 70f;         // rigidbody upkeep: floats wood/cargo up to the top
        public System.Collections.Generic.List<Rigidbody> floaters = new System.Collections.Generic.List<Rigidbody>();

        /// <summary>
        /// Only x and z use the box. The top is surfaceY + 0.6 rather than max.y, and the bottom
        /// reaches 0.5 below min.y, so bodies bobbing just above the water still count.
        /// </summary>
        public bool InWater(Vector3 p)
        {
            foreach (var c in channel)
                if (p.x >= c.min.x && p.x <= c.max.x && p.z >= c.min.z && p.z <= c.max.z
                    && p.y <= surfaceY + 0.6f && p.y >= c.min.y - 0.5f)
                    return true;
            return false;
        }

        private void FixedUpdate()
        {
            if (Net.Net.IsRemoteClient) return;
            foreach (var rb in floaters)
            {
                // Kinematic, inactive and gravity-less bodies are not pushed.
                if (!rb || rb.isKinematic || !rb.gameObject.activeInHierarchy || !rb.useGravity) continue;
                var c = rb.worldCenterOfMass;
                if (!InWater(c)) continue;
                float depth = surfaceY - c.y;                      // positive = submerged
                var v = rb.linearVelocity;
                // Lift ramps from nothing at 0.1 above the surface to full buoyancy at 0.9 below,
                // with 70 m/s² at full. The -2·v.y term damps bobbing.
                if (depth > -0.1f)                                  // buoyancy near and below the surface, with damping
                    v.y += Mathf.Clamp(depth + 0.1f, 0f, 1f) * buoyancy * Time.fixedDeltaTime - v.y * 2f * Time.fixedDeltaTime;
                var horiz = new Vector3(v.x, 0, v.z);
                // Horizontal speed eases toward flow at 2.5 m/s², so a still body reaches the 2.4
                // m/s current in about 1 s.
                horiz = Vector3.MoveTowards(horiz, flow, Time.fixedDeltaTime * 2.5f);
                v.x = horiz.x; v.z = horiz.z;
                // Wakes sleeping bodies so they keep drifting.
                rb.WakeUp();
                rb.linearVelocity = v;
                rb.angularVelocity *= 0.95f;
            }
        }
    }
}
