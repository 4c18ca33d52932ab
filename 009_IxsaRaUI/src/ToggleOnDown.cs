/*
 * Flips the toggle on pointer down instead of on click, at most once per half second, so two
 * presses inside that window count once.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace IxsaRa.UI
{
public class ToggleOnDown : Toggle, IPointerDownHandler {
    protected void InternalToggle()
    {
        if (IsActive() && IsInteractable())
            isOn = !isOn;
    }

    private float lastToggleTime = -1f;

    public override void OnPointerDown(PointerEventData eventData) {
        if (!IsActive() || !IsInteractable())
            return;

        //Handle button downs to fix raycasting blocking issues with mouse clicking-pad for xbox
        if (Time.time - lastToggleTime > 0.5f) {
            InternalToggle();
            lastToggleTime = Time.time;
        }
    }
    /// <summary>
    /// Left empty so the base click handler cannot flip the value a second time.
    /// </summary>
    public override void OnPointerClick(PointerEventData eventData){}
}
}
