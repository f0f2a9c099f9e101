using UnityEngine;
using AlienGame.Audio;
using AlienGame.Weapons;

namespace AlienGame.Missions.Vegas
{
    /// <summary>
    /// Planet Vegas's own sci-fi trick: a LIVE STAGE. A Decoy Droid parked on the stage platform
    /// switches the place on — the spotlights find it and the marquee lights up; when the
    /// droid is picked up again the stage goes dark.
    /// Pure local visuals driven by a periodic check.
    /// </summary>
    public class ShowStage : MonoBehaviour
    {
        public Light[] spotlights;
        public Transform[] spotHeads;
        [Tooltip("Horizontal distance from this point that counts as 'on the stage'")]
        public float radius = 4.5f;
        public float maxHeight = 3f;
        [Tooltip("Shown only during a show (marquee text glow, sparkles)")]
        public GameObject[] showOnShow;
        [Tooltip("Hidden during a show (the dark 'TONIGHT' card)")]
        public GameObject[] hideOnShow;

        public bool ShowOn { get; private set; }
        public Vector3 Performer { get; private set; }

        float scanTimer;

        void Start()
        {
            // The stage starts dark no matter how the scene was saved.
            Apply(false);
        }

        void Update()
        {
            scanTimer -= Time.deltaTime;
            if (scanTimer <= 0f)
            {
                // The droid search runs every 0.2 seconds; spotlight tracking still runs every
                // frame below.
                scanTimer = 0.2f;
                bool on = false;
                foreach (DecoyInstance d in FindObjectsByType<DecoyInstance>(FindObjectsSortMode.None))
                {
                    if (!d) continue;
                    Rigidbody rb = d.GetComponent<Rigidbody>();
                    if (rb && !rb.isKinematic) continue;                   // held or thrown droids don't count
                    Vector3 dd = d.transform.position - transform.position;
                    // The droid must be between half a unit below and maxHeight above the stage
                    // point.
                    if (dd.y < -0.5f || dd.y > maxHeight) continue;
                    dd.y = 0f;
                    // The first droid that qualifies becomes the performer; others are ignored.
                    if (dd.magnitude <= radius) { on = true; Performer = d.transform.position; break; }
                }
                // Apply only runs on a change, so the objects aren't toggled every scan.
                if (on != ShowOn) Apply(on);
            }

            // Performer keeps its last position after the show ends, but heads only turn while the
            // show is on.
            if (ShowOn && spotHeads != null)
                for (int i = 0; i < spotHeads.Length; i++)
                    if (spotHeads[i])
                        spotHeads[i].rotation = Quaternion.Slerp(spotHeads[i].rotation,
                            Quaternion.LookRotation(Performer + Vector3.up * 1.2f - spotHeads[i].position), Time.deltaTime * 6f);
        }

        void Apply(bool on)
        {
            bool was = ShowOn;
            ShowOn = on;
            if (spotlights != null)
                foreach (Light l in spotlights) if (l) l.enabled = on;
            if (showOnShow != null)
                foreach (GameObject g in showOnShow) if (g) g.SetActive(on);
            if (hideOnShow != null)
                foreach (GameObject g in hideOnShow) if (g) g.SetActive(!on);
            // The sound only plays on the dark-to-lit edge.
            if (on && !was) AudioManager.PlayLocal("tone_3", transform.position + Vector3.up * 3f, 0.8f, 40f);
        }
    }
}
