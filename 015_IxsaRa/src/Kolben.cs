/*
 * Sets up a piston that swings around an anchor toward a fixed point. Start leaves a look-at
 * marker at the piston's starting position under its original parent and adds a capsule with
 * StrokeVisualization. If an anchor is set, Start also inserts a RotationCenter under the anchor
 * as the piston's new parent. Align then turns that center toward the marker.
 */
using UnityEngine;

public class Kolben : MonoBehaviour
{
    [SerializeField]
    private bool flip;
    [SerializeField]
    private GameObject anker;
    private GameObject lookAt;
    private GameObject rotationCenter;
    [SerializeField]
    private bool invertStroke;

    public bool debug;

    // Start is called before the first frame update
    void Start()
    {
        lookAt = new GameObject();
        lookAt.transform.position = transform.position;
        lookAt.transform.parent = transform.parent;
        lookAt.transform.name = "KolbenLookAtTarget";

        // Must come after the marker is created, because the capsule is placed at the marker.
        initStrokeVisualization();

        if (anker != null)
        {
            rotationCenter = new GameObject();
            rotationCenter.name = "RotationCenter";
            rotationCenter.transform.position = anker.transform.position;
            rotationCenter.transform.localEulerAngles = new Vector3(rotationCenter.transform.localEulerAngles.x, rotationCenter.transform.localEulerAngles.y - 90f, rotationCenter.transform.localEulerAngles.z);
            rotationCenter.transform.parent = anker.transform;
            // The world forward direction is used here as a local offset, scaled to 0.02.
            rotationCenter.transform.localPosition = rotationCenter.transform.forward * 0.02f;
            transform.parent = rotationCenter.transform;
        }

        // Keeps only the local z offset, negated when flip is set, and zeroes x and y.
        transform.localPosition = new Vector3(0, 0, flip ? -transform.localPosition.z : transform.localPosition.z);
        transform.localEulerAngles = new Vector3(0, -90, 0);
    }

    // Update is called once per frame
    void Update()
    {
        
    }

    public void Align()
    {
        // Without an anchor rotationCenter is null, so both are checked.
        if (lookAt == null || rotationCenter == null) { return; }

        rotationCenter.transform.LookAt(lookAt.transform.position, rotationCenter.transform.up);        
    }

    void initStrokeVisualization()
    {
        GameObject capsule = GameObject.CreatePrimitive(PrimitiveType.Capsule);
        capsule.transform.position = lookAt.transform.position;
        capsule.transform.parent = transform.parent;
        capsule.transform.localEulerAngles = new Vector3( 0, 0, 0);
        capsule.transform.localScale = new Vector3(0.025f, 0.021f, 0.025f);
        capsule.transform.localPosition = new Vector3(capsule.transform.localPosition.x, 0.03f, capsule.transform.localPosition.z);

        // Destroy takes effect at the end of the frame and removes the capsule's collider.
        Destroy(capsule.GetComponent<CapsuleCollider>());
        capsule.AddComponent<StrokeVisualization>();
        capsule.GetComponent<StrokeVisualization>().SetPiston(gameObject);   
        capsule.GetComponent<StrokeVisualization>().SetInvertStroke(invertStroke);   
    }
}
