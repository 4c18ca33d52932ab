using System.Collections.Generic;
using UnityEngine;
using TMPro;
using IxsaRa.Core;
using IxsaRa.ViewingSetupModule;

/// <summary>
/// Extends the worldspace keyboard so that selecting any of the listed task-name fields opens it,
/// but only for CAVE wand and desktop setups.
/// </summary>
public class TaskEditor_WorldspaceKetboardControl : WorldspaceKeyboardControl
{
    // list of taskname input fields
    [SerializeField]
    private List<TMP_InputField> inputFields = new List<TMP_InputField>();

    protected override void Awake()
    {
        // re-register events
        base.Awake();

        // register opening keyboard to tablet input fields
        if (UserManager.instance.GetLocalUser().GetDeviceType() == ViewingSetup.DeviceType.CAVE_STEREO_GLASSES_WAND ||
            UserManager.instance.GetLocalUser().GetDeviceType() == ViewingSetup.DeviceType.CAVE_WAND ||
            UserManager.instance.GetLocalUser().GetDeviceType() == ViewingSetup.DeviceType.DESKTOP)
        {
            foreach(var inputField in inputFields)
            {
                // A foreach variable is new on each pass, so each lambda opens the keyboard for
                // its own field. The selected text passed in is ignored.
                inputField.onSelect.AddListener((string x) =>
                {
                    OnInputFieldSelect(inputField);
                });
            }
        }
    }
}
