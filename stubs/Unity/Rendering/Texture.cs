// Stand-in for UnityEngine.Texture (Unity engine): size and sampling settings only.
namespace UnityEngine
{
    public partial class Texture : Object
    {
        public static bool allowThreadedTextureCreation = true;
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode = FilterMode.Bilinear;
        public virtual int mipmapCount => 1;
    }
}
