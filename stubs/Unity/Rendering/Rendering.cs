// Stand-in for UnityEngine.MeshRenderer, MeshFilter and Rendering.CullMode (Unity engine): plain holders; nothing is drawn.
namespace UnityEngine
{
    public partial class MeshRenderer : Renderer { }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh;
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }
}

namespace UnityEngine.Rendering
{
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
}
