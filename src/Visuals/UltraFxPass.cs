/*
 * A Universal Render Pipeline render graph pass that, for each camera, uploads camera and sun
 * parameters to one shared material. It first records a surface pass that blits the shading and
 * reflection shader passes onto the active colour target. When shafts are enabled and the sun lies
 * in front of and near the screen, it also records a mask pass into a quarter-resolution texture.
 * Two blur passes then ping-pong between two textures, and an additive pass writes the result back
 * onto the colour target. Every pass shares `mat`, so material properties set while recording are
 * the values the shader reads when the graph executes.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace AlienGame.Visuals
{
    // Render graph pass. Shades the existing colour buffer in place with
    // contact + cloud shadows and SSR reflections. Then a screen sunward mask
    // is blurred twice and added back as radial light shafts.
    public class UltraFxPass : ScriptableRenderPass
    {
        /// <summary>
        /// The material shared by every recorded pass; when it is null, RecordRenderGraph records
        /// nothing.
        /// </summary>
        readonly Material mat;

        /// <summary>
        /// Indices of shader passes in the material; they must match the shader's pass order.
        /// </summary>
        const int PassShade = 0;
        const int PassSSR = 1;
        const int PassMask = 2;
        const int PassBlur = 3;
        const int PassAdd = 4;

        static readonly int IdVP = Shader.PropertyToID("_UltraVP");
        static readonly int IdInvVP = Shader.PropertyToID("_UltraInvVP");
        static readonly int IdCamPos = Shader.PropertyToID("_UltraCamPos");
        static readonly int IdCamFwd = Shader.PropertyToID("_UltraCamFwd");
        static readonly int IdSunDir = Shader.PropertyToID("_UltraSunDir");
        static readonly int IdSunColor = Shader.PropertyToID("_UltraSunColor");
        static readonly int IdSunScreen = Shader.PropertyToID("_UltraSunScreen");
        static readonly int IdSSR = Shader.PropertyToID("_UltraSSR");
        static readonly int IdContact = Shader.PropertyToID("_UltraContact");
        static readonly int IdBlur = Shader.PropertyToID("_UltraBlur");

        public UltraFxPass(Material material)
        {
            mat = material;
            // The depth, normals and opaque colour copy requested here are the three textures
            // RecordRenderGraph checks before it records anything.
            renderPassEvent = RenderPassEvent.BeforeRenderingTransparents;
            profilingSampler = new ProfilingSampler("UltraFx");
            requiresIntermediateTexture = true;
            ConfigureInput(ScriptableRenderPassInput.Depth | ScriptableRenderPassInput.Normal |
                           ScriptableRenderPassInput.Color);
        }

        class SurfaceData
        {
            public Material mat;
            public bool shade, ssr;
        }

        class BlurData
        {
            public Material mat;
            public TextureHandle src;
            public int pass;
            public Vector4 blur;
        }

        public override void RecordRenderGraph(RenderGraph rg, ContextContainer frameData)
        {
            // With no material, or when the active colour target is the back buffer, the pass
            // records nothing, because the passes below attach activeColorTexture with ReadWrite
            // access.
            if (!mat) return;
            var resourceData = frameData.Get<UniversalResourceData>();
            var camData = frameData.Get<UniversalCameraData>();
            if (resourceData.isActiveTargetBackBuffer) return;

            var depth = resourceData.cameraDepthTexture;
            var normals = resourceData.cameraNormalsTexture;
            var opaque = resourceData.cameraOpaqueTexture;
            // If any of the three inputs is missing, nothing is recorded, and that includes the
            // shafts.
            if (!depth.IsValid() || !normals.IsValid() || !opaque.IsValid()) return;

            var cam = camData.camera;
            var fx = UltraGraphics.Fx;
            Matrix4x4 view = camData.GetViewMatrix();
            // The projection is converted for rendering into a texture so the uploaded
            // view-projection matrix and its inverse match the GPU's clip conventions.
            Matrix4x4 proj = GL.GetGPUProjectionMatrix(cam.projectionMatrix, true);
            Matrix4x4 vp = proj * view;
            mat.SetMatrix(IdVP, vp);
            mat.SetMatrix(IdInvVP, vp.inverse);
            Vector3 camPos = cam.transform.position;
            mat.SetVector(IdCamPos, camPos);
            mat.SetVector(IdCamFwd, cam.transform.forward);
            mat.SetVector(IdSunDir, new Vector4(fx.toSun.x, fx.toSun.y, fx.toSun.z, fx.cloudShadow));
            // Only x comes from settings; the other components are fixed constants for the shader.
            mat.SetVector(IdSSR, new Vector4(fx.ssrStrength, 40f, 28f, 0.35f));
            mat.SetVector(IdContact, new Vector4(fx.contactStrength, 0.45f, 30f, 0f));

            // When both flags are false, the surface pass is still recorded but blits nothing.
            bool doShade = fx.cloudShadow > 0.001f || fx.contactStrength > 0.001f;
            bool doRefl = fx.ssrStrength > 0.001f;
            using (var b = rg.AddRasterRenderPass<SurfaceData>(
                       "UltraFx Surface (SSR, contact + cloud shadows)", out var d, profilingSampler))
            {
                d.mat = mat; d.shade = doShade; d.ssr = doRefl;
                b.UseTexture(depth);
                b.UseTexture(normals);
                b.UseTexture(opaque);
                b.SetRenderAttachment(resourceData.activeColorTexture, 0, AccessFlags.ReadWrite);
                // Culling is disabled because this pass only modifies an existing attachment and
                // produces no new resource.
                b.AllowPassCulling(false);
                b.SetRenderFunc((SurfaceData data, RasterGraphContext ctx) =>
                {
                    // Shading is blitted before reflections, into the same attachment within one
                    // pass.
                    if (data.shade) Blitter.BlitTexture(ctx.cmd, new Vector4(1, 1, 0, 0), data.mat, PassShade);
                    if (data.ssr) Blitter.BlitTexture(ctx.cmd, new Vector4(1, 1, 0, 0), data.mat, PassSSR);
                });
            }

            if (fx.shaftStrength <= 0.001f) return;
            // A point 5000 units along toSun is projected to viewport space; z <= 0 means the sun
            // is behind the camera and shafts are skipped.
            Vector3 sunVP = cam.WorldToViewportPoint(camPos + fx.toSun * 5000f);
            if (sunVP.z <= 0f) return;
            // This is the distance past the nearest screen edge. For example, x = 1.3 and y = 0.5
            // gives 0.3, so vis = 1 - 0.3/0.6 = 0.5. On screen the value is negative, so vis is 1,
            // and at 0.6 past the edge vis reaches 0.
            float offscreen = Mathf.Max(Mathf.Max(-sunVP.x, sunVP.x - 1f),
                                        Mathf.Max(-sunVP.y, sunVP.y - 1f));
            float vis = 1f - Mathf.Clamp01(offscreen / 0.6f);
            // For example, a dot of 0.5 gives 0.95, and any dot of about 0.53 or more saturates to
            // 1.
            float faceSun = Mathf.Clamp01(Vector3.Dot(cam.transform.forward, fx.toSun) * 1.5f + 0.2f);
            float shaft = vis * faceSun * fx.shaftStrength;
            if (shaft <= 0.002f) return;
            float aspect = cam.aspect;
            mat.SetVector(IdSunScreen, new Vector4(sunVP.x, sunVP.y, aspect, shaft));
            mat.SetVector(IdSunColor, fx.sunColor);

            var desc = camData.cameraTargetDescriptor;
            // Quarter resolution with a floor of 8 pixels: a width of 1920 gives 480, while a
            // width of 20 gives 5, which is raised to 8.
            var texDesc = new TextureDesc(Mathf.Max(8, desc.width / 4),
                                          Mathf.Max(8, desc.height / 4), false, false)
            {
                colorFormat = UnityEngine.Experimental.Rendering.GraphicsFormat.R16G16B16A16_SFloat,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                clearBuffer = false,
                name = "_UltraShaftsA"
            };
            TextureHandle a = rg.CreateTexture(texDesc);
            texDesc.name = "_UltraShaftsB";
            TextureHandle bHandle = rg.CreateTexture(texDesc);

            using (var b = rg.AddRasterRenderPass<SurfaceData>(
                       "UltraFx Sun Mask", out var d, profilingSampler))
            {
                d.mat = mat;
                b.UseTexture(depth);
                b.UseTexture(opaque);
                b.SetRenderAttachment(a, 0, AccessFlags.Write);
                b.SetRenderFunc((SurfaceData data, RasterGraphContext ctx) =>
                    Blitter.BlitTexture(ctx.cmd, new Vector4(1, 1, 0, 0), data.mat, PassMask));
            }
            // Blurring a into bHandle and then bHandle into a leaves the final result in a, which
            // the add pass reads.
            AddBlur(rg, a, bHandle, new Vector4(0.9f, 0.965f, 0f, 0f));
            AddBlur(rg, bHandle, a, new Vector4(0.28f, 0.95f, 0f, 0f));
            using (var b = rg.AddRasterRenderPass<BlurData>(
                       "UltraFx Sun Shafts Add", out var d, profilingSampler))
            {
                // BlurData is reused here only to carry the source texture; blur stays unset.
                d.mat = mat; d.src = a;
                b.UseTexture(a);
                b.SetRenderAttachment(resourceData.activeColorTexture, 0, AccessFlags.ReadWrite);
                b.SetRenderFunc((BlurData data, RasterGraphContext ctx) =>
                    Blitter.BlitTexture(ctx.cmd, data.src, new Vector4(1, 1, 0, 0), data.mat, PassAdd));
            }
        }

        /// <summary>
        /// The blur vector is set as a global inside the render function rather than on `mat` while
        /// recording. Both blur calls share the material, so a value set at record time would be
        /// overwritten by the second call before either pass runs. Setting globals requires
        /// AllowGlobalStateModification.
        /// </summary>
        void AddBlur(RenderGraph rg, TextureHandle src, TextureHandle dst, Vector4 blur)
        {
            using (var b = rg.AddRasterRenderPass<BlurData>(
                       "UltraFx Sun Shafts Blur", out var d, profilingSampler))
            {
                d.mat = mat; d.src = src; d.blur = blur;
                b.UseTexture(src);
                b.SetRenderAttachment(dst, 0, AccessFlags.Write);
                b.AllowGlobalStateModification(true);
                b.SetRenderFunc((BlurData data, RasterGraphContext ctx) =>
                {
                    ctx.cmd.SetGlobalVector(IdBlur, data.blur);
                    Blitter.BlitTexture(ctx.cmd, data.src, new Vector4(1, 1, 0, 0), data.mat, PassBlur);
                });
            }
        }
    }
}
