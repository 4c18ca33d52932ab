/*
 * Creates two primitive cylinders under `cylinder` and stretches them each frame to span from a
 * reference transform to each of two pistons. The pistons are taken from the Kippeinheit on the
 * same object. Creation happens once, guarded by initialized, and does nothing until both pistons
 * are known. GetVisuCylinder runs the same creation step, so callers can ask for the cylinders at
 * any time.
 */
using UnityEngine;

public class KippeinheitVisualization : MonoBehaviour
{
    [SerializeField]
    private float radius = 0.068f;

    [SerializeField]
    private GameObject cylinder;

    private GameObject pistonL, pistonR, visualizationCylinderL, visualizationCylinderR;

    private Transform visuDummtPos;

    private bool initialized;

    // Start is called before the first frame update
    void Start()
    {
        // GetComponentsInChildren returns the object itself at index 0, so [1] is the first
        // descendant found; `cylinder` must have at least one child.
        visuDummtPos = cylinder.GetComponentsInChildren<Transform>()[1];
        SetPistons();

        InitVisuCylinder();
    }

    // Update is called once per frame
    void Update()
    {
        UpdateVisuCylinder();
    }

    private void SetPistons()
    {
        Kippeinheit kipp = GetComponent<Kippeinheit>();
        pistonL = kipp.GetPiston(0);
        pistonR = kipp.GetPiston(1);
    }

    private void InitVisuCylinder()
    {
        if (initialized) return;

        // Without both pistons no cylinders are created. Update dereferences both pistons and both
        // cylinders every frame, so SetPistons must find them.
        if (pistonL == null || pistonR == null)
        {
            return;
        }

        visualizationCylinderL = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        visualizationCylinderL.transform.position = pistonL.GetComponentsInChildren<Transform>()[1].position;
        visualizationCylinderL.transform.name = "visualizationCylinderL";
        visualizationCylinderL.transform.parent = cylinder.transform;
        // Rotating -90 degrees about z turns the primitive's length axis (its y) onto the parent's
        // +x axis.
        visualizationCylinderL.transform.localEulerAngles = new Vector3(0, 0, -90);
        // The primitive is 1 unit wide, so radius here is the x and z scale, which sets the drawn
        // width.
        visualizationCylinderL.transform.localScale = new Vector3(radius, 1, radius);

        visualizationCylinderR = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        visualizationCylinderR.transform.position = pistonR.GetComponentsInChildren<Transform>()[1].position;
        visualizationCylinderR.transform.name = "visualizationCylinderR";
        visualizationCylinderR.transform.parent = cylinder.transform;
        visualizationCylinderR.transform.localEulerAngles = new Vector3(0, 0, -90);
        visualizationCylinderR.transform.localScale = new Vector3(radius, 1, radius);

        initialized = true;
    }

    private void UpdateVisuCylinder()
    {
        Vector3 posL = visuDummtPos.InverseTransformPoint(pistonL.GetComponentsInChildren<Transform>()[1].position);
        Vector3 posR = visuDummtPos.InverseTransformPoint(pistonR.GetComponentsInChildren<Transform>()[1].position);

        // The pistons lie along the reference frame's negative x, so height is -x; e.g. a piston
        // at x = -0.4 gives height 0.4.
        float heightL = -posL.x;
        float heightR = -posR.x;

        // The primitive is 2 units long, so y = height / 2 spans the full distance and 0.9 trims
        // it to 90%. For example, height 0.4 gives scale 0.18, a length of 0.36. Negative heights
        // are kept at zero length.
        visualizationCylinderL.transform.localScale = new Vector3(visualizationCylinderL.transform.localScale.x, Mathf.Max(0, heightL) / 2f * 0.9f, visualizationCylinderL.transform.localScale.z);
        visualizationCylinderR.transform.localScale = new Vector3(visualizationCylinderR.transform.localScale.x, Mathf.Max(0, heightR) / 2f * 0.9f, visualizationCylinderR.transform.localScale.z);

        // The center goes halfway along x, keeping the piston's y and z in the reference frame, so
        // the cylinder runs from the reference to the piston.
        visualizationCylinderL.transform.position = visuDummtPos.transform.TransformPoint(new Vector3(-heightL / 2f, posL.y, posL.z));
        visualizationCylinderR.transform.position = visuDummtPos.transform.TransformPoint(new Vector3(-heightR / 2f, posR.y, posR.z));
    }

    public GameObject GetVisuCylinder(int i)
    {
        InitVisuCylinder();

        // Index 0 is the left cylinder, index 1 the right; any other index returns null.
        if (i == 0)
        {
            return visualizationCylinderL;
        }
        else if (i == 1)
        {
            return visualizationCylinderR;
        }
        return null;
    }
}
