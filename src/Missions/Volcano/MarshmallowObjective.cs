/*
 * MarshmallowObjective accumulates time while a rigidbody's centre of mass is within a cylinder
 * above roastSpot, drains it at half speed outside, and completes at seconds. Progress and
 * completion run only where Net.IsServer is true. The sizzle sound and the raw-to-toasted model
 * swap run on every instance from InRoastZone and Completed. PropHome, also here, returns a
 * rigidbody to its Awake position when it falls below lostBelowY, or lies still beyond
 * maxDistance, for longer than respawnDelay. Objectives can stop this by setting locked.
 */
using AlienGame.Net;
using AlienGame.Weapons;
using UnityEngine;

namespace AlienGame.Missions.Volcano
{
    // Marshmallow Roasting Competition: hold the marshmallow over the pit's roast spot
    // for a few seconds. Progress drains slowly while it is out of the zone.
    public class MarshmallowObjective : Objective
    {
        public Rigidbody marshmallow;
        public Transform roastSpot;
        public float radius = 2.2f;
        [Tooltip("Height band above the roasting spot that counts (too low = in the lava, too high = not hot enough)")]
        public float minHeight = 0.2f, maxHeight = 4f;
        public float seconds = 3f;
        public GameObject rawLook, toastedLook;

        private AudioSource sizzle;
        /// <summary>
        /// swapped makes the raw-to-toasted swap one-shot.
        /// </summary>
        private bool swapped;

        public float Progress { get; private set; }

        /// <summary>
        /// Splits the offset into horizontal distance and height: a point 1 unit across and 1 unit
        /// up counts, while the same point 0.1 up is below minHeight.
        /// </summary>
        public bool InRoastZone()
        {
            if (!marshmallow || !roastSpot) return false;
            Vector3 d = marshmallow.worldCenterOfMass - roastSpot.position;
            float h = d.y;
            d.y = 0f;
            return d.magnitude < radius && h > minHeight && h < maxHeight;
        }

        /// <summary>
        /// Shown as a share of seconds: 1.5 of 3 displays 50%.
        /// </summary>
        public override string DisplayText =>
            Completed || Progress <= 0.01f ? description
                : $"{description} ({Mathf.RoundToInt(Progress / seconds * 100f)}% toasted)";

        private void Update()
        {
            // Evaluated on every instance so the sizzle follows the marshmallow everywhere, not
            // just where Net.IsServer is true.
            bool inZone = !Completed && InRoastZone();
            if (inZone && !sizzle && marshmallow)
                sizzle = VolcanoSynth.PlayAt(VolcanoSynth.Sizzle(), marshmallow.position, 0.7f, 25f,
                                             true, marshmallow.transform);
            if (!inZone && sizzle)
            {
                // The sound object is destroyed rather than paused, and a new one is made on the
                // next entry.
                Destroy(sizzle.gameObject);
                sizzle = null;
            }

            if (Completed && !swapped)
            {
                swapped = true;
                if (rawLook) rawLook.SetActive(false);
                if (toastedLook) toastedLook.SetActive(true);
            }

            if (Completed || !AlienGame.Net.Net.IsServer) return;
            // Leaving the zone drains at half rate: 2 s in, then 2 s out, leaves 1 s banked.
            Progress = inZone
                ? Progress + Time.deltaTime
                : Mathf.Max(0f, Progress - Time.deltaTime * 0.5f);
            if (Progress >= seconds)
            {
                Toasts.All("Perfectly golden brown! The mothership's snack bar thanks you.");
                Complete();
            }
        }
    }

    // Shared helper: brings a prop back home if it falls out of the level or ends up
    // lying still far away from where it started.
    [RequireComponent(typeof(Rigidbody))]
    public class PropHome : MonoBehaviour
    {
        [Tooltip("Below this height the prop is lost")]
        public float lostBelowY = -0.6f;
        [Tooltip("Farther than this from home and lying still for a while: bring it back")]
        public float maxDistance = 70f;
        public float respawnDelay = 2.5f;
        public string lostToast = "";
        [Tooltip("Set by objectives once the prop has done its job (it then stays where it is)")]
        public bool locked;

        private Vector3 home;
        private Quaternion homeRot;
        private Rigidbody rb;
        private float lostTimer;

        private void Awake()
        {
            // Home and rotation come from the pose at Awake, so the prop must start where it
            // should return.
            rb = GetComponent<Rigidbody>();
            home = transform.position;
            homeRot = transform.rotation;
        }

        private void Update()
        {
            if (locked || !AlienGame.Net.Net.IsServer || !rb) return;
            // Gravity being off is read as the prop being held, which blocks the respawn.
            bool held = !rb.useGravity;
            Vector3 p = transform.position;
            // Falling below lostBelowY counts as gone even while moving; the distance rule also
            // needs the prop to be almost still (speed under about 0.32).
            bool gone = p.y < lostBelowY
                        || (!held && (p - home).magnitude > maxDistance && rb.linearVelocity.sqrMagnitude < 0.1f);
            // Any frame not gone, or held, resets the timer, so the condition must hold for
            // respawnDelay seconds in a row.
            lostTimer = gone && !held ? lostTimer + Time.deltaTime : 0f;
            if (lostTimer > respawnDelay) Respawn();
        }

        /// <summary>
        /// Clears velocities and sets both the rigidbody and transform poses, so physics and
        /// rendering agree at once.
        /// </summary>
        public void Respawn()
        {
            lostTimer = 0f;
            rb.linearVelocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
            rb.position = home;
            rb.rotation = homeRot;
            transform.SetPositionAndRotation(home, homeRot);
            // An empty lostToast respawns silently.
            if (!string.IsNullOrEmpty(lostToast)) Toasts.All(lostToast);
        }
    }
}
