using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace AlienGame.Missions.Hollywood
{
    /// <summary>
    /// A film camera: checks whether a world point lies inside its 16:9 lens cone.
    /// A second unit is always rolling; the main unit rolls once its take has started.
    /// While rolling, its tally lights are on. A live feed is shown on the camera's monitor
    /// when the local camera is close enough.
    /// </summary>
    public class MovieCamera : MonoBehaviour
    {
        [Tooltip("Origin and +Z direction of the shot")]
        public Transform lens;
        [Tooltip("Second unit: always rolling")]
        public bool alwaysRolling;
        [Tooltip("Main unit: rolls once the director calls ACTION")]
        public TakeRolling rolling;
        [Tooltip("Vertical half angle of the shot (degrees); the width follows from 16:9")]
        public float halfHeight = 15f;
        public float near = 1.5f;
        public float far = 14f;
        public GameObject[] rollingLights;   // tally lights + red tape glow
        public Renderer monitor;             // live feed on the camera's monitor
        public int feedWidth = 256, feedHeight = 144;
        public float feedDistance = 26f;

        private Camera feed;
        private RenderTexture rt;
        private bool lastRolling;

        public bool Rolling => alwaysRolling || (rolling && rolling.Rolling);
        private float TanH => Mathf.Tan(halfHeight * Mathf.Deg2Rad);
        private float TanW => TanH * 16f / 9f;
        private Transform Lens => lens ? lens : transform;

        // ---------------- framing check -------------------------------------
        /// <summary>Is this world point inside the (16:9) lens cone?</summary>
        public bool InFrame(Vector3 p)
        {
            // Local space of the lens, so +Z is depth along the shot and X/Y are the offsets
            // measured against it.
            var lp = Lens.InverseTransformPoint(p);
            // Points in front of near or beyond far count as out of frame even when they are on
            // the axis.
            if (lp.z < near || lp.z > far) return false;
            // The half-extent grows with depth. At halfHeight 15 and depth 10, |y| may reach about
            // 2.68 and |x| about 4.76 (16:9).
            return Mathf.Abs(lp.x) <= lp.z * TanW && Mathf.Abs(lp.y) <= lp.z * TanH;
        }

        // ---------------- lens (local only - the shot is decoration) --------
        void Start()
        {
            SetLights(Rolling);
            lastRolling = Rolling;
            // Lights are set before this return, so headless or monitor-less cameras still show
            // their tally state.
            if (!monitor || Application.isBatchMode) return;
            rt = new RenderTexture(feedWidth, feedHeight, 16) { name = "MovieCameraFeed" };
            var go = new GameObject("FeedCam");
            // Parenting with worldPositionStays false puts the feed camera exactly at the lens
            // origin, looking down the shot.
            go.transform.SetParent(Lens, false);
            feed = go.AddComponent<Camera>();
            feed.targetTexture = rt;
            // Camera.fieldOfView is the full vertical angle, so it is twice the half angle used by
            // InFrame.
            feed.fieldOfView = halfHeight * 2f;
            feed.nearClipPlane = 0.1f;
            feed.farClipPlane = 80f;
            feed.cullingMask = -1057;
            // The feed starts disabled. LateUpdate turns it on only when a viewer is near the
            // monitor.
            feed.enabled = false;
            var data = feed.GetUniversalAdditionalCameraData();
            if (data) { data.renderShadows = false; data.renderPostProcessing = false; }
            // Renderer.material creates a per-renderer instance, so other monitors sharing the
            // material keep their own texture.
            var m = monitor.material;
            m.SetTexture("_BaseMap", rt);
            m.SetColor("_BaseColor", Color.white);
        }

        void SetLights(bool on)
        {
            if (rollingLights == null) return;
            foreach (var g in rollingLights) if (g) g.SetActive(on);
        }

        void LateUpdate()
        {
            var r = Rolling;
            // Lights are only toggled on a change of state, not rewritten every frame.
            if (r != lastRolling) { lastRolling = r; SetLights(r); }
            if (!feed) return;
            var p = Camera.main;
            // This is a squared comparison to avoid a square root. With feedDistance 26 the
            // threshold is 676.
            bool feedOn = p && monitor
                && (p.transform.position - monitor.transform.position).sqrMagnitude
                    < feedDistance * feedDistance;
            // The feed renders only on even frames, which halves its cost while it is visible.
            feed.enabled = feedOn && (Time.frameCount & 1) == 0;
        }

        void OnDestroy()
        {
            // Release frees the GPU memory of the feed texture when the camera goes away.
            if (rt) rt.Release();
        }

        void OnDrawGizmosSelected()
        {
            var L = Lens; Gizmos.color = Color.red; Gizmos.matrix = L.localToWorldMatrix;
            // The gizmo draws the near and far rectangles of the same 16:9 cone that InFrame
            // tests.
            foreach (float z in new[] { near, far })
            {
                var hw = z * TanW; var hh = z * TanH;
                Gizmos.DrawWireCube(new Vector3(0, 0, z), new Vector3(hw * 2f, hh * 2f, 0.01f));
            }
        }
    }
}
