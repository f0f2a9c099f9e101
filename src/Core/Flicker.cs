/*
 * Varies a Light's intensity every frame with Perlin noise around baseIntensity, and can also
 * drift its colour by sampling a gradient with slower noise.
 */
using UnityEngine;

namespace AlienGame.Core
{
    /// <summary>Noise-driven light flicker, with an optional colour drift
    /// along a gradient.</summary>
    public class Flicker : MonoBehaviour
    {
        public float baseIntensity = 1.5f;
        public float amount = 0.5f;
        public float speed = 8;
        public Gradient colors;
        Light l;
        float seed;
        void Awake()
        {
            l = GetComponent<Light>();
            // A random seed per instance keeps several flickering lights out of step.
            seed = Random.value * 100f;
            if (l && baseIntensity <= 0) baseIntensity = l.intensity;
        }
        void Update()
        {
            if (!l || !l.enabled) return;
            float n = Mathf.PerlinNoise(Time.time * speed, seed);
            // Noise of about 0..1 maps to ±amount; for example, n=0.8 with amount 0.5 gives
            // 1.5+0.3=1.8.
            l.intensity = baseIntensity + (n - .5f) * 2 * amount;
            if (colors != null && colors.colorKeys.Length > 1)
                l.color = colors.Evaluate(
                    Mathf.PerlinNoise(seed, Time.time * speed * .3f));
        }
    }
}
