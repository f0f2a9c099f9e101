using AlienGame.Net;
using UnityEngine;

namespace AlienGame.Missions.Europa
{
    /// <summary>
    /// A physics fish wandering inside its tank: picks random goals within the tank bounds and steers its
    /// rigidbody towards them. Runs on the host only; remote clients just see the synced transform.
    /// </summary>
    public class EuropaFishSwim : MonoBehaviour
    {
        public Bounds tank;
        public float speed = 0.8f;
        public Transform tail;

        Rigidbody rb;
        Vector3 goal;
        float retarget;

        void Awake()
        {
            rb = GetComponent<Rigidbody>();
            // Remote clients leave body settings alone and just follow the synced transform.
            if (rb && !Net.Net.IsRemoteClient)
            {
                rb.useGravity = false;
                rb.linearDamping = 2f;
                rb.angularDamping = 2f;
            }
            goal = tank.center;
        }

        void FixedUpdate()
        {
            if (!rb || rb.isKinematic || Net.Net.IsRemoteClient) return;
            bool inside = tank.Contains(rb.position);
            // Heavily damped without gravity: something else is handling the fish, leave it alone.
            if (rb.useGravity ? false : rb.linearDamping > 4f) return;
            // Outside the tank physics takes over, and the fish can fall.
            if (!inside) return;
            // A fish that fell back into the tank gets its swim settings again.
            if (rb.useGravity) { rb.useGravity = false; rb.linearDamping = 2f; }

            retarget -= Time.fixedDeltaTime;
            // A new goal every 2–4 s, or once within about 0.22 m of the old one.
            if (retarget <= 0f || (goal - rb.position).sqrMagnitude < 0.05f)
            {
                retarget = Random.Range(2f, 4f);
                // Goals stay within 70% of the half-extents, keeping the fish off the walls.
                var e = tank.extents * 0.7f;
                goal = tank.center + new Vector3(Random.Range(-e.x, e.x), Random.Range(-e.y, e.y), Random.Range(-e.z, e.z));
            }
            var to = goal - rb.position;
            // ClampMagnitude caps the target velocity at speed and slows the fish within 1 m of
            // its goal.
            rb.linearVelocity = Vector3.Lerp(rb.linearVelocity, Vector3.ClampMagnitude(to, 1f) * speed, Time.fixedDeltaTime * 2f);
            var flat = rb.linearVelocity;
            flat.y = 0f;
            // Only yaw follows the velocity. Below 0.1 m/s horizontal the heading is left alone.
            if (flat.sqrMagnitude > 0.01f)
                rb.MoveRotation(Quaternion.Slerp(rb.rotation, Quaternion.LookRotation(flat), Time.fixedDeltaTime * 3f));
        }

        void Update()
        {
            if (tail) tail.localRotation = Quaternion.Euler(0f, Mathf.Sin(Time.time * 7f) * 25f, 0f);
        }
    }
}
