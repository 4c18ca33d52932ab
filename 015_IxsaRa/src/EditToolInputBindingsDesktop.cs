/*
 * Drives an EditTool from the left mouse button and cursor position. Pressing enables the tool,
 * casts a ray through the cursor and starts the action. Holding keeps updating the ray. Releasing
 * disables the tool and stops the action. Both input actions are looked up by name on
 * ApplicationManager's input action asset in Awake, so that manager must exist before this
 * component wakes.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using System.Threading.Tasks;
using IxsaRa.UI;
using IxsaRa.Core;

public class EditToolInputBindingsDesktop : MonoBehaviour
{

    [HideInInspector]
    public EditTool tool;
    [HideInInspector]
    public GameObject feedbackRayOrigin;
    [HideInInspector]
    public Camera mainCamera;

    private InputAction enableAction;
    private InputAction mouseScreenSpacePosAction;

    void Awake()
    {
        // Looked up once; FindAction returns null for a name the asset lacks, and Update would
        // then fail on first use.
        enableAction = ApplicationManager.instance.ixsaraIA.FindAction("MouseButtonLeft");
        mouseScreenSpacePosAction = ApplicationManager.instance.ixsaraIA.FindAction("MouseScreenSpacePos");
    }

    void Update()
    {
        // Nothing runs until an initializer assigns tool, and nothing runs while the tool
        // component is disabled.
        if (tool == null)
        {
            return;
        }
        if (!tool.enabled)
        {
            return;
        }

        // On press, Enable(true) comes before the ray update; on release, Enable(false) comes
        // before StartStopAction(false) in the same frame.
        if (enableAction.WasPressedThisFrame())
        {
            tool.Enable(true);
        }
        if (enableAction.WasReleasedThisFrame())
        {
            tool.Enable(false);
        }

        if (enableAction.WasPressedThisFrame())
        {
            // The returned tasks are not awaited, so Update moves on while the ray update runs;
            // StartStopAction(true) follows only after that ray update finishes.
            UpdateRayAndStartAction();
        }
        else if (enableAction.IsPressed())
        {
            UpdateRay();
        }

        if (enableAction.WasReleasedThisFrame())
        {
            tool.StartStopAction(false);
        }
    }

    private async Task UpdateRay()
    {
        if (feedbackRayOrigin != null)
        {
            await tool.AsyncRayUpdate(
                mainCamera.ScreenPointToRay(mouseScreenSpacePosAction.ReadValue<Vector2>()),
                default,
                feedbackRayOrigin.transform.position);
        }
        else
        {
            await
            tool.AsyncRayUpdate(
            mainCamera.ScreenPointToRay(mouseScreenSpacePosAction.ReadValue<Vector2>()),
            default,
            default);
        }
    }
    private async Task UpdateRayAndStartAction()
    {
        IxsaRa.RayPointer.PointerHitInfo hitInfo;
        if (feedbackRayOrigin != null)
        {
            hitInfo = await tool.AsyncRayUpdate(
                mainCamera.ScreenPointToRay(mouseScreenSpacePosAction.ReadValue<Vector2>()),
                default,
                feedbackRayOrigin.transform.position);
        }
        else
        {
            hitInfo = await tool.AsyncRayUpdate(
                mainCamera.ScreenPointToRay(mouseScreenSpacePosAction.ReadValue<Vector2>()),
                default,
                default);
        }
        try
        {
            var go = hitInfo.gameObject;
            string path = "|-";
            int i = 1;
            while (go != null && i++ < 100)
            {
                path += go.name + "<-";
                go = go.transform.parent?.gameObject;
            }
        }
        catch (System.Exception e)
        {
            Debug.LogException(e);
        }

        // Passing null makes EditTool use its own GameObject as the controller.
        tool.StartStopAction(true, null);
    }
}
