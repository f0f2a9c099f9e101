/*
 * Pushes a GameSettings object into Unity's Universal Render Pipeline, global shader flags, frame
 * pacing, scene lights, cameras and a code-built post-processing volume. Apply is the main entry:
 * it sets the shader globals and pacing, then runs the pipeline, camera, light and post-FX steps
 * in that order. The pipeline step swaps in a runtime copy of the active URP asset, and
 * SetRendererFeature then reads that copy through GraphicsSettings.currentRenderPipeline. Post-FX
 * changes only reach components created by EnsureGlobalVolume, so that method must run first or
 * those changes are skipped. Static fields hold the copied asset, its original shadow values and
 * the lights whose shadows were stripped.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using AlienGame.Save;

namespace AlienGame.Core
{
    /// <summary>Pushes graphics settings into URP: render scale, MSAA, shadows, anti-aliasing,
    /// FOV, vsync/fps cap, toon/outline/detail shader toggles and the post-processing stack.</summary>
    public static class GraphicsApplier
    {
        /// <summary>
        /// Display labels; each index matches the integer stored in the matching GameSettings
        /// field, such as qualityPreset, shadowQuality, antiAliasing and windowMode.
        /// </summary>
        public static readonly string[] PresetNames = { "Low", "Medium", "High", "Ultra", "Custom" };
        public static readonly string[] ShadowNames = { "Off", "Low", "Medium", "High" };
        public static readonly string[] AANames = { "Off", "FXAA", "SMAA", "MSAA 4x" };
        public static readonly string[] WindowModeNames = { "Borderless", "Fullscreen", "Windowed" };
        public static readonly string[] RealisticNames = { "Off", "Realistic (PBR + AO)", "Ultra (ray-marched FX, clouds, grass)" };

        // The URP asset is a shared project asset: we instantiate one runtime copy and keep
        // editing that so a play session never dirties the on-disk asset.
        static UniversalRenderPipelineAsset runtimeAsset;
        /// <summary>
        /// Set by EnsureGlobalVolume; Unity's null check on it makes that method create the volume
        /// only once.
        /// </summary>
        static Volume globalVolume;

        // Scene lights we stripped of shadows (so the lowest tiers are really unshadowed).
        // Restored when the player raises shadows again.
        static readonly System.Collections.Generic.Dictionary<UnityEngine.Light, LightShadows> shadowlessLights
            = new System.Collections.Generic.Dictionary<UnityEngine.Light, LightShadows>();
        /// <summary>
        /// Component handles inside the runtime volume profile. They stay null until
        /// EnsureGlobalVolume runs, and ApplyPostFx skips each one that is missing.
        /// </summary>
        static Bloom bloom;
        static Vignette vignette;
        static MotionBlur motionBlur;
        static Tonemapping tonemap;
        static ColorAdjustments colorAdjust;
        static SplitToning splitToning;
        /// <summary>
        /// Authored shadow values read from the source asset whenever a new runtime copy is made.
        /// Non-ultra tiers restore these, so repeated applies never build on values that ultra or
        /// realistic modes wrote earlier.
        /// </summary>
        static int srcMainShadowRes;
        static float srcDepthBias, srcNormalBias;
        static Vector3 srcCascade4Split;

        // 0 = off, 1 = realistic, 2 = realistic + ultra.
        public static int RealisticTier(GameSettings s)
        {
            // Ultra counts only on top of realistic lighting, so ultraGraphics without
            // realisticLighting gives tier 0.
            if (!s.realisticLighting) return 0;
            if (!s.ultraGraphics) return 1;
            return 2;
        }

        /// <summary>
        /// Same condition as tier 2 in RealisticTier.
        /// </summary>
        static bool Ultra(GameSettings s) => s.realisticLighting && s.ultraGraphics;

        public static void ApplyPreset(GameSettings s, int preset)
        {
            s.qualityPreset = preset;
            // Preset 4 (Custom) and any unknown value fall through and change only qualityPreset.
            // The player's individual settings are left as they are.
            switch (preset)
            {
                case 0: // Low
                    s.shadowQuality = 0; s.antiAliasing = 1; s.renderScale = 0.75f;
                    s.bloom = false; s.vignette = false;
                    break;
                case 1: // Medium
                    s.shadowQuality = 1; s.antiAliasing = 1; s.renderScale = 1f;
                    s.bloom = true; s.vignette = true;
                    break;
                case 2: // High
                    s.shadowQuality = 2; s.antiAliasing = 2; s.renderScale = 1f;
                    s.bloom = true; s.vignette = true;
                    break;
                case 3: // Ultra
                    s.shadowQuality = 3; s.antiAliasing = 3; s.renderScale = 1.25f;
                    s.bloom = true; s.vignette = true;
                    break;
            }
        }

        /// <summary>Recommend a preset by guessing from GPU / RAM / CPU core count.</summary>
        public static int RecommendedPreset()
        {
            // graphicsDeviceName may be null, so an empty string stands in and every Contains
            // check below simply fails.
            string gpu = (SystemInfo.graphicsDeviceName ?? "").ToLowerInvariant();
            int vram = SystemInfo.graphicsMemorySize;
            int cores = SystemInfo.processorCount;
            int ram = SystemInfo.systemMemorySize;

            // Name-based guess at integrated or software renderers. Names with "intel" count
            // unless they also contain "arc".
            bool integrated = (gpu.Contains("intel") && !gpu.Contains("arc"))
                              || gpu.Contains("uhd") || gpu.Contains("iris") || gpu.Contains("vega")
                              || gpu.Contains("radeon(tm) graphics") || gpu.Contains("radeon graphics")
                              || gpu.Contains("basic render") || gpu.Contains("llvmpipe")
                              || gpu.Contains("swiftshader");
            // Memory sizes are in megabytes. For example, 3000 MB VRAM, 8 cores and 16000 MB RAM
            // pass this check but fail vram < 4000, so the result is Medium. Ultra (3) is never
            // recommended.
            if (integrated || vram < 2000 || cores <= 2 || ram < 6000)
                return 0; // Low
            if (vram < 4000 || cores <= 4 || ram < 12000)
                return 1; // Medium
            return 2;     // High
        }

        public static void Apply(GameSettings s)
        {
            // Shader toggles
            Shader.SetGlobalFloat("_AlienToonOff", s.celShading ? 0f : 1f);
            // Outlines are forced off whenever realistic lighting is on, even if the player
            // enabled them.
            Shader.SetGlobalFloat("_AlienOutlineOff", (s.outlines && !s.realisticLighting) ? 0f : 1f);
            Shader.SetGlobalFloat("_AlienRealistic", s.realisticLighting ? 1f : 0f);
            Shader.SetGlobalFloat("_AlienDetailOff", s.simplifiedTextures ? 1f : 0f);
            Shader.SetGlobalFloat("_AlienUltra", Ultra(s) ? 1f : 0f);

            // Display / pacing
            QualitySettings.vSyncCount = s.vsync ? 1 : 0;
            // With vsync on, the display paces frames and the target is left at -1. Otherwise a
            // cap of 0 or less also means -1, so the rate is uncapped.
            Application.targetFrameRate = s.vsync ? -1 : (s.frameRateCap <= 0 ? -1 : s.frameRateCap);

            // ApplyPipeline must come before ApplyPostFx, because SetRendererFeature finds
            // renderer features through the asset that ApplyPipeline installs.
            ApplyPipeline(s);
            ApplyCameras(s);
            ApplySceneLights(s);
            ApplyPostFx(s);
            Visuals.UltraGraphics.SetEnabled(Ultra(s));
        }

        /// <summary>Applies window mode + resolution (player override or the monitor's native mode).</summary>
        public static void ApplyDisplay(GameSettings s)
        {
            // Skipped in the editor so the editor window is not resized.
            if (Application.isEditor) return;
            // windowMode 1 means exclusive fullscreen and 2 means windowed. Anything else,
            // including 0, gives borderless FullScreenWindow.
            FullScreenMode mode = s.windowMode == 1 ? FullScreenMode.ExclusiveFullScreen
                                : s.windowMode == 2 ? FullScreenMode.Windowed
                                : FullScreenMode.FullScreenWindow;
            // A width or height of 0 or less falls back to the monitor's current resolution.
            int w = s.resolutionWidth > 0 ? s.resolutionWidth : Screen.currentResolution.width;
            int h = s.resolutionHeight > 0 ? s.resolutionHeight : Screen.currentResolution.height;
            Screen.SetResolution(w, h, mode);
        }

        static void ApplyPipeline(GameSettings s)
        {
            var current = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            // Does nothing when the active pipeline is not URP.
            if (current == null) return;

            // After the first call the current pipeline is the runtime copy, so no new copy is
            // made. A new one is made only if something else installs a different asset.
            if (runtimeAsset == null || current != runtimeAsset)
            {
                runtimeAsset = Object.Instantiate(current);
                runtimeAsset.name = current.name + " (Runtime)";
                srcMainShadowRes = current.mainLightShadowmapResolution;
                srcDepthBias = current.shadowDepthBias;
                srcNormalBias = current.shadowNormalBias;
                srcCascade4Split = current.cascade4Split;
                // Installed in both slots, because a quality-level pipeline asset overrides the
                // default one.
                GraphicsSettings.defaultRenderPipeline = runtimeAsset;
                QualitySettings.renderPipeline = runtimeAsset;
            }

            // Kept within 0.5 to 2. For example, Ultra's 1.25 passes unchanged and a stored 3
            // becomes 2.
            runtimeAsset.renderScale = Mathf.Clamp(s.renderScale, 0.5f, 2f);
            runtimeAsset.supportsCameraDepthTexture = false;
            runtimeAsset.supportsCameraOpaqueTexture = false;
            // MSAA is set on the asset only for option 3. ApplyCameras leaves camera AA at None
            // for that option so the two methods never stack.
            runtimeAsset.msaaSampleCount = s.antiAliasing == 3 ? 4 : 1;

            // Ultra "graphically intensive" preset: high-resolution shadows with a 4-cascade
            // split for crisper, further-reaching shadows than the default setup.
            bool ultraShadows = Ultra(s) && s.shadowQuality > 0;
            // Worked example with a 2048 authored resolution: ultra with shadows gives 4096,
            // Low-tier shadows (1) without realistic lighting give min(1024, 2048) = 1024, and
            // every other case keeps 2048.
            runtimeAsset.mainLightShadowmapResolution = ultraShadows
                ? 4096
                : (s.shadowQuality == 1 && !s.realisticLighting
                    ? Mathf.Min(1024, srcMainShadowRes) : srcMainShadowRes);
            runtimeAsset.cascade4Split = ultraShadows ? new Vector3(0.05f, 0.15f, 0.4f) : srcCascade4Split;

            if (ultraShadows)
            {
                runtimeAsset.shadowDistance = 150f;
                runtimeAsset.shadowCascadeCount = 4;
                runtimeAsset.shadowDepthBias = 0.5f;
                runtimeAsset.shadowNormalBias = 0.4f;
            }
            else if (s.realisticLighting && s.shadowQuality > 0)
            {
                // The distance is never lowered below the asset's current value; it is only raised
                // to at least 120.
                runtimeAsset.shadowDistance = Mathf.Max(runtimeAsset.shadowDistance, 120f);
                runtimeAsset.shadowCascadeCount = 4;
                runtimeAsset.shadowDepthBias = 0.6f;
                runtimeAsset.shadowNormalBias = 0.5f;
            }
            else
            {
                runtimeAsset.shadowDepthBias = srcDepthBias;
                runtimeAsset.shadowNormalBias = srcNormalBias;
                switch (s.shadowQuality)
                {
                    // Distance 0 disables main-light shadows, and the cascade count is left as it
                    // was.
                    case 0: runtimeAsset.shadowDistance = 0f; break;
                    case 1: runtimeAsset.shadowDistance = 25f; runtimeAsset.shadowCascadeCount = 1; break;
                    case 2: runtimeAsset.shadowDistance = 50f; runtimeAsset.shadowCascadeCount = 2; break;
                    default: runtimeAsset.shadowDistance = 80f; runtimeAsset.shadowCascadeCount = 4; break;
                }
            }
        }

        /// <summary>Scene lights ship shadow-enabled; low shadow tiers mean truly off, including
        /// the extra per-light shadow maps (per-light shadows easily outweigh the main light pass).
        /// Hidden lights count too.</summary>
        public static void ApplySceneLights(GameSettings s)
        {
            // Medium (shadowQuality 1) without realistic lighting counts as no shadows here, so
            // per-light shadows are stripped from tier 1 down.
            bool withShadows = s.shadowQuality >= 2 || s.realisticLighting;
            // Keys are collected first and removed after the loop, because a Dictionary cannot be
            // changed while it is being enumerated.
            var restored = new System.Collections.Generic.List<UnityEngine.Light>();
            foreach (var kv in shadowlessLights)
            {
                // Destroyed lights test false under Unity's null check and are dropped from
                // tracking.
                if (!kv.Key) { restored.Add(kv.Key); continue; }
                // With shadows still off, stripped lights stay recorded so a later raise can
                // restore them.
                if (!withShadows) continue;
                kv.Key.shadows = kv.Value;
                restored.Add(kv.Key);
            }
            foreach (var l in restored) shadowlessLights.Remove(l);

            if (withShadows) return;
            // Includes inactive objects, so lights that are hidden now and enabled later are
            // stripped as well.
            var lights = Object.FindObjectsByType<Light>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (var l in lights)
            {
                if (l.type == LightType.Directional) continue; // the main light's shadow map is the cheap one
                if (l.shadows == LightShadows.None) continue;
                // Keeps the first recorded shadow type for a light, so its original setting is not
                // replaced.
                if (shadowlessLights.ContainsKey(l)) continue;
                shadowlessLights[l] = l.shadows;
                l.shadows = LightShadows.None;
            }
        }

        /// <summary>Base cameras only — overlay cameras keep their own setup.</summary>
        public static void ApplyCameras(GameSettings s)
        {
            foreach (var c in Camera.allCameras)
            {
                var data = c.GetUniversalAdditionalCameraData();
                // Cameras with no URP camera data, and overlay cameras, are skipped.
                if (data == null || data.renderType == CameraRenderType.Overlay) continue;
                // Options 0 and 3 both give None here; option 3's MSAA comes from the pipeline
                // asset.
                data.antialiasing = s.antiAliasing == 1 ? AntialiasingMode.FastApproximateAntialiasing
                                  : s.antiAliasing == 2 ? AntialiasingMode.SubpixelMorphologicalAntiAliasing
                                  : AntialiasingMode.None;
                data.renderShadows = s.shadowQuality > 0;
                // Always on, because the global volume relies on post-processing being rendered on
                // base cameras.
                data.renderPostProcessing = true;

                // FOV is the player's, not the scene's — only touch the player's camera.
                if (c.CompareTag("MainCamera") && c.GetComponentInParent<Player.PlayerController>() != null)
                    c.fieldOfView = s.fieldOfView;
            }
        }

        /// <summary>Creates the global post-processing volume once.</summary>
        public static void EnsureGlobalVolume(Transform parent)
        {
            if (globalVolume) return;
            var go = new GameObject("GlobalPostFX");
            go.transform.SetParent(parent, false);
            globalVolume = go.AddComponent<Volume>();
            globalVolume.isGlobal = true;
            // Low priority, so any other volume in the scene with higher priority overrides these
            // values where they overlap.
            globalVolume.priority = -10f;

            var profile = ScriptableObject.CreateInstance<VolumeProfile>();

            tonemap = profile.Add<Tonemapping>(true);
            // Starting values; ApplyPostFx overwrites the tonemapping mode and most of the bloom
            // and color values on every Apply.
            tonemap.mode.Override(TonemappingMode.Neutral);

            bloom = profile.Add<Bloom>(true);
            bloom.intensity.Override(0.9f);
            bloom.threshold.Override(1f);
            bloom.scatter.Override(0.65f);

            vignette = profile.Add<Vignette>(true);
            vignette.intensity.Override(0.22f);
            vignette.smoothness.Override(0.5f);

            // Motion blur sells fast camera spins and swings.
            motionBlur = profile.Add<MotionBlur>(true);
            motionBlur.mode.Override(MotionBlurMode.CameraOnly);
            motionBlur.quality.Override(MotionBlurQuality.Medium);
            motionBlur.intensity.Override(0.35f);
            // Clamp the per-pixel streak length.
            motionBlur.clamp.Override(0.05f);

            // Ultra-tier extras: saturation + contrast pop, split toning adds a cool/warm grade.
            colorAdjust = profile.Add<ColorAdjustments>(true);
            colorAdjust.saturation.Override(12f);
            colorAdjust.contrast.Override(6f);
            splitToning = profile.Add<SplitToning>(true);
            splitToning.shadows.Override(new Color(0.42f, 0.50f, 0.62f));
            splitToning.highlights.Override(new Color(0.62f, 0.55f, 0.45f));
            splitToning.balance.Override(-15f);
            // Starts inactive; ApplyPostFx turns it on only for the ultra tier.
            splitToning.active = false;

            globalVolume.sharedProfile = profile;
        }

        static void ApplyPostFx(GameSettings s)
        {
            if (bloom) bloom.active = s.bloom;
            if (vignette) vignette.active = s.vignette;
            if (tonemap) tonemap.mode.Override(s.realisticLighting ? TonemappingMode.ACES : TonemappingMode.Neutral);

            // Realistic mode grades with a filmic S-curve — less saturation than the base look
            // and harder contrast. Ultra mode pushes contrast and exposure further.
            bool ultra = Ultra(s);
            if (colorAdjust)
            {
                colorAdjust.saturation.Override(ultra ? 8f : (s.realisticLighting ? 4f : 12f));
                colorAdjust.contrast.Override(ultra ? 12f : (s.realisticLighting ? 10f : 6f));
                colorAdjust.postExposure.Override(ultra ? 0.42f : (s.realisticLighting ? 0.35f : 0f));
            }
            if (bloom)
            {
                // HDR lighting lands sharper highlights, so the glow gate tightens a little.
                bloom.threshold.Override(ultra ? 1f : (s.realisticLighting ? 1.1f : 1f));
                bloom.intensity.Override(ultra ? 0.7f : (s.realisticLighting ? 0.6f : 0.9f));
                bloom.scatter.Override(ultra ? 0.75f : 0.65f);
                // High-quality bloom filtering is turned on only for ultra.
                bloom.highQualityFiltering.Override(ultra);
            }
            if (splitToning) splitToning.active = ultra;

            // Renderer features are matched by name in SetRendererFeature; if no feature has that
            // name, nothing changes.
            SetRendererFeature("ScreenSpaceAmbientOcclusion", s.realisticLighting);
            // Outlines need cel shading as well, while the shader flag set in Apply ignores cel
            // shading.
            SetRendererFeature("AlienOutlines", s.celShading && s.outlines && !s.realisticLighting);

            if (motionBlur)
            {
                motionBlur.active = s.motionBlur > 0f;
                // The slider value is scaled down by 0.6. For example, 0.5 gives intensity 0.3,
                // and 0 deactivates the effect.
                motionBlur.intensity.Override(s.motionBlur * 0.6f);
            }
        }

        static void SetRendererFeature(string typeName, bool on)
        {
            var asset = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            if (!asset) return;
            // The renderer data list is a non-public field read through reflection. If the field
            // is not found, the cast gives null and the method returns without changes.
            var dataList = typeof(UniversalRenderPipelineAsset)
                .GetField("m_RendererDataList", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                ?.GetValue(asset) as ScriptableRendererData[];
            if (dataList == null) return;
            foreach (var data in dataList)
            {
                if (!data) continue;
                foreach (var f in data.rendererFeatures)
                {
                    if (!f) continue;
                    // Matches either the feature's class name or its asset name, so one call can
                    // toggle several features.
                    if (f.GetType().Name == typeName || f.name == typeName) f.SetActive(on);
                }
            }
        }
    }
}
