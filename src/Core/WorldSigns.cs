using UnityEngine;
using UnityEngine.SceneManagement;

namespace AlienGame.Core
{
    /// <summary>Makes every 3‑D TextMesh in the world read as clean crisp text from any angle,
    /// always facing the viewer (no more mirrored / back-to-front signs).
    /// Bootstraps itself into every scene after it loads.</summary>
    public class WorldSigns : MonoBehaviour
    {
        static Font font;
        Quaternion baseRot;
        bool flipped;
        bool awoken;

        // Hooks every scene load once at startup.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Removing the handler before adding it means a repeated Boot never registers OnLoaded
            // twice.
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnLoaded;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnLoaded;
            // AfterSceneLoad runs once the first scene is already loaded, so sceneLoaded will not
            // fire for it and it is handled here by hand.
            OnLoaded(UnityEngine.SceneManagement.SceneManager.GetActiveScene(), UnityEngine.SceneManagement.LoadSceneMode.Single);
        }

        static void OnLoaded(Scene scene, LoadSceneMode mode)
        {
            // Falls back to the regular font when the bold one is absent; if neither loads, labels
            // keep their own font.
            if (!font) font = (Resources.Load<Font>("Fonts/UIFontBold") ?? Resources.Load<Font>("Fonts/UIFont"));
            foreach (var g in scene.GetRootGameObjects())
                foreach (var tm in g.GetComponentsInChildren<TextMesh>(true)) Upgrade(tm);
        }

        /// <summary>Apply the crisp font + flip-fix to one TextMesh (idempotent).</summary>
        public static void Upgrade(TextMesh tm)
        {
            if (!tm) return;
            if (!font) font = (Resources.Load<Font>("Fonts/UIFontBold") ?? Resources.Load<Font>("Fonts/UIFont"));
            if (font && tm.font != font)
            {
                tm.font = font;
                var mr = tm.GetComponent<MeshRenderer>();
                if (mr) mr.sharedMaterial = font.material;
            }
            DepthText.Apply(tm);
            // Labels that already face the camera manage themselves.
            if (!tm.GetComponent<FaceCamera>() && !tm.GetComponent<WorldSigns>()) tm.gameObject.AddComponent<WorldSigns>();
        }

        void Awake()
        {
            // Orient can run before Awake, so both capture the rest rotation, and only the first
            // capture counts.
            if (!awoken) { baseRot = transform.localRotation; awoken = true; }
        }

        void LateUpdate()
        {
            var cam = Camera.main;
            if (cam) Orient(cam.transform.position);
        }

        /// <summary>Tests how the sign appears to the viewer - its own front is
        /// <c>parent * baseRot</c>, dotted with the direction to the viewer - and flips it only when
        /// we would otherwise be reading the back.</summary>
        public void Orient(Vector3 viewer)
        {
            if (!awoken) { baseRot = transform.localRotation; awoken = true; }
            Vector3 front = transform.parent
                ? transform.parent.rotation * baseRot * Vector3.forward
                : baseRot * Vector3.forward;
            // The sign reads correctly when the viewer looks along its front. With front (0,0,1)
            // and the sign at z=0, a viewer at z=-5 gives a dot of 5 (front), and a viewer at z=5
            // gives -5 (back).
            bool readingBack = Vector3.Dot(transform.position - viewer, front) < 0f;
            if (readingBack == flipped) return;           // only rewrite the rotation on a change
            flipped = readingBack;
            // The test always uses baseRot, never the flipped rotation, so the sign cannot toggle
            // back and forth between frames.
            transform.localRotation = flipped ? baseRot * Quaternion.Euler(0, 180f, 0) : baseRot;
        }
    }
}
