using UnityEngine;

namespace AlienGame.Hub
{
    /// <summary>
    /// Real-time planar mirror: a second camera (rendering to a RenderTexture) is reflected about the
    /// wall plane each frame, with an oblique projection so the reflection lines up with the wall.
    /// The quad uses a small material sampling that texture.
    /// </summary>
    public class Mirror : MonoBehaviour
    {
        public int resolution = 768;

        private Camera mirrorCam;
        private RenderTexture rt;
        private Material mat;
        private Renderer rend;

        private void Start()
        {
            rend = GetComponent<Renderer>();
            // Texture height follows the quad's aspect, e.g. 768 wide on a 2 x 3 quad gives 1152;
            // the x scale is floored at 0.01 to avoid dividing by zero.
            rt = new RenderTexture(resolution, Mathf.RoundToInt(resolution * transform.lossyScale.y / Mathf.Max(0.01f, transform.lossyScale.x)), 16)
            { name = "MirrorRT" };
            var go = new GameObject("MirrorCam");
            mirrorCam = go.AddComponent<Camera>();
            mirrorCam.targetTexture = rt;
            mirrorCam.enabled = true;
            mirrorCam.cullingMask = ~((1 << 5) | (1 << Core.Layers.FPHands)); // everything except layers 5 and 10
            mirrorCam.nearClipPlane = 0.05f;

            mat = new Material(Shader.Find("Universal Render Pipeline/Unlit"));
            mat.SetTexture("_BaseMap", rt);
            // A -1 x scale with a +1 offset flips the texture horizontally when it is sampled.
            mat.SetTextureScale("_BaseMap", new Vector2(-1f, 1f));
            mat.SetTextureOffset("_BaseMap", new Vector2(1f, 0f));
            rend.sharedMaterial = mat;
        }

        private void LateUpdate()
        {
            var cam = Camera.main;
            if (!cam || !mirrorCam) return;

            Vector3 n = -transform.forward;
            Vector3 p = transform.position;
            Vector3 camPos = cam.transform.position;
            // Signed distance of the camera from the mirror plane along its normal; positive means
            // in front.
            float dist = Vector3.Dot(camPos - p, n);
            // Rendering stops when the camera is behind or within 5 cm of the plane, or over 25 m
            // away, to save the extra camera pass.
            bool front = dist > 0.05f;
            mirrorCam.enabled = front && Vector3.Distance(camPos, p) < 25f;
            if (!mirrorCam.enabled) return;

            // Reflects the camera position through the plane: moving it back 2 x dist along the
            // normal puts it the same distance behind.
            Vector3 mirPos = camPos - 2f * dist * n;
            mirrorCam.transform.position = mirPos;
            mirrorCam.transform.rotation = Quaternion.LookRotation(p - mirPos, Vector3.up);

            // Fit the quad with the FOV (based on its height).
            float d0 = Vector3.Distance(mirPos, p);
            float halfH = transform.lossyScale.y * 0.5f;
            // Vertical FOV that just spans the quad's height from the reflected position, clamped
            // to 10-100 degrees so a very near or far camera stays usable.
            mirrorCam.fieldOfView = Mathf.Clamp(2f * Mathf.Atan(halfH / d0) * Mathf.Rad2Deg, 10f, 100f);
            mirrorCam.aspect = transform.lossyScale.x / Mathf.Max(0.01f, transform.lossyScale.y);
            // Must reset before the oblique matrix is built, or each frame would stack on the
            // previous frame's oblique projection.
            mirrorCam.ResetProjectionMatrix();

            // Oblique clip plane through the wall (clip plane must be in view space).
            Matrix4x4 view = mirrorCam.worldToCameraMatrix;
            // The plane is pushed 2 cm along the normal so geometry touching the wall is clipped
            // rather than flickering.
            Vector3 vpPoint = view.MultiplyPoint(p + n * 0.02f);
            Vector3 vpNormal = view.MultiplyVector(n).normalized;
            Vector4 clip = new Vector4(vpNormal.x, vpNormal.y, vpNormal.z, -Vector3.Dot(vpPoint, vpNormal));
            mirrorCam.projectionMatrix = mirrorCam.CalculateObliqueMatrix(clip);
            mirrorCam.cullingMask = ~((1 << 5) | (1 << Core.Layers.FPHands));
        }

        private void OnDestroy()
        {
            // Release frees the GPU memory; the mirror camera is its own GameObject, so it must be
            // destroyed separately.
            if (rt) rt.Release();
            if (mirrorCam) Destroy(mirrorCam.gameObject);
        }
    }
}
