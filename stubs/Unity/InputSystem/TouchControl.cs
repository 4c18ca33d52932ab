// Stand-in for UnityEngine.InputSystem.Controls.TouchControl (Unity Input System package): a plain holder.
namespace UnityEngine.InputSystem.Controls
{
    public class TouchControl
    {
    }
}
