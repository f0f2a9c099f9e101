/*
 * Moves the cars transform along X at a fixed y and z on a repeating cycle driven by level time.
 * The cars are hidden when they pass toX and until the cycle wraps, and a looping rumble sound
 * plays only while they are visible.
 */
using AlienGame.Audio;
using UnityEngine;

namespace AlienGame.Missions.Arcade
{
    // The cyber-express: a string of lit carriages gliding overhead in the night sky.
    public class OverheadTrain : MonoBehaviour
    {
        public Transform cars;                // parent the car renderers/lights live under
        public float fromX = -150f, toX = 150f;
        public float y;
        public float z;
        public float speed = 16f;
        public float period = 45f;
        public float offset = 6f;

        private AudioSource rumble;

        private void Start()
        {
            // The loop is parented to the cars when they exist, so the sound travels with the
            // train.
            rumble = AudioManager.CreateLoop("mower_loop", cars ? cars : transform, 0.3f, true);
            if (rumble)
            {
                rumble.pitch = 0.45f;                  // deep distant diesel
                rumble.maxDistance = 60f;
            }
        }

        private void Update()
        {
            if (!cars) return;
            // With defaults (period 45, speed 16, from -150 to 150), the train runs for 300/16 =
            // 18.75 s and is hidden for the other 26.25 s; offset shifts the phase.
            float t = Mathf.Repeat(Time.timeSinceLevelLoad + offset, period);
            float x = fromX + t * speed;
            bool running = x < toX;
            if (cars.gameObject.activeSelf != running) cars.gameObject.SetActive(running);
            if (running) cars.position = new Vector3(x, y, z);

            if (rumble)
            {
                // Play is skipped when the loop has no clip.
                if (running && !rumble.isPlaying && rumble.clip) rumble.Play();
                if (!running && rumble.isPlaying) rumble.Stop();
            }
        }
    }
}
