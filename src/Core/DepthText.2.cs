using UnityEngine;

namespace AlienGame.Core
{
    /// <summary>
    /// Draws a TextMesh with its own material built from the WorldText shader
    /// instead of the font's default material. The material's texture follows
    /// the font atlas whenever the font texture is rebuilt.
    /// </summary>
    [RequireComponent(typeof(TextMesh))]
    public class DepthText : MonoBehaviour
    {
        /// <summary>
        /// Shared by all instances, so the resource is loaded once.
        /// </summary>
        static Shader shader;
        TextMesh text;
        MeshRenderer rend;
        Material mat;

        /// <summary>Adds the component to [t] if it does not have one.</summary>
        public static void Apply(TextMesh t)
        {
            if (t && !t.GetComponent<DepthText>())
                t.gameObject.AddComponent<DepthText>();
        }

        void Awake() => Init();

        public void Init()
        {
            // Guards against running twice: Init is public and is also called from Awake, and a
            // second call would add a second textureRebuilt handler.
            if (mat) return;
            text = GetComponent<TextMesh>();
            rend = GetComponent<MeshRenderer>();
            if (!shader) shader = Resources.Load<Shader>("Shaders/WorldText");
            // Falls back to the built-in font so a TextMesh with no font still gets a material.
            if (!text.font) text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            // With no shader or font, mat stays null, so Refresh does nothing and a later Init
            // tries again.
            if (!shader || !text.font) return;
            mat = new Material(shader) { name = "WorldText (" + text.font.name + ")" };
            Refresh(text.font);
            // The event fires for every font, so Refresh filters on this text's own font.
            Font.textureRebuilt += Refresh;
        }

        void OnDestroy()
        {
            // The handler is static, so without unsubscribing it would keep this destroyed
            // component referenced.
            Font.textureRebuilt -= Refresh;
            // The material was created at runtime and is not owned by any asset, so it is
            // destroyed here.
            if (mat) Destroy(mat);
        }

        /// <summary>
        /// Copies the font atlas into the material and assigns it to the renderer.
        /// Runs again each time a font texture is rebuilt.
        /// </summary>
        void Refresh(Font f)
        {
            if (!mat || !text || f != text.font) return;
            mat.mainTexture = f.material ? f.material.mainTexture : null;
            rend.sharedMaterial = mat;
        }
    }

    /// <summary>
    /// Static access to the developer toggles stored in the settings;
    /// all false while there is no game manager.
    /// </summary>
    public static class DevSettings
    {
        static Save.GameSettings S => GameManager.Instance ? GameManager.Instance.Save.settings : null;

        /// <summary>
        /// Each toggle reads the current settings on every access, so changes apply at once.
        /// </summary>
        public static bool NoPolice => S != null && S.devNoPolice;
        public static bool NoFlee => S != null && S.devNoFlee;
        public static bool FreezeNPCs => S != null && S.devFreezeNPCs;
        public static bool Fly => S != null && S.devFly;
        public static bool Noclip => S != null && S.devNoclip;
    }

    /// <summary>
    /// Billboard for world-space text: keeps the object facing the
    /// camera around the vertical axis only.
    /// </summary>
    public class FaceCamera : MonoBehaviour
    {
        void LateUpdate()
        {
            Camera cam = Camera.main;
            if (!cam) return;
            Vector3 toCam = transform.position - cam.transform.position;
            // Flattened so the text only turns around Y and never tilts toward a camera above or
            // below.
            toCam.y = 0f;
            // Near zero, LookRotation has no usable direction, so the last rotation is kept.
            if (toCam.sqrMagnitude > 0.0001f)
                transform.rotation = Quaternion.LookRotation(toCam);
        }
    }

    /// <summary>
    /// Procedural light flicker (no animation needed) — torches, neon.
    /// </summary>
    public class Flicker : MonoBehaviour
    {
        public float baseIntensity = 1.5f;
        public float amount = 0.5f;
        public float speed = 8f;
        public Gradient colors;

        Light l;
        float seed;

        void Awake()
        {
            l = GetComponent<Light>();
            // A random seed so lights sharing the same settings do not flicker in step.
            seed = Random.value * 100f;
            // A base intensity of 0 or less means "use the light's own intensity".
            if (l && baseIntensity <= 0f) baseIntensity = l.intensity;
        }

        void Update()
        {
            if (!l || !l.enabled) return;
            float n = Mathf.PerlinNoise(Time.time * speed, seed);
            // Noise runs from 0 to 1, so intensity swings by plus or minus amount; 1.5 ± 0.5 gives
            // 1.0 to 2.0.
            l.intensity = baseIntensity + (n - 0.5f) * 2f * amount;
            // Gradients with fewer than two color keys leave the light's color unchanged.
            if (colors != null && colors.colorKeys.Length > 1)
                l.color = colors.Evaluate(Mathf.PerlinNoise(seed, Time.time * speed * 0.3f));
        }
    }

    /// <summary>
    /// Simple FPS counter overlay, toggled in Settings.
    /// </summary>
    public class FpsCounter : MonoBehaviour
    {
        float acc;
        int frames;
        float fps;
        GUIStyle style;

        void Update()
        {
            acc += Time.unscaledDeltaTime;
            frames++;
            if (acc >= 0.5f)
            {
                // The average over a window of at least 0.5 s, e.g. 31 frames in 0.52 s gives
                // about 60 FPS.
                fps = frames / acc;
                acc = 0f;
                frames = 0;
            }
        }

        void OnGUI()
        {
            if (GameManager.Instance == null || !GameManager.Instance.Save.settings.showFps) return;
            // Built lazily because GUI.skin is only available inside OnGUI.
            if (style == null)
                style = new GUIStyle(GUI.skin.label) { fontSize = 18, normal = { textColor = Color.yellow } };
            GUI.Label(new Rect(Screen.width - 110, 6, 100, 30), $"{fps:0} FPS", style);
        }
    }
}
