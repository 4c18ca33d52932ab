// Stand-in for UnityEngine.InputSystem.EnhancedTouch (Unity Input System package): the active touches are set by the host.
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine.InputSystem
{
    public enum TouchPhase { None, Began, Moved, Ended, Canceled, Stationary }
}

namespace UnityEngine.InputSystem.EnhancedTouch
{
    public static class EnhancedTouchSupport
    {
        public static bool enabled { get; private set; }
        public static void Enable() => enabled = true;
    }

    public struct Touch
    {
        public int touchId;
        public Vector2 screenPosition;
        public Vector2 delta;
        public TouchPhase phase;
        public double startTime;

        public bool ended => phase == TouchPhase.Ended || phase == TouchPhase.Canceled;

        static readonly List<Touch> touches = new List<Touch>();
        static Touch() { Player.ResetHooks += () => touches.Clear(); }

        public static IReadOnlyList<Touch> activeTouches => touches;

        /// <summary>Host side: replaces the active touches seen from the next frame on.</summary>
        public static void SetActiveTouches(params Touch[] current)
        {
            touches.Clear();
            touches.AddRange(current);
        }
    }
}
