/*
 * Attaches looping particle effects to cosmetic items, a torso, or a skin visual. ForItem, Regalia
 * and ForSkin each pick preset parameters and call Emitter. Emitter replaces any existing child
 * named COS_FX_ plus the effect name, then builds a world-space ParticleSystem that renders mesh
 * particles and starts it. Particle meshes come from Prim, which keeps the cube and sphere meshes
 * taken from temporary primitives. The COS_ prefix also makes these objects count as cosmetics in
 * CosmeticFit's eye search.
 */
using UnityEngine;
using AlienGame.Core;
namespace AlienGame.Net
{
    public static class CosmeticFx
    {
        /// <summary>
        /// Cached shared meshes reused by every emitter, so each primitive is created at most once
        /// while the cache holds.
        /// </summary>
        static Mesh cube, sphere;
        /// <summary>
        /// Callers here pass only Cube or Sphere; any non-cube type is stored in the sphere slot.
        /// </summary>
        static Mesh Prim(PrimitiveType t)
        {
            if (t == PrimitiveType.Cube && cube) return cube;
            if (t == PrimitiveType.Sphere && sphere) return sphere;
            var g = GameObject.CreatePrimitive(t);
            var m = g.GetComponent<MeshFilter>().sharedMesh;
            // Only the temporary GameObject is destroyed; its shared mesh is kept for particle
            // rendering.
            Object.Destroy(g);
            if (t == PrimitiveType.Cube) cube = m; else sphere = m;
            return m;
        }
        public static void ForItem(string fileName, GameObject go)
        {
            if (!go) return;
            // Names must match exactly; any other file name adds no effect.
            switch (fileName)
            {
                case "Hat_mownarch_crown":
                    // Positional arguments after the mesh are: color, glow, rate, life, speed,
                    // size, gravity, radius, spin, and stretch. Here that means 6 glints per
                    // second, each living 0.77–1.1 s, with negative gravity so they drift upward.
                    Emitter(go.transform, "CrownGlints", new Vector3(0f, 0.12f, 0f), PrimitiveType.Sphere,
                        new Color(1.0f, 0.85f, 0.3f), true, 6f, 1.1f, 0.25f, 0.025f, -0.05f, 0.22f, 0f);
                    // Stretched cubes form grass blades, with tumbling of up to 360 degrees per
                    // second.
                    Emitter(go.transform, "CrownGrass", new Vector3(0f, 0.1f, 0f), PrimitiveType.Cube,
                        new Color(0.35f, 0.85f, 0.25f), false, 2.5f, 1.4f, 0.6f, 0.03f, 0.35f, 0.24f, 360f,
                        new Vector3(0.25f, 1f, 0.15f));
                    break;
                case "Glasses_gnome_beard":
                    Emitter(go.transform, "BeardFluff", new Vector3(0f, -0.30f, 0f), PrimitiveType.Sphere,
                        new Color(0.97f, 0.96f, 0.93f), false, 2f, 1.6f, 0.08f, 0.03f, 0.08f, 0.10f, 0f);
                    break;
            }
        }
        /// <summary>
        /// Unlike the other entry points, this does not check torso for null.
        /// </summary>
        public static void Regalia(Transform torso)
        {
            Emitter(torso, "RegaliaClippings", new Vector3(0f, 0.45f, -0.12f), PrimitiveType.Cube,
                new Color(0.35f, 0.8f, 0.25f), false, 5f, 1.6f, 0.30f, 0.035f, 0.4f, 0.20f, 300f,
                new Vector3(0.25f, 1f, 0.15f));
        }
        public static void ForSkin(Transform visual, Color skin)
        {
            if (!visual) return;
            // Colors must match exactly. The loop stops at the first matching entry, so at most
            // one effect is added, and skins without a listed effect get none.
            foreach (var kv in Cosmetics.SkinColors)
            {
                if (kv.Item2 != skin) continue;
                if (kv.Item1 == "Fresh Cut")
                    Emitter(visual, "SkinMotes", new Vector3(0f, 0.9f, 0f), PrimitiveType.Sphere,
                        new Color(0.6f, 1f, 0.3f), true, 7f, 1.3f, 0.30f, 0.03f, -0.12f, 0.35f, 0f);
                else if (kv.Item1 == "Mownarch Red")
                    Emitter(visual, "SkinEmbers", new Vector3(0f, 0.9f, 0f), PrimitiveType.Sphere,
                        new Color(1.0f, 0.35f, 0.15f), true, 4f, 1.0f, 0.35f, 0.025f, -0.2f, 0.32f, 0f);
                break;
            }
        }
        static void Emitter(Transform parent, string name, Vector3 localPos, PrimitiveType mesh, Color color,
            bool glow, float rate, float life, float speed, float size, float gravity, float radius,
            float spin, Vector3? stretch = null)
        {
            // Replacing an existing child keeps one effect per name on repeated calls; Destroy is
            // deferred, so the old object lingers until the end of the frame.
            var old = parent.Find("COS_FX_" + name);
            if (old) Object.Destroy(old.gameObject);
            // The parent's layer is copied so the effect is culled and rendered like the object it
            // decorates.
            var go = new GameObject("COS_FX_" + name) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            var ps = go.AddComponent<ParticleSystem>();
            // The freshly added system is stopped and cleared so it is configured while idle, then
            // started by the Play at the end.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true; main.playOnAwake = true;
            // Each range picks a random value per particle; e.g. life 1.1 gives 0.77–1.1 s.
            main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.7f, life);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.4f, speed);
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.6f, size);
            main.gravityModifier = new ParticleSystem.MinMaxCurve(gravity);
            // In world space, particles already emitted stay where they were born and trail behind
            // when the parent moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 40;
            if (spin > 0f)
            {
                main.startRotation3D = true;
                // Random start orientation on each axis, from 0 to 2π radians.
                var r = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                main.startRotationX = main.startRotationY = main.startRotationZ = r;
            }
            if (stretch.HasValue)
            {
                var s = stretch.Value;
                main.startSize3D = true;
                // Per-axis sizes replace the random size range with constants; e.g. size 0.03 with
                // stretch (0.25, 1, 0.15) gives 0.0075 × 0.03 × 0.0045.
                main.startSizeX = new ParticleSystem.MinMaxCurve(size * s.x);
                main.startSizeY = new ParticleSystem.MinMaxCurve(size * s.y);
                main.startSizeZ = new ParticleSystem.MinMaxCurve(size * s.z);
            }
            var emission = ps.emission;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(rate);
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = radius;
            var sol = ps.sizeOverLifetime;
            sol.enabled = true;
            // Particles ease from full size at birth to zero at death.
            sol.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 1f, 1f, 0f));
            if (spin > 0f)
            {
                var rot = ps.rotationOverLifetime;
                rot.enabled = true; rot.separateAxes = true;
                // Spin is in degrees per second and is converted to radians; e.g. 360 gives a
                // random rate between −6.28 and 6.28.
                var u = new ParticleSystem.MinMaxCurve(-spin * Mathf.Deg2Rad, spin * Mathf.Deg2Rad);
                rot.x = rot.y = rot.z = u;
            }
            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Mesh;
            renderer.mesh = Prim(mesh);
            // Glowing effects pass double the color as emission; the others pass none.
            renderer.sharedMaterial = MaterialLibrary.Toon(color, 0f, glow ? (color * 2f) : (Color?)null);
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ps.Play();
        }
    }
}
