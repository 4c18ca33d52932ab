/*
 * Draws an arm target's path as a LineRenderer polyline that keeps only every fourth sample.
 * SetAllPositions supplies the samples. With showFullPath on, the whole reduced path is drawn once
 * and index events are ignored. Otherwise the component follows ArmTargetAnimator's
 * indexChangedEvent and draws the path up to the current index, either by rebuilding the line or
 * by appending points.
 */
using System;
using UnityEngine;


public class ArmPathVisualizer : MonoBehaviour
{
    [SerializeField]
    private ArmTargetAnimator targetAnimator;
    private Vector3[] allPositions = null;

    [SerializeField]
    private LineRenderer lineRenderer;

    /// <summary>
    /// Sampling stride. Index 10 gives 10/4+1 = 3 points, taken from samples 0, 4 and 8.
    /// </summary>
    private int reduction = 4;

    [SerializeField]
    private bool showFullPath = false;

    void Start()
    {
        if (targetAnimator == null)
        {
            targetAnimator = GetComponent<ArmTargetAnimator>();
        }
        // The animator must be assigned or present on this object, because the subscription
        // happens unconditionally.
        targetAnimator.indexChangedEvent.AddListener(OnAnimationIndexChanged);

        if (lineRenderer == null)
        {
            lineRenderer = GetComponent<LineRenderer>();
        }

        lineRenderer.widthMultiplier = 0.001f;
    }

    private void OnAnimationIndexChanged(int i)
    {
        if (showFullPath)
        {
            return;
        }

        // Events that arrive before positions are set, or that point past the last sample, are
        // dropped.
        if (allPositions == null || allPositions.Length - 1 < i)
        {
            return;
        }
        


        int index = i / reduction;

        int positionCount = lineRenderer.positionCount;

        // Below the current point count the line is rebuilt from scratch. Otherwise reduced points
        // are appended, starting at the last drawn reduced index (0 for an empty line) and running
        // through index.
        if (i < positionCount)
        {
            UpdateRendererPositions(allPositions, index);
        }
        else
        {
            // draw last segments up to current index 
            for (int j = Mathf.Max(0, positionCount - 1); j <= index; j++)
            {
                AddRendererPosition(allPositions[j * reduction]);
            }
        }
    }

    public void SetAllPositions(Vector3[] pos)
    {
        allPositions = pos;
        if (showFullPath)
        {
            // Draws the reduced path up to the final sample.
            UpdateRendererPositions(allPositions, allPositions.Length - 1);
        }
    }
    
    private void UpdateRendererPositions(Vector3[] pos, int index)
    {
        if (index >= pos.Length)
        {
            return;
        }

        // Point count is index/reduction+1, so pos[i*reduction] stays within index and within the
        // array.
        Vector3[] reducedPos = new Vector3[index / reduction + 1];
        for (int i = 0; i < reducedPos.Length; i++)
        {
            reducedPos[i] = pos[i * reduction];
        }

        lineRenderer.positionCount = reducedPos.Length;
        lineRenderer.SetPositions(reducedPos);
    }

    private void AddRendererPosition(Vector3 pos)
    {
        // Appending copies every existing point into an array one longer, so each added point
        // costs time linear in the line length.
        Vector3[] existingPositions = new Vector3[lineRenderer.positionCount];
        lineRenderer.GetPositions(existingPositions);

        Array.Resize(ref existingPositions, existingPositions.Length + 1);
        existingPositions[existingPositions.Length - 1] = pos;

        lineRenderer.positionCount = existingPositions.Length;
        lineRenderer.SetPositions(existingPositions);
    }
}
