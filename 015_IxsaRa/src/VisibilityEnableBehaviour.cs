/*
 * Joins a visibility group while enabled and shows or hides an assigned GameObject when the group
 * is toggled; without one, toggling does nothing.
 */
using UnityEngine;


public class VisibilityEnableBehaviour : MonoBehaviour, IVisibility
{
    public string visibilityGroupName = "default";
    public GameObject visualization;

    private void OnEnable()
    {
        // Re-enabling registers the object again, which reapplies the group's stored state.
        VisibilityManager.instance.RegisterObject(visibilityGroupName, this);
    }

    private void OnDisable()
    {
        VisibilityManager.instance.UnregisterObject(visibilityGroupName, this);
    }

    public void ShowVisualization(bool showVisualization)
    {
        if (visualization == null)
        {
            return;
        }

        visualization.SetActive(showVisualization);
    }
}
