// Stand-in for UnityEngine.Renderer (Unity engine), shadow settings used by 007: plain holders.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Renderer
    {
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
    }
}
