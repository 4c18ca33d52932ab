// Stand-in for UnityEngine.InputSystem.PlayerInput (Unity Input System package): holds the application's action asset.
namespace UnityEngine.InputSystem
{
    /// <summary>Holds the action asset of the application (set by the scene/host).</summary>
    public class PlayerInput : MonoBehaviour
    {
        public InputActionAsset actions;
    }
}
