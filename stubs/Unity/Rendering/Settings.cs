// Stand-in for Unity's RenderSettings, QualitySettings, ScreenCapture, Gizmos, GL, Graphics, GeometryUtility, DynamicGI and ReflectionProbe: only the members the game calls.
using System.IO;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum ReflectionProbeMode { Baked = 0, Realtime = 1, Custom = 2 }
    public enum ReflectionProbeRefreshMode { OnAwake = 0, EveryFrame = 1, ViaScripting = 2 }
    public enum ReflectionProbeTimeSlicingMode { AllFacesAtOnce = 0, IndividualFaces = 1, NoTimeSlicing = 2 }
    public enum ReflectionProbeClearFlags { Skybox = 1, SolidColor = 2 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
}

namespace UnityEngine
{
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }

    public enum MotionVectorGenerationMode { Camera = 0, Object = 1, ForceNoMotion = 2 }

    /// <summary>Scene lighting and fog settings.</summary>
    public static class RenderSettings
    {
        public static Color fogColor { get; set; } = Color.gray;
        public static Color ambientSkyColor { get; set; } = Color.gray;
        public static Color ambientEquatorColor { get; set; } = Color.gray;
        public static Color ambientGroundColor { get; set; } = Color.gray;
        public static Color ambientLight { get => ambientSkyColor; set => ambientSkyColor = value; }
        public static float ambientIntensity { get; set; } = 1f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
    }

    public static class DynamicGI
    {
        /// <summary>
        /// Does nothing in this stub; Unity recomputes the environment lighting from the current
        /// RenderSettings.
        /// </summary>
        public static void UpdateEnvironment() { }
    }

    /// <summary>Quality settings: one level, "Default".</summary>
    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        public static RenderPipelineAsset renderPipeline { get; set; }
        public static string[] names => new[] { "Default" };
        public static int GetQualityLevel() { return 0; }
    }

    /// <summary>Screenshots: nothing is drawn, so every capture is a blank image of Screen size.</summary>
    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename)
        {
            try
            {
                File.WriteAllBytes(filename, CaptureScreenshotAsTexture().EncodeToPNG());
            }
            catch (IOException e) { Debug.LogError("Screenshot failed: " + e.Message); }
            catch (System.UnauthorizedAccessException e) { Debug.LogError("Screenshot failed: " + e.Message); }
        }

        public static Texture2D CaptureScreenshotAsTexture()
        {
            return new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
        }
    }

    /// <summary>Editor gizmo drawing: draws nothing.</summary>
    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
        public static void DrawCube(Vector3 center, Vector3 size) { }
        public static void DrawRay(Vector3 from, Vector3 direction) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
        public static void DrawLine(Vector3 from, Vector3 to) { }
    }

    public static class GL
    {
        /// <summary>
        /// Returns the matrix unchanged; Unity converts it to the graphics API's clip-space
        /// conventions, such as reversed depth or a flipped y axis.
        /// </summary>
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture) { return proj; }
    }

    /// <summary>How instanced meshes are drawn.</summary>
    public struct RenderParams
    {
        public RenderParams(Material mat)
        {
            material = mat; camera = null; layer = 0; receiveShadows = true; shadowCastingMode = ShadowCastingMode.On;
            lightProbeUsage = LightProbeUsage.BlendProbes; reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
            motionVectorMode = MotionVectorGenerationMode.Camera; worldBounds = default; matProps = null;
        }

        public Material material { get; set; }
        public Camera camera { get; set; }
        public int layer { get; set; }
        public bool receiveShadows { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; }
        public ReflectionProbeUsage reflectionProbeUsage { get; set; }
        public MotionVectorGenerationMode motionVectorMode { get; set; }
        public Bounds worldBounds { get; set; }
        public MaterialPropertyBlock matProps { get; set; }
    }

    /// <summary>Immediate drawing: draws nothing.</summary>
    public static class Graphics
    {
        public static void RenderMeshInstanced<T>(in RenderParams rparams, Mesh mesh, int submeshIndex, T[] instanceData,
            int instanceCount = -1, int startInstance = 0) where T : unmanaged { }
    }

    /// <summary>Frustum tests: with nothing drawn, every box counts as in view.</summary>
    public static class GeometryUtility
    {
        public static Plane[] CalculateFrustumPlanes(Camera camera) { return new Plane[6]; }
        /// <summary>
        /// Leaves the array as it is; Unity fills it with the camera's six frustum planes.
        /// </summary>
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes) { }
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds) { return true; }
    }

    /// <summary>A reflection probe: holds its settings.</summary>
    public class ReflectionProbe : Behaviour
    {
        public ReflectionProbeMode mode { get; set; }
        public ReflectionProbeRefreshMode refreshMode { get; set; }
        public ReflectionProbeTimeSlicingMode timeSlicingMode { get; set; }
        public ReflectionProbeClearFlags clearFlags { get; set; } = ReflectionProbeClearFlags.Skybox;
        public int resolution { get; set; } = 128;
        public bool hdr { get; set; } = true;
        public Vector3 size { get; set; } = new Vector3(10f, 10f, 10f);
        public bool boxProjection { get; set; }
        public int importance { get; set; } = 1;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float shadowDistance { get; set; } = 100f;
        public int cullingMask { get; set; } = -1;

        int renderId;
        /// <summary>
        /// Only counts up an ID and renders nothing; Unity also starts a render of the probe's
        /// cubemap under that ID.
        /// </summary>
        public int RenderProbe() { return ++renderId; }
    }
}
