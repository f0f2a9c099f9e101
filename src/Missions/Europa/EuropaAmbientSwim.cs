/*
 * Moves an object around its starting local position on a horizontal ellipse with a vertical wave
 * at twice the rate, driven only by time since level load, so every machine computes the same
 * path.
 */
using UnityEngine;

namespace AlienGame.Missions.Europa
{
    /// <summary>Slow deterministic wander for display fish and space jellyfish (same everywhere, no sync needed).</summary>
    public class EuropaAmbientSwim : MonoBehaviour
    {
        public Vector3 radii = new Vector3(6f, 0.6f, 3f);
        public float period = 20f;
        public float phase;
        public bool bob;

        Vector3 center;

        void Start() => center = transform.localPosition;

        void Update()
        {
            // One lap takes period seconds and phase offsets it in seconds, e.g. period 20 with
            // phase 5 starts a quarter lap ahead.
            float a = (Time.timeSinceLevelLoad + phase) / period * Mathf.PI * 2f;
            var p = center + new Vector3(Mathf.Cos(a) * radii.x, Mathf.Sin(a * 2f) * radii.y, Mathf.Sin(a) * radii.z);
            var diff = p - transform.localPosition;
            transform.localPosition = p;
            // The tiny-move check avoids calling LookRotation on a zero vector.
            if (!bob && diff.sqrMagnitude > 1e-6f) transform.localRotation = Quaternion.LookRotation(diff);
            // Scale pulses by ±8%, six times per lap.
            if (bob) transform.localScale = Vector3.one * (1f + Mathf.Sin(a * 6f) * 0.08f);
        }
    }
}
