// Stand-in for UnityEngine.Sprite (Unity engine): a region of a texture; nothing is drawn.
namespace UnityEngine
{
    public sealed partial class Sprite : Object
    {
        Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect, name = texture?.name ?? "" };
    }
}
