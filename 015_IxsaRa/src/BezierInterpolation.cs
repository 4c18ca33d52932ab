/*
 * Places a row of spheres along a cubic Bezier curve between two transforms and keeps them on the
 * curve each frame. Start creates a parent and a material if none is set, then builds the spheres
 * once both end points exist. Update moves the spheres to fresh curve positions, so moving either
 * end point or its rotation reshapes the curve. The sphere array, the sphere count and the curve
 * settings are shared by the build and update passes.
 */
using UnityEngine;

public class BezierInterpolation : MonoBehaviour
{
    public Transform startPoint;
    public Transform endPoint;

    public Vector3 tangentStart;
    public Vector3 tangentEnd;

    public float curveTension = 0.5f;

    public float sphereScale = 0.25f;
    public GameObject sphereParent;
    public int sphereNumbers = 10;

    private GameObject[] sphere;

    public Material bezierTubeMat;

    void Start()
    {
        // The array is sized once from sphereNumbers, and both loops later index it with that same
        // count.
        sphere = new GameObject[sphereNumbers];
        if (sphereParent == null)
        {
            // The generated parent is placed beside this object, under the same parent.
            sphereParent = new GameObject("BezierCurve" + transform.name);
            sphereParent.transform.parent = transform.parent;
        }

        if(bezierTubeMat == null)
        {
            // Fallback material when none is assigned in the inspector, tinted black.
            bezierTubeMat = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            bezierTubeMat.color = Color.black;
        }

        if (startPoint != null && endPoint != null)
        {
            CreateVisualizationElements();
        }
    }

    void Update()
    {
        if (startPoint != null && endPoint != null)
        {
            // Unity reports a destroyed object as null, so losing the first sphere triggers a
            // rebuild.
            if (sphere.Length > 0 && sphere[0] == null)
            {
                CreateVisualizationElements();
            }
            AlignElementsAlongCurve();
        }
    }

    void CreateVisualizationElements()
    {
        for (int i = 0; i < sphereNumbers; i++)
        {
            // Spreads the spheres evenly from the start point to the end point: with 10 spheres, i
            // = 0 gives t = 0 and i = 9 gives t = 1.
            float t = i / (sphereNumbers - 1.0f);

            sphere[i] = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            sphere[i].transform.localScale = new Vector3(sphereScale, sphereScale, sphereScale);
            // Multiplying the matrix by a Vector3 widens it with w = 0, so the tangent is rotated
            // and scaled into world space but not moved.
            sphere[i].transform.position = CubicBezierInterpolation(t, startPoint.position, startPoint.localToWorldMatrix * tangentStart, endPoint.position, endPoint.localToWorldMatrix * tangentEnd, curveTension);
            sphere[i].transform.SetParent(sphereParent.transform);
            sphere[i].GetComponent<MeshRenderer>().material = bezierTubeMat;
        }
    }

    void AlignElementsAlongCurve()
    {
        for (int i = 0; i < sphereNumbers; i++)
        {
            float t = i / (sphereNumbers - 1.0f);
            sphere[i].transform.position = CubicBezierInterpolation(t, startPoint.position, startPoint.localToWorldMatrix * tangentStart, endPoint.position, endPoint.localToWorldMatrix * tangentEnd, curveTension);
        }
    }

    Vector3 CubicBezierInterpolation(float t, Vector3 p1, Vector3 direction1, Vector3 p2, Vector3 direction2, float tension)
    {
        // The handle length grows with the span between the end points: tension 0.5 and a distance
        // of 4 put each control point 2 units out along its normalized tangent.
        tension *= Vector3.Distance(p1, p2);
        return CubicBezierCurve(t, p1, p1 + direction1.normalized * tension, p2 + direction2.normalized * tension, p2);
    }

    Vector3 CubicBezierCurve(float t, Vector3 p1, Vector3 p2, Vector3 p3, Vector3 p4)
    {
        // Bernstein form of the cubic curve: at t = 0.5 the four points are weighted 0.125, 0.375,
        // 0.375 and 0.125.
        return (1 - t) * (1 - t) * (1 - t) * p1 + 3 * t * (1 - t) * (1 - t) * p2 + 3 * t * t * (1 - t) * p3 + t * t * t * p4;
    }
}
