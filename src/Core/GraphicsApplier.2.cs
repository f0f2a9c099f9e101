/*
 * Pushes the player's graphics settings into Unity: global shader flags, vsync and frame cap, a
 * per-run copy of the URP pipeline asset, every non-overlay camera, and a global post-processing
 * volume built in code. ApplyPreset only rewrites fields of GameSettings, and nothing changes on
 * screen until Apply runs. Apply works in a fixed order: shader globals, frame timing, pipeline,
 * cameras, then post effects. ApplyPostFx leaves the volume overrides alone until
 * EnsureGlobalVolume has filled the static handles. Window mode and resolution are applied
 * separately through ApplyDisplay.
 */
using AlienGame.Save;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace AlienGame.Core
{
    // Applies GameSettings to URP and the scene.
    // Performance knobs (shadows/AA/scale/frame rate) are immediate; the "realistic look" also
    // drives a global PostFX volume (bloom / grade / vignette / motion blur / SSAO) that is
    // created at runtime - so it works without authoring a Volume Profile asset.
    public static class GraphicsApplier
    {
        /// <summary>
        /// Each array is indexed by the matching int in GameSettings: PresetNames by qualityPreset
        /// (4 is Custom), ShadowNames by shadowQuality, AANames by antiAliasing, and
        /// WindowModeNames by windowMode (0 borderless, 1 exclusive, 2 windowed, as ApplyDisplay
        /// maps them).
        /// </summary>
        public static readonly string[] PresetNames = { "Low", "Medium", "High", "Ultra", "Custom" };
        public static readonly string[] ShadowNames = { "Off", "Low", "Medium", "High" };
        public static readonly string[] AANames     = { "Off", "FXAA", "SMAA", "MSAA 4x" };
        public static readonly string[] WindowModeNames = { "Borderless", "Fullscreen", "Windowed" };

        /// <summary>
        /// The cloned pipeline asset that ApplyPipeline edits, so runtime changes go to this copy
        /// rather than to the project asset.
        /// </summary>
        static UniversalRenderPipelineAsset runtimeAsset;
        static Volume globalVolume;
        /// <summary>
        /// Handles to the overrides inside the runtime profile. They stay null until
        /// EnsureGlobalVolume runs, so ApplyPostFx checks each one before using it.
        /// </summary>
        static Bloom bloom; static Vignette vignette; static MotionBlur motionBlur;
        static Tonemapping tonemap; static ColorAdjustments colorAdjust;

        /// <summary>
        /// Overwrites the performance fields for one tier and records the preset index. Index 4, or
        /// any value outside 0-3, only stores the index. Call Apply afterwards to see the result.
        /// </summary>
        public static void ApplyPreset(GameSettings s, int preset)
        {
            s.qualityPreset = preset;
            switch (preset)
            {
                case 0: s.shadowQuality = 0; s.antiAliasing = 1; s.renderScale = 0.8f; s.bloom = false; s.vignette = true;  break; // Low
                case 1: s.shadowQuality = 1; s.antiAliasing = 1; s.renderScale = 1.0f; s.bloom = true;  s.vignette = true;  break; // Medium
                case 2: s.shadowQuality = 2; s.antiAliasing = 2; s.renderScale = 1.0f; s.bloom = true;  s.vignette = true;  break; // High
                case 3: s.shadowQuality = 3; s.antiAliasing = 3; s.renderScale = 1.25f; s.bloom = true; s.vignette = true;  break; // Ultra
                default: break; // Custom keeps user values
            }
        }

        public static void Apply(GameSettings s)
        {
            Shader.SetGlobalFloat("_AlienToonOff", s.celShading ? 0f : 1f);
            // These globals are inverted flags, so 0 shows the effect. Outlines are forced off
            // whenever realistic lighting is on, even if the outlines option is set.
            Shader.SetGlobalFloat("_AlienOutlineOff", (s.outlines && !s.realisticLighting) ? 0f : 1f);
            Shader.SetGlobalFloat("_AlienRealistic", s.realisticLighting ? 1f : 0f);
            Shader.SetGlobalFloat("_AlienDetailOff", s.simplifiedTextures ? 1f : 0f);
            QualitySettings.vSyncCount = s.vsync ? 1 : 0;
            // With vsync on, the cap is cleared to -1 so the display paces frames. Without vsync,
            // a cap of 0 or less also becomes -1 (unlimited), while a cap of 144 gives 144.
            Application.targetFrameRate = s.vsync ? -1 : (s.frameRateCap <= 0 ? -1 : s.frameRateCap);
            ApplyPipeline(s);
            ApplyCameras(s);
            ApplyPostFx(s);
        }

        public static void ApplyDisplay(GameSettings s)
        {
            if (Application.isEditor) return; // don't resize the editor game window
            FullScreenMode mode = s.windowMode == 1 ? FullScreenMode.ExclusiveFullScreen
                                : s.windowMode == 2 ? FullScreenMode.Windowed
                                : FullScreenMode.FullScreenWindow;
            // Width and height fall back to the monitor's current resolution independently,
            // whenever either value is 0 or less.
            int w = s.resolutionWidth > 0 ? s.resolutionWidth  : Screen.currentResolution.width;
            int h = s.resolutionHeight > 0 ? s.resolutionHeight : Screen.currentResolution.height;
            Screen.SetResolution(w, h, mode);
        }

        static void ApplyPipeline(GameSettings s)
        {
            // Returns early when no URP asset is active, leaving every pipeline setting untouched.
            var asset = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            if (asset == null) return;
            // After the first pass the quality level points at the copy, so later calls find it
            // current and reuse it. If a different asset becomes current, that asset is cloned
            // instead.
            if (runtimeAsset == null || asset != runtimeAsset)
            {
                runtimeAsset = Object.Instantiate(asset);
                runtimeAsset.name = asset.name + " (Runtime)";
                GraphicsSettings.defaultRenderPipeline = runtimeAsset;
                QualitySettings.renderPipeline = runtimeAsset;
            }
            // Render scale is clamped to 0.5-2, so the presets' 0.8 and 1.25 pass unchanged and a
            // custom 3 becomes 2. MSAA uses 4 samples only at antiAliasing 3, because FXAA and
            // SMAA are set per camera.
            runtimeAsset.renderScale = Mathf.Clamp(s.renderScale, 0.5f, 2f);
            runtimeAsset.msaaSampleCount = s.antiAliasing == 3 ? 4 : 1;
            // Realistic lighting with shadows on overrides the tier: the distance is raised to at
            // least 120 and never lowered, four cascades and fixed biases are set, and the switch
            // below is skipped.
            if (s.realisticLighting && s.shadowQuality > 0)
            {
                runtimeAsset.shadowDistance = Mathf.Max(runtimeAsset.shadowDistance, 120f);
                runtimeAsset.shadowCascadeCount = 4;
                runtimeAsset.shadowDepthBias = 0.6f;
                runtimeAsset.shadowNormalBias = 0.5f;
                return;
            }
            switch (s.shadowQuality)
            {
                // A distance of zero turns shadows off, and the cascade count is left as it was.
                case 0: runtimeAsset.shadowDistance = 0f; break;
                case 1: runtimeAsset.shadowDistance = 25f; runtimeAsset.shadowCascadeCount = 1; break;
                case 2: runtimeAsset.shadowDistance = 50f; runtimeAsset.shadowCascadeCount = 2; break;
                default: runtimeAsset.shadowDistance = 80f; runtimeAsset.shadowCascadeCount = 4; break;
            }
        }

        public static void ApplyCameras(GameSettings s)
        {
            foreach (var cam in Camera.allCameras)
            {
                var data = cam.GetUniversalAdditionalCameraData();
                // Overlay cameras draw on top of a base camera, so they are skipped, along with
                // any camera that has no URP data.
                if (data == null || data.renderType == CameraRenderType.Overlay) continue;
                // antiAliasing 3 maps to None here because its MSAA is handled by the pipeline
                // asset.
                data.antialiasing = s.antiAliasing == 1 ? AntialiasingMode.FastApproximateAntialiasing
                                  : s.antiAliasing == 2 ? AntialiasingMode.SubpixelMorphologicalAntiAliasing
                                  : AntialiasingMode.None;
                data.renderShadows = s.shadowQuality > 0;
                data.renderPostProcessing = true; // volume must be on for the PostFX volume to act
                // Field of view is set only on a main-tagged camera under a PlayerController, so
                // other main cameras keep their own value.
                if (cam.CompareTag("MainCamera") && cam.GetComponentInParent<AlienGame.Player.PlayerController>() != null)
                    cam.fieldOfView = s.fieldOfView;
            }
        }

        // ---------------------------------------------------------------- PostFX (global volume)
        public static void EnsureGlobalVolume(Transform parent)
        {
            // Only one volume is built per run. Unity's bool check treats a destroyed volume as
            // missing, so a destroyed volume gets rebuilt.
            if (globalVolume) return;
            var go = new GameObject("GlobalPostFX");
            go.transform.SetParent(parent, false);
            globalVolume = go.AddComponent<Volume>();
            globalVolume.isGlobal = true;
            globalVolume.priority = -10f; // below authored volumes so they win inside their zone

            // The profile is created in memory, and each override is added with all of its
            // parameters marked overridden. The starting values match the non-realistic values
            // that ApplyPostFx restores.
            var profile = ScriptableObject.CreateInstance<VolumeProfile>();
            tonemap    = profile.Add<Tonemapping>(true);   tonemap.mode.Override(TonemappingMode.Neutral);
            bloom      = profile.Add<Bloom>(true);         bloom.intensity.Override(0.9f); bloom.threshold.Override(1.0f); bloom.scatter.Override(0.65f);
            vignette   = profile.Add<Vignette>(true);      vignette.intensity.Override(0.22f); vignette.smoothness.Override(0.5f);
            motionBlur = profile.Add<MotionBlur>(true);    motionBlur.mode.Override(MotionBlurMode.CameraOnly); motionBlur.quality.Override(MotionBlurQuality.Medium); motionBlur.intensity.Override(0.35f); motionBlur.clamp.Override(0.05f);
            colorAdjust = profile.Add<ColorAdjustments>(true); colorAdjust.saturation.Override(12f); colorAdjust.contrast.Override(6f);
            globalVolume.sharedProfile = profile;
        }

        static void ApplyPostFx(GameSettings s)
        {
            if (bloom != null)      bloom.active = s.bloom;
            if (vignette != null)   vignette.active = s.vignette;
            // Realistic mode switches to ACES tonemapping, a grade with lower saturation, higher
            // contrast and brighter exposure, and a dimmer bloom with a higher threshold. Turning
            // the mode off restores the values set at creation.
            if (tonemap != null)    tonemap.mode.Override(s.realisticLighting ? TonemappingMode.ACES : TonemappingMode.Neutral);
            if (colorAdjust != null)
            {
                colorAdjust.saturation.Override(s.realisticLighting ? 4f : 12f);
                colorAdjust.contrast.Override(s.realisticLighting ? 10f : 6f);
                colorAdjust.postExposure.Override(s.realisticLighting ? 0.35f : 0f);
            }
            if (bloom != null)
            {
                bloom.threshold.Override(s.realisticLighting ? 1.1f : 1.0f);
                bloom.intensity.Override(s.realisticLighting ? 0.6f : 0.9f);
            }
            // SSAO is a renderer feature, not a volume override, so it is toggled on the
            // pipeline's renderer data.
            SetRendererFeature("ScreenSpaceAmbientOcclusion", s.realisticLighting);
            // Motion blur is off at 0. Otherwise intensity is the slider value times 0.6, so 0.5
            // gives 0.3.
            if (motionBlur != null) { motionBlur.active = s.motionBlur > 0f; motionBlur.intensity.Override(s.motionBlur * 0.6f); }
        }

        /// <summary>
        /// Enables or disables every renderer feature whose class name matches exactly, across all
        /// renderers of the current URP asset.
        /// </summary>
        static void SetRendererFeature(string typeName, bool on)
        {
            var asset = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            if (!asset) return;
            // The renderer list is a private field read through reflection. If the field is not
            // found, the method changes nothing.
            var f = typeof(UniversalRenderPipelineAsset).GetField("m_RendererDataList",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            var list = f?.GetValue(asset) as ScriptableRendererData[];
            if (list == null) return;
            foreach (var data in list)
            {
                if (data == null) continue;
                foreach (var feature in data.rendererFeatures)
                    if (feature != null && feature.GetType().Name == typeName) feature.SetActive(on);
            }
        }
    }
}
