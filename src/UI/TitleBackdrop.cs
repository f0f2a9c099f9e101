/*
 * Builds a title-screen scene once in Start and animates it every frame in Update. Start creates a
 * large textured globe with a slightly larger halo sphere, a saucer, and a cylinder beam parented
 * under the saucer, all under this object's transform. The saucer is a prefab from Resources when
 * one exists, otherwise BuildUfo assembles it. Update spins the globe, moves and tilts the saucer
 * along sine curves, pulses the beam material's intensity, and resets the beam's world rotation.
 * Each field is null-checked there, so any object destroyed elsewhere simply stops animating.
 */
using UnityEngine;
using AlienGame.Core;
using AlienGame.Hub;

namespace AlienGame.UI
{
    /// <summary>
    /// 3D backdrop for the title screen: slowly turning textured Earth + UFO that hovers over it.
    /// </summary>
    public class TitleBackdrop : MonoBehaviour
    {
        /// <summary>
        /// Assigned only in Start. beam is a child of ufo, so it inherits the saucer's position and
        /// scale.
        /// </summary>
        private Transform earth, ufo, beam;
        /// <summary>
        /// The beam's material, kept so Update can write _Intensity on it every frame.
        /// </summary>
        private Material beamMat;

        private void Start()
        {
            // Holds a whole Material, not a texture. It is null when the resource is absent, which
            // selects the toon fallback below.
            var earthTex = Resources.Load<Material>("Materials/EarthReal");

            // --- Earth ---
            earth = new GameObject("Earth").transform;
            earth.SetParent(transform, false);
            // Position is world space, so the globe ignores where this object sits. Scale, by
            // contrast, is local and multiplies with the parent's.
            earth.position = new Vector3(6.5f, -4.5f, 14f);
            earth.localScale = Vector3.one * 16f;
            earth.gameObject.AddComponent<MeshFilter>().sharedMesh = GlobeMesh.Create(96, 48);
            var globeMr = earth.gameObject.AddComponent<MeshRenderer>();
            if (earthTex) globeMr.sharedMaterial = earthTex;
            else
            {
                var toon = new Material(MaterialLibrary.ToonShader);
                var tex = Resources.Load<Texture2D>("Textures/Earth");
                toon.SetTexture("_BaseMap", tex);
                // A white tint leaves the loaded texture unaltered. A missing texture falls back
                // to flat blue.
                toon.SetColor("_BaseColor", tex ? Color.white : new Color(0.25f, 0.5f, 0.9f));
                toon.SetFloat("_OutlineWidth", 0f);
                toon.SetFloat("_RimStrength", 0.6f);
                toon.SetColor("_RimColor", new Color(0.5f, 0.9f, 1f));
                globeMr.sharedMaterial = toon;
            }

            // Atmosphere halo
            var halo = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // The halo is purely visual, so its collider goes; Destroy takes effect at the end of
            // the frame.
            Destroy(halo.GetComponent<Collider>());
            halo.transform.SetParent(earth, false);
            // This scale is local to the globe, so the halo stays 5% larger than it and turns
            // along with it.
            halo.transform.localScale = Vector3.one * 1.05f;
            var atmo = MaterialLibrary.BeamInstance(new Color(0.3f, 0.8f, 1.6f, 0.7f), 0f, 0f, 0.8f);
            atmo.SetFloat("_VerticalFade", 0f);
            atmo.SetFloat("_BandSharpness", 0f);
            atmo.SetFloat("_Fresnel", 3f);
            atmo.SetFloat("_Flicker", 0f);
            halo.GetComponent<Renderer>().sharedMaterial = atmo;

            // --- UFO: real art if provided, otherwise the primitive build ---
            var ufoRes = Resources.Load<GameObject>("Models/UFO");
            // Both branches yield a child of this transform, and the same name, position and scale
            // are applied to either.
            ufo = ufoRes ? Instantiate(ufoRes, transform).transform : BuildUfo(transform);
            ufo.name = "UFO";
            // This is the centre point that Update's hover motion is built around. It gets
            // overwritten every frame.
            ufo.position = new Vector3(-0.5f, 1.2f, 2.5f);
            ufo.localScale = Vector3.one * 1.1f;

            // --- Tractor beam shining down onto Earth ---
            beam = GameObject.CreatePrimitive(PrimitiveType.Cylinder).transform;
            Destroy(beam.GetComponent<Collider>());
            beam.SetParent(ufo, false);
            // The offset is in the saucer's local space. With the 1.1 scale, the beam sits about
            // 2.86 units below the saucer's centre, and it still swings with the saucer's tilt.
            beam.localPosition = new Vector3(0f, -2.6f, 0f);
            beam.localScale = new Vector3(1.6f, 2.4f, 1.6f);
            beamMat = MaterialLibrary.BeamInstance(new Color(0.5f, 2.2f, 1f, 0.6f), 10f, -2f, 0.9f);
            beam.GetComponent<Renderer>().sharedMaterial = beamMat;
        }

        /// <summary>Cartoon flying saucer built from primitives.</summary>
        public static Transform BuildUfo(Transform parent)
        {
            // Named and parented locally; Start renames and repositions whatever is returned
            // anyway.
            var root = new GameObject("UFO").transform;
            root.SetParent(parent, false);
            var hull = new Color(0.75f, 0.78f, 0.88f);
            // The hull is made of squashed spheres: a wide flat disc, a smaller belly just below
            // it, and a taller dome above.
            MaterialLibrary.Prim(PrimitiveType.Sphere, "Saucer", root, Vector3.zero,
                new Vector3(4f, 0.7f, 4f), hull, emit: 0.02f);
            MaterialLibrary.Prim(PrimitiveType.Sphere, "Belly", root, new Vector3(0f, -0.25f, 0f),
                new Vector3(2.2f, 0.6f, 2.2f), new Color(0.45f, 0.45f, 0.6f), emit: 0.02f);
            var dome = MaterialLibrary.Prim(PrimitiveType.Sphere, "Dome", root, new Vector3(0f, 0.35f, 0f),
                new Vector3(1.8f, 1.3f, 1.8f), Color.white);
            // The dome's default material is replaced by a beam material with band, fade and
            // flicker switched off.
            var glass = MaterialLibrary.BeamInstance(new Color(0.4f, 1.2f, 1.6f, 0.5f), 0f, 0f, 1f);
            glass.SetFloat("_BandSharpness", 0f);
            glass.SetFloat("_VerticalFade", 0f);
            glass.SetFloat("_Flicker", 0f);
            dome.GetComponent<Renderer>().sharedMaterial = glass;
            MaterialLibrary.Prim(PrimitiveType.Sphere, "PilotHead", root, new Vector3(0f, 0.55f, 0f),
                new Vector3(0.55f, 0.48f, 0.5f), new Color(0.45f, 0.9f, 0.35f), emit: 0.01f);
            for (int i = 0; i < 10; i++)
            {
                // Ten lights sit 36 degrees apart on a 1.85-unit circle. The hue steps by 0.1, so
                // i=0 is red and i=5 is cyan, covering the colour wheel once.
                float a = i * Mathf.PI * 2f / 10f;
                var c = Color.HSVToRGB(i / 10f, 0.6f, 1f);
                var l = MaterialLibrary.Prim(PrimitiveType.Sphere, "RimLight" + i, root,
                    new Vector3(Mathf.Cos(a) * 1.85f, -0.05f, Mathf.Sin(a) * 1.85f),
                    Vector3.one * 0.22f, c);
                // Each light gets its own toon material, with the colour scaled by 2.5 passed as
                // the last argument.
                l.GetComponent<Renderer>().sharedMaterial =
                    MaterialLibrary.Toon(c, 0f, c * 2.5f);
            }

            return root;
        }

        private void Update()
        {
            // At 4 degrees per second about local Y, one full turn of the globe takes 90 seconds.
            if (earth) earth.Rotate(0f, 4f * Time.deltaTime, 0f);
            if (ufo)
            {
                float t = Time.time;
                // x swings between -0.9 and -0.1 and y between 1.05 and 1.35, centred on Start's
                // position. z stays fixed at 2.5.
                ufo.position = new Vector3(-0.5f + Mathf.Sin(t * 0.4f) * 0.4f, 1.2f + Mathf.Sin(t * 1.1f) * 0.15f, 2.5f);
                // Yaw advances steadily at 30 degrees per second, with pitch wobbling ±4 degrees
                // and roll ±5.
                ufo.rotation = Quaternion.Euler(Mathf.Sin(t * 0.8f) * 4f, t * 30f, Mathf.Cos(t * 0.6f) * 5f);
                // Intensity oscillates between 0.35 and 0.85, with a period of about 3.14 seconds.
                if (beamMat) beamMat.SetFloat("_Intensity", 0.6f + Mathf.Sin(t * 2f) * 0.25f);
            }
            // This must run after the saucer's rotation is set above; otherwise the beam would
            // show one frame of tilt.
            if (beam) beam.rotation = Quaternion.identity; // don't inherit UFO wobble
        }
    }
}
