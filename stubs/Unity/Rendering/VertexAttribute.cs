// Stand-in for UnityEngine.Rendering.VertexAttribute (Unity engine).
namespace UnityEngine.Rendering
{
    public enum VertexAttribute { Position = 0, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3 }
}
