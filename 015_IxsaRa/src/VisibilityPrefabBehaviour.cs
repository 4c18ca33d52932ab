/*
 * Joins a visibility group while enabled. Showing the group creates one child instance of a
 * prefab, and hiding it destroys that instance.
 */
using UnityEngine;


public class VisibilityPrefabBehaviour : MonoBehaviour, IVisibility
{
    public string visibilityGroupName = "default";
    public GameObject VisualizationPrefab;
    private GameObject visualization;

    private void OnEnable()
    {
        VisibilityManager.instance.RegisterObject(visibilityGroupName, this);
    }

    private void OnDisable()
    {
        VisibilityManager.instance.UnregisterObject(visibilityGroupName, this);
    }

    public void ShowVisualization(bool showVisualization)
    {
        if (showVisualization && VisualizationPrefab != null)
        {
            // An existing instance is kept, so repeated show calls create only one.
            if (visualization != null)
            {
                return;
            }

            visualization = Instantiate(VisualizationPrefab, gameObject.transform);
        }
        else
        {
            // Reached both on hide and on show with no prefab set; either way, any current
            // instance is destroyed.
            if (visualization != null)
            {
                Destroy(visualization);
            }
        }
    }
}
