// Stand-in for UnityEngine.Rendering.RenderPipelineAsset (Unity engine): type only.
namespace UnityEngine.Rendering
{
    public abstract partial class RenderPipelineAsset : Object { }
}
