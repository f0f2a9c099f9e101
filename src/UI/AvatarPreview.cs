/*
 * Builds an off-stage preview rig parked at y = -500: the player model (or a green capsule when
 * the resource is missing), a camera that sees only layer 13 and draws into a 768x1024
 * RenderTexture, and a warm key light plus a cool rim light. Create is the entry point, because
 * Build must run before Apply or Update touch the visual. Apply re-dresses the model on each call
 * and replaces the hat and glasses objects. Update sways the model and spins any propeller on
 * unscaled time, so both keep moving when Time.timeScale is zero.
 */
using UnityEngine;

namespace AlienGame.UI
{
    /// <summary>
    /// Live 3D preview of the cosmetic avatar: an off-stage alien that wears the given
    /// body color plus hat/glasses/outfit/face, rendered by a dedicated camera into a
    /// RenderTexture.
    /// </summary>
    public class AvatarPreview : MonoBehaviour
    {
        /// <summary>
        /// The preview camera culls to this layer alone, so the model, hat and glasses must all be
        /// moved onto it to appear in the texture.
        /// </summary>
        const int PreviewLayer = 13;

        public RenderTexture Texture { get; private set; }
        /// <summary>
        /// The anchors and antennae are looked up once in Build; propeller is looked up again on
        /// each Apply because it belongs to whichever hat is attached.
        /// </summary>
        Transform visual, hatAnchor, glassesAnchor, antennae, propeller;
        GameObject hatGo, glassesGo;
        Camera cam;
        MaterialPropertyBlock mpb;
        float spin;

        public static AvatarPreview Create()
        {
            // Parked far below the world so the preview never shows up in-game.
            var go = new GameObject("AvatarPreview") { transform = { position = new Vector3(0f, -500f, 0f) } };
            var p = go.AddComponent<AvatarPreview>();
            p.Build();
            return p;
        }

        /// <summary>
        /// Depth-first search that returns the first match in pre-order, or null. A name matches
        /// exactly or with a dot suffix, so "HatAnchor" also finds "HatAnchor.001".
        /// </summary>
        static Transform Find(Transform t, string n)
        {
            if (t.name == n || t.name.StartsWith(n + ".")) return t;
            foreach (Transform c in t)
            {
                var f = Find(c, n);
                if (f) return f;
            }
            return null;
        }

        void Build()
        {
            mpb = new MaterialPropertyBlock();
            // Same model as the player, with a capsule fallback.
            var prefab = Resources.Load<GameObject>("Models/AlienPlayer");
            if (prefab)
            {
                visual = Instantiate(prefab, transform).transform;
            }
            else
            {
                visual = AlienGame.Core.MaterialLibrary.Prim(PrimitiveType.Capsule, "Fallback",
                    transform, Vector3.up, new Vector3(0.6f, 1f, 0.6f),
                    new Color(0.45f, 0.9f, 0.35f), false, 0.012f).transform;
            }
            visual.name = "Visual";
            visual.localScale = Vector3.one * 0.93f;
            // On the capsule fallback these lookups find nothing and stay null; Apply checks
            // antennae before using it.
            hatAnchor = Find(visual, "HatAnchor");
            glassesAnchor = Find(visual, "GlassesAnchor");
            antennae = Find(visual, "Antennae");

            // The preview just stands there in idle.
            var anim = visual.gameObject.AddComponent<AlienGame.AI.CharacterAnimator>();
            anim.visualRoot = visual;
            anim.Setup();
            anim.Pose = AlienGame.AI.CharPose.Idle;

            Texture = new RenderTexture(768, 1024, 24) { name = "AvatarPreviewRT", antiAliasing = 4 };
            var camGo = new GameObject("PreviewCam");
            camGo.transform.SetParent(transform, false);
            camGo.transform.localPosition = new Vector3(0f, 1.3f, 4.6f);
            // The camera sits at (0, 1.3, 4.6) and faces (0, 1.05, 0), a direction of (0, -0.25,
            // -4.6). That is a slight downward look at the figure's upper body.
            camGo.transform.localRotation = Quaternion.LookRotation(new Vector3(0f, 1.05f, 0f) - camGo.transform.localPosition);
            cam = camGo.AddComponent<Camera>();
            cam.targetTexture = Texture;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0.06f, 0.05f, 0.14f, 1f);
            cam.fieldOfView = 36f;
            // 1 << 13 = 8192, a mask with only the preview layer set.
            cam.cullingMask = 1 << PreviewLayer;

            var lightGo = new GameObject("PreviewKey");
            lightGo.transform.SetParent(transform, false);
            lightGo.transform.localPosition = new Vector3(1.5f, 2.5f, 2.5f);
            var key = lightGo.AddComponent<Light>();
            key.type = LightType.Point; key.range = 8f; key.intensity = 3f;
            key.color = new Color(1f, 0.95f, 0.9f);
            var rimGo = new GameObject("PreviewRim");
            rimGo.transform.SetParent(transform, false);
            rimGo.transform.localPosition = new Vector3(-1.5f, 2f, -1.5f);
            var rim = rimGo.AddComponent<Light>();
            rim.type = LightType.Point; rim.range = 6f; rim.intensity = 2.5f;
            rim.color = new Color(0.5f, 0.9f, 1f);

            // This runs after the model and animator are set up, so every child gets the layer.
            // Hats and glasses attached later get their own pass in Apply.
            Core.Layers.SetLayerRecursive(visual.gameObject, PreviewLayer);
        }

        public void Apply(Color skin, string hat, string glasses, string outfit = "", string face = "")
        {
            Net.CosmeticDresser.Dress(visual, skin, outfit, face, PreviewLayer);
            // The old attachments are destroyed before new ones are made, so repeated calls never
            // stack hats or glasses.
            if (hatGo) Destroy(hatGo);
            if (glassesGo) Destroy(glassesGo);
            hatGo = string.IsNullOrEmpty(hat) ? null : Net.Cosmetics.Attach("Hat_" + hat, hatAnchor);
            glassesGo = string.IsNullOrEmpty(glasses) ? null : Net.Cosmetics.Attach("Glasses_" + glasses, glassesAnchor);
            // This is null when there is no hat or the hat has no propeller, which stops Update
            // from spinning a stale transform.
            propeller = hatGo ? Find(hatGo.transform, "Propeller") : null;
            // Bare heads always show antennae; with a hat, Cosmetics.KeepsAntennae decides.
            if (antennae) antennae.gameObject.SetActive(hatGo == null || Net.Cosmetics.KeepsAntennae(hat));
            int ui = PreviewLayer;
            if (hatGo) Core.Layers.SetLayerRecursive(hatGo, ui);
            if (glassesGo) Core.Layers.SetLayerRecursive(glassesGo, ui);
        }

        void Update()
        {
            // Spin grows by 30 degrees per second, so the sine sways the model between -40 and +40
            // degrees with a 12-second period (360 / 30).
            spin += 30f * Time.unscaledDeltaTime;
            visual.localRotation = Quaternion.Euler(0f, Mathf.Sin(spin * Mathf.Deg2Rad) * 40f, 0f);
            // 720 degrees per second is two full turns each second.
            if (propeller) propeller.Rotate(0f, 720f * Time.unscaledDeltaTime, 0f, Space.Self);
        }

        void OnDestroy()
        {
            // Frees the render texture's GPU memory along with the component.
            if (Texture) Texture.Release();
        }
    }
}
