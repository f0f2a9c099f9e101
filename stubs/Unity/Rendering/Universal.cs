// Stand-in for Unity's Universal Render Pipeline (UnityEngine.Rendering.Universal): only the members the game calls.
using System.Collections.Generic;
using UnityEngine.Rendering.RenderGraphModule;

namespace UnityEngine.Rendering.Universal
{
    public enum AntialiasingMode { None = 0, FastApproximateAntialiasing = 1, SubpixelMorphologicalAntiAliasing = 2 }
    public enum CameraRenderType { Base = 0, Overlay = 1 }
    public enum TonemappingMode { None = 0, Neutral = 1, ACES = 2 }
    public enum MotionBlurMode { CameraOnly = 0, CameraAndObjects = 1 }
    public enum MotionBlurQuality { Low = 0, Medium = 1, High = 2 }
    public enum RenderPassEvent { BeforeRenderingOpaques = 250, BeforeRenderingTransparents = 450, AfterRendering = 1000 }

    [System.Flags]
    public enum ScriptableRenderPassInput { None = 0, Depth = 1, Normal = 2, Color = 4, Motion = 8 }

    /// <summary>URP's settings asset; the renderer data list is a private field, as the game reads it by reflection.</summary>
    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        /// <summary>
        /// Empty, so reading it by reflection finds no renderer data and no renderer features,
        /// whereas a URP asset holds its renderers here.
        /// </summary>
        ScriptableRendererData[] m_RendererDataList = new ScriptableRendererData[0];

        public float shadowDistance { get; set; } = 50f;
        public float shadowDepthBias { get; set; } = 1f;
        public float shadowNormalBias { get; set; } = 1f;
        /// <summary>
        /// Stored as given, whereas URP clamps the render scale to between 0.1 and 2.
        /// </summary>
        public float renderScale { get; set; } = 1f;
        public int shadowCascadeCount { get; set; } = 1;
        public bool supportsCameraDepthTexture { get; set; }
        public bool supportsCameraOpaqueTexture { get; set; }
        public int mainLightShadowmapResolution { get; set; } = 2048;
        public Vector3 cascade4Split { get; set; } = new Vector3(0.067f, 0.2f, 0.467f);
        public int msaaSampleCount { get; set; } = 1;
        public bool supportsHDR { get; set; } = true;
    }

    public class ScriptableRendererData : ScriptableObject
    {
        public List<ScriptableRendererFeature> rendererFeatures { get; } = new List<ScriptableRendererFeature>();
    }

    public class ScriptableRendererFeature : ScriptableObject
    {
        public bool isActive { get; private set; } = true;

        public void SetActive(bool active) { isActive = active; }
    }

    /// <summary>A renderer: takes passes and draws nothing.</summary>
    public class ScriptableRenderer
    {
        public void EnqueuePass(ScriptableRenderPass pass) { }
    }

    /// <summary>A render pass: holds its settings; RecordRenderGraph is the game's.</summary>
    public abstract class ScriptableRenderPass
    {
        public ProfilingSampler profilingSampler { get; set; }
        public RenderPassEvent renderPassEvent { get; set; }
        public bool requiresIntermediateTexture { get; set; }
        public ScriptableRenderPassInput input { get; private set; }

        public void ConfigureInput(ScriptableRenderPassInput passInput) { input = passInput; }

        public virtual void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData) { }
    }

    /// <summary>URP's per-camera settings.</summary>
    public class UniversalAdditionalCameraData : Behaviour
    {
        public bool renderPostProcessing { get; set; }
        public AntialiasingMode antialiasing { get; set; }
        public bool renderShadows { get; set; } = true;
        public CameraRenderType renderType { get; set; }
        public List<Camera> cameraStack { get; } = new List<Camera>();
        /// <summary>
        /// Always null in this stub, whereas URP returns the renderer this camera draws with.
        /// </summary>
        public ScriptableRenderer scriptableRenderer => null;
    }

    public static class CameraExtensions
    {
        /// <summary>The camera's URP data, added on first use.</summary>
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            var d = camera.GetComponent<UniversalAdditionalCameraData>();
            return d ? d : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }

    public class UniversalResourceData
    {
        public TextureHandle activeColorTexture { get; set; }
        public TextureHandle cameraDepthTexture { get; set; }
        public TextureHandle cameraNormalsTexture { get; set; }
        public TextureHandle cameraOpaqueTexture { get; set; }
        public bool isActiveTargetBackBuffer { get; set; } = true;
    }

    public class UniversalCameraData
    {
        public Camera camera { get; set; }
        public RenderTextureDescriptor cameraTargetDescriptor { get; set; }

        /// <summary>
        /// viewIndex is ignored, and data without a camera gives the identity matrix; URP uses the
        /// index to pick a per-eye XR view.
        /// </summary>
        public Matrix4x4 GetViewMatrix(int viewIndex = 0) { return camera ? camera.worldToCameraMatrix : Matrix4x4.identity; }
    }

    public sealed class Tonemapping : VolumeComponent
    {
        public TonemappingModeParameter mode = new TonemappingModeParameter(TonemappingMode.None);
    }

    public sealed class Bloom : VolumeComponent
    {
        public MinFloatParameter threshold = new MinFloatParameter(0.9f, 0f);
        public MinFloatParameter intensity = new MinFloatParameter(0f, 0f);
        public ClampedFloatParameter scatter = new ClampedFloatParameter(0.7f, 0f, 1f);
        public BoolParameter highQualityFiltering = new BoolParameter(false);
    }

    public sealed class Vignette : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
        public ClampedFloatParameter smoothness = new ClampedFloatParameter(0.2f, 0.01f, 1f);
    }

    public sealed class MotionBlur : VolumeComponent
    {
        public MotionBlurModeParameter mode = new MotionBlurModeParameter(MotionBlurMode.CameraOnly);
        public MotionBlurQualityParameter quality = new MotionBlurQualityParameter(MotionBlurQuality.Low);
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
        public ClampedFloatParameter clamp = new ClampedFloatParameter(0.05f, 0f, 0.2f);
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
        public ClampedFloatParameter contrast = new ClampedFloatParameter(0f, -100f, 100f);
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0f, -100f, 100f);
    }

    public sealed class SplitToning : VolumeComponent
    {
        public ColorParameter shadows = new ColorParameter(Color.gray);
        public ColorParameter highlights = new ColorParameter(Color.gray);
        public ClampedFloatParameter balance = new ClampedFloatParameter(0f, -100f, 100f);
    }

    public sealed class TonemappingModeParameter : VolumeParameter<TonemappingMode>
    {
        public TonemappingModeParameter(TonemappingMode value, bool overrideState = false) : base(value, overrideState) { }
    }

    public sealed class MotionBlurModeParameter : VolumeParameter<MotionBlurMode>
    {
        public MotionBlurModeParameter(MotionBlurMode value, bool overrideState = false) : base(value, overrideState) { }
    }

    public sealed class MotionBlurQualityParameter : VolumeParameter<MotionBlurQuality>
    {
        public MotionBlurQualityParameter(MotionBlurQuality value, bool overrideState = false) : base(value, overrideState) { }
    }
}
