// Stand-in for Unity's mouse messages to colliders (Unity engine): before each Update, the collider under the mouse (a physics raycast
// from the main camera through Input.mousePosition) gets OnMouseDown when the left button goes down, and the pressed object gets
// OnMouseUp when it is released. The host holds the button.
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static partial class Input
    {
        static bool mouseHeld, mouseWasHeld, mouseHooked;
        static GameObject mousePressed;

        internal static void SetMouseButton(bool down)
        {
            if (!mouseHooked)
            {
                mouseHooked = true;
                Player.BeforeUpdate += SendMouseMessages;
                Player.ResetHooks += () => { mouseHeld = mouseWasHeld = false; mousePressed = null; };
            }
            mouseHeld = down;
        }

        static void SendMouseMessages()
        {
            if (mouseHeld && !mouseWasHeld)
            {
                Camera cam = Camera.main;
                mousePressed = cam != null && Physics.Raycast(cam.ScreenPointToRay(mousePosition), out RaycastHit hit) ? hit.collider.gameObject : null;
                mousePressed?.SendMessage("OnMouseDown", SendMessageOptions.DontRequireReceiver);
            }
            else if (!mouseHeld && mouseWasHeld && mousePressed != null)
            {
                mousePressed.SendMessage("OnMouseUp", SendMessageOptions.DontRequireReceiver);
                mousePressed = null;
            }
            mouseWasHeld = mouseHeld;
        }
    }
}

namespace UnityEngine.StandIn
{
    public static partial class LegacyInput
    {
        /// <summary>Holds (true) or releases (false) the left mouse button from the next frame on.</summary>
        public static void SetMouseButton(bool down) => Input.SetMouseButton(down);
    }
}
