/*
 * Builds a growing ribbon mesh along the Zamboni's TrailPoint. Each time that point moves at least
 * step across the ground, one flat quad of the given width is added from the previous point to the
 * new one, at a fixed height. The whole mesh is then re-uploaded. No more quads are added once
 * maxSegments is reached.
 */
using UnityEngine;
using System.Collections.Generic;

namespace AlienGame.Missions.Hockey
{
    /// <summary>Procedural mesh strip traced behind the Zamboni - the freshly cut ice it leaves on the rink.</summary>
    [RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
    public class IceTrail : MonoBehaviour
    {
        public ZamboniDriver zamboni;
        public float width = 1.9f;
        public float height = 0.022f;
        public float step = 0.4f;
        public int maxSegments = 2500;
        private readonly List<Vector3> verts = new List<Vector3>();
        private readonly List<int> tris = new List<int>();
        private readonly List<Vector2> uvs = new List<Vector2>();
        private Mesh mesh;
        private Vector3 last;
        private bool hasLast;
        private int segments;

        private void Awake()
        {
            mesh = new Mesh { name = "K5B_IceTrail" };
            mesh.MarkDynamic();
            GetComponent<MeshFilter>().sharedMesh = mesh;
            // verts are world space
            transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
        }

        private void LateUpdate()
        {
            if (!zamboni || segments >= maxSegments) return;
            Vector3 p = zamboni.TrailPoint;
            p.y = height;
            if (!hasLast) { last = p; hasLast = true; return; }
            Vector3 d = p - last; d.y = 0f;
            if (d.magnitude < step) return;
            // A jump of more than 4 units in one step moves the start point without adding a quad.
            if (d.magnitude > 4f) { last = p; return; } // teleported - don't streak across the rink
            // right lies flat and points sideways at half the width. Example: heading along +z
            // with width 1.9 gives right = (0.95, 0, 0).
            Vector3 right = Vector3.Cross(Vector3.up, d.normalized) * (width * 0.5f);
            int o = verts.Count;
            verts.Add(last - right); verts.Add(last + right); verts.Add(p - right); verts.Add(p + right);
            uvs.Add(new Vector2(0, 0)); uvs.Add(new Vector2(1, 0)); uvs.Add(new Vector2(0, 1)); uvs.Add(new Vector2(1, 1));
            // Each segment adds four vertices and two triangles, so the vertex count is 4 ×
            // segments. At the default 2500 segments that is 10000 vertices, within the 65535
            // limit of a mesh's default 16-bit index format.
            tris.Add(o); tris.Add(o + 2); tris.Add(o + 1); tris.Add(o + 1); tris.Add(o + 2); tris.Add(o + 3);
            last = p;
            segments++;
            // The full lists are sent again every time a segment is added.
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
        }
    }
}
