// Stand-in for Unity's Camera: only the members the game calls; the projection maths is real.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraType { Game = 1, SceneView = 2, Preview = 4, VR = 8, Reflection = 16 }

    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    /// <summary>A camera: holds its settings and projects points with a perspective from fieldOfView, aspect and Screen size.</summary>
    public class Camera : Behaviour
    {
        static readonly List<Camera> cameras = new List<Camera>();

        float? aspectOverride;
        Matrix4x4? projection;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }
        public CameraType cameraType { get; set; } = CameraType.Game;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }

        /// <summary>Width over height: the target texture's or the screen's unless set.</summary>
        public float aspect
        {
            get
            {
                if (aspectOverride.HasValue) return aspectOverride.Value;
                float w = pixelWidth, h = pixelHeight;
                return h > 0 ? w / h : 1f;
            }
            set { aspectOverride = value; }
        }

        int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        /// <summary>The first enabled camera tagged MainCamera, or null.</summary>
        public static Camera main
        {
            get
            {
                foreach (var c in cameras)
                    if (c && c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        /// <summary>Every enabled camera.</summary>
        public static Camera[] allCameras
        {
            get
            {
                var list = new List<Camera>();
                foreach (var c in cameras)
                    if (c && c.isActiveAndEnabled) list.Add(c);
                return list.ToArray();
            }
        }

        protected internal override void EngineAwake() { if (!cameras.Contains(this)) cameras.Add(this); }

        protected internal override void EngineDestroy() { cameras.Remove(this); }

        /// <summary>The perspective projection (OpenGL convention) unless one was set.</summary>
        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (projection.HasValue) return projection.Value;
                float f = 1f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
                float n = nearClipPlane, fa = farClipPlane;
                var m = Matrix4x4.identity;
                m[0, 0] = f / aspect;
                m[1, 1] = f;
                m[2, 2] = (fa + n) / (n - fa);
                m[2, 3] = 2f * fa * n / (n - fa);
                m[3, 2] = -1f;
                m[3, 3] = 0f;
                return m;
            }
            set { projection = value; }
        }

        public void ResetProjectionMatrix() { projection = null; }

        /// <summary>World to camera space, with the camera looking down -z.</summary>
        public Matrix4x4 worldToCameraMatrix =>
            Matrix4x4.TRS(transform.position, transform.rotation, new Vector3(1f, 1f, -1f)).inverse;

        public Matrix4x4 CalculateObliqueMatrix(Vector4 clipPlane) { return projectionMatrix; }

        /// <summary>Draws nothing; raises the render events.</summary>
        public void Render() { Rendering.RenderPipelineManager.RaiseRender(this); }

        /// <summary>Copies the settings of another camera.</summary>
        public void CopyFrom(Camera other)
        {
            if (!other) return;
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            depth = other.depth; cullingMask = other.cullingMask; targetTexture = other.targetTexture;
            clearFlags = other.clearFlags; backgroundColor = other.backgroundColor;
            aspectOverride = other.aspectOverride; projection = other.projection;
            transform.position = other.transform.position;
            transform.rotation = other.transform.rotation;
        }

        /// <summary>Viewport point: x, y in 0..1 across the view, z the distance in front of the camera.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float z = Mathf.Abs(local.z) < 1e-6f ? 1e-6f : local.z;
            float nx = local.x / (z * t * aspect), ny = local.y / (z * t);
            return new Vector3((nx + 1f) * 0.5f, (ny + 1f) * 0.5f, local.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }

        /// <summary>A ray from the near plane through a screen point.</summary>
        public Ray ScreenPointToRay(Vector3 position)
        {
            float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float nx = pixelWidth > 0 ? position.x / pixelWidth * 2f - 1f : 0f;
            float ny = pixelHeight > 0 ? position.y / pixelHeight * 2f - 1f : 0f;
            Vector3 local = new Vector3(nx * t * aspect, ny * t, 1f);
            Vector3 origin = transform.position + transform.rotation * (local * nearClipPlane);
            return new Ray(origin, (transform.rotation * local).normalized);
        }
    }
}
