using UnityEngine;

namespace AlienGame.Boss.Mower
{
    /// <summary>A piece of cover whose visual shakes for a while when the boss crashes into it.</summary>
    public class MowerCover : MonoBehaviour
    {
        [Tooltip("Shakes when the boss crashes into it")]
        public Transform visual;

        float shakeUntil;
        Vector3 rest;

        void Awake()
        {
            // The rest pose is captured once; the visual is always returned to it after a shake.
            if (visual) rest = visual.localPosition;
        }

        /// <summary>
        /// Overwrites the deadline, so a shorter call made during a longer shake cuts it short.
        /// </summary>
        public void Shake(float seconds) => shakeUntil = Time.time + seconds;

        void Update()
        {
            if (!visual) return;
            // Jitters up to 0.15 units from rest each frame.
            visual.localPosition = Time.time < shakeUntil
                ? rest + Random.insideUnitSphere * 0.15f
                : rest;
        }
    }
}
