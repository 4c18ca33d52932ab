// Stand-in for UnityEngine.InputSystem.InputAction callbacks (Unity Input System package): performed/canceled fire when the host presses/releases an enabled action.
using System;

namespace UnityEngine.InputSystem
{
    public partial class InputAction
    {
        public struct CallbackContext
        {
            internal InputAction source;
            public InputAction action => source;
            public InputActionPhase phase => source?.phase ?? InputActionPhase.Disabled;
            public TValue ReadValue<TValue>() where TValue : struct => source.ReadValue<TValue>();
        }

        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        public bool WasPerformedThisFrame() => WasPressedThisFrame();

        void RaisePerformed() { if (enabled) performed?.Invoke(new CallbackContext { source = this }); }
        void RaiseCanceled() { if (enabled) canceled?.Invoke(new CallbackContext { source = this }); }
    }
}
