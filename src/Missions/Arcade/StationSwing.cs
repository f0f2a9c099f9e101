using AlienGame.Audio;
using AlienGame.Minigames;
using UnityEngine;

namespace AlienGame.Missions.Arcade
{
    // A hinged door that swings open (eased, and animated on every client off the
    // station's solved state) when its panel is beaten.
    public class StationSwing : MonoBehaviour
    {
        public MinigameStation station;
        public Transform hinge;
        public Vector3 openEuler = new Vector3(0f, -105f, 0f);
        public float speed = 2.5f;
        public string sound = "power_on";

        private Quaternion closed;
        private float t;
        private bool played;

        private void Awake()
        {
            // The closed pose is captured at load, and openEuler is applied relative to it.
            if (hinge) closed = hinge.localRotation;
        }

        private void Update()
        {
            if (!hinge || !station || !station.IsSolved) return;
            if (!played)
            {
                played = true;
                AudioManager.PlayLocal(sound, hinge.position, 0.6f, 20f);
            }
            // With speed 2.5, t goes from 0 to 1 in 0.4 s.
            t = Mathf.Min(1f, t + Time.deltaTime * speed);
            // Ease-out, e.g. halfway through the time the door is already 75% open.
            float u = 1f - (1f - t) * (1f - t);          // ease out
            hinge.localRotation = closed * Quaternion.Euler(openEuler * u);
        }
    }
}
