using System;
using System.Collections.Generic;
using UnityEngine;
using AlienGame.Core;

namespace AlienGame.Stealth
{
    /// <summary>
    /// Marks a Light as a "stealth light": StealthTarget samples these to find out how lit
    /// a spot is.
    /// </summary>
    [RequireComponent(typeof(Light))]
    public class StealthLight : MonoBehaviour
    {
        public static readonly List<StealthLight> All = new List<StealthLight>();

        public Light Light { get; private set; }
        [Range(0f, 1f)] public float strength = 1f;

        void Awake() => Light = GetComponent<Light>();
        void OnEnable() => All.Add(this);
        void OnDisable() => All.Remove(this);

        /// <summary>How much light this source gives at a point (0..strength), with LOS check.</summary>
        public float Illumination(Vector3 point)
        {
            // A disabled or near-zero-intensity light counts as giving no light.
            if (!Light.enabled || Light.intensity <= 0.01f) return 0f;
            Vector3 to = point - transform.position;
            float d = to.magnitude;
            // Directional lights skip the range, cone and shadow checks.
            if (Light.type == LightType.Directional) return strength;
            if (d > Light.range) return 0f;
            if (Light.type == LightType.Spot && Vector3.Angle(transform.forward, to) > Light.spotAngle * 0.5f)
                return 0f;
            // Anything between the light and the point leaves it in shadow.
            if (Physics.Raycast(transform.position, to / d, d - 0.3f, Layers.SightBlockers, QueryTriggerInteraction.Ignore))
                return 0f;
            float falloff = 1f - Mathf.Clamp01(d / Light.range);
            // The 1.6 factor keeps full strength out to 37.5% of range. For example, with range 10
            // and d 5, falloff is 0.5 and the result is 0.8 × strength.
            return strength * Mathf.Clamp01(falloff * 1.6f);
        }
    }
}
