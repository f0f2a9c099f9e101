/*
 * Builds and caches procedural toon and beam materials keyed by their parameters, and spawns
 * primitive objects dressed in them. Shaders are found by name on first use and looked up again if
 * the reference is lost. Cache lookups test the stored material for Unity null, so a destroyed
 * material is rebuilt under the same key rather than returned.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AlienGame.Core
{
    /// <summary>Shared material cache for the procedural toon and beam looks. Cached
    /// materials are shared objects; callers that change them at runtime take an instance.</summary>
    public static class MaterialLibrary
    {
        private static readonly Dictionary<string, Material> cache = new Dictionary<string, Material>();
        private static Shader toon;
        private static Shader beam;

        public static Shader ToonShader
        {
            get
            {
                if (!toon) toon = Shader.Find("AlienGame/Toon");
                return toon;
            }
        }

        public static Shader BeamShader
        {
            get
            {
                if (!beam) beam = Shader.Find("AlienGame/Beam");
                return beam;
            }
        }

        /// <summary>
        /// Outline goes into the key with three decimals, so 0.0121 and 0.0124 both key as 0.012
        /// and share the first material built. If the toon shader is missing, the URP Lit shader is
        /// used instead.
        /// </summary>
        public static Material Toon(Color color, float outline = 0.012f, Color? emission = null)
        {
            string key = $"toon_{ColorUtility.ToHtmlStringRGBA(color)}_{outline:F3}_{(emission.HasValue ? ColorUtility.ToHtmlStringRGBA(emission.Value) : "-")}";
            if (cache.TryGetValue(key, out var m) && m) return m;
            m = new Material(ToonShader ? ToonShader : Shader.Find("Universal Render Pipeline/Lit")) { name = key };
            m.SetColor("_BaseColor", color);
            m.SetFloat("_OutlineWidth", outline);
            if (emission.HasValue) m.SetColor("_EmissionColor", emission.Value);
            m.enableInstancing = true;
            cache[key] = m;
            return m;
        }

        /// <summary>
        /// The key uses default float formatting, so bands, scroll and intensity share a material
        /// only when their printed values match exactly.
        /// </summary>
        public static Material Beam(Color color, float bands = 12f, float scroll = 1.5f, float intensity = 1f)
        {
            string key = $"beam_{ColorUtility.ToHtmlStringRGBA(color)}_{bands}_{scroll}_{intensity}";
            if (cache.TryGetValue(key, out var m) && m) return m;
            m = new Material(BeamShader) { name = key };
            m.SetColor("_Color", color);
            m.SetFloat("_Bands", bands);
            m.SetFloat("_ScrollSpeed", scroll);
            m.SetFloat("_Intensity", intensity);
            cache[key] = m;
            return m;
        }

        /// <summary>
        /// Copies the cached material, so per-object runtime changes do not leak into every
        /// renderer sharing it. The caller owns the copy.
        /// </summary>
        public static Material BeamInstance(Color color, float bands = 12f, float scroll = 1.5f, float intensity = 1f)
        {
            return new Material(Beam(color, bands, scroll, intensity));
        }

        /// <summary>
        /// Parents without keeping world position, so localPos and localScale apply in the parent's
        /// space. With emit above zero, emission is color times emit; for example, 2 gives twice
        /// the base color. Otherwise no emission is set, and the object shares the plain material
        /// for that color and outline.
        /// </summary>
        public static GameObject Prim(PrimitiveType type, string name, Transform parent, Vector3 localPos, Vector3 localScale, Color color = default, bool keepCollider = true, float outline = 0.012f, float emit = 0f)
        {
            var go = GameObject.CreatePrimitive(type);
            go.name = name;
            if (parent) go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localScale = localScale;
            go.GetComponent<Renderer>().sharedMaterial = Toon(color, outline, emit > 0f ? color * emit : (Color?)null);
            if (!keepCollider) SafeDestroy(go.GetComponent<Collider>());
            else if (type == PrimitiveType.Cylinder)
            {
                // cylinder primitives come with a capsule collider; swap it for a convex mesh one
                SafeDestroy(go.GetComponent<Collider>());
                var mc = go.AddComponent<MeshCollider>();
                mc.sharedMesh = go.GetComponent<MeshFilter>().sharedMesh;
                mc.convex = true;
            }
            return go;
        }

        /// <summary>
        /// During play, Destroy defers removal to the end of the frame; edit mode needs
        /// DestroyImmediate. A null or already destroyed object is ignored.
        /// </summary>
        public static void SafeDestroy(Object o)
        {
            if (!o) return;
            if (Application.isPlaying) Object.Destroy(o);
            else Object.DestroyImmediate(o);
        }
    }
}
