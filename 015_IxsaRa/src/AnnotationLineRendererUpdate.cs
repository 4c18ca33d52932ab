using UnityEngine;

/// <summary>
/// Draws the line of a label annotation from its ray starting point (the annotated spot) to the label
/// itself; updated every frame and on demand while the label is being placed.
/// </summary>
public class AnnotationLineRendererUpdate : MonoBehaviour
{
    public GameObject rayStartingPoint;
    public LineRenderer lineRenderer;

    private void Awake()
    {
        if (lineRenderer == null)
        {
            lineRenderer = GetComponent<LineRenderer>();
        }
    }

    private void LateUpdate()
    {
        UpdateLineRenderer();
    }

    public void UpdateLineRenderer()
    {
        if (lineRenderer == null || rayStartingPoint == null)
        {
            return;
        }
        lineRenderer.positionCount = 2;
        lineRenderer.SetPosition(0, rayStartingPoint.transform.position);
        lineRenderer.SetPosition(1, transform.position);
    }
}
