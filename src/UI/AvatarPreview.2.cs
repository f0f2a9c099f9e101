using UnityEngine;
using AlienGame.Core;
using AlienGame.Net;

namespace AlienGame.UI
{
    /// <summary>
    /// A rotating alien in the customizer panel. Its own RenderTexture camera against a
    /// solid colour, so the wardrobe appears alongside the controls without a UI sphere.
    /// </summary>
    public class AvatarPreview : MonoBehaviour
    {
        public RenderTexture Texture { get; private set; }
        Transform visual, hatAnchor, glassesAnchor, antennae, propeller;
        GameObject hatGo, glassesGo;
        Camera cam;
        MaterialPropertyBlock mpb;
        float spin;

        public static AvatarPreview Create()
        {
            var go = new GameObject("AvatarPreview");
            // Parked far below the playable area so the world cameras never see it; the preview
            // camera and lights move with it as children.
            go.transform.position = new Vector3(0, -500, 0);   // out of the world
            var a = go.AddComponent<AvatarPreview>();
            a.Build();
            return a;
        }

        /// <summary>
        /// Depth-first search that also accepts names with a dot suffix, so "HatAnchor" matches
        /// "HatAnchor.001". Returns the first match or null.
        /// </summary>
        static Transform Find(Transform t, string n)
        {
            if (t.name == n || t.name.StartsWith(n + ".")) return t;
            foreach (Transform c in t) { var f = Find(c, n); if (f) return f; }
            return null;
        }

        void Build()
        {
            mpb = new MaterialPropertyBlock();
            var model = Resources.Load<GameObject>("Models/AlienPlayer");
            if (model)
                visual = Instantiate(model, transform).transform;
            else
                visual = MaterialLibrary.Prim(PrimitiveType.Capsule, "Fallback", transform,
                    Vector3.up, new Vector3(0.6f, 1f, 0.6f), new Color(0.45f, 0.9f, 0.35f), false, 0.012f).transform;
            visual.name = "Visual";
            // Slightly under life-size so it reads from the panel camera's position.
            visual.localScale = Vector3.one * 0.93f;
            // Any of these anchors may be null on the fallback capsule; Apply and Update check
            // before using them.
            hatAnchor = Find(visual, "HatAnchor");
            glassesAnchor = Find(visual, "GlassesAnchor");
            antennae = Find(visual, "Antennae");

            // The model ships with its idle already baked in; players switch to Walk/Run so
            // they never moonwalk. Setup() normalises the clips once; Pose selects.
            var anim = visual.gameObject.AddComponent<AlienGame.AI.CharacterAnimator>();
            anim.visualRoot = visual;
            anim.Setup();
            anim.Pose = AlienGame.AI.CharPose.Idle;

            // Dedicated render target and a close-framed camera.
            Texture = new RenderTexture(768, 1024, 24) { name = "AvatarPreviewRT", antiAliasing = 4 };
            var camGo = new GameObject("PreviewCam");
            camGo.transform.SetParent(transform, false);
            camGo.transform.localPosition = new Vector3(0f, 1.3f, 4.6f);
            // Aims at a point 1.05 up in local space, roughly the chest of the scaled model, from
            // 4.6 in front.
            camGo.transform.localRotation = Quaternion.LookRotation(new Vector3(0, 1.05f, 0) - camGo.transform.localPosition);
            cam = camGo.AddComponent<Camera>();
            cam.targetTexture = Texture;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0.06f, 0.05f, 0.14f, 1f);
            cam.fieldOfView = 36f;
            // Layer 13 must match the layer set on the visual and on every attached cosmetic
            // below, or they drop out of the render.
            cam.cullingMask = 1 << 13;          // preview layer only

            var key = new GameObject("PreviewKey").AddComponent<Light>();
            key.transform.SetParent(transform, false);
            key.transform.localPosition = new Vector3(1.5f, 2.5f, 2.5f);
            key.type = LightType.Point; key.range = 8f; key.intensity = 3f; key.color = new Color(1f, 0.95f, 0.9f);
            var rim = new GameObject("PreviewRim").AddComponent<Light>();
            rim.transform.SetParent(transform, false);
            rim.transform.localPosition = new Vector3(-1.5f, 2f, -1.5f);
            rim.type = LightType.Point; rim.range = 6f; rim.intensity = 2.5f; rim.color = new Color(0.5f, 0.9f, 1f);

            // Must come after the model is instantiated; cosmetics attached later are re-layered
            // in Apply.
            Layers.SetLayerRecursive(visual.gameObject, 13);
        }

        public void Apply(Color skin, string hat, string glasses,
            string outfit = "", string face = "")
        {
            // Colour-only until an outfit is picked; then the model swaps instead.
            CosmeticDresser.Dress(visual, skin, outfit, face, 13);

            // The previous hat and glasses are destroyed on every call, so repeated calls never
            // stack attachments.
            if (hatGo) Destroy(hatGo);
            if (glassesGo) Destroy(glassesGo);
            hatGo = string.IsNullOrEmpty(hat) ? null
                : Cosmetics.Attach("Hat_" + hat, hatAnchor);
            glassesGo = string.IsNullOrEmpty(glasses) ? null
                : Cosmetics.Attach("Glasses_" + glasses, glassesAnchor);
            // Looked up again each time because the propeller belongs to the hat just attached;
            // without a hat it is null and Update stops spinning.
            propeller = hatGo ? Find(hatGo.transform, "Propeller") : null;

            // Bare antennae only without a hat, or with the propeller cap (which has its own).
            if (antennae)
                antennae.gameObject.SetActive(hatGo == null || hat == "propeller_cap");

            if (hatGo) Layers.SetLayerRecursive(hatGo, 13);
            if (glassesGo) Layers.SetLayerRecursive(glassesGo, 13);
        }

        void Update()
        {
            // Unscaled time keeps the preview moving while the game is paused or time-scaled. At
            // 30 degrees per second, one full sway takes 12 seconds.
            spin += Time.unscaledDeltaTime * 30f;
            // This sways ±40 degrees rather than turning fully, so the front of the alien always
            // faces the camera.
            visual.localRotation = Quaternion.Euler(0, Mathf.Sin(spin * Mathf.Deg2Rad) * 40f, 0);
            if (propeller) propeller.Rotate(0, 720 * Time.unscaledDeltaTime, 0, Space.Self);
        }

        void OnDestroy()
        {
            if (Texture) Texture.Release();
        }
    }
}
