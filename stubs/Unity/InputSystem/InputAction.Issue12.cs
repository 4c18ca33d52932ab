// Stand-in for UnityEngine.InputSystem.InputAction.inProgress (Unity Input System package): true while the host holds the action.
namespace UnityEngine.InputSystem
{
    public partial class InputAction
    {
        public bool inProgress => enabled && IsPressed();
    }
}
