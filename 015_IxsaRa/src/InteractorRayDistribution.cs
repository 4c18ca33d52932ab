using UnityEngine;

using IxsaRa.Core;
using IxsaRa.Interactables;

/// <summary>
/// If no other wants to use this visualization this class will employ it. Typical example: Hover a pam panel to get reticle functionality.
/// </summary>
public class InteractorRayDistribution : MonoBehaviour
{
    /// <summary>
    /// Subscription happens only when both a line renderer and a visualization are found; otherwise
    /// the component does nothing.
    /// </summary>
    public float lineWidth = 0.005f;   
    public RayPointerVisualization rayPointerVisualization;
    public LineRenderer lineRenderer;

    private bool distributeRay = false;
    private Color rayColor;

    private void Start()
    {
        if (!lineRenderer)
        {
            lineRenderer = GetComponent<LineRenderer>();
        }
        if (!rayPointerVisualization)
        {
            rayPointerVisualization = GetComponent<RayPointerVisualization>();
        }
        if (lineRenderer && rayPointerVisualization)
        {                
            // Aggregators created later are caught by this listener, and the ones that already
            // exist are registered below, so the order in which they are created does not matter.
            InteractorEventAggregator.instanceAdded.AddListener(RegisterNewXRITInteractorEventAggregator);
            if (InteractorEventAggregator.instances.Count > 0)
            {
                foreach (InteractorEventAggregator interactorEventAggregator in InteractorEventAggregator.instances)
                {
                    RegisterNewXRITInteractorEventAggregator(interactorEventAggregator);
                }
            }
            // The visualization starts hidden and without an intersection sphere until an
            // interaction starts.
            rayPointerVisualization.SetIntersectionSphereSize(0);                
            rayPointerVisualization.Enable(false);
        }
    }
    /// <summary>
    /// Subscribes to any InteractorEventAggregator to provide visual feedback when the parent Object of this component is interacted with.
    /// </summary>
    /// <param name="interactorEventAggregator"></param>
    private void RegisterNewXRITInteractorEventAggregator(InteractorEventAggregator interactorEventAggregator)
    {
        // On the first interaction the line renderer is shrunk to zero width, and its color and
        // vertex counts are copied to the visualization, which then draws the ray instead.
        interactorEventAggregator.firstInteractionStarted.AddListener(() =>
        {
            distributeRay = true;
            rayPointerVisualization.Enable(true);
            rayPointerVisualization.SetRayWidth(lineWidth);
            rayPointerVisualization.EnableIntersectionSphereCollider(false);
            //hide original ray
            lineRenderer.startWidth = 0f;
            lineRenderer.endWidth = 0f;
            //apply rayPointerVisualization design
            rayPointerVisualization.SetRayColor(lineRenderer.startColor);
            rayPointerVisualization.SetRayCornerVertices(lineRenderer.numCornerVertices);
            rayPointerVisualization.SetRayCapVertices(lineRenderer.numCapVertices);
            rayColor = lineRenderer.startColor;
        });
        // After the last interaction the line renderer gets lineWidth back, not the width it had
        // before.
        interactorEventAggregator.lastInteractionEnded.AddListener(() =>
        {
            distributeRay = false;
            rayPointerVisualization.Enable(false);
            //show original ray again
            lineRenderer.startWidth = lineWidth;
            lineRenderer.endWidth = lineWidth;
        });
    }

    private void Update()
    {
        if (distributeRay)
        {
            // The color is copied again only when the line renderer's start color changes.
            if(rayColor != lineRenderer.startColor)
            {
                rayColor = lineRenderer.startColor;
                rayPointerVisualization.SetRayColor(rayColor);
            }
            // The ray runs from the first to the last line position, so positionCount must be at
            // least 1.
            rayPointerVisualization.UpdateRay(lineRenderer.GetPosition(0), lineRenderer.GetPosition(lineRenderer.positionCount - 1));
        }
    }
    /// <summary>
    /// Disable the visualisation when not used.
    /// </summary>
    private void OnDisable()
    {
        distributeRay = false;
        rayPointerVisualization.Enable(false);
    }
}
