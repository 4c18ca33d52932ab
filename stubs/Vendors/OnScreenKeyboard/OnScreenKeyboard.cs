// Stand-in for OnScreenKeyboard (on-screen keyboard plug-in): holds the input field it types into; shows no keys.
using TMPro;
using UnityEngine;

public class OnScreenKeyboard : MonoBehaviour
{
    public TMP_InputField activeFocus { get; private set; }

    public void SetActiveFocus(TMP_InputField inputField)
    {
        activeFocus = inputField;
    }
}
