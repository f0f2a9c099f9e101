/*
 * Every 0.2 s the stage looks for a settled Decoy within radius horizontally, from 0.5 m below
 * this point to maxHeight above it, and the first one found becomes Performer. Show state changes
 * only through Apply, and only when the scan result differs from ShowOn. Apply switches the
 * spotlights and the two object groups, and plays the tone on an off-to-on change. While the show
 * is on, the spot heads turn toward Performer every frame, even between scans.
 */
using AlienGame.Audio;
using UnityEngine;

namespace AlienGame.Missions.Vegas
{
    /// <summary>
    /// The big stage show. While a Decoy is somewhere on the stage the spotlights sweep down onto it,
    /// the stage lights and the 'STARRING ALIENS - TONIGHT SHOW' marquee come on, and a fanfare plays.
    /// </summary>
    public class ShowStage : MonoBehaviour
    {
        public Light[] spotlights;
        public Transform[] spotHeads;
        [Tooltip("Shown only during a show (marquee text glow, sparkles)")]
        public GameObject[] showOnShow;
        [Tooltip("Hidden during a show (the dark 'TONIGHT' card)")]
        public GameObject[] hideOnShow;
        [Tooltip("Horizontal distance from this point that counts as 'on the stage'")]
        public float radius = 4.5f;
        public float maxHeight = 3f;

        float scanTimer;

        public bool ShowOn { get; private set; }
        public Vector3 Performer { get; private set; }

        /// <summary>
        /// Forces the no-show state at load: lights off, showOnShow hidden, hideOnShow shown.
        /// ShowOn starts false, so no tone plays.
        /// </summary>
        void Start() { Apply(false); }

        void Update()
        {
            bool wanted = false;
            // runs on every machine: decoys are visual replicas on clients, but show state is cosmetic
            scanTimer -= Time.deltaTime;
            if (scanTimer <= 0f)
            {
                scanTimer = 0.2f;
                foreach (var d in FindObjectsByType<Weapons.DecoyInstance>(FindObjectsSortMode.None))
                {
                    if (!d) continue;
                    var rb = d.GetComponent<Rigidbody>();
                    // A decoy still moving under physics is skipped. One with no Rigidbody, or a
                    // kinematic one, counts.
                    if (rb && !rb.isKinematic) continue;
                    Vector3 r = d.transform.position - transform.position;
                    if (r.y < -0.5f || r.y > maxHeight) continue;
                    r.y = 0f;
                    if (r.magnitude > radius) continue;
                    wanted = true;
                    Performer = d.transform.position;
                    break;
                }
                // Comparing with ShowOn keeps the fanfare to one play per show start, not one per
                // scan.
                if (wanted != ShowOn) Apply(wanted);
            }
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
            if (spotlights != null) foreach (var l in spotlights) if (l) l.enabled = on;
            if (showOnShow != null) foreach (var g in showOnShow) if (g) g.SetActive(on);
            if (hideOnShow != null) foreach (var g in hideOnShow) if (g) g.SetActive(!on);
            if (on && !was) AudioManager.PlayLocal("tone_3", transform.position + Vector3.up * 3f, 0.8f, 40f);
        }
    }
}
