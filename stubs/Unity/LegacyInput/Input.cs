// Stand-in for UnityEngine.Input (legacy input manager, Unity engine): key presses set by the host for the next frame, the pointer position the host sets (pixels).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        B = 98,
        F = 102,
        G = 103,
    }

    public static partial class Input
    {
        static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> downThisFrame = new HashSet<KeyCode>();
        static bool hooked;

        /// <summary>True during the one frame in which the host pressed the key.</summary>
        public static bool GetKeyDown(KeyCode key) => downThisFrame.Contains(key);

        internal static void Press(KeyCode key)
        {
            Hook();
            pressed.Add(key);
        }

        static void Hook()
        {
            if (hooked) return;
            hooked = true;
            StandIn.Player.BeforeUpdate += () => { downThisFrame.Clear(); downThisFrame.UnionWith(pressed); pressed.Clear(); };
            StandIn.Player.ResetHooks += () => { pressed.Clear(); downThisFrame.Clear(); };
        }

        public static Vector3 mousePosition { get; set; }
    }
}

namespace UnityEngine.StandIn
{
    /// <summary>Host side of the legacy input stand-in.</summary>
    public static partial class LegacyInput
    {
        /// <summary>The key reads as pressed down during the next frame's Update.</summary>
        public static void PressKey(KeyCode key) => Input.Press(key);
    }
}
