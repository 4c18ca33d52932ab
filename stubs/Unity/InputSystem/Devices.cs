// Stand-in for UnityEngine.InputSystem devices and controls (Unity Input System package): keyboard, mouse and attitude sensor whose values the host sets.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine.InputSystem
{
    public class InputControl
    {
        public float pressValue;
        public bool IsPressed(float buttonPressPoint = 0f) => pressValue > (buttonPressPoint > 0 ? buttonPressPoint : 0.5f);
    }

    public class ButtonControl : InputControl
    {
        public bool isPressed { get => IsPressed(); set => pressValue = value ? 1f : 0f; }
    }

    public class QuaternionControl : InputControl
    {
        public Quaternion value = Quaternion.identity;
    }

    public class Vector2Control : InputControl
    {
        public Vector2 value;
        public Vector2 ReadValue() => value;
    }

    public class InputDevice
    {
        public bool enabled { get; internal set; }
    }

    public class Keyboard : InputDevice
    {
        static Keyboard currentKeyboard;
        static Keyboard() { Player.ResetHooks += () => currentKeyboard = null; }
        /// <summary>
        /// Never null here, since a keyboard is created on first read, while Unity gives null when
        /// no keyboard is present.
        /// </summary>
        public static Keyboard current => currentKeyboard ?? (currentKeyboard = new Keyboard());
        public ButtonControl leftAltKey { get; } = new ButtonControl();
        public ButtonControl rightAltKey { get; } = new ButtonControl();
    }

    public class Mouse : InputDevice
    {
        static Mouse currentMouse;
        static Mouse() { Player.ResetHooks += () => currentMouse = null; }
        /// <summary>
        /// Like Keyboard.current, a mouse is created on first read, so this is never null, unlike
        /// in Unity.
        /// </summary>
        public static Mouse current => currentMouse ?? (currentMouse = new Mouse());
        public Vector2Control position { get; } = new Vector2Control();
    }

    /// <summary>The device's attitude; only present when the host adds one (InputSystem.AddDevice).</summary>
    public class AttitudeSensor : InputDevice
    {
        public QuaternionControl attitude { get; } = new QuaternionControl();
    }

    public static class InputSystem
    {
        static readonly List<InputDevice> devices = new List<InputDevice>();
        static InputSystem() { Player.ResetHooks += () => devices.Clear(); }

        public static TDevice AddDevice<TDevice>() where TDevice : InputDevice, new()
        {
            var d = new TDevice();
            devices.Add(d);
            return d;
        }

        public static TDevice GetDevice<TDevice>() where TDevice : InputDevice => devices.OfType<TDevice>().FirstOrDefault();

        public static void EnableDevice(InputDevice device)
        {
            if (device != null) device.enabled = true;
        }
    }
}
