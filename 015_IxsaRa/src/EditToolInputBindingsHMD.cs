/*
 * Drives an EditTool from a headset controller's trigger and grip, casting rays from this object
 * along its forward axis. The trigger works in two stages. Crossing 0.2 enables or disables the
 * tool, and crossing 0.8 refreshes the ray and then starts or stops the action. Otherwise, any
 * value at or above 0.2 only refreshes the ray. Holding grip disables the tool and skips all
 * trigger handling.
 */
using UnityEngine;
using System.Threading.Tasks;
using IxsaRa.InputSystem;
using IxsaRa.UI;

public class EditToolInputBindingsHMD : MonoBehaviour
{
    public IxsaRa.InputSystem.InputAdapterBaseClass inputAdapter;
    [HideInInspector]
    public EditTool tool;

    void Update()
    {
        if (inputAdapter == null)
        {
            return;
        }
        if (!tool.enabled)
        {
            return;
        }

        // A grip press disables the tool; while grip is held the early return skips every trigger
        // edge, so a trigger release during grip never reaches StartStopAction(false).
        if (inputAdapter.GetButtonStateDown(InputAdapterBaseClass.InputChannel.GRIP1))
        {
            tool.Enable(false);
        }
        if (inputAdapter.GetButtonState(InputAdapterBaseClass.InputChannel.GRIP1))
        {
            return;
        }

        // Mainline
        if (inputAdapter.GetValue(InputAdapterBaseClass.InputChannel.TRIGGER1) >= 0.2 && inputAdapter.GetValueLF(InputAdapterBaseClass.InputChannel.TRIGGER1) < 0.2)
        {
            // Each threshold is an edge test of the current value against GetValueLF's value.
            // Example: 0.1 then 0.3 enables the tool, and 0.3 then 0.1 disables it.
            tool.Enable(true);
        }
        if (inputAdapter.GetValue(InputAdapterBaseClass.InputChannel.TRIGGER1) < 0.2 && inputAdapter.GetValueLF(InputAdapterBaseClass.InputChannel.TRIGGER1) >= 0.2)
        {
            tool.Enable(false);
        }
        // Display the feedback ray
        if (inputAdapter.GetValue(InputAdapterBaseClass.InputChannel.TRIGGER1) >= 0.8 && inputAdapter.GetValueLF(InputAdapterBaseClass.InputChannel.TRIGGER1) < 0.8)
        {
            // Example: GetValueLF 0.5 and a current value of 0.9 cross 0.8, so the ray is
            // refreshed and the action starts.
            UpdateRayAndStartAction();
        }
        else if (inputAdapter.GetValue(InputAdapterBaseClass.InputChannel.TRIGGER1) >= 0.2)
        {
            UpdateRay();
        }

        if (inputAdapter.GetValue(InputAdapterBaseClass.InputChannel.TRIGGER1) < 0.8 && inputAdapter.GetValueLF(InputAdapterBaseClass.InputChannel.TRIGGER1) >= 0.8)
        {
            tool.StartStopAction(false);
        }
    }

    private async Task UpdateRay()
    {
        await tool.AsyncRayUpdate(new Ray(transform.position, transform.forward), default, default);
    }

    private async Task UpdateRayAndStartAction()
    {
        await
        tool.AsyncRayUpdate(new Ray(transform.position, transform.forward), default, default);
        // Runs only after the awaited ray update, so the action sees the new hit.
        tool.StartStopAction(true, null);
    }
}
