/*
 * Turns two hydraulic cylinder halves around the local Z axis so they stay lined up as the
 * mechanism moves. Awake looks among the children for the two parts when they are not assigned,
 * then records the starting angle of the line between them. RotateHydroCylinder has no caller in
 * this class; each time it runs, it measures that angle again and rotates both halves by the
 * change. The part called M also has its parents' Z rotations subtracted, so both halves end up
 * with the same net turn.
 */
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;

public class HydroCylinderControl : MonoBehaviour
{
    [SerializeField]
    private GameObject cylinderF;
    [SerializeField]
    private GameObject cylinderM;
    private string nameF = "Hydro-F";
    private string nameM = "Hydro-M";

    private float startRotation;


    void Awake()
    {
        FindCylinderElements();
        SetStartRotation();
    }

    // Update is called once per frame
    void Update()
    {

    }

    void FindCylinderElements()
    {
        string objName = transform.name;

        Transform[] children = GetComponentsInChildren<Transform>();
        foreach(Transform child in children)
        {
            // check if object has right prefix
            if (child.name.StartsWith(objName))
            {
                // The else-if means one child can fill only one slot; the first matching name wins
                // each slot.
                if(cylinderF == null && child.name.Contains(nameF))
                {
                    cylinderF = child.gameObject;
                }
                else if(cylinderM == null && child.name.Contains(nameM))
                {
                    cylinderM = child.gameObject;
                }

                if(cylinderF != null && cylinderM != null)
                {
                    return;
                }
            }
        }
        return;
    }

    void SetStartRotation()
    {
        // check if cylinder is assigned
        if(cylinderF == null || cylinderM == null)
        {
            return;
        }

        // The Vector3 becomes a Vector4 with w = 0, so translation is dropped; only the difference
        // of the two results is used, so the angle is unaffected.
        Vector3 localPosCylinderF = transform.worldToLocalMatrix * cylinderF.transform.position;
        Vector3 localPosCylinderM = transform.worldToLocalMatrix * cylinderM.transform.position;

        Vector2 localPosF = new Vector2(localPosCylinderF.x, localPosCylinderF.y);
        Vector2 localPosM = new Vector2(localPosCylinderM.x, localPosCylinderM.y);

        // Angle from the F-to-M vector to the X axis: a difference of (0, 1) gives -90 degrees.
        startRotation = Vector2.SignedAngle(localPosM - localPosF, new Vector2(1, 0));
    }

    public void RotateHydroCylinder()
    {
        // check if cylinder is assigned
        if (cylinderF == null || cylinderM == null)
        {
            return;
        }

        Vector3 localPosCylinderF = transform.worldToLocalMatrix * cylinderF.transform.position;
        Vector3 localPosCylinderM = transform.worldToLocalMatrix * cylinderM.transform.position;

        Vector2 localPosF = new Vector2(localPosCylinderF.x, localPosCylinderF.y);
        Vector2 localPosM = new Vector2(localPosCylinderM.x, localPosCylinderM.y);

        float HydroCylinderRotation = Vector2.SignedAngle(localPosM - localPosF, new Vector2(1, 0));
        // When the parts are still in their starting layout, the two angles are equal and the
        // rotation is zero.
        cylinderF.transform.localEulerAngles = new Vector3(0, 0, startRotation - HydroCylinderRotation);

        // The result includes cylinderM itself at index 0, which is why the loop starts at 1.
        Transform[] parents = cylinderM.GetComponentsInParent<Transform>();
        float parentRotation = 0;
        for(int i = 1; i < parents.Length; i++)
        {
            if(parents[i].name == transform.name)
            {
                break;
            }
            // Sums the Z rotations of the parents between cylinderM and this object. One parent
            // turned by 10 degrees makes M's local angle 10 less than F's, so both get the same
            // net turn.
            parentRotation += parents[i].transform.localEulerAngles.z;
        }

        cylinderM.transform.localEulerAngles = new Vector3(0, 0, startRotation - HydroCylinderRotation - parentRotation);
    }
}
