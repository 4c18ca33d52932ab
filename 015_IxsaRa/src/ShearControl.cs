using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;

/// <summary>
/// Two shear arms each pivot at their own position and keep a fixed distance to a target point.
/// Their common point is where the two circles intersect.
/// </summary>
public class ShearControl : MonoBehaviour
{
    [SerializeField]
    private GameObject shearA;
    [SerializeField]
    private GameObject shearB;
    private string nameA = "Schere1";
    private string nameB = "Schere2";

    [SerializeField]
    private GameObject intersetObject;  // The object the shears are looking at
    private string intersectObjectName = "Hydro-M";

    private float radiusA; // The radius of the 2 shears
    private float radiusB;

    private float startRotationA;   // Initial rotation of the shears depending on their position at the start
    private float startRotationB;


    void Awake()
    {
        // This order is required. The radii need both shears, and the start rotation needs the
        // radii to compute the intersection.
        FindShearElements();
        SetRadius();
        SetStartRotation();
    }

    // Update is called once per frame
    void Update()
    {
    }

    // Find the necessary game object if they are not assigned in the inspector
    void FindShearElements()
    {
        // Same lookup rule as the cylinder parts: the name must start with this object's name, and
        // inspector assignments win.
        string objName = transform.name;

        Transform[] children = GetComponentsInChildren<Transform>();
        foreach(Transform child in children)
        {
            // check if object has right prefix
            if (child.name.StartsWith(objName))
            {
                if(shearA == null && child.name.Contains(nameA))
                {
                    shearA = child.gameObject;
                }
                else if(shearB == null && child.name.Contains(nameB))
                {
                    shearB = child.gameObject;
                }

                if(shearA != null && shearB != null)
                {
                    return;
                }
            }
        }
        return;
    }

    /// <summary>
    /// Expects shearA and shearB to be set.
    /// </summary>
    void SetRadius()
    {
        Transform[] childrenShear = shearA.GetComponentsInChildren<Transform>();

        // Search the hydro in the children of the parent object
        Vector2 localTargetPos = new Vector2();
        if(intersetObject != null)
        {
            Vector3 localTargetInObjPosition = transform.worldToLocalMatrix * intersetObject.transform.position;
            localTargetPos = new Vector2(localTargetInObjPosition.x, localTargetInObjPosition.y);
        }
        else
        {
            // Only shearA's children are searched, and the first name containing
            // intersectObjectName wins. If none matches, the target stays at (0,0).
            foreach(Transform child in childrenShear)
            {
                if (child.name.Contains(intersectObjectName))
                {
                    Vector3 localTargetInObjPosition = transform.worldToLocalMatrix * child.position;
                    localTargetPos = new Vector2(localTargetInObjPosition.x, localTargetInObjPosition.y);
                    break;
                }
            }
        }

        // Calculate the positions relative to the parent object
        Vector3 localPosShearA = transform.worldToLocalMatrix * shearA.transform.position;
        Vector3 localPosShearB = transform.worldToLocalMatrix * shearB.transform.position;

        Vector2 localPosA = new Vector2(localPosShearA.x, localPosShearA.y);
        Vector2 localPosB = new Vector2(localPosShearB.x, localPosShearB.y);

        // Radii are measured once in the local XY plane at Awake and stay fixed afterwards.
        radiusA = Vector2.Distance(localTargetPos, localPosA);
        radiusB = Vector2.Distance(localTargetPos, localPosB);
    }

    // Function to calculate the intersection point of both circle
    // Even is some cases there are no intersection
    Vector2 GetIntersectionPoint()
    {
        // Calculate the positions relative to the parent object
        Vector3 localPosShearA = transform.worldToLocalMatrix * shearA.transform.position;
        Vector3 localPosShearB = transform.worldToLocalMatrix * shearB.transform.position;

        Vector2 localPosA = new Vector2(localPosShearA.x, localPosShearA.y);
        Vector2 localPosB = new Vector2(localPosShearB.x, localPosShearB.y);

        float distanceAB = Vector2.Distance(localPosA, localPosB);

        // Each early return gives (0,0). The three cases are circles too far apart, one circle
        // inside the other, or identical centres.
        if(distanceAB > radiusA + radiusB)
        {
            return new Vector2();
        }
        if(distanceAB < Mathf.Abs(radiusA - radiusB))
        {
            return new Vector2();
        }
        // Equal centres with equal radii pass both checks above. This check stops the division by
        // distanceAB below.
        if(distanceAB == 0)
        {
            return new Vector2();
        }

        // a is the distance from A to the chord midpoint along AB, and h is half the chord.
        // Example: A(0,0), B(4,0), both radii 3. Then a = 2, h ≈ 2.24, and the points are
        // (2,-2.24) and (2,2.24).
        float a = (Mathf.Pow(radiusA, 2) - Mathf.Pow(radiusB, 2) + Mathf.Pow(distanceAB, 2)) / (2 * distanceAB);
        float h = Mathf.Sqrt(Mathf.Pow(radiusA, 2) - Mathf.Pow(a, 2));

        float x2 = localPosA.x + a * (localPosB.x - localPosA.x) / distanceAB;
        float y2 = localPosA.y + a * (localPosB.y - localPosA.y) / distanceAB;
        Vector2 result1 = new Vector2(x2 + h * (localPosB.y - localPosA.y) / distanceAB, y2 - h * (localPosB.x - localPosA.x) / distanceAB);
        Vector2 result2 = new Vector2(x2 - h * (localPosB.y - localPosA.y) / distanceAB, y2 + h * (localPosB.x - localPosA.x) / distanceAB);

        Vector2 diff = localPosB - localPosA;
        float angle1 = Vector2.SignedAngle(diff, result1 - localPosA);
        float angle2 = Vector2.SignedAngle(diff, result2 - localPosA);

        // Picks the point with the smaller signed angle from A→B, which is the one on the
        // clockwise side. In the example that is (2,-2.24) at about -48°, so the arms always fold
        // to the same side.
        if(angle1 < angle2)
        {
            return result1;
        }
        else
        {
            return result2;
        }
    }

    void SetStartRotation()
    {
        // check if shears are assigned
        if (shearA == null || shearB == null)
        {
            return;
        }

        // Calculate the positions relative to the parent object
        Vector3 localPosShearA = transform.worldToLocalMatrix * shearA.transform.position;
        Vector3 localPosShearB = transform.worldToLocalMatrix * shearB.transform.position;

        Vector2 localPosA = new Vector2(localPosShearA.x, localPosShearA.y);
        Vector2 localPosB = new Vector2(localPosShearB.x, localPosShearB.y);

        // Get the intersection point
        Vector2 target = GetIntersectionPoint();

        // set both start rotation depending on the intersection point
        startRotationA = Vector2.SignedAngle(new Vector2(1, 0), target -localPosA);
        startRotationB = Vector2.SignedAngle(new Vector2(1, 0), target - localPosB);
    }


    public void RotateShears()
    {
        // check if shears are assigned
        if (shearA == null || shearB == null)
        {
            return;
        }

        // Calculate the positions relative to the parent object
        Vector3 localPosShearA = transform.worldToLocalMatrix * shearA.transform.position;
        Vector3 localPosShearB = transform.worldToLocalMatrix * shearB.transform.position;

        Vector2 localPosA = new Vector2(localPosShearA.x, localPosShearA.y);
        Vector2 localPosB = new Vector2(localPosShearB.x, localPosShearB.y);

        // Get the intersection point
        Vector2 target = GetIntersectionPoint();

        // Apply rotation based of intersection point and subtract the start rotation to get the initial position
        shearA.transform.localEulerAngles = new Vector3(0, 0,  Vector2.SignedAngle(new Vector2(1, 0), target - localPosA) - startRotationA);
             // shearB also subtracts its parent's local z rotation, so it stays correct under a
             // rotated parent. shearA gets no such correction.
             shearB.transform.localEulerAngles = new Vector3(0, 0,  Vector2.SignedAngle(new Vector2(1, 0), target - localPosB) - startRotationB - (shearB.transform.parent.transform.localEulerAngles.z));
    }
}
