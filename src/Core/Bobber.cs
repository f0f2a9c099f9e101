/*
 * Bobs the object up and down along a sine wave around its starting local position and rocks it a
 * few degrees about z, keeping its current y rotation.
 */
using UnityEngine;

namespace AlienGame.Core
{
    /// <summary>Gentle bob/sway for idle trophies. Standalone script, no animation assets needed.</summary>
    public class Bobber : MonoBehaviour
    {
        public float amplitude = 0.05f;
        public float speed = 1.6f;
        Vector3 basePos;
        float seed;

        void Start()
        {
            basePos = transform.localPosition;
            // A random phase offset keeps bobbers that start together from moving in step.
            seed = Random.value * 10f;
        }

        void Update()
        {
            float t = Time.time * speed + seed;
            transform.localPosition = basePos + Vector3.up * Mathf.Sin(t) * amplitude;
            transform.localRotation = Quaternion.Euler(0, transform.localEulerAngles.y, Mathf.Sin(t * 0.7f) * 3f);
        }
    }
}
