// Stand-in for UnityEngine.InputSystem.InputAction.CallbackContext.ReadValueAsButton (Unity Input System package): whether the action is held.
namespace UnityEngine
{
    using UnityEngine.InputSystem;

    public static class CallbackContextButtonExtensions
    {
        public static bool ReadValueAsButton(this InputAction.CallbackContext context) => context.action != null && context.action.IsPressed();
    }
}
