/*
 * Spawns a one-shot blood effect in two parts. The first is a world-space burst of small sphere
 * droplets, aimed away from the shooter, that collide with sight-blocking geometry. The second is
 * a flat red disc laid on the surface found by a short raycast below the hit point. The droplet
 * mesh and both materials are created on the first call and reused by every later one. The amount
 * argument scales the droplet count and the splat radius.
 */
using UnityEngine;
using UnityEngine.Rendering;
using AlienGame.Core;

namespace AlienGame.Weapons
{
    /// <summary>
    /// Droplets fling out away from the shooter and collide against level geometry via
    /// particles, then a flat red decal is placed on the ground below the hit point.
    /// </summary>
    public static class BloodFx
    {
        static Mesh dropMesh;
        static Material dropMat;
        static Material splatMat;

        public static void Spawn(Vector3 point, Vector3 awayFromShooter, float amount = 1)
        {
            // The mesh is taken from a temporary sphere primitive, which is destroyed right away;
            // only its shared mesh is kept.
            if (!dropMesh)
            {
                // cheap droplet mesh (scaled sphere) shared by every burst
                var s = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                dropMesh = s.GetComponent<MeshFilter>().sharedMesh;
                Object.Destroy(s);
            }
            if (!dropMat)
            {
                dropMat = MaterialLibrary.Toon(new Color(0.62f, 0.02f, 0.04f), 0, new Color(0.12f, 0, 0));
            }
            if (!splatMat)
            {
                splatMat = MaterialLibrary.Toon(new Color(0.42f, 0.01f, 0.03f));
            }

            var go = new GameObject("BloodBurst");
            go.transform.position = point;
            // LookRotation cannot use a near-zero vector, so a missing direction falls back to
            // straight up.
            go.transform.rotation = Quaternion.LookRotation(awayFromShooter.sqrMagnitude > 1e-3f ? awayFromShooter : Vector3.up);

            var ps = go.AddComponent<ParticleSystem>();
            // The system is stopped and cleared before configuring, because settings such as
            // duration cannot be changed while a particle system is playing.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.duration = 0.3f; main.loop = false; main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.45f, 0.9f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.5f, 4.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.08f);
            main.gravityModifier = 1.6f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 80;
            var em = ps.emission;
            em.rateOverTime = 0;
            // Amount 1 emits 18–30 droplets, and amount 2 emits 36–60. The maxParticles limit of
            // 80 caps larger bursts.
            em.SetBursts(new[] { new ParticleSystem.Burst(0, (short)(18 * amount), (short)(30 * amount)) });
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 28; shape.radius = 0.04f;
            var sol = ps.sizeOverLifetime; sol.enabled = true;
            // Each droplet shrinks linearly to 30% of its start size over its life.
            sol.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0, 1, 1, 0.3f));
            var col = ps.collision; col.enabled = true; col.type = ParticleSystemCollisionType.World;
            // Droplets almost stop on contact and lose 40% of their remaining life, so they settle
            // instead of bouncing around.
            col.dampen = 0.9f; col.bounce = 0.05f; col.lifetimeLoss = 0.4f;
            col.collidesWith = Layers.SightBlockers;
            var psr = go.GetComponent<ParticleSystemRenderer>();
            psr.renderMode = ParticleSystemRenderMode.Mesh; psr.mesh = dropMesh;
            psr.sharedMaterial = dropMat; psr.shadowCastingMode = ShadowCastingMode.Off;
            ps.Play();
            // Two seconds outlasts the longest droplet lifetime of 0.9 s.
            Object.Destroy(go, 2f);

            // ground splat below the hit point
            if (Physics.Raycast(point + Vector3.up * 0.1f, Vector3.down, out var rh, 3f, Layers.SightBlockers, QueryTriggerInteraction.Ignore))
            {
                var d = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                // The collider is removed immediately, so the splat never takes part in physics
                // queries, even within this frame.
                Object.DestroyImmediate(d.GetComponent<Collider>());
                d.name = "BloodSplat";
                // The small lift along the normal keeps the disc from z-fighting with the surface.
                d.transform.position = rh.point + rh.normal * 0.006f;
                d.transform.up = rh.normal;
                // The radius grows with the square root of amount. For example, amount 4 gives
                // 0.7–1.2 instead of 0.35–0.6.
                float r = Random.Range(0.35f, 0.6f) * Mathf.Sqrt(amount);
                // A height of 0.002 flattens the cylinder into a disc, and the random Z factor
                // makes it oval.
                d.transform.localScale = new Vector3(r, 0.002f, r * Random.Range(0.7f, 1.2f));
                d.transform.Rotate(0, Random.Range(0f, 360f), 0, Space.Self);
                var rd = d.GetComponent<Renderer>();
                rd.sharedMaterial = splatMat; rd.shadowCastingMode = ShadowCastingMode.Off;
                Object.Destroy(d, 25f);
            }
        }
    }
}
