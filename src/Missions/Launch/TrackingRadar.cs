using UnityEngine;
using AlienGame.Audio;
using AlienGame.Weapons;

namespace AlienGame.Missions.Launch
{
    /// <summary>The site's ground tracking dish: a mesh that slowly spins and a beacon light that blinks. An EMP
    /// close by (or its objective being completed) fries it: the dish's spin winds down and stops, the lamp dies,
    /// its screens go dark - and it reports "Stopped".</summary>
    public class TrackingRadar : MonoBehaviour
    {
        public Transform dish;             // spun for effect
        public float degPerSecond = 40f;
        public Light beacon;               // the little blinking beacon light
        public Renderer[] screens;        // the control-bench screens (their material gets swapped to a dead one)
        public Material deadScreen;
        public float empRange = 12f;       // an EMP this close counts
        public ParticleSystem sparks;      // little spark burst when it's fried
        public Objective objective;        // once this is completed the radar fries outright
        private float spin = 1; // multiplies degPerSecond (1 normally, winds down to 0 once fried)
        public bool Stopped { get; private set; }
        /// <summary>
        /// True from the moment Fry starts the 3 s wind-down, so RadarEmpObjective completes before
        /// the dish stops.
        /// </summary>
        public bool Stopping => spinDown > 0f || Stopped;
        private float spinDown;
        private float scan;

        private void Update()
        {
            // Keeps rotating after a stop, but spin is 0 then, so the dish stays still.
            if (dish) dish.Rotate(0f, degPerSecond * spin * Time.deltaTime, 0f, Space.Self);
            // The beacon pulses between 0.5 and 3.5 intensity until it is fried.
            if (beacon && !Stopping) beacon.intensity = 2f + Mathf.Sin(Time.time * 6f) * 1.5f;
            // Once stopped, no more scanning, so Fry can never run twice.
            if (Stopped) return;
            if (spinDown > 0f)
            {
                spinDown -= Time.deltaTime;
                // Speed falls linearly from 1 to 0 over 3 s. With 1.5 s left it spins at half
                // speed.
                spin = Mathf.Max(0f, spinDown / 3f); // visibly decelerating
                if (spinDown <= 0f) { spin = 0f; Stopped = true; }
                return;
            }
            // The scene-wide EMP search runs only every 0.15 s.
            scan -= Time.deltaTime; if (scan > 0f) return;
            scan = 0.15f;
            // A completed objective fries the radar even with no EMP nearby.
            bool go = objective && objective.Completed;
            if (!go)
            {
                var list = Object.FindObjectsByType<EmpInstance>(FindObjectsSortMode.None);
                // The distance is measured in 3D from the radar's origin and must be strictly
                // under empRange.
                foreach (var e in list) if (e && (e.transform.position - transform.position).magnitude < empRange) { go = true; break; }
            }
            if (go) Fry();
        }

        private void Fry()
        {
            spinDown = 3f; // visibly decelerates and stops
            if (beacon) beacon.enabled = false;
            if (sparks) sparks.Play();
            if (screens != null && deadScreen) foreach (var s in screens) if (s) s.sharedMaterial = deadScreen;
            // electric crackle + a little zap noise
            LaunchSynth.PlayAt(LaunchSynth.Crackle(), transform.position + Vector3.up * 4f, 1f, 40f);
            AudioManager.PlayLocal("zap", transform.position + Vector3.up * 4f, 1f, 40f);
        }
    }
}
