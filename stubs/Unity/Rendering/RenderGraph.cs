// Stand-in for Unity's RenderGraph (UnityEngine.Rendering.RenderGraphModule): only the members the game calls; records nothing.
using System;

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { None = 0, R8G8B8A8_UNorm = 8, R16G16B16A16_SFloat = 48 }
}

namespace UnityEngine.Rendering.RenderGraphModule
{
    [Flags]
    public enum AccessFlags { None = 0, Read = 1, Write = 2, ReadWrite = 3 }

    /// <summary>A handle to a render graph texture; valid once the graph created it.</summary>
    public struct TextureHandle
    {
        internal bool valid;

        public bool IsValid() { return valid; }

        public static implicit operator RTHandle(TextureHandle handle) { return handle.valid ? new RTHandle() : null; }
    }

    public struct TextureDesc
    {
        public TextureDesc(int width, int height, bool dynamicResolution = false, bool xrReady = false)
        {
            this.width = width; this.height = height; name = null; colorFormat = default;
            filterMode = FilterMode.Point; wrapMode = TextureWrapMode.Repeat; clearBuffer = true;
        }

        public int width;
        public int height;
        public string name;
        public Experimental.Rendering.GraphicsFormat colorFormat;
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
        public bool clearBuffer;
    }

    public class RasterGraphContext
    {
        public RasterCommandBuffer cmd { get; } = new RasterCommandBuffer();
    }

    public delegate void BaseRenderFunc<PassData, ContextType>(PassData data, ContextType renderGraphContext) where PassData : class, new();

    public interface IBaseRenderGraphBuilder : IDisposable
    {
        void UseTexture(in TextureHandle input, AccessFlags flags = AccessFlags.Read);
        void AllowPassCulling(bool value);
        void AllowGlobalStateModification(bool value);
    }

    public interface IRasterRenderGraphBuilder : IBaseRenderGraphBuilder
    {
        void SetRenderAttachment(TextureHandle tex, int index, AccessFlags flags = AccessFlags.Write);
        void SetRenderFunc<PassData>(BaseRenderFunc<PassData, RasterGraphContext> renderFunc) where PassData : class, new();
    }

    /// <summary>A render graph: takes passes and runs none.</summary>
    public class RenderGraph
    {
        sealed class Builder : IRasterRenderGraphBuilder
        {
            public void UseTexture(in TextureHandle input, AccessFlags flags = AccessFlags.Read) { }
            public void AllowPassCulling(bool value) { }
            public void AllowGlobalStateModification(bool value) { }
            public void SetRenderAttachment(TextureHandle tex, int index, AccessFlags flags = AccessFlags.Write) { }
            /// <summary>
            /// The render function is dropped, so no pass body ever runs in this stub, unlike
            /// Unity's RenderGraph, which calls it when the graph executes.
            /// </summary>
            public void SetRenderFunc<PassData>(BaseRenderFunc<PassData, RasterGraphContext> renderFunc) where PassData : class, new() { }
            public void Dispose() { }
        }

        public IRasterRenderGraphBuilder AddRasterRenderPass<PassData>(string passName, out PassData passData, ProfilingSampler sampler)
            where PassData : class, new()
        {
            passData = new PassData();
            return new Builder();
        }

        public TextureHandle CreateTexture(in TextureDesc desc) { return new TextureHandle { valid = true }; }
    }
}
