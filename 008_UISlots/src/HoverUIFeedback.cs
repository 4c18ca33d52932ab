/*
 * Highlights a UI graphic and sets a layout element's width while an XR interactor hovers the
 * assigned interactable, then restores the captured values when the hover ends. Awake records the
 * original color, scale and preferred width before it subscribes, so the exit handler can put them
 * back. OnDestroy removes the same two listeners.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.XR.Interaction.Toolkit;
using UnityEngine.XR.Interaction.Toolkit.Interactables;
using UnityEngine.XR.Interaction.Toolkit.Interactors;

// UI Feedback for when a controller hovers over a specific XRBaseInteractable.
public class HoverUIFeedback : MonoBehaviour
{
    [Header("Assign in Inspector")]
    [SerializeField] private XRBaseInteractable interactable;

    [SerializeField] private UnityEngine.UI.Graphic targetImage;        // Changes color and scales target
    [SerializeField] private LayoutElement targetLayout;                // Changes size

    [SerializeField] private Color hoverColor = Color.yellow;           // Hover color for targetImage
    [SerializeField] private float hoverScale = 1.1f;                   // Hover scale for targetImage
    [SerializeField] private float hoverWidth = 100;                   // Hover width for targetLayout

    private Color originalColor;
    private Vector3 originalScale;
    private float originalWidth;

    void Awake()
    {
        // The originals are captured only once here, so any later change to these properties made
        // elsewhere is overwritten on the next hover exit.
        if (targetImage != null) { originalColor = targetImage.color; originalScale = targetImage.transform.localScale; }
        if (targetLayout != null) { originalWidth = targetLayout.preferredWidth; }

        if (interactable != null)
        {
            interactable.hoverEntered.AddListener(OnHoverEntered);
            interactable.hoverExited.AddListener(OnHoverExited);
        }
        else { Debug.LogWarning("HoverUIFeedback has no Interactable assigned."); }
    }

    void OnDestroy()
    {
        if (interactable != null) { interactable.hoverEntered.RemoveListener(OnHoverEntered); interactable.hoverExited.RemoveListener(OnHoverExited); }
    }

    private void OnHoverEntered(HoverEnterEventArgs args)
    {
        // The scale is taken from the Awake scale, not the current one, so repeated enters don't
        // compound: with scale 1 and hoverScale 1.1, every enter gives 1.1.
        if (targetImage != null) { targetImage.color = hoverColor; targetImage.transform.localScale = originalScale * hoverScale; }
        // The width is set outright to hoverWidth, not scaled from the original width.
        if (targetLayout != null) { targetLayout.preferredWidth = hoverWidth; }
    }

    private void OnHoverExited(HoverExitEventArgs args)
    {
        if (targetImage != null) { targetImage.color = originalColor; targetImage.transform.localScale = originalScale; }
        if (targetLayout != null) { targetLayout.preferredWidth = originalWidth; }
    }
}
