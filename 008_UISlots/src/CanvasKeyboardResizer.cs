using UnityEngine;
using UnityEngine.Events;
using IxsaRa.UI;

// Detects when an InputField is selected and resizes the canvas so that no part of it is hidden behind the native TouchScreenKeyboard.
// This only works on Quest(+) for now.
[RequireComponent(typeof(RectTransform))]
public class CanvasKeyboardResizer : MonoBehaviour
{
    // Original size of the canvas
    RectTransform canvasRect;
    /// <summary>
    /// Captured once in Awake, so later layout changes to the canvas are undone by the next
    /// deselect.
    /// </summary>
    Vector2 originalSize;

    private void Awake()
    {
        canvasRect = GetComponent<RectTransform>();
        // Read before any selection event can shrink it, so the restore target is the unshrunk
        // size.
        originalSize = canvasRect.sizeDelta;

        // Subscribe to events from InputFieldActivityHandler
        InputFieldActivityHandler.inputFieldSelectedEvent.AddListener(OnInputFieldSelected);
        InputFieldActivityHandler.inputFieldDeselectedEvent.AddListener(OnInputFieldDeselected);
    }

    /// <summary>
    /// The events are static, so a destroyed resizer would otherwise stay subscribed and be called
    /// on a dead RectTransform.
    /// </summary>
    private void OnDestroy()
    {
        // Unsubscribe from events when destroyed
        InputFieldActivityHandler.inputFieldSelectedEvent.RemoveListener(OnInputFieldSelected);
        InputFieldActivityHandler.inputFieldDeselectedEvent.RemoveListener(OnInputFieldDeselected);
    }

    // Called when an InputField is selected
    private void OnInputFieldSelected(GameObject inputField)
    {
        // Fixed pixel height removed from the canvas; a 1000-tall canvas becomes 650 while a field
        // is selected.
        float keyboardAreaHeight = 350f;

        // Resize the canvas to ensure the keyboard does not cover any part of it
        canvasRect.sizeDelta = new Vector2(originalSize.x, originalSize.y - keyboardAreaHeight);
    }

    // Called when an InputField is deselected
    private void OnInputFieldDeselected(GameObject inputField)
    {
        // Restore the original size when the keyboard is closed
        canvasRect.sizeDelta = originalSize;
    }
}
