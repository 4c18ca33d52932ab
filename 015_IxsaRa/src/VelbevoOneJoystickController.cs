/*
 * Turns a grabbed lever into a normalized driving velocity. While grabbed, each Update measures
 * the signed angle from the lever's rest direction to the handle's direction around this pivot and
 * clamps it. The angle is mapped to [-1, 1] and sent to the controller. The controller's change
 * event turns this transform to the matching angle and puts the handle back in its local pose. On
 * release, the current angle is checked for snapping to neutral.
 */
using UnityEngine;

public class VelbevoOneJoystickController : MonoBehaviour
{
    [Header("Joystick Settings")]
    public GameObject myGrabbable;
    [Range(0, 40), SerializeField] public float maxJoystickAngle = 40f;
    [Range(-20, 0), SerializeField] public float minJoystickAngle = -20f;
    public VarioDriveController varioDriveController;


    private Vector3 myGrabbablePosLocal;
    private Quaternion myGrabbableRotLocal;

    private GameObject initialGrabbableDummy;
    private Vector3 initalUpVec;


    private bool joystickManipulationFlag = false;

    void Start()
    {
        // The dummy stores the handle's rest position. It hangs under this object's parent so it
        // does not turn with the lever.
        initialGrabbableDummy = new GameObject();
        initialGrabbableDummy.transform.position = myGrabbable.transform.position;
        // Assigning parent keeps the world position set just before.
        initialGrabbableDummy.transform.parent = transform.parent;
        initialGrabbableDummy.transform.name = "initialGrabbableDummy";

        myGrabbablePosLocal = myGrabbable.transform.localPosition;
        myGrabbableRotLocal = myGrabbable.transform.localRotation;

        initalUpVec = initialGrabbableDummy.transform.position - gameObject.transform.position;

        varioDriveController.normalizedDrivingVelocityChangedEvent.AddListener(OnNormalizedDrivingVelocityChangedEvent);
    }

    void Update()
    {
        if(joystickManipulationFlag)
        {
            AdjustDrivingVelocity();
        }
    }

    private float CalcLeverAngle()
    {
        // Recomputed on each call so the rest direction follows any movement of the parent.
        initalUpVec = initialGrabbableDummy.transform.position - gameObject.transform.position;
        Vector3 curUpVec = myGrabbable.transform.position - gameObject.transform.position;

        // Draw the objects up direction.
        Debug.DrawRay(gameObject.transform.position, initalUpVec, Color.red, Time.deltaTime);
        Debug.DrawRay(gameObject.transform.position, curUpVec, Color.blue, Time.deltaTime);

        float angle = Vector3.Angle(initalUpVec, curUpVec);

        Vector3 cross = Vector3.Cross(initalUpVec, curUpVec);
        // The cross product expressed in this object's local frame gives the sign: a negative
        // local z makes the angle negative.
        if (transform.InverseTransformVector(cross).z < 0)
        {
            angle = -angle;
        }

        angle = Mathf.Clamp(angle, minJoystickAngle, maxJoystickAngle);

        return angle;
    }

    private void AdjustDrivingVelocity()
    {
        float curAngle = CalcLeverAngle();
        float normalizedDrivingVelocity = 0f;

        if (curAngle > 0f)
        {
            // Example with the default limits: +20° gives 20/40 = 0.5.
            normalizedDrivingVelocity = curAngle / maxJoystickAngle;
        }
        else if (curAngle < 0f)
        {
            // minJoystickAngle is negative, so -10° gives 10/-20 = -0.5, and negative angles map
            // into [-1, 0).
            normalizedDrivingVelocity = Mathf.Abs(curAngle) / minJoystickAngle;
        }

        varioDriveController.SetNormalizedDrivingVelocity(normalizedDrivingVelocity, false);
    }

    public void OnNormalizedDrivingVelocityChangedEvent(float value)
    {
        float angle = 0f;
        {
            if (value > 0f)
            {
                angle = value * maxJoystickAngle;
            }
            else if (value < 0f)
            {
                // Inverse of the lever mapping: -0.5 becomes 0.5 × -20 = -10°.
                angle = Mathf.Abs(value) * minJoystickAngle;
            }
        }

        // The lever turns about its local Z axis, and the handle's stored local pose is restored
        // so it sits on the lever again.
        transform.localRotation = Quaternion.Euler(0f, 0f, angle);
        myGrabbable.transform.localPosition = myGrabbablePosLocal;
        myGrabbable.transform.localRotation = myGrabbableRotLocal;
    }

    /// <summary>
    /// Uses the same angle-to-value mapping as AdjustDrivingVelocity, but hands the result to the
    /// controller's neutral snapping test.
    /// </summary>
    private void TestForNeutralDrivingModeSnapping()
    {
        float curAngle = CalcLeverAngle();
        float normalizedDrivingVelocity = 0f;

        if (curAngle > 0f)
        {
            normalizedDrivingVelocity = curAngle / maxJoystickAngle;
        }
        else if (curAngle < 0f)
        {
            normalizedDrivingVelocity = Mathf.Abs(curAngle) / minJoystickAngle;
        }

        varioDriveController.TestForNeutralDrivingModeSnapping(normalizedDrivingVelocity);
    }

    public void StartGrabInteraction()
    {
        joystickManipulationFlag = true;
    }

    public void StopGrabInteraction()
    {
        joystickManipulationFlag = false;

        // The snapping test runs only after manipulation has stopped, using the lever's final
        // angle.
        TestForNeutralDrivingModeSnapping();
    }
}
