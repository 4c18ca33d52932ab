// Stand-in for UnityEngine.InputSystem actions (Unity Input System package): actions, maps, assets and references whose values and phases the host sets;
// performed/canceled fire when the host presses/releases an enabled action, inProgress while the host holds it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public enum InputActionPhase { Disabled, Waiting, Started, Performed, Canceled }

    /// <summary>An action whose value and press state are set by the host (test or example); a press made between
    /// frames is seen by the next frame, as with the Input System's dynamic update.</summary>
    public partial class InputAction
    {
        readonly string actionName;
        object value;
        bool pressed;
        int pressedFrame = -1, releasedFrame = -1;
        bool enabledFlag;

        public InputAction(string name = null) { actionName = name ?? ""; id = Guid.NewGuid(); }

        public string name => actionName;
        public Guid id { get; }
        public bool enabled => enabledFlag;
        public InputActionPhase phase => !enabledFlag ? InputActionPhase.Disabled : pressed ? InputActionPhase.Performed : InputActionPhase.Waiting;

        public void Enable() => enabledFlag = true;
        public void Disable() => enabledFlag = false;

        public TValue ReadValue<TValue>() where TValue : struct
        {
            if (value is TValue v) return v;
            if (typeof(TValue) == typeof(float)) return (TValue)(object)(pressed ? 1f : 0f);
            return default;
        }

        public bool IsPressed() => pressed;
        public bool WasPressedThisFrame() => pressedFrame == Time.frameCount;
        public bool WasReleasedThisFrame() => releasedFrame == Time.frameCount;

        // ---- host side ----
        /// <summary>Sets the value ReadValue returns (float, Vector2, Vector3, Quaternion...).</summary>
        public void SetValue(object newValue) => value = newValue;

        public void Press()
        {
            if (!pressed) pressedFrame = Time.frameCount + 1;
            bool wasPressed = pressed;
            pressed = true;
            if (!wasPressed) RaisePerformed();
        }

        public void Release()
        {
            if (pressed) releasedFrame = Time.frameCount + 1;
            bool wasPressed = pressed;
            pressed = false;
            if (wasPressed) RaiseCanceled();
        }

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

        public bool inProgress => enabled && IsPressed();
    }

    public sealed class InputActionMap
    {
        readonly List<InputAction> actionList = new List<InputAction>();
        public InputActionMap(string name = null) { this.name = name ?? ""; }
        public string name { get; }
        public IReadOnlyList<InputAction> actions => actionList;
        public bool enabled { get; private set; }

        public InputAction AddAction(string actionName)
        {
            var a = new InputAction(actionName);
            if (enabled) a.Enable();
            actionList.Add(a);
            return a;
        }

        public InputAction FindAction(string nameOrId) =>
            actionList.FirstOrDefault(a => string.Equals(a.name, nameOrId, StringComparison.OrdinalIgnoreCase) || a.id.ToString() == nameOrId);

        public void Enable() { enabled = true; foreach (var a in actionList) a.Enable(); }
        public void Disable() { enabled = false; foreach (var a in actionList) a.Disable(); }
    }

    public class InputActionAsset : ScriptableObject
    {
        readonly List<InputActionMap> maps = new List<InputActionMap>();

        public InputActionMap AddActionMap(string mapName)
        {
            var m = new InputActionMap(mapName);
            maps.Add(m);
            return m;
        }

        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
        {
            var m = maps.FirstOrDefault(x => string.Equals(x.name, nameOrId, StringComparison.OrdinalIgnoreCase));
            if (m == null && throwIfNotFound) throw new ArgumentException("No action map " + nameOrId);
            return m;
        }

        /// <summary>"Map/Action" or a plain action name (first match over the maps).</summary>
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            InputAction found;
            int slash = actionNameOrId.IndexOf('/');
            if (slash > 0)
                found = FindActionMap(actionNameOrId.Substring(0, slash))?.FindAction(actionNameOrId.Substring(slash + 1));
            else
                found = maps.Select(m => m.FindAction(actionNameOrId)).FirstOrDefault(a => a != null);
            if (found == null && throwIfNotFound) throw new ArgumentException("No action " + actionNameOrId);
            return found;
        }
    }

    public class InputActionReference : ScriptableObject
    {
        public InputAction action { get; private set; }
        public static InputActionReference Create(InputAction action)
        {
            if (action == null) return null;
            var r = CreateInstance<InputActionReference>();
            r.action = action;
            r.name = action.name;
            return r;
        }
    }

    [Serializable]
    public struct InputActionProperty
    {
        readonly InputAction directAction;
        readonly InputActionReference actionReference;

        public InputActionProperty(InputAction action) { directAction = action; actionReference = null; }
        public InputActionProperty(InputActionReference reference) { directAction = null; actionReference = reference; }

        public InputAction action => actionReference != null ? actionReference.action : directAction;
        public InputActionReference reference => actionReference;
    }

    // ---- interactions ----
    public interface IInputInteraction
    {
        void Process(ref InputInteractionContext context);
        void Reset();
    }

    public struct InputInteractionContext
    {
        public InputInteractionContext(InputControl control) { this.control = control; phase = InputActionPhase.Waiting; }
        public InputControl control { get; }
        public InputActionPhase phase { get; private set; }
        public void Performed() => phase = InputActionPhase.Performed;
        public void Canceled() => phase = InputActionPhase.Canceled;
    }
}
