using AlienGame.Audio;
using AlienGame.Minigames;
using AlienGame.Weapons;
using UnityEngine;

namespace AlienGame.Missions.Roswell
{
    /// <summary>
    /// The crashed saucer sits dead in the hangar until its console is solved; then the
    /// beamable body is released, the clamps spring open, the lights come on and it
    /// rises to hover height before floating free.
    /// Attach next to a MinigameStation (console) + a BeamableProp (body); the saucer
    /// VISUALS are whatever children you parent under it - they ride along when beamed.
    /// </summary>
    public class SaucerExhibit : MonoBehaviour
    {
        /// <summary>
        /// The wake-up state is tracked by t. Remote clients still run the wake-up visuals, sound
        /// and clamp swing. Only the simulating side moves the body.
        /// </summary>
        public MinigameStation console;
        public BeamableProp prop;
        public Rigidbody body;
        [Tooltip("Display clamps that spring open (rotated by openEuler)")]
        public Transform[] clamps;
        public Vector3 clampOpenEuler = new Vector3(0, 0, 70);
        public Renderer[] runningLights;
        public Material lightsOn;
        public Light glow;
        public float hoverHeight = 0.6f;
        public bool Powered => console && console.IsSolved;
        public bool Free { get; private set; }

        Quaternion[] clampRest;
        AudioSource hum;
        Vector3 restPos;
        /// <summary>
        /// The first powered frame sets this to 0 and plays the one-shot wake effects. From then on
        /// it counts seconds since waking: clamps take 1.2 s and the rise takes 1.4 s.
        /// </summary>
        float t = -1f;     // below zero until it wakes

        void Awake()
        {
            if (prop) prop.beamable = false;    // locked in the dock until it wakes
            // Only the simulating side sets kinematic, so the saucer holds its dock pose until it
            // wakes.
            if (body && !AlienGame.Net.Net.IsRemoteClient) body.isKinematic = true;
            // Lights stay dark until it wakes.
            if (glow) glow.enabled = false;
            if (clamps != null)
            {
                clampRest = new Quaternion[clamps.Length];
                // Rest rotations are captured once so the open angle is applied relative to the
                // authored pose instead of accumulating every frame.
                for (int i = 0; i < clamps.Length; i++) if (clamps[i]) clampRest[i] = clamps[i].localRotation;
            }
            restPos = transform.position;
        }

        void Update()
        {
            bool on = Powered;
            // Beamability follows Powered every frame, so an unsolved console relocks the prop.
            // Lights, hum and Free are not undone.
            if (prop) prop.beamable = on;
            if (!on) return;

            if (t < 0f)
            {
                t = 0f;
                if (runningLights != null && lightsOn)
                    foreach (var r in runningLights) if (r) r.sharedMaterial = lightsOn;
                if (glow) glow.enabled = true;
                AudioManager.PlayLocal("power_on", transform.position, 1f, 40f);
                hum = AudioManager.CreateLoop("gravity_loop", transform, 0.35f, true);
                if (hum && hum.clip) { hum.pitch = 0.6f; hum.Play(); }
            }
            t += Time.deltaTime;
            // Clamps open linearly over 1.2 s. For example, at t = 0.6 they sit at half of
            // clampOpenEuler, (0, 0, 35).
            float u = Mathf.Clamp01(t / 1.2f);
            if (clamps != null)
                for (int i = 0; i < clamps.Length; i++)
                    if (clamps[i]) clamps[i].localRotation = clampRest[i] * Quaternion.Euler(clampOpenEuler * u);
            // Glow pulses between intensity 2 and 4, roughly 0.64 cycles per second.
            if (glow) glow.intensity = 3f + Mathf.Sin(Time.time * 4f) * 1f;

            // Once Free is set, the rise stops so MovePosition never fights the now-dynamic body.
            if (Net.Net.IsRemoteClient || !body || Free) return;
            // rise to hover height, then release it as a damped, gravity-free body
            if (t < 1.4f) body.MovePosition(restPos + Vector3.up * hoverHeight
                                            * Mathf.SmoothStep(0f, 1f, t / 1.4f));
            else
            {
                // After 1.4 s the kinematic rise hands over to physics. With no gravity and
                // damping 3 it stays near hover height.
                Free = true;
                body.isKinematic = false;
                body.useGravity = false;
                body.linearDamping = 3f;
            }
        }

        void FixedUpdate()
        {
            // The bob applies only while this side simulates the body as a dynamic rigidbody.
            if (!Free || !body || Net.Net.IsRemoteClient || body.isKinematic) return;
            // This is a 0.6 m/s² sine at about 0.32 Hz; damping keeps the resulting drift small.
            if (!body.useGravity)   // gentle hovering bob
                body.AddForce(Vector3.up * Mathf.Sin(Time.time * 2f) * 0.6f, ForceMode.Acceleration);
        }
    }
}
