using AlienGame.Core;
using UnityEngine;

namespace AlienGame.Missions.Dungeon.Levels
{
    /// <summary>
    /// A dim, shaky torch: jitters a Light's intensity and (optionally) flips its glow cards between a
    /// lit and an unlit material. Clients only — it never touches the network.
    /// </summary>
    public class LightFlicker : MonoBehaviour
    {
        public Light target;                  // the point light (defaults to one on this object)
        public Renderer bulb;                 // the glow-card mesh to dim when off
        [Range(0f, 1f)] public float minFactor = 0.25f;
        public float speed = 3f;
        [Tooltip("How often it cuts out (0 = never, 1 = mostly off)")] [Range(0f, 1f)] public float dropouts = 0.25f;

        float baseIntensity;
        Material on, off;
        bool lastOn = true;

        void Awake()
        {
            if (!target) target = GetComponent<Light>();
            // Captured once. Update overwrites intensity every frame.
            if (target) baseIntensity = target.intensity;
            if (bulb)
            {
                on = bulb.sharedMaterial;
                var c = on != null && on.HasProperty("_BaseColor") ? on.GetColor("_BaseColor") : Color.white;
                // Unlit look is the lit colour pushed 70% toward black. It falls back to white
                // when there is no _BaseColor.
                off = MaterialLibrary.Toon(Color.Lerp(c, Color.black, 0.7f));
            }
        }

        void Update()
        {
            // The instance ID offset keeps torches from flickering in step.
            float t = Time.timeSinceLevelLoad * speed + GetInstanceID() * 0.37f;
            float n = Mathf.PerlinNoise(t, 0.5f);                           // smooth wander
            // Both tests must hold. With dropouts 0.25, the slow noise must fall below 0.15.
            bool drop = Mathf.PerlinNoise(t * 0.35f, 7.3f) < dropouts * 0.6f
                         && Mathf.PerlinNoise(t * 6f, 2.1f) > 0.35f;        // occasional quick fade-out
            float factor = drop ? minFactor : Mathf.Lerp(0.75f, 1.1f, n);

            if (target) target.intensity = baseIntensity * factor;
            // The normal factor is at least 0.75, so the bulb only goes dark during a dropout, and
            // only if minFactor is 0.5 or less.
            bool isOn = factor > 0.5f;
            if (bulb && isOn != lastOn) { lastOn = isOn; bulb.sharedMaterial = isOn ? on : off; }
        }
    }
}
