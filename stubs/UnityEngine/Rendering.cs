// Stand-in for Unity's rendering objects: Camera, Light, Mesh, renderers, Material, Shader and textures (nothing is drawn).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
}

namespace UnityEngine
{
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60;
        public float aspect { get; set; } = 16f / 9f;

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var l = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float h = 2 * l.z * MathF.Tan(fieldOfView * Mathf.Deg2Rad / 2);
            return new Vector3(0.5f + l.x / (h * aspect), 0.5f + l.y / h, l.z);
        }
    }

    public class Light : Behaviour
    {
        public float intensity { get; set; } = 1;
    }

    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        Vector2[] uvs = new Vector2[0];
        int[] tris = new int[0];
        internal bool dynamic;

        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])uvs.Clone(); set => uvs = (Vector2[])value.Clone(); }
        public Bounds bounds { get; set; }

        public int[] triangles
        {
            get => (int[])tris.Clone();
            set
            {
                if (value.Length % 3 != 0) throw new ArgumentException($"Mesh {name}: {value.Length} triangle indices is not a multiple of 3");
                foreach (int i in value)
                    if (i < 0 || i >= verts.Length) throw new ArgumentException($"Mesh {name}: triangle index {i} is out of bounds ({verts.Length} vertices)");
                tris = (int[])value.Clone();
            }
        }

        public void MarkDynamic() => dynamic = true;

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            Vector3 lo = verts[0], hi = verts[0];
            foreach (var v in verts)
                for (int i = 0; i < 3; i++) { lo[i] = MathF.Min(lo[i], v[i]); hi[i] = MathF.Max(hi[i], v[i]); }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        Material[] slots = new Material[0];
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public Material sharedMaterial
        {
            get => slots.Length > 0 ? slots[0] : null;
            set { if (slots.Length == 0) slots = new Material[1]; slots[0] = value; }
        }

        public Material[] sharedMaterials { get => (Material[])slots.Clone(); set => slots = (Material[])value.Clone(); }

        // The first read gives this renderer copies of its own ("<name> (Instance)"); later reads return them.
        public Material[] materials
        {
            get { for (int i = 0; i < slots.Length; i++) Own(i); return sharedMaterials; }
            set => sharedMaterials = value;
        }

        public Material material
        {
            get { if (slots.Length == 0) return null; Own(0); return slots[0]; }
            set => sharedMaterial = value;
        }

        void Own(int i)
        {
            var m = slots[i];
            if (m is not null && m.owner != this) slots[i] = new Material(m) { name = m.name + " (Instance)", owner = this };
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public bool updateWhenOffscreen { get; set; }
        public Mesh sharedMesh { get; set; }
    }

    public class Shader : Object
    {
        static readonly List<Shader> made = new();
        static readonly Dictionary<string, int> ids = new();
        (string name, ShaderPropertyType type)[] properties;

        static readonly Shader standard = Create("Standard", ("_Color", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture),
            ("_Glossiness", ShaderPropertyType.Float), ("_Metallic", ShaderPropertyType.Float), ("_BumpMap", ShaderPropertyType.Texture),
            ("_EmissionColor", ShaderPropertyType.Color), ("_EmissionMap", ShaderPropertyType.Texture));

        Shader() { }

        public static Shader Create(string name, params (string name, ShaderPropertyType type)[] properties)
        {
            var s = new Shader { name = name, properties = properties };
            made.Add(s);
            return s;
        }

        /// <summary>
        /// Only shaders made by Create can be found, such as the "Standard" one built at class
        /// load; Unity also finds the shaders included in the build.
        /// </summary>
        public static Shader Find(string name) => made.FirstOrDefault(s => s && s.name == name);

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }

        public int GetPropertyCount() => properties.Length;
        public ShaderPropertyType GetPropertyType(int propertyIndex) => properties[propertyIndex].type;
        public string GetPropertyName(int propertyIndex) => properties[propertyIndex].name;
        internal bool Has(int id) => properties.Any(p => PropertyToID(p.name) == id);
    }

    public class Material : Object
    {
        enum Slot { Value, Scale, Offset }
        readonly Dictionary<(int, Slot), object> values = new();
        readonly HashSet<string> keywords = new();
        internal Renderer owner;

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            values = new(source.values);
            keywords = new(source.keywords);
        }

        public Shader shader { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        /// <summary>
        /// An unset property reads as the given fallback here, which is 0, transparent black or
        /// null; Unity returns the shader's default value instead.
        /// </summary>
        T Get<T>(int id, Slot slot, T unset) => values.TryGetValue((id, slot), out var v) ? (T)v : unset;
        static int Id(string name) => Shader.PropertyToID(name);

        public bool HasProperty(string name) => HasProperty(Id(name));
        public bool HasProperty(int nameID) => shader is not null && shader.Has(nameID);
        public float GetFloat(string name) => GetFloat(Id(name));
        public float GetFloat(int nameID) => Get(nameID, Slot.Value, 0f);
        public void SetFloat(string name, float value) => SetFloat(Id(name), value);
        public void SetFloat(int nameID, float value) => values[(nameID, Slot.Value)] = value;
        public Color GetColor(string name) => GetColor(Id(name));
        public Color GetColor(int nameID) => Get(nameID, Slot.Value, new Color(0, 0, 0, 0));
        public void SetColor(string name, Color value) => SetColor(Id(name), value);
        public void SetColor(int nameID, Color value) => values[(nameID, Slot.Value)] = value;
        public Texture GetTexture(string name) => Get<Texture>(Id(name), Slot.Value, null);
        public void SetTexture(string name, Texture value) => values[(Id(name), Slot.Value)] = value;
        public void SetTextureScale(string name, Vector2 value) => values[(Id(name), Slot.Scale)] = value;
        public void SetTextureOffset(string name, Vector2 value) => values[(Id(name), Slot.Offset)] = value;

        public string[] GetTexturePropertyNames() => Enumerable.Range(0, shader.GetPropertyCount())
            .Where(i => shader.GetPropertyType(i) == ShaderPropertyType.Texture).Select(shader.GetPropertyName).ToArray();

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode { get; set; }
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        Color[] pixels;
        static Texture2D normal;

        /// <summary>
        /// The format, mipChain and linear arguments are ignored; Unity uses them to choose the
        /// pixel layout, mipmaps and colour space.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public static Texture2D normalTexture
        {
            get
            {
                if (normal) return normal;
                normal = new Texture2D(4, 4, TextureFormat.RGBA32, false, true) { name = "UnityNormalMap" };
                normal.SetPixels(Enumerable.Repeat(new Color(0.5f, 0.5f, 1, 0.5f), 16).ToArray());
                return normal;
            }
        }

        public void SetPixels(Color[] colors) => pixels = (Color[])colors.Clone();
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable) pixels = null;
        }
    }
}
