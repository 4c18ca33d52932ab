// Stand-in for UnityEngine.Input.mousePosition (Unity engine, legacy input): the pointer position the host sets, in pixels.
namespace UnityEngine
{
    public static partial class Input
    {
        public static Vector3 mousePosition { get; set; }
    }
}
