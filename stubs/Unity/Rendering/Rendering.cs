// Stand-in for Unity's rendering objects (Unity engine): Shader, Material, Texture, Mesh, Renderer, MeshFilter as plain holders; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Shader : Object
    {
        public static Shader Find(string name) => new Shader { name = name };
        public static int PropertyToID(string name) => name.GetHashCode();
    }

    public partial class Material : Object
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        public Shader shader;
        public int renderQueue = 2000;

        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source)
        {
            shader = source.shader;
            renderQueue = source.renderQueue;
            name = source.name;
            foreach (var p in source.properties) properties[p.Key] = p.Value;
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public bool HasProperty(string name) => properties.ContainsKey(name);
        public void SetInt(string name, int value) => properties[name] = value;
        public int GetInt(string name) => properties.TryGetValue(name, out var v) && v is int i ? i : 0;
        public void SetFloat(string name, float value) => properties[name] = value;
        public float GetFloat(string name) => properties.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void SetColor(string name, Color value) => properties[name] = value;
        public Color GetColor(string name) => properties.TryGetValue(name, out var v) && v is Color c ? c : Color.white;
    }

    public partial class Texture : Object { }

    public partial class Mesh : Object
    {
        internal PrimitiveType? primitive;
        internal static Mesh Primitive(PrimitiveType type) => new Mesh { name = type.ToString(), primitive = type };
    }

    public partial class Renderer : Component
    {
        bool enabledFlag = true;
        public bool enabled { get => enabledFlag; set => enabledFlag = value; }
        Material[] materialArray = new Material[0];

        public Material sharedMaterial { get => materialArray.Length > 0 ? materialArray[0] : null; set => materialArray = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])materialArray.Clone(); set => materialArray = (Material[])value.Clone(); }

        /// <summary>Like Unity: the first access gives this renderer its own copy of the material.</summary>
        public Material material
        {
            get
            {
                if (materialArray.Length == 0) return null;
                if (!instanced[0]) { materialArray[0] = new Material(materialArray[0]); instanced[0] = true; }
                return materialArray[0];
            }
            set { sharedMaterial = value; }
        }
        bool[] instanced => instancedFlags.Length == materialArray.Length ? instancedFlags : (instancedFlags = new bool[materialArray.Length]);
        bool[] instancedFlags = new bool[0];
    }

    public partial class MeshRenderer : Renderer { }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh;
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public partial class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
    }
    public partial class BoxCollider : Collider { public Vector3 center; public Vector3 size = Vector3.one; }
    public partial class SphereCollider : Collider { public Vector3 center; public float radius = 0.5f; }
    public partial class CapsuleCollider : Collider { public Vector3 center; public float radius = 0.5f; public float height = 2f; public int direction = 1; }
    public partial class MeshCollider : Collider { public Mesh sharedMesh; }
}

namespace UnityEngine.Rendering
{
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
}
