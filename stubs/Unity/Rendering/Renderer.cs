// Stand-in for UnityEngine.Renderer (Unity engine): its materials (like Unity, reading gives the renderer its own copies), shadow
// settings, bounds from the mesh; nothing is drawn.
using UnityEngine.Rendering;

namespace UnityEngine
{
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

        public Material[] materials
        {
            get
            {
                var shared = sharedMaterials;
                if (instanced.Length == shared.Length && System.Array.TrueForAll(instanced, b => b)) return shared;
                for (int i = 0; i < shared.Length; i++) shared[i] = shared[i] == null ? null : new Material(shared[i]);
                sharedMaterials = shared;
                for (int i = 0; i < instanced.Length; i++) instanced[i] = true;
                return sharedMaterials;
            }
            set { sharedMaterials = value; }
        }

        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;

        /// <summary>World-space box of the mesh (from its MeshFilter) under the transform; a point at the position when there is no mesh.</summary>
        public Bounds bounds
        {
            get
            {
                MeshFilter mf = GetComponent<MeshFilter>();
                Mesh mesh = mf != null ? mf.sharedMesh : null;
                if (mesh == null || mesh.vertexCount == 0) return new Bounds(transform.position, Vector3.zero);
                Bounds local = mesh.bounds;
                Vector3 c = local.center, e = local.extents;
                var b = new Bounds(transform.TransformPoint(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    var corner = new Vector3(c.x + ((i & 1) == 0 ? -e.x : e.x), c.y + ((i & 2) == 0 ? -e.y : e.y), c.z + ((i & 4) == 0 ? -e.z : e.z));
                    b.Encapsulate(transform.TransformPoint(corner));
                }
                return b;
            }
        }
    }
}
