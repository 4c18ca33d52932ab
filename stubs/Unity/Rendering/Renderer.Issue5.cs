// Stand-in for UnityEngine.Renderer.materials (Unity engine): like Unity, reading gives the renderer its own material copies.
namespace UnityEngine
{
    public partial class Renderer
    {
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
    }
}
