// Stand-in for Unity's Material, MaterialPropertyBlock and Shader: only the members the game calls.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Shader property values by property id.</summary>
    internal sealed class PropertyStore
    {
        readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public void Set(int id, object value) { values[id] = value; }

        public T Get<T>(int id, T fallback) { return values.TryGetValue(id, out var v) && v is T t ? t : fallback; }

        public void Clear() { values.Clear(); }

        public void CopyFrom(PropertyStore other)
        {
            values.Clear();
            foreach (var kv in other.values) values[kv.Key] = kv.Value;
        }
    }

    /// <summary>A shader, known by name; global shader values are kept here too.</summary>
    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        internal static readonly PropertyStore globals = new PropertyStore();

        /// <summary>
        /// This is always true in this stub, whereas Unity reports whether the shader can run on
        /// the current hardware.
        /// </summary>
        public bool isSupported => true;

        /// <summary>A stable id for a property name.</summary>
        public static int PropertyToID(string name)
        {
            name = name ?? "";
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }

        /// <summary>The shader of that name (one object per name, never null).</summary>
        public static Shader Find(string name)
        {
            name = name ?? "";
            // In this stub an unknown name creates a new shader, so Find never gives null, whereas
            // Unity returns null when no shader has that name.
            if (!shaders.TryGetValue(name, out var s) || !s) shaders[name] = s = new Shader { name = name };
            return s;
        }

        public static void SetGlobalFloat(string name, float value) { globals.Set(PropertyToID(name), value); }
        public static void SetGlobalVector(int id, Vector4 value) { globals.Set(id, value); }
        public static void SetGlobalTexture(int id, Texture value) { globals.Set(id, value); }
        public static void SetGlobalVectorArray(int id, Vector4[] values) { globals.Set(id, values); }
    }

    /// <summary>A material: a shader and the property values set on it.</summary>
    public class Material : Object
    {
        internal readonly PropertyStore props = new PropertyStore();
        static readonly int MainTex = Shader.PropertyToID("_MainTex");
        static readonly int BaseMap = Shader.PropertyToID("_BaseMap");
        static readonly int ColorId = Shader.PropertyToID("_Color");
        static readonly int BaseColor = Shader.PropertyToID("_BaseColor");

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public bool enableInstancing { get; set; }

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader ? shader.name : "";
        }

        public Material(Material source)
        {
            if (source == null) return;
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            enableInstancing = source.enableInstancing;
            props.CopyFrom(source.props);
        }

        public Color color
        {
            get { return props.Get(BaseColor, props.Get(ColorId, Color.white)); }
            set { props.Set(ColorId, value); props.Set(BaseColor, value); }
        }

        public Texture mainTexture
        {
            get { return props.Get<Texture>(BaseMap, props.Get<Texture>(MainTex, null)); }
            set { props.Set(MainTex, value); props.Set(BaseMap, value); }
        }

        public Vector2 mainTextureOffset
        {
            set { SetTextureOffset("_MainTex", value); SetTextureOffset("_BaseMap", value); }
        }

        /// <summary>Every property may be set on the stand-in's shaders.</summary>
        public bool HasProperty(string name) { return true; }
        /// <summary>
        /// In this stub this is always true, whereas Unity answers from the properties the shader
        /// declares.
        /// </summary>
        public bool HasProperty(int id) { return true; }

        public void SetFloat(string name, float value) { props.Set(Shader.PropertyToID(name), value); }
        public void SetFloat(int id, float value) { props.Set(id, value); }
        public float GetFloat(string name) { return GetFloat(Shader.PropertyToID(name)); }
        public float GetFloat(int id) { return props.Get(id, 0f); }

        public void SetColor(string name, Color value) { props.Set(Shader.PropertyToID(name), value); }
        public Color GetColor(string name) { return GetColor(Shader.PropertyToID(name)); }
        public Color GetColor(int id)
        {
            if (id == ColorId || id == BaseColor) return color;
            return props.Get(id, default(Color));
        }

        public void SetVector(string name, Vector4 value) { props.Set(Shader.PropertyToID(name), value); }
        public void SetVector(int id, Vector4 value) { props.Set(id, value); }
        public void SetMatrix(int id, Matrix4x4 value) { props.Set(id, value); }

        public void SetTexture(string name, Texture value) { props.Set(Shader.PropertyToID(name), value); }
        public Texture GetTexture(string name) { return GetTexture(Shader.PropertyToID(name)); }
        public Texture GetTexture(int id) { return props.Get<Texture>(id, null); }

        public void SetTextureScale(string name, Vector2 value) { props.Set(Shader.PropertyToID(name + "_ST.scale"), value); }
        public void SetTextureOffset(string name, Vector2 value) { props.Set(Shader.PropertyToID(name + "_ST.offset"), value); }
    }

    /// <summary>Per-renderer property overrides.</summary>
    public class MaterialPropertyBlock
    {
        internal readonly PropertyStore props = new PropertyStore();

        public void Clear() { props.Clear(); }

        public void SetColor(string name, Color value) { props.Set(Shader.PropertyToID(name), value); }
        public void SetColor(int id, Color value) { props.Set(id, value); }
        public void SetFloat(string name, float value) { props.Set(Shader.PropertyToID(name), value); }
        public void SetFloat(int id, float value) { props.Set(id, value); }
        public void SetTexture(string name, Texture value) { props.Set(Shader.PropertyToID(name), value); }
        public void SetTexture(int id, Texture value) { props.Set(id, value); }
        public void SetVector(string name, Vector4 value) { props.Set(Shader.PropertyToID(name), value); }
        public void SetVector(int id, Vector4 value) { props.Set(id, value); }
    }
}
