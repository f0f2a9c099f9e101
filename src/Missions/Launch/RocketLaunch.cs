using UnityEngine;
using AlienGame.Core;
using AlienGame.Net;
using AlienGame.Player;

namespace AlienGame.Missions.Launch
{
    /// <summary>Lift-off: when the trigger task is finished, ramp up the exhaust flames + engine light + roar and
    /// launch the rocket straight up with an acceleration (the gift is welded to it, so it climbs away with the gift).</summary>
    public class RocketLaunch : MonoBehaviour
    {
        public Objective trigger;            // RocketLaunchObjective
        public Transform rocket;             // visual root (flames are its children)
        public float ignitionHold = 3.5f;    // seconds of static engine-ignition before the rocket climbs
        public float acceleration = 3.2f;    // m/s^2 upward once it climbs
        public GameObject[] flames;          // the engine flames; switched on at ignition
        public Light engineLight;            // the engine glow
        public ParticleSystem padSmoke, trail; // padSmoke at ignition (around the pad); trail follows the climbing rocket
        [Tooltip("Swings away from the rocket a few seconds before lift-off")]
        public Transform accessArm;          // service arm that swings away just before ignition
        /// <summary>
        /// t is -1 until launch starts. After that it counts seconds since ignition.
        /// </summary>
        private float t = -1f; private Vector3 home; private Quaternion armHome;
        private AudioSource roar;
        private bool told, beeped;

        private void Start() { if (rocket) home = rocket.position; if (accessArm) armHome = accessArm.localRotation; if (flames != null) foreach (var f in flames) if (f) f.SetActive(false); if (engineLight) engineLight.enabled = false; }
        /// <summary>
        /// True only once the ignition hold has passed and the climb has begun.
        /// </summary>
        public bool Launched => t >= ignitionHold;
        /// <summary>Vertical height climbed so far (after ignition), in metres.</summary>
        public float Altitude => rocket ? rocket.position.y - home.y : 0f;

        /// <summary>
        /// Starts the sequence once. Later calls never reset t.
        /// </summary>
        public void Go() { if (t < 0) t = 0f; }

        private void Update()
        {
            if (t < 0)
            {
                // Every machine starts from trigger.Completed, so the visuals run everywhere.
                // Toasts stay server-only.
                if (trigger && trigger.Completed) Go(); else return;
            }
            float dt = Time.deltaTime; t += dt;
            // Ignition effects fire once, on the first running frame.
            if (!beeped)
            {
                beeped = true;
                if (flames != null) foreach (var f in flames) if (f) f.SetActive(true);
                if (engineLight) engineLight.enabled = true;
                if (padSmoke) padSmoke.Play();
                roar = LaunchSynth.PlayAt(LaunchSynth.Roar(), rocket.position + Vector3.up * 2f, 1f, 400f, true, rocket);
                // Full volume within 25 m, fading linearly out to 400 m.
                roar.minDistance = 25f;
                if (Net.Net.IsServer) Toasts.All("IGNITION! ...we have... LIFTOFF?! The rocket's going up with our gift aboard!");
            }
            // access arm swings away ahead of lift-off
            if (accessArm) accessArm.localRotation = Quaternion.Slerp(accessArm.localRotation, armHome * Quaternion.Euler(0f, -75f, 0f), dt * 0.6f);
            // engine light flicker
            if (engineLight) engineLight.intensity = 9f + Mathf.PerlinNoise(t * 9f, 0) * 6f;
            // flame flicker: the nozzle cones scale a little every frame
            if (flames != null) foreach (var f in flames) if (f) f.transform.localScale = new Vector3(1, 1f + Mathf.PerlinNoise(t * 14f, f.GetInstanceID()) * 0.35f, 1);

            if (t < ignitionHold || !rocket) return;
            float tt = t - ignitionHold;
            if (trail && !trail.isPlaying) trail.Play();
            // s = ½·a·t². With a = 3.2, the rocket has climbed 160 m after 10 s.
            float s = 0.5f * acceleration * tt * tt;
            // it leans a little once it's clear of the tower
            float lean = tt > 8f ? 0.6f * (tt - 8f) * (tt - 8f) : 0f;
            rocket.position = home + new Vector3(lean, s, 0f); // first it lifts off the tower, then it drifts away
            // Tilt is 0.08° per metre of lean, capped at 55°. A 60 m lean gives 4.8°.
            float tilt = Mathf.Clamp(lean * 0.08f, 0f, 55f);
            rocket.rotation = Quaternion.Euler(0f, 0f, -tilt); // gets a lean as it gathers speed
            // roar fades as it climbs away
            if (roar) roar.volume = Mathf.Clamp01(1.2f - tt / 40f);
            if (!told && tt > 6f) { told = true; if (Net.Net.IsServer) Toasts.All("The tower is clear! Next stop: somewhere harmless."); }
            // nearby players feel the exhaust shaking
            var pc = AlienGame.Player.PlayerController.Instance;
            // Rumble only during the first 6 s of the climb, within 80 m of the pad.
            if (pc && tt < 6f && (pc.transform.position - home).magnitude < 80f) AlienGame.Core.Rumble.Pulse(0.25f, 0.35f, 0.05f);
            // finished: shut off and hide the model once it's well away
            if (tt > 45f) { if (roar) Destroy(roar.gameObject); rocket.gameObject.SetActive(false); if (engineLight) engineLight.enabled = false; enabled = false; }
        }
    }
}
