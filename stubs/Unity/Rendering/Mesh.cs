// Stand-in for Unity's Mesh and BoneWeight: only the members the game calls.
using System.Collections.Generic;

namespace UnityEngine
{
    public struct BoneWeight
    {
        public int boneIndex0 { get; set; }
        public float weight0 { get; set; }
    }

    /// <summary>A mesh: holds its vertex data and bounds.</summary>
    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        readonly List<int[]> subMeshes = new List<int[]> { new int[0] };

        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public Bounds bounds { get; set; }
        /// <summary>
        /// This is always true in this stub, whereas Unity reports whether the mesh data can be
        /// read from scripts.
        /// </summary>
        public bool isReadable => true;

        public Vector3[] vertices
        {
            get { return (Vector3[])verts.Clone(); }
            set { verts = value == null ? new Vector3[0] : (Vector3[])value.Clone(); }
        }

        public int vertexCount => verts.Length;

        public int[] triangles
        {
            get { return GetTriangles(0); }
            set
            {
                subMeshes.Clear();
                subMeshes.Add(value == null ? new int[0] : (int[])value.Clone());
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get { return subMeshes.Count; }
            set
            {
                while (subMeshes.Count < value) subMeshes.Add(new int[0]);
                if (value >= 1 && subMeshes.Count > value) subMeshes.RemoveRange(value, subMeshes.Count - value);
            }
        }

        public int[] GetTriangles(int submesh)
        {
            return submesh >= 0 && submesh < subMeshes.Count ? (int[])subMeshes[submesh].Clone() : new int[0];
        }

        public uint GetIndexCount(int submesh)
        {
            return submesh >= 0 && submesh < subMeshes.Count ? (uint)subMeshes[submesh].Length : 0u;
        }

        public void SetVertices(List<Vector3> inVertices) { vertices = inVertices?.ToArray(); }
        public void SetNormals(List<Vector3> inNormals) { normals = inNormals?.ToArray() ?? new Vector3[0]; }
        public void SetColors(List<Color> inColors) { colors = inColors?.ToArray() ?? new Color[0]; }
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs?.ToArray() ?? new Vector2[0]; }

        public void SetTriangles(List<int> inTriangles, int submesh)
        {
            // In this stub an index past the last submesh adds submeshes, whereas Unity reports an
            // error and sets nothing.
            subMeshCount = Mathf.Max(subMeshCount, submesh + 1);
            subMeshes[submesh] = inTriangles?.ToArray() ?? new int[0];
            RecalculateBounds();
        }

        public void MarkDynamic() { }

        /// <summary>Bounds from the vertices.</summary>
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 min = verts[0], max = verts[0];
            foreach (var p in verts)
            {
                min = new Vector3(Mathf.Min(min.x, p.x), Mathf.Min(min.y, p.y), Mathf.Min(min.z, p.z));
                max = new Vector3(Mathf.Max(max.x, p.x), Mathf.Max(max.y, p.y), Mathf.Max(max.z, p.z));
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        public void RecalculateNormals()
        {
            // In this stub this only resizes normals to all-zero vectors when the count differs,
            // whereas Unity computes the normals from the triangles.
            if (normals.Length != verts.Length) normals = new Vector3[verts.Length];
        }

        static readonly Dictionary<PrimitiveType, Mesh> primitives = new Dictionary<PrimitiveType, Mesh>();

        /// <summary>The shared mesh of a built-in primitive: no vertices, with the primitive's bounds.</summary>
        internal static Mesh Primitive(PrimitiveType type)
        {
            if (primitives.TryGetValue(type, out var m) && m) return m;
            Vector3 size;
            switch (type)
            {
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: size = new Vector3(1f, 2f, 1f); break;
                case PrimitiveType.Plane: size = new Vector3(10f, 0f, 10f); break;
                case PrimitiveType.Quad: size = new Vector3(1f, 1f, 0f); break;
                default: size = Vector3.one; break;
            }
            m = new Mesh { name = type.ToString(), bounds = new Bounds(Vector3.zero, size) };
            primitives[type] = m;
            return m;
        }
    }
}
