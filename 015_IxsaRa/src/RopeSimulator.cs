/*
 * Draws a rope between two RopeHandle objects as a cubic Bézier curve through a LineRenderer,
 * bending it according to how each handle has recently moved. Awake creates four sphere markers
 * for the control points and the renderer. Each Update puts the end points on the handles and
 * pushes the inner points out by each handle's displacement from its recent average. It then
 * samples the curve and sends the samples to the renderer. The start/stop button only toggles the
 * assigned Rotator.
 */
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.UI;
using IxsaRa.UI;

public class RopeSimulator : MonoBehaviour
{
    /// <summary>
    /// Number of curve segments. GenerateBezierCurve returns numCurvePoints + 1 points, and the
    /// renderer is resized to that count every frame.
    /// </summary>
    public int numCurvePoints = 100;
    public RopeHandle ropeHandle1;
    public RopeHandle ropeHandle2;
    public Material ropeMaterial;
    public Material bezierMaterial;
    public UIButton UIButton_StartStop;
    public Rotator rotator;

    private List<GameObject> bezierPoints = new List<GameObject>();
    private LineRenderer lineRenderer = new LineRenderer();
    private float controlPointSize = 0.1f;


    void Awake()
    {
        // UIButton_StartStop must have a Button component, or Awake throws before any setup runs.
        UIButton_StartStop.GetComponent<Button>().onClick.AddListener(OnClickEventStartStopButton);

        InitBezierPoints();
        InitializeLineRenderer();
    }

    // Update is called once per frame
    void Update()
    {
        UpdateBezierPoints();
    }

    void InitBezierPoints()
    {
        for (int i = 0; i < 4; i++)
        {
            GameObject bezierPoint = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            bezierPoint.name = string.Format("Bezier{0}", i);
            bezierPoint.transform.SetParent(transform, false);
            bezierPoint.transform.localScale = new Vector3(controlPointSize, controlPointSize, controlPointSize);
            bezierPoint.GetComponent<MeshRenderer>().material = bezierMaterial;
            bezierPoints.Add(bezierPoint);
        }
    }

    void InitializeLineRenderer()
    {
        lineRenderer = this.gameObject.AddComponent<LineRenderer>();
        lineRenderer.alignment = LineAlignment.View;
        lineRenderer.positionCount = numCurvePoints;
        lineRenderer.widthMultiplier = 0.025f;
        lineRenderer.startColor = Color.blue;
        lineRenderer.endColor = Color.blue;
        lineRenderer.useWorldSpace = true;
        lineRenderer.material = ropeMaterial;
    }

    void UpdateBezierPoints()
    {
        GameObject b0 = bezierPoints[0];
        b0.transform.position = ropeHandle1.transform.position;

        // Marker index 1 holds the far end point and indices 2 and 3 hold the inner control
        // points, so list order differs from curve order.
        GameObject b3 = bezierPoints[1];
        b3.transform.position = ropeHandle2.transform.position;

        // The offset points from the handle's averaged recent position to where it is now. It is
        // zero when the handle has not moved within its timeRange.
        Vector3 n1 = ropeHandle1.transform.position - ropeHandle1.GetAveragePosition();
        Vector3 n2 = ropeHandle2.transform.position - ropeHandle2.GetAveragePosition();

        // The offset is rescaled to half the recent path length. A handle at rest gives no
        // offset.
        n1 = n1.magnitude > 0f ? n1 * (ropeHandle1.GetTotalLength() / n1.magnitude) * 0.5f : Vector3.zero;
        n2 = n2.magnitude > 0f ? n2 * (ropeHandle2.GetTotalLength() / n2.magnitude) * 0.5f : Vector3.zero;

        GameObject b1 = bezierPoints[2];
        // The inner points sit at a quarter and three quarters along the straight line. Each is
        // pushed by its own handle's offset plus a quarter of the other's; e.g. if only handle 1
        // moved, with offset (0,1,0), b1 rises by 1 and b2 by 0.25.
        b1.transform.position = Vector3.Lerp(b0.transform.position, b3.transform.position, 0.25f) + n1 + n2 * 0.25f;

        GameObject b2 = bezierPoints[3];
        b2.transform.position = Vector3.Lerp(b0.transform.position, b3.transform.position, 0.75f) + n2 + n1 * 0.25f;

        List<Vector3> curvePoints = GenerateBezierCurve(b0.transform.position, b1.transform.position, b2.transform.position, b3.transform.position, numCurvePoints);
        UpdateLineRenderer(curvePoints);
    }

    List<Vector3> GenerateBezierCurve(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, int numPoints)
    {
        List<Vector3> points = new List<Vector3>();
        for (int i = 0; i <= numPoints; i++)
        {
            float t = i / (float)numPoints;
            // In this Bernstein form t=0 gives p0 and t=1 gives p3, so the rope starts and ends
            // exactly on the handles.
            Vector3 point = Mathf.Pow(1f - t, 3) * p0 + 3f * Mathf.Pow(1f - t, 2) * t * p1 + 3f * (1f - t) * Mathf.Pow(t, 2) * p2 + Mathf.Pow(t, 3) * p3;
            points.Add(point);
        }
        return points;
    }

    void UpdateLineRenderer(List<Vector3> curvePoints)
    {
        if (lineRenderer == null)
        {
            return;
        }
        // The count is reset on every call because the sample list has one more entry than the
        // count set at initialisation.
        lineRenderer.positionCount = curvePoints.Count;
        lineRenderer.SetPositions(curvePoints.ToArray());
    }

    void OnClickEventStartStopButton()
    {
        if (rotator != null)
        {
            rotator.ToggleSetEnabledFlag();
        }
    }

}
