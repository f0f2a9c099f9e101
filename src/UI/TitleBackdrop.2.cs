/*
 * Sets up title-screen scenery under this object at Start: a large textured globe with an
 * atmosphere shell, a UFO (a loaded model or one built from primitives) and a beam cylinder
 * hanging from it. The Earth uses a material asset when present, otherwise a toon material with an
 * optional texture. Update then spins the Earth, moves the UFO along sine paths, pulses the beam's
 * intensity, and resets the beam's world rotation so it stays upright while parented to the
 * tilting UFO.
 */
using AlienGame.Core;
using UnityEngine;

namespace AlienGame.UI
{
    /// <summary>
    /// Ambient 3D backdrop for the title screen: the spinning hero Earth, a
    /// drifting UFO with a rim-lit pilot, and a pulsing abduction beam.
    /// </summary>
    public class TitleBackdrop : MonoBehaviour
    {
        /// <summary>
        /// These stay null until Start runs, which is why Update checks each before use.
        /// </summary>
        private Transform earth, ufo, beam;
        private Material beamMat;

        private void Start()
        {
            // When this asset is missing, the else branch builds a toon material instead.
            var earthMat = Resources.Load<Material>("Materials/EarthReal");
            earth = new GameObject("Earth").transform;
            earth.SetParent(transform, false);
            earth.position = new Vector3(6.5f, -4.5f, 14f);
            earth.localScale = Vector3.one * 16f;
            earth.gameObject.AddComponent<MeshFilter>().sharedMesh = Hub.GlobeMesh.Create(96, 48);
            var earthRend = earth.gameObject.AddComponent<MeshRenderer>();
            if (earthMat)
            {
                earthRend.sharedMaterial = earthMat;
            }
            else
            {
                var mat = new Material(MaterialLibrary.ToonShader);
                var tex = Resources.Load<Texture2D>("Textures/Earth");
                mat.SetTexture("_BaseMap", tex);
                // Without the texture the base colour becomes a plain blue, so the globe does not
                // render as white.
                mat.SetColor("_BaseColor", tex ? Color.white : new Color(0.25f, 0.5f, 0.9f));
                mat.SetFloat("_OutlineWidth", 0f); mat.SetFloat("_RimStrength", 0.6f);
                mat.SetColor("_RimColor", new Color(0.5f, 0.9f, 1f));
                earthRend.sharedMaterial = mat;
            }
            // The shell's collider is removed, and as a child of the Earth it is 5 % larger in
            // local scale so it wraps the globe.
            var atmo = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Destroy(atmo.GetComponent<Collider>());
            atmo.transform.SetParent(earth, false);
            atmo.transform.localScale = Vector3.one * 1.05f;
            var atmoMat = MaterialLibrary.BeamInstance(new Color(0.3f, 0.8f, 1.6f, 0.7f), 0f, 0f, 0.8f);
            atmoMat.SetFloat("_VerticalFade", 0f);
            atmoMat.SetFloat("_BandSharpness", 0f);
            atmoMat.SetFloat("_Fresnel", 3f);
            atmoMat.SetFloat("_Flicker", 0f);
            atmo.GetComponent<Renderer>().sharedMaterial = atmoMat;

            var ufoPrefab = Resources.Load<GameObject>("Models/UFO");
            // The loaded model is instantiated as a child; without it BuildUfo makes one from
            // primitives.
            ufo = ufoPrefab ? Instantiate(ufoPrefab, transform).transform : BuildUfo(transform);
            ufo.name = "UFO";
            // This matches the centre of the motion in Update, so the first frame does not jump.
            ufo.position = new Vector3(-0.5f, 1.2f, 2.5f);
            ufo.localScale = Vector3.one * 1.1f;

            // Parented to the UFO 2.6 units below it, so it follows the saucer's movement.
            beam = GameObject.CreatePrimitive(PrimitiveType.Cylinder).transform;
            Destroy(beam.GetComponent<Collider>());
            beam.SetParent(ufo, false);
            beam.localPosition = new Vector3(0f, -2.6f, 0f);
            beam.localScale = new Vector3(1.6f, 2.4f, 1.6f);
            // Kept in a field so Update can change its intensity each frame.
            beamMat = MaterialLibrary.BeamInstance(new Color(0.5f, 2.2f, 1f, 0.6f), 10f, -2f, 0.9f);
            beam.GetComponent<Renderer>().sharedMaterial = beamMat;
        }

        /// <summary>Builds a toon UFO with a rim-lit pilot and a glowing dome; used when no model asset exists.</summary>
        public static Transform BuildUfo(Transform parent)
        {
            var root = new GameObject("UFO").transform;
            root.SetParent(parent, false);
            var metalDark = new Color(0.75f, 0.78f, 0.88f);
            MaterialLibrary.Prim(PrimitiveType.Sphere, "Saucer", root,
                Vector3.zero, new Vector3(4f, 0.7f, 4f), metalDark, false, 0.02f);
            MaterialLibrary.Prim(PrimitiveType.Sphere, "Belly", root,
                new Vector3(0, -0.25f, 0), new Vector3(2.2f, 0.6f, 2.2f),
                new Color(0.45f, 0.45f, 0.6f), false, 0.02f);
            var domeG = MaterialLibrary.Prim(PrimitiveType.Sphere, "Dome", root,
                new Vector3(0, 0.35f, 0), new Vector3(1.8f, 1.3f, 1.8f), Color.white, false, 0f);
            var dome = MaterialLibrary.BeamInstance(new Color(0.4f, 1.2f, 1.6f, 0.5f), 0f, 0f, 1f);
            dome.SetFloat("_BandSharpness", 0f);
            dome.SetFloat("_VerticalFade", 0f);
            dome.SetFloat("_Flicker", 0f);
            domeG.GetComponent<Renderer>().sharedMaterial = dome;
            MaterialLibrary.Prim(PrimitiveType.Sphere, "PilotHead", root,
                new Vector3(0, 0.55f, 0f), new Vector3(0.55f, 0.48f, 0.5f),
                new Color(0.45f, 0.9f, 0.35f), false, 0.01f);
            // Ten lights spaced 36° apart on a 1.85 radius ring, each a different hue around the
            // colour wheel; for i = 3 the angle is 108° and the hue 0.3. The third Toon argument
            // is the same hue scaled by 2.5.
            for (int i = 0; i < 10; i++)
            {
                float a = i * Mathf.PI * 2f / 10f;
                var c = Color.HSVToRGB(i / 10f, 0.6f, 1f);
                var lp = MaterialLibrary.Prim(PrimitiveType.Sphere, "RimLight" + i, root,
                    new Vector3(Mathf.Cos(a) * 1.85f, -0.05f, Mathf.Sin(a) * 1.85f),
                    Vector3.one * 0.22f, c, false, 0f);
                lp.GetComponent<Renderer>().sharedMaterial = MaterialLibrary.Toon(c, 0f, c * 2.5f);
            }
            return root;
        }

        private void Update()
        {
            // 4° per second around world up, so one full turn takes 90 seconds.
            if (earth) earth.Rotate(0f, 4f * Time.deltaTime, 0f, Space.World);
            if (ufo)
            {
                float t = Time.time;
                // x swings ±0.4 around -0.5 (period about 15.7 s) and y bobs ±0.15 around 1.2
                // (about 5.7 s).
                ufo.position = new Vector3(-0.5f + Mathf.Sin(t * 0.4f) * 0.4f,
                    1.2f + Mathf.Sin(t * 1.1f) * 0.15f, 2.5f);
                // Yaws 30° per second (a turn every 12 s), with small pitch of ±4° and roll of ±5°
                // wobble.
                ufo.rotation = Quaternion.Euler(Mathf.Sin(t * 0.8f) * 4f, t * 30f, Mathf.Cos(t * 0.6f) * 5f);
                // Intensity varies between 0.35 and 0.85 with a period of π seconds.
                if (beamMat) beamMat.SetFloat("_Intensity", 0.6f + Mathf.Sin(t * 2f) * 0.25f);
            }
            // Runs after the UFO is rotated, so the beam neither spins nor tilts with it, although
            // its offset below the saucer still follows the saucer's rotation.
            if (beam) beam.rotation = Quaternion.identity;
        }
    }
}
