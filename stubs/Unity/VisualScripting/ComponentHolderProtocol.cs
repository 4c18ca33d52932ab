// Stand-in for Unity.VisualScripting.ComponentHolderProtocol (Unity Visual Scripting package): AddComponent on a component adds to its GameObject.
namespace Unity.VisualScripting
{
    public static class ComponentHolderProtocol
    {
        public static T AddComponent<T>(this UnityEngine.Component component) where T : UnityEngine.Component => component.gameObject.AddComponent<T>();
    }
}
