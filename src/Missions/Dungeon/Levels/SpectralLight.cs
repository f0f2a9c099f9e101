/*
 * Each enabled light adds itself to a static registry, and static Lit and At let other code ask
 * whether a world point is currently exposed by any of them. A light counts as on only when its
 * manual flag is set, it is active and enabled, its linked LampSwitch (if any) is done, and the
 * level-clock cycle is in its on part. Containment uses this object's enabled colliders, or a
 * sphere of radius when it has none. Update turns that state into Light intensities and glow
 * materials.
 */
using System.Collections.Generic;
using AlienGame.Core;
using UnityEngine;

namespace AlienGame.Missions.Dungeon.Levels
{
    /// <summary>
    /// A zone of light that exposes whatever sits in it. Its shape is the colliders on this object, or a sphere of
    /// <see cref="radius"/> when there are none.
    /// It can be turned on and off (<see cref="on"/> / a linked switch), and can cycle on the level clock,
    /// flickering shortly before it goes out.
    /// </summary>
    public class SpectralLight : MonoBehaviour
    {
        [Tooltip("Only on while this switch/task is done (null = no switch)")]
        public LampSwitch lamp;
        [Tooltip("Manual switch (boss lanterns, the spotlight)")]
        public bool on = true;
        public float radius = 6f;
        [Header("Level-clock cycle (0 = steady)")]
        public float onSeconds;
        public float offSeconds;
        public float phase;
        [Tooltip("Flicker this long before it goes out")]
        public float warnSeconds = 1f;
        [Header("Looks")]
        public Light[] lights;
        public Renderer[] glows;
        public Color glowColor = new Color(1f, 0.8f, 0.45f);

        /// <summary>
        /// Lit and At scan this list in registration order, so where zones overlap At returns the
        /// earliest-registered light that exposes the point.
        /// </summary>
        private static readonly List<SpectralLight> all = new List<SpectralLight>();
        public static IReadOnlyList<SpectralLight> All => all;

        private Collider[] shapes;
        private float[] baseIntensity;
        private Material litMat, offMat;
        /// <summary>
        /// Glow state last applied (1 lit, 0 off); -1 means none, so the next Show always assigns
        /// materials.
        /// </summary>
        private int shown = -1;

        private void Awake()
        {
            shapes = GetComponents<Collider>();
            // Show loops over lights, so a null array is replaced with an empty one.
            if (lights == null) lights = new Light[0];
            baseIntensity = new float[lights.Length];
            for (int i = 0; i < lights.Length; i++)
                baseIntensity[i] = lights[i] ? lights[i].intensity : 1f;
            litMat = MaterialLibrary.Toon(glowColor, 0f, glowColor * 2.6f);
            offMat = MaterialLibrary.Toon(Color.Lerp(glowColor, Color.black, 0.75f), 0f, glowColor * 0.08f);
        }

        private void OnEnable() { if (!all.Contains(this)) all.Add(this); }

        private void OnDisable()
        { all.Remove(this); Show(0f); shown = -1; }

        /// <summary>
        /// Example: onSeconds 4, offSeconds 2, phase 1, at 9 s gives Repeat(10, 6) = 4, which is
        /// not below onSeconds, so the light is off.
        /// </summary>
        private float CycleT => Mathf.Repeat(Time.timeSinceLevelLoad + phase, onSeconds + offSeconds);
        /// <summary>
        /// Both durations must be positive to cycle; otherwise the light stays steady.
        /// </summary>
        private bool Cycles => onSeconds > 0f && offSeconds > 0f;

        public bool IsOn => on && isActiveAndEnabled && (!lamp || lamp.Done) && (!Cycles || CycleT < onSeconds);

        public bool Contains(Vector3 p)
        {
            if (shapes != null && shapes.Length > 0)
            {
                // A point counts as inside when ClosestPoint lands within 0.1 units of it.
                foreach (Collider c in shapes)
                    if (c && c.enabled && (c.ClosestPoint(p) - p).sqrMagnitude < 0.01f) return true;
                return false;
            }
            return (p - transform.position).sqrMagnitude < radius * radius;
        }

        /// <summary>On, and p lies inside the light.</summary>
        public bool Exposes(Vector3 p) { return IsOn && Contains(p); }

        public static bool Lit(Vector3 p)
        {
            foreach (SpectralLight s in all) if (s && s.Exposes(p)) return true;
            return false;
        }

        public static SpectralLight At(Vector3 p)
        {
            foreach (SpectralLight s in all) if (s && s.Exposes(p)) return s;
            return null;
        }

        private void Update()
        {
            float k = 0f;
            if (IsOn)
            {
                k = 1f;
                // Flickers during the last warnSeconds of the on phase (CycleT 3 to 4 for
                // onSeconds 4, warnSeconds 1), jumping between full and 0.15 brightness. The noise
                // row is seeded by instance ID so separate lights flicker out of step.
                if (Cycles && onSeconds - CycleT < warnSeconds)
                    k = Mathf.PerlinNoise(Time.time * 18f, GetInstanceID() * 0.01f) > 0.5f ? 1f : 0.15f;
            }
            Show(k);
        }

        private void Show(float k)
        {
            for (int i = 0; i < lights.Length; i++)
                if (lights[i]) { lights[i].intensity = baseIntensity[i] * k; lights[i].enabled = k > 0.01f; }
            // The 0.5 threshold makes a 0.15 flicker show the off material, and materials are
            // swapped only when this state changes.
            int now = k > 0.5f ? 1 : 0;
            if (now == shown || glows == null) return;
            shown = now;
            foreach (Renderer r in glows) if (r) r.sharedMaterial = now == 1 ? litMat : offMat;
        }

    }
}
