/*
 * Animates the drill rig from one speed value between 0 and 1. Speed ramps towards 1 while the
 * shutdown panel is unsolved and towards 0 once it is solved, and the bit, piston, hum, beacons
 * and spray all scale with it. The shutdown objective reads Stopped to know when the spin-down has
 * finished.
 */
using AlienGame.Audio;
using AlienGame.Minigames;
using AlienGame.Missions.Planets;
using UnityEngine;

namespace AlienGame.Missions.Europa
{
    /// <summary>
    /// The Dead Drill: spins its bit, pumps its piston and hums until the shutdown panel is solved, then winds
    /// down (hazard off, running-only parts hidden, beacons and spray stop).
    /// Display-only; the shutdown panel is authoritative on the host.
    /// </summary>
    public class EuropaDrillRig : MonoBehaviour
    {
        public MinigameStation shutdown;
        public Transform bit;
        public Transform piston;
        public GameObject[] runningOnly;
        public HazardZone hazard;
        public Transform[] beacons;
        public ParticleSystem spray;
        public float rpm = 90f;

        float speed = 1f;
        float pistonT;
        Vector3 pistonHome;
        AudioSource hum;

        public bool Stopped => speed <= 0.001f;

        void Start()
        {
            if (piston) pistonHome = piston.localPosition;
            // Update overrides this starting pitch and the volume every frame from speed.
            hum = AudioManager.CreateLoop("mower_loop", transform, 0.35f, true);
            if (hum)
            {
                hum.maxDistance = 40f;
                hum.pitch = 0.45f;
                hum.transform.localPosition = Vector3.up * 3f;
                hum.Play();
            }
        }

        void Update()
        {
            bool off = shutdown && shutdown.IsSolved;
            // Spin-down is slower than spin-up: at 0.30 per second a full stop from 1 takes about
            // 3.3 seconds, while full speed from 0 takes one second.
            speed = Mathf.MoveTowards(speed, off ? 0f : 1f, Time.deltaTime * (off ? 0.30f : 1f));
            // Multiplying rpm by 6 gives degrees per second, e.g. 90 rpm turns 540 degrees per
            // second at full speed.
            if (bit) bit.Rotate(0f, rpm * 6f * speed * Time.deltaTime, 0f, Space.Self);
            if (piston)
            {
                pistonT += Time.deltaTime * speed * 2.2f;
                piston.localPosition = pistonHome + Vector3.up * Mathf.Sin(pistonT) * 0.35f * speed;
            }
            if (hum)
            {
                hum.volume = 0.35f * speed;
                hum.pitch = 0.3f + 0.2f * speed;
                if (Stopped && hum.isPlaying) hum.Stop();
            }
            if (beacons != null)
                foreach (var b in beacons)
                    if (b) b.Rotate(0f, 300f * speed * Time.deltaTime, 0f, Space.World);
            // The hazard is toggled only when its state disagrees with Stopped, so it is off
            // exactly while the rig is stopped.
            if (hazard && hazard.enabled == Stopped) hazard.enabled = !Stopped;
            if (spray)
            {
                var e = spray.emission;
                e.rateOverTime = 40f * speed;
            }
            // Running-only parts are hidden once the rig stops, and nothing here turns them back
            // on.
            if (runningOnly != null && Stopped)
                foreach (var g in runningOnly)
                    if (g && g.activeSelf) g.SetActive(false);
        }
    }
}
