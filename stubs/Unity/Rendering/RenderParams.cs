// Stand-in for UnityEngine.RenderParams (Unity engine): plain holder of draw settings.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct RenderParams
    {
        public Material material;
        public Bounds worldBounds;
        public MaterialPropertyBlock matProps;
        public bool receiveShadows;
        public ShadowCastingMode shadowCastingMode;

        public RenderParams(Material mat) : this() { material = mat; }
    }
}
