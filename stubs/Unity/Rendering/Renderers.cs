// Stand-in for Unity's Renderer, MeshRenderer, SkinnedMeshRenderer, LineRenderer and MeshFilter: only the members the game calls.
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
}

namespace UnityEngine
{
    public enum LineTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3 }

    /// <summary>A renderer: holds its materials, property blocks and flags; its bounds follow its mesh and transform.</summary>
    public class Renderer : Component
    {
        Material[] materials = new Material[0];
        bool materialInstanced;
        Bounds? localBoundsSet;
        readonly System.Collections.Generic.Dictionary<int, MaterialPropertyBlock> blocks =
            new System.Collections.Generic.Dictionary<int, MaterialPropertyBlock>();

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        /// <summary>
        /// Here visible just means enabled and active in the hierarchy; Unity's isVisible is true
        /// only while some camera actually renders the renderer.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;

        public Material sharedMaterial
        {
            get { return materials.Length > 0 ? materials[0] : null; }
            set
            {
                if (materials.Length == 0) materials = new Material[1];
                materials[0] = value;
                materialInstanced = false;
            }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])materials.Clone(); }
            set { materials = value == null ? new Material[0] : (Material[])value.Clone(); materialInstanced = false; }
        }

        /// <summary>This renderer's own copy of its first material, made on first use.</summary>
        public Material material
        {
            get
            {
                if (!materialInstanced && sharedMaterial != null)
                {
                    var copy = new Material(sharedMaterial);
                    copy.name = sharedMaterial.name + " (Instance)";
                    materials[0] = copy;
                    materialInstanced = true;
                }
                return sharedMaterial;
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) { SetPropertyBlock(properties, -1); }

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) { blocks.Remove(materialIndex); return; }
            var copy = new MaterialPropertyBlock();
            copy.props.CopyFrom(properties.props);
            blocks[materialIndex] = copy;
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest) { GetPropertyBlock(dest, -1); }

        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex)
        {
            if (dest == null) return;
            if (blocks.TryGetValue(materialIndex, out var b)) dest.props.CopyFrom(b.props);
            else dest.Clear();
        }

        /// <summary>The bounds in the object's own space.</summary>
        public Bounds localBounds
        {
            get { return localBoundsSet ?? MeshBounds(); }
            set { localBoundsSet = value; }
        }

        internal virtual Bounds MeshBounds()
        {
            var mf = GetComponent<MeshFilter>();
            return mf && mf.sharedMesh ? mf.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        }

        /// <summary>The world-space box around the local bounds.</summary>
        public virtual Bounds bounds => WorldBox(transform, localBounds);

        internal static Bounds WorldBox(Transform t, Bounds b)
        {
            Vector3 c = b.center, e = b.extents;
            Vector3 min = Vector3.zero, max = Vector3.zero;
            for (int i = 0; i < 8; i++)
            {
                var p = t.TransformPoint(new Vector3(c.x + ((i & 1) == 0 ? -e.x : e.x),
                    c.y + ((i & 2) == 0 ? -e.y : e.y), c.z + ((i & 4) == 0 ? -e.z : e.z)));
                if (i == 0) { min = p; max = p; continue; }
                min = new Vector3(Mathf.Min(min.x, p.x), Mathf.Min(min.y, p.y), Mathf.Min(min.z, p.z));
                max = new Vector3(Mathf.Max(max.x, p.x), Mathf.Max(max.y, p.y), Mathf.Max(max.z, p.z));
            }
            return new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; }
        public Transform rootBone { get; set; }

        internal override Bounds MeshBounds()
        {
            return sharedMesh ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        }
    }

    /// <summary>A line: holds its points and width settings.</summary>
    public class LineRenderer : Renderer
    {
        Vector3[] positions = new Vector3[0];

        public float widthMultiplier { get; set; } = 1f;
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public AnimationCurve widthCurve { get; set; }
        public LineTextureMode textureMode { get; set; }
        public int numCapVertices { get; set; }
        /// <summary>
        /// The four width values are independent here; in Unity, startWidth and endWidth are read
        /// from and written to the width curve.
        /// </summary>
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;

        public int positionCount
        {
            get { return positions.Length; }
            set { System.Array.Resize(ref positions, Mathf.Max(0, value)); }
        }

        public void SetPosition(int index, Vector3 position) { positions[index] = position; }

        public void SetPositions(Vector3[] values)
        {
            if (values == null) return;
            for (int i = 0; i < values.Length && i < positions.Length; i++) positions[i] = values[i];
        }

        public int GetPositions(Vector3[] values)
        {
            int n = values == null ? 0 : Mathf.Min(values.Length, positions.Length);
            for (int i = 0; i < n; i++) values[i] = positions[i];
            return n;
        }

        /// <summary>
        /// The box spans only the points and ignores line width; Unity's LineRenderer bounds also
        /// take in the width of the line.
        /// </summary>
        public override Bounds bounds
        {
            get
            {
                if (positions.Length == 0) return new Bounds(transform.position, Vector3.zero);
                Vector3 min = Point(0), max = min;
                for (int i = 1; i < positions.Length; i++)
                {
                    var p = Point(i);
                    min = new Vector3(Mathf.Min(min.x, p.x), Mathf.Min(min.y, p.y), Mathf.Min(min.z, p.z));
                    max = new Vector3(Mathf.Max(max.x, p.x), Mathf.Max(max.y, p.y), Mathf.Max(max.z, p.z));
                }
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }

        Vector3 Point(int i) { return useWorldSpace ? positions[i] : transform.TransformPoint(positions[i]); }
    }

    /// <summary>Holds the mesh that a MeshRenderer draws.</summary>
    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
