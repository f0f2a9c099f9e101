/*
 * Averages the frame rate over half-second windows and draws it in the top-right corner with a
 * four-way dark outline. The component switches itself on or off from the showFps setting at Start
 * and whenever GameManager raises SettingsChanged. OnGUI also rechecks the setting on each call.
 */
using AlienGame.Save;
using AlienGame.UI;
using UnityEngine;

namespace AlienGame.Core
{
    /// <summary>Small frame counter in the top-right corner, shown only
    /// while the FPS setting is on.</summary>
    public class FpsCounter : MonoBehaviour
    {
        float acc;
        int frames;
        float fps;
        string label = "";
        GUIStyle style;

        /// <summary>Offsets for the dark outline drawn around the label.</summary>
        static readonly Vector2[] Offsets =
        {
            new(-1, 0), new(1, 0), new(0, -1), new(0, 1),
        };
        void Awake()
        {
            // No GUILayout calls are made, so Unity can skip the layout pass.
            useGUILayout = false;
            // Subscribing in Awake means the handler can re-enable the component after it has been
            // disabled; OnDestroy removes the subscription.
            GameManager.SettingsChanged += OnSettings;
        }
        void Start()
        {
            if (GameManager.Instance != null)
                OnSettings(GameManager.Instance.Save.settings);
        }
        void OnDestroy() => GameManager.SettingsChanged -= OnSettings;
        void OnSettings(GameSettings s) => enabled = s != null && s.showFps;

        void Update()
        {
            acc += Time.unscaledDeltaTime;
            frames++;
            if (acc >= .5f)
            {
                // For example, 31 frames over 0.52 s gives about 59.6, shown as '60 FPS'.
                fps = frames / acc;
                acc = 0;
                frames = 0;
                label = $"{fps:0} FPS";
            }
        }
        void OnGUI()
        {
            if (GameManager.Instance == null
                || !GameManager.Instance.Save.settings.showFps) return;
            // The style is built lazily here because GUI.skin is only usable inside OnGUI.
            if (style == null)
                style = new(GUI.skin.label) { font = UIFactory.Font, fontSize = 20,
                    alignment = TextAnchor.UpperRight,
                    normal = { textColor = new(1, .85f, .30f) } };
            // A 128-pixel box ending 12 pixels from the right edge, with the text aligned to its
            // upper right.
            var r = new Rect(Screen.width - 140, 8, 128, 30);
            // Dark outline behind the label for contrast.
            var orig = style.normal.textColor;
            style.normal.textColor = new Color(0, 0, 0, .8f);
            foreach (var o in Offsets)
                GUI.Label(new Rect(r.x + o.x * 1.5f, r.y + o.y * 1.5f, r.width, r.height),
                          label, style);
            // The colour is restored because the same style object is reused on every call.
            style.normal.textColor = orig;
            GUI.Label(r, label, style);
        }
    }
}
