using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using AlienGame.Core;

namespace AlienGame.Net
{
    /// <summary>
    /// A see-through silhouette of a teammate: a ghost copy of each mesh of the avatar's body,
    /// in one shared tinted material. TeammateEsp fades it in while the teammate is hidden behind
    /// scenery and out again when they are in view.
    /// </summary>
    public class TeammateXray : MonoBehaviour
    {
        const string GhostName = "XrayGhost";

        Transform visual;
        Material mat;
        bool dirty;
        readonly List<Renderer> ghosts = new List<Renderer>();

        /// <summary>Current strength of the silhouette, 0 when hidden.</summary>
        public float Alpha { get; private set; }
        /// <summary>How many body parts the silhouette copies.</summary>
        public int PartCount => ghosts.Count;

        public static TeammateXray Build(GameObject host, Transform visual)
        {
            var x = host.AddComponent<TeammateXray>();
            x.visual = visual;
            x.Rebuild();
            return x;
        }

        /// <summary>True for the silhouette's own renderers, which the avatar's material swaps leave alone.</summary>
        public static bool IsGhost(Renderer r) => r && r.gameObject.name == GhostName;

        /// <summary>The body was rebuilt (redressed): copy it again before the next frame is drawn.</summary>
        public void MarkDirty() => dirty = true;

        public void Set(Color tint, float alpha)
        {
            Alpha = Mathf.Clamp01(alpha);
            if (dirty) Rebuild();
            tint.a = Alpha;
            if (mat) mat.SetColor("_Color", tint);
            bool on = Alpha > 0.001f;
            foreach (var g in ghosts)
                if (g) g.enabled = on;
        }

        void LateUpdate()
        {
            if (dirty) Rebuild();
        }

        void OnDestroy()
        {
            if (mat) Destroy(mat);
        }

        void Rebuild()
        {
            dirty = false;
            foreach (var g in ghosts)
                if (g) Destroy(g.gameObject);
            ghosts.Clear();
            if (!visual) return;
            if (!mat)
            {
                mat = MaterialLibrary.BeamInstance(Color.white, 0f, 0f, 1f);
                mat.SetFloat("_BandSharpness", 0f);
                mat.SetFloat("_VerticalFade", 0f);
            }
            foreach (var mf in visual.GetComponentsInChildren<MeshFilter>(true))
            {
                var src = mf.GetComponent<Renderer>();
                if (!src || IsGhost(src) || !mf.sharedMesh) continue;
                var go = new GameObject(GhostName);
                go.layer = mf.gameObject.layer;
                go.transform.SetParent(mf.transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                var r = go.AddComponent<MeshRenderer>();
                r.sharedMaterial = mat;
                r.shadowCastingMode = ShadowCastingMode.Off;
                r.enabled = Alpha > 0.001f;
                ghosts.Add(r);
            }
        }
    }
}
