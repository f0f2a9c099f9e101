/*
 * Moves a boat around a closed loop of points and rotates a line of guide text on it. Every 0.2
 * seconds it checks for an EMP blast within empRange, and a hit calls Stall. Stall darkens the
 * lights, shows smoke, switches the guide text to the alien lines and raises OnStalled. After
 * stalling, the boat coasts on its last velocity down to zero. Remote clients run the scan and
 * text but skip all movement.
 */
using System;
using AlienGame.Weapons;
using UnityEngine;

namespace AlienGame.Missions.Paris
{
    /// <summary>Seine tour boat: cruises a slow loop with a guide's spiel and stalls out (drifting to
    /// a stop, guide switching to the alien script) if an EMP blast goes off within range.</summary>
    public class TourBoat : MonoBehaviour
    {
        public Vector3[] path;
        public float speed = 3.2f;
        public float turnSpeed = 30f;
        public float empRange = 14f;
        public Light[] lights;
        public Renderer[] glowRenderers;
        public Material darkMaterial;
        public Transform smoke;
        public TextMesh guideText;

        public Action OnStalled;
        public bool Stalled { get; private set; }

        private static readonly string[] Guide =
        {
            "...and on your left, the Musee d'Orsay...",
            "...the Eiffel Tower, 330 metres of pure iron...",
            "...please do not feed the pigeons...",
            "...on your right, the Pont Alexandre III..."
        };
        private static readonly string[] Alien =
        {
            "...and on your left: your new overlords...",
            "...ALL HAIL THE MOTHERSHIP...",
            "...please remain calm and do not panic. Much...",
            "...thank you for choosing Alien Tours..."
        };

        private int target;
        private float drift;
        /// <summary>
        /// The guide's first line appears after 6 seconds; the scan timer starts at zero, so the
        /// first scan happens on the first frame.
        /// </summary>
        private float guideTimer = 6f, scanTimer;
        private Vector3 driftVel;
        private int line;

        private void Start()
        {
            // start at the nearest point on the loop
            float best = float.MaxValue;
            // The loop starts from the path point nearest the spawn position; with an empty path,
            // target stays 0.
            for (int i = 0; i < path.Length; i++)
            {
                float d = (path[i] - transform.position).sqrMagnitude;
                if (d < best) { best = d; target = i; }
            }
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            if (!Stalled)
            {
                scanTimer -= dt;
                if (scanTimer <= 0f)
                {
                    scanTimer = 0.2f;
                    // The search covers the whole scene, which is one reason it is throttled to
                    // every 0.2 seconds.
                    var blasts = UnityEngine.Object.FindObjectsByType<EmpInstance>(FindObjectsSortMode.None);
                    foreach (var b in blasts)
                        if (b && Vector3.Distance(b.transform.position, transform.position) < empRange)
                        {
                            Stall();
                            break;
                        }
                }
            }

            guideTimer -= dt;
            if (guideTimer <= 0f && guideText)
            {
                guideTimer = 5f;
                var lines = Stalled ? Alien : Guide;
                // The line index keeps counting after a stall, so the alien script may start
                // partway through its list.
                guideText.text = lines[(line++) % lines.Length];
            }

            if (Net.Net.IsRemoteClient) return; // clients show the synced position
            // Fewer than two points means there is no loop to follow, so the boat stays put.
            if (path == null || path.Length < 2) return;
            if (Stalled)
            {
                // The boat slows by 1.6 units per second each second; from a speed of 3.2 it stops
                // in about 2 seconds.
                driftVel = Vector3.MoveTowards(driftVel, Vector3.zero, dt * 1.6f);
                transform.position += driftVel * dt;
                return;
            }
            var to = (path[target] - transform.position);
            to.y = 0f;
            // Once the boat is within 2.5 of the point on the water plane, it heads for the next
            // one, wrapping to index 0 at the end.
            if (to.magnitude < 2.5f)
            {
                target = (target + 1) % path.Length;
                return;
            }
            var wantRot = Quaternion.LookRotation(to);
            transform.rotation = Quaternion.RotateTowards(transform.rotation, wantRot, turnSpeed * dt);
            float facing = Mathf.Clamp01(Vector3.Dot(transform.forward, to.normalized));
            // Speed scales with how well the bow faces the target: full 3.2 when aligned, and down
            // to 1.12 when the target is sideways or behind.
            Vector3 v = transform.forward * speed * Mathf.Lerp(0.35f, 1f, facing);
            transform.position += v * dt;
            // The last cruising velocity is saved so that a stall starts coasting from it.
            driftVel = v;
        }

        public void Stall()
        {
            // Repeated calls, such as from an objective re-stalling the boat, do nothing after the
            // first.
            if (Stalled) return;
            Stalled = true;
            foreach (var l in lights) if (l) l.enabled = false;
            if (darkMaterial)
                foreach (var r in glowRenderers) if (r) r.sharedMaterial = darkMaterial;
            if (smoke) smoke.gameObject.SetActive(true);
            Audio.AudioManager.PlayLocal("emp", transform.position, 1f, 60f);
            Audio.AudioManager.PlayLocal("power_on", transform.position, 0.5f, 60f);
            // A short timer makes the first alien line appear about half a second after the stall.
            guideTimer = 0.5f;
            OnStalled?.Invoke();
        }
    }
}
