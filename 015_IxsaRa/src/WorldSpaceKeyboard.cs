/*
 * Hosts a child on-screen keyboard in world space: on enable it finds the keyboard and hooks a
 * close button, forwards input-field focus to it, and positions itself in front of another object.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using IxsaRa.Utility;

public class WorldSpaceKeyboard : MonoBehaviour
{
    private OnScreenKeyboard onScreenKeyboard;

    private void OnEnable()
    {
        // Runs only while no keyboard is found, so the close listener is not added again on later
        // enables.
        if (onScreenKeyboard == null)
        {
            onScreenKeyboard = GetComponentInChildren<OnScreenKeyboard>();
            Utility.FindRecursive(gameObject, "Button_close").GetComponent<Button>().onClick.AddListener(() => { Enable(false); });
        }
    }

    public void Enable(bool flag)
    {
        gameObject.SetActive(flag);
    }

    public void SetActiveFocus(TMP_InputField inputField)
    {
        if (onScreenKeyboard != null)
        {
            onScreenKeyboard.SetActiveFocus(inputField);
            inputField.Select();
        }
    }

    public void PlaceRelativeToObject(GameObject go, float relativeDistance = 0f)
    {
        float scale = 1;
        // Offset scales with the target's x scale: distance 2 at scale 0.5 gives 1 unit.
        transform.position = go.transform.position + (go.transform.forward * relativeDistance * go.transform.lossyScale.x);
        // Keeps only yaw, so the keyboard stays upright.
        transform.rotation = Quaternion.Euler(0, go.transform.rotation.eulerAngles.y, 0);
        transform.localScale = Vector3.one * scale * go.transform.lossyScale.x;
    }
}
