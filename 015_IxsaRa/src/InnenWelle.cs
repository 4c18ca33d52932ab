/*
 * Keeps a shaft between two moving parts. Anchors built from its first two child transforms are
 * parented to the hydro cylinder and to the axis. Each frame the shaft is set at their midpoint
 * and turned toward the left anchor.
 */
using UnityEngine;

public class InnenWelle : MonoBehaviour
{
    [SerializeField]
    private GameObject connectedAxis;
    [SerializeField]
    private GameObject connectedHydroCylinder;

    private GameObject leftAnker;
    private GameObject rightAnker;

    private GameObject rotationDummy;

    // Start is called before the first frame update
    void Start()
    {
        SetAnker();
    }

    // Update is called once per frame
    void Update()
    {
        Align();
    }

    void SetAnker()
    {
        Transform[] transforms = this.GetComponentsInChildren<Transform>();
        // Needs this object plus at least two descendants; transforms[1] and [2] are the first two
        // in hierarchy order.
        if (transforms.Length < 3) { return; }

        leftAnker = new GameObject();
        leftAnker.transform.parent = transform;
        leftAnker.transform.localPosition = new Vector3(transforms[1].transform.localPosition.x, 0, 0);
        leftAnker.transform.name = "InnenWelleAnkerLeft";
        // Reparenting keeps the world position, so the anchor stays where it is but from now on
        // follows the cylinder.
        leftAnker.transform.parent = connectedHydroCylinder.transform;

        rightAnker = new GameObject();
        rightAnker.transform.parent = transform;
        rightAnker.transform.localPosition = new Vector3(transforms[2].transform.localPosition.x, 0, 0);
        rightAnker.transform.name = "InnenWelleAnkerRight";
        rightAnker.transform.parent = connectedAxis.transform;

        rotationDummy = new GameObject();
        rotationDummy.transform.position = transform.position;
        rotationDummy.transform.name = "RotationDummy";
        rotationDummy.transform.parent = connectedHydroCylinder.transform;

        transform.parent = rotationDummy.transform;
    }

    public void Align()
    {
        // The midpoint of the anchors: left (2,0,0) and right (0,0,0) give (1,0,0).
        rotationDummy.transform.position = (leftAnker.transform.position - rightAnker.transform.position) * 0.5f + rightAnker.transform.position;

        rotationDummy.transform.LookAt(leftAnker.transform);

        transform.localEulerAngles = new Vector3(connectedHydroCylinder.transform.localEulerAngles.y, 90, 0);
    }
}
