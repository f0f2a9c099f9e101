using UnityEngine;

namespace AlienGame.Core
{
    /// <summary>
    /// World-space text drawn with the unlit Shaders/WorldText shader.
    /// One material is shared per font and follows the font's atlas
    /// texture whenever it is rebuilt.
    /// </summary>
    [RequireComponent(typeof(TextMesh))]
    public class DepthText : MonoBehaviour
    {
        /// <summary>
        /// One material per font, shared by every DepthText using it. An entry whose material has
        /// been destroyed is rebuilt on the next Init.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<Font, Material> shared = new();
        static Shader shader;

        TextMesh text;
        MeshRenderer rend;
        Material mat;

        public static void Apply(TextMesh t)
        {
            if (t && !t.GetComponent<DepthText>()) t.gameObject.AddComponent<DepthText>();
        }

        void Awake() => Init();

        /// <summary>Builds or reuses the per-font material; does nothing
        /// once a material is set.</summary>
        public void Init()
        {
            // Init can run before Awake through a direct call. The guard keeps a second call from
            // subscribing to textureRebuilt again.
            if (mat) return;
            text = GetComponent<TextMesh>();
            rend = GetComponent<MeshRenderer>();
            if (!shader) shader = Resources.Load<Shader>("Shaders/WorldText");
            if (!text.font)
                text.font = Resources.Load<Font>("Fonts/UIFontBold")
                          ?? Resources.Load<Font>("Fonts/UIFont");
            // Without shader or font the material stays null, nothing subscribes, and a later Init
            // tries again.
            if (!shader || !text.font) return;
            if (!shared.TryGetValue(text.font, out mat) || !mat)
                shared[text.font] = mat = new Material(shader)
                    { name = "WorldText (" + text.font.name + ")" };
            Refresh(text.font);
            Font.textureRebuilt += Refresh;
        }

        void OnDestroy() => Font.textureRebuilt -= Refresh;

        void Refresh(Font f)
        {
            // textureRebuilt fires for every font, so only this component's own font is handled.
            if (!mat || !text || f != text.font) return;
            mat.mainTexture = f.material ? f.material.mainTexture : null;
            rend.sharedMaterial = mat;
        }
    }
}
