/*
 * Hooks each listed input field so that selecting it opens the world-space keyboard on that field.
 * Clicking the start session button hides the keyboard.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class LobbyMenu_WorldspaceKeyboardControl : WorldspaceKeyboardControl
{
    [SerializeField]
    private Button startSessionButton;
    [SerializeField]
    List<TMP_InputField> inputFields = new List<TMP_InputField>();
    protected override void Awake()
    {
        base.Awake();
        foreach (TMP_InputField inputField in inputFields)
        {
            inputField.onSelect.AddListener(
                (a) =>
                {
                    // Each lambda captures its own loop variable, so every field passes itself.
                    OnInputFieldSelect(inputField);
                }
            );
        }
        startSessionButton.onClick.AddListener(() =>
        {
            WorldSpaceKeyboardManager.instance.GetWorldSpaceKeyboard().Enable(false);
        });

    }

}
