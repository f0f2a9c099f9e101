/*
 * Extends a flat ribbon mesh along the Zamboni's TrailPoint: each time that point has moved at
 * least step metres over the ice, one quad joins the previous point to the new one and the whole
 * mesh is re-uploaded.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AlienGame.Missions.Hockey
{
    /// <summary>
    /// The Zamboni's resurfacing stripe down the ice, built as a growing flat mesh.
    /// </summary>
    [RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
    public class IceTrail : MonoBehaviour
    {
        public ZamboniDriver zamboni;
        public float width = 1.9f;
        public float height = 0.022f;
        public float step = 0.4f;
        public int maxSegments = 2500;

        // capped by maxSegments so a very long game can't grow this unbounded
        private readonly List<Vector3> verts = new List<Vector3>();
        private readonly List<int> tris = new List<int>();
        private readonly List<Vector2> uvs = new List<Vector2>();
        private Mesh mesh;
        private Vector3 last;
        private bool hasLast;
        private int segments;

        void Awake()
        {
            mesh = new Mesh { name = "K5B_IceTrail" };
            mesh.MarkDynamic();
            GetComponent<MeshFilter>().sharedMesh = mesh;
            // Vertices are stored in world coordinates, so the object sits at the origin with no
            // rotation.
            transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
        }

        void LateUpdate()
        {
            if (!zamboni || segments >= maxSegments) return;
            var p = zamboni.TrailPoint;
            p.y = height;
            // The first sample only sets the start point.
            if (!hasLast) { last = p; hasLast = true; return; }
            var dir = p - last; dir.y = 0f;
            if (dir.magnitude < step) return;
            if (dir.magnitude > 4f) { last = p; return; }   // teleports: no long connector stripe

            // Horizontal perpendicular to travel, half the width long; each quad computes its own,
            // so quads are not stitched at bends.
            var right = Vector3.Cross(Vector3.up, dir.normalized) * (width / 2f);
            int v0 = verts.Count;
            verts.Add(last - right); verts.Add(last + right);
            verts.Add(p - right);    verts.Add(p + right);
            uvs.Add(new Vector2(0, 0)); uvs.Add(new Vector2(1, 0));
            uvs.Add(new Vector2(0, 1)); uvs.Add(new Vector2(1, 1));
            tris.Add(0 + v0); tris.Add(2 + v0); tris.Add(1 + v0);
            tris.Add(1 + v0); tris.Add(2 + v0); tris.Add(3 + v0);
            last = p;
            segments++;
            // The full lists are resent per segment; at the 2,500 cap that is 10,000 vertices and
            // 15,000 indices, inside the 16-bit index range.
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
        }
    }
}
