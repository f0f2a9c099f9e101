// Stand-in for Unity's render pipeline core (UnityEngine.Rendering): only the members the game calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct RenderTextureDescriptor
    {
        public int width { get; set; }
        public int height { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>A render pipeline's settings asset.</summary>
    public class RenderPipelineAsset : ScriptableObject
    {
    }

    /// <summary>The pipeline in use: the quality level's, else the default.</summary>
    public static class GraphicsSettings
    {
        public static RenderPipelineAsset defaultRenderPipeline { get; set; }

        public static RenderPipelineAsset currentRenderPipeline =>
            QualitySettings.renderPipeline != null ? QualitySettings.renderPipeline : defaultRenderPipeline;
    }

    public struct ScriptableRenderContext
    {
    }

    /// <summary>Camera render events, raised by Camera.Render.</summary>
    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;

        internal static void RaiseRender(Camera camera)
        {
            beginCameraRendering?.Invoke(default, camera);
            endCameraRendering?.Invoke(default, camera);
        }
    }

    public class ProfilingSampler
    {
        public string name { get; }

        public ProfilingSampler(string name) { this.name = name; }
    }

    public class RTHandle
    {
    }

    public class RasterCommandBuffer
    {
        public void SetGlobalVector(int nameID, Vector4 value) { Shader.SetGlobalVector(nameID, value); }
    }

    /// <summary>Full-screen blits: draw nothing.</summary>
    public static class Blitter
    {
        public static void BlitTexture(RasterCommandBuffer cmd, Vector4 scaleBias, Material material, int pass) { }
        public static void BlitTexture(RasterCommandBuffer cmd, RTHandle source, Vector4 scaleBias, Material material, int pass) { }
    }

    /// <summary>Per-frame data of the render pipeline, one object per type.</summary>
    public class ContextContainer
    {
        readonly Dictionary<Type, object> items = new Dictionary<Type, object>();

        public T Get<T>() where T : class, new()
        {
            if (!items.TryGetValue(typeof(T), out var v)) items[typeof(T)] = v = new T();
            return (T)v;
        }
    }

    /// <summary>A GPU read-back: completes at once.</summary>
    public struct AsyncGPUReadbackRequest
    {
        public void WaitForCompletion() { }
    }

    public static class AsyncGPUReadback
    {
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex = 0, Action<AsyncGPUReadbackRequest> callback = null)
        {
            // The callback runs at once, inside Request, with a default request; Unity calls it
            // later, once the GPU read-back has finished.
            callback?.Invoke(default);
            return default;
        }

        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, int x, int width, int y, int height, int z,
            int depth, Action<AsyncGPUReadbackRequest> callback = null)
        {
            callback?.Invoke(default);
            return default;
        }
    }

    /// <summary>A post-processing volume: its profile and priority.</summary>
    public class Volume : Behaviour
    {
        public bool isGlobal { get; set; } = true;
        public float priority { get; set; }
        public VolumeProfile sharedProfile { get; set; }
    }

    /// <summary>A set of volume effects.</summary>
    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components { get; } = new List<VolumeComponent>();

        /// <summary>Adds an effect of type T, its parameters overridden when overrides is true.</summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            var c = (T)Activator.CreateInstance(typeof(T));
            c.name = typeof(T).Name;
            if (overrides) c.SetAllOverrides(true);
            // A second component of the same type is simply added here; Unity's VolumeProfile.Add
            // throws when the profile already has one.
            components.Add(c);
            return c;
        }
    }

    /// <summary>A volume effect: its parameters are its VolumeParameter fields.</summary>
    public class VolumeComponent : ScriptableObject
    {
        public bool active { get; set; } = true;

        internal void SetAllOverrides(bool state)
        {
            foreach (var f in GetType().GetFields())
                if (f.GetValue(this) is VolumeParameter p) p.overrideState = state;
        }
    }

    public abstract class VolumeParameter
    {
        public bool overrideState { get; set; }
    }

    /// <summary>A volume effect's value and whether it overrides.</summary>
    public class VolumeParameter<T> : VolumeParameter
    {
        public T value { get; set; }

        public VolumeParameter(T value = default, bool overrideState = false)
        {
            this.value = value;
            this.overrideState = overrideState;
        }

        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }
    }

    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class MinFloatParameter : FloatParameter
    {
        public float min { get; }

        /// <summary>
        /// The value is kept as given in this stub; Unity's MinFloatParameter raises any value set
        /// below min up to min.
        /// </summary>
        public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState) { this.min = min; }
    }

    public class ClampedFloatParameter : FloatParameter
    {
        public float min { get; }
        public float max { get; }

        /// <summary>
        /// Values are stored unclamped in this stub; Unity's ClampedFloatParameter clamps each
        /// value set into the range from min to max.
        /// </summary>
        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState)
        {
            this.min = min;
            this.max = max;
        }
    }

    public class BoolParameter : VolumeParameter<bool>
    {
        public BoolParameter(bool value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class ColorParameter : VolumeParameter<Color>
    {
        public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState) { }
    }
}
