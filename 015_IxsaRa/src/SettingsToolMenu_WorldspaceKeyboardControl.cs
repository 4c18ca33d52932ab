/*
 * Extends the worldspace keyboard control for the settings tool menu. When the local user is on
 * one of the three ONYX device types, selecting any serialized input field calls
 * OnInputFieldSelect with that field. On every other device type, no listener is added.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using IxsaRa.Core;
using IxsaRa.ViewingSetupModule;

public class SettingsToolMenu_WorldspaceKeyboardControl : WorldspaceKeyboardControl
{
    [SerializeField] private List<TMP_InputField> inputFields = new List<TMP_InputField>();
    protected override void Awake()
    {
        // The base setup runs first, before any listeners are attached.
        base.Awake();
        if (UserManager.instance.GetLocalUser().GetDeviceType() == ViewingSetup.DeviceType.ONYX ||
            UserManager.instance.GetLocalUser().GetDeviceType() == ViewingSetup.DeviceType.ONYX_MIRROR ||
            UserManager.instance.GetLocalUser().GetDeviceType() == ViewingSetup.DeviceType.ONYX_EXTERNAL_INPUT)
        {
            foreach (var inputField in inputFields)
            {
                // Each listener captures its own loop field and ignores the selected text
                // argument.
                inputField.onSelect.AddListener(a => OnInputFieldSelect(inputField));
            }
        }
    }

}//end SettingsToolMenu_WorldspaceKeyboardControl
