/*
 * A networked handle that turns its object about one of its own axes while a pointer drags around
 * it. ChangeManipulationState switches dragging on for this object and records the controller that
 * grabbed it. On the first active frame, Update stores a start point near the pivot. On later
 * frames the per-device Calculate methods measure the signed angle between the previous and
 * current pointer directions, write it to the rotationAngle network property and raise onTurn,
 * which rotates the transform. Deactivating clears the grab and hides the line.
 */
using UnityEngine;
using TelneMex;
using UnityEngine.Events;
using IxsaRa.Core;
using IxsaRa.ViewingSetupModule;
using IxsaRa.InputSystem;
using IxsaRa.UI;
using Futurus.RemoteInput;
using System.Linq;
using UnityEngine.XR;

public class RotationManipulator : NetworkObject, RotationTool
{

  #region Private fields

  /// <summary>
  /// Read once in Start from the local user; it picks the branch in Update, and while active no
  /// branch runs for device types other than HMD, HMDHand, Desktop and Mobile.
  /// </summary>
  ViewingSetup.DeviceType userType;
  private GrabbingTool grabbingTool;
  /// <summary>
  /// False until an active frame has stored a start point; while true, Update calls the Calculate
  /// methods instead.
  /// </summary>
  private bool grabbed = false;
  /// <summary>
  /// The pointer point from the previous frame, used as the reference for the next angle; reset to
  /// zero when inactive.
  /// </summary>
  private Vector3 lastPosition;
  /// <summary>
  /// Set by ChangeManipulationState; in the HMD paths, having a RayPointerToolInputBindingsHMDHand
  /// component selects finger tracking over the controller ray.
  /// </summary>
  private GameObject controller;
  private UserManager userManager;
  private bool activate = false;
  public enum Direction {UP,Forward,Right}
  /// <summary>
  /// Chosen axis; GetDirectionVector maps it to the transform's own axis, so the rotation axis
  /// turns with the object.
  /// </summary>
  public Direction planeDirection;
  /// <summary>
  /// When set, the start point uses a physics hit on this object; when null, or when the hit is on
  /// something else, the fallback along the ray direction is used.
  /// </summary>
  private GameObject intersectionPlane;
  private UnityEngine.InputSystem.InputAction mouseScreenSpacePosAction;

  #endregion
  #region Private Methods

  protected override void Awake()
  {
    base.Awake();
    // Looked up once here; only the Mobile Calculate path reads it, on every frame.
    mouseScreenSpacePosAction = ApplicationManager.instance.ixsaraIA.FindAction("MouseScreenSpacePos");
  }

  protected override void Start()
  {
    // Needs a GameObject named exactly "UserManager" carrying a UserManager, or Start throws
    // before the property below is created.
    userManager = GameObject.Find("UserManager").GetComponent<UserManager>();
    User localUser = userManager.GetLocalUser();
    userType = localUser.GetDeviceType();
    
    // The property must exist before any Calculate method calls Set; it is registered under this
    // key before base.Start runs.
    rotationAngle = new NetworkProperty<float>(ApplyRotationAngle);
    AddProperty("rotationAngle",rotationAngle);
    // Index 0 of every SetPositions call is the pivot, so the line is thin at the pivot and wider
    // at the pointer.
    lineRenderer.startWidth = 0.01f;
    lineRenderer.endWidth = 0.03f;
    onTurn.AddListener(TurnGameObject);

    base.Start();
  }

  private void TurnGameObject(float angle)
  {
    // The axis is already a world-space vector (transform.up etc.), which matches Space.World.
    transform.Rotate(GetDirectionVector(planeDirection),angle,Space.World);
  }


  private void Update()
  {
    if (activate)
    {
      if(userType == ViewingSetup.DeviceType.HMD || userType == ViewingSetup.DeviceType.HMDHand)
      {
        if(!grabbed)
        {
          Vector3 newPosition;
          // Finger path: the finger position is projected onto the rotation plane, and the start
          // point is taken 0.1 units from the pivot in that direction. Ray normalises its
          // direction, so a projection of (0,0,2) gives pivot + (0,0,0.1).
          if (controller.GetComponent<RayPointerToolInputBindingsHMDHand>())
          {
            grabbed = true;
            lineRenderer.enabled = true;
            InputAdapterHMDHand inputAdapter = controller.GetComponent<InputAdapterHMDHand>();
            Matrix4x4 pointingMatrix = inputAdapter.GetFingerPairProximalPointingMatrix(0);
            newPosition = Vector3.ProjectOnPlane(pointingMatrix.GetPosition() - transform.position, GetDirectionVector(planeDirection));
            lastPosition = new Ray(transform.position, newPosition).GetPoint(0.1f);
          }
          else
          {
            grabbed = true;
            lineRenderer.enabled = true;
            Ray rayHMD = new Ray(controller.transform.position,controller.transform.forward);
            Vector3 intersectionPoint;
            if(intersectionPlane != null) {
              RaycastHit hit;
              // Casts 100 units; with no hit, hit.collider is null and the else branch runs.
              Physics.Raycast(rayHMD,out hit,100);
              if(hit.collider && hit.collider.gameObject == intersectionPlane)
              {
                intersectionPoint = new Ray(transform.position,hit.point - transform.position).GetPoint(0.1f);
              }
              else // the ray is pointing, for example, to the sky
              {
                // Ray normalises its direction, so any positive scaling has no effect: the point
                // lies 0.1 units from the pivot along the controller's direction. Unlike later
                // points, it is not projected onto the rotation plane.
                intersectionPoint = new Ray(transform.position, rayHMD.direction.normalized * Vector3.Distance(transform.position,Camera.main.transform.position)).GetPoint(0.1f);
              }
            }
            else
            {
              intersectionPoint = new Ray(transform.position, rayHMD.direction.normalized * Vector3.Distance(transform.position,Camera.main.transform.position)).GetPoint(0.1f);
            }
            lastPosition = intersectionPoint;
          }
        }
        else
        {
          CalculateManipulationHMD();
        }
      }
      // Same start-point logic as the HMD ray path, but the ray runs from the main camera through
      // the mouse position.
      if(userType == ViewingSetup.DeviceType.Desktop)
      {
        if(!grabbed)
        {
          grabbed = true;
          lineRenderer.enabled = true;
          Ray cameraRay = Camera.main.ScreenPointToRay(UnityEngine.InputSystem.Mouse.current.position.ReadValue());
          Vector3 intersectionPoint;
          if(intersectionPlane != null) {
            RaycastHit hit;
            Physics.Raycast(cameraRay,out hit,100);
            if(hit.collider && hit.collider.gameObject == intersectionPlane)
            {
              intersectionPoint = new Ray(transform.position,hit.point - transform.position).GetPoint(0.1f);
            }
            else // the ray is pointing, for example, to the sky
            {
              intersectionPoint = new Ray(transform.position, cameraRay.direction.normalized * Vector3.Distance(transform.position,Camera.main.transform.position)).GetPoint(0.1f);
            }
          }
          else
          {
            intersectionPoint = new Ray(transform.position, cameraRay.direction.normalized * Vector3.Distance(transform.position,Camera.main.transform.position)).GetPoint(0.1f);
          }
          lastPosition = intersectionPoint;
        }
        else
        {
          CalculateManipulationDesktop();
        }

      }
      // The start point reads Mouse.current, as in the Desktop branch, while
      // CalculateManipulationMobile reads the MouseScreenSpacePos action.
      if(userType == ViewingSetup.DeviceType.Mobile)
      {
        if(!grabbed)
        {
          grabbed = true;
          lineRenderer.enabled = true;
          Ray cameraRay = Camera.main.ScreenPointToRay(UnityEngine.InputSystem.Mouse.current.position.ReadValue());
          Vector3 intersectionPoint;
          if(intersectionPlane != null) {
            RaycastHit hit;
            Physics.Raycast(cameraRay,out hit,100);
            if(hit.collider && hit.collider.gameObject == intersectionPlane)
            {
              intersectionPoint = new Ray(transform.position,hit.point - transform.position).GetPoint(0.1f);
            }
            else // the ray is pointing, for example, to the sky
            {
              intersectionPoint = new Ray(transform.position, cameraRay.direction.normalized * Vector3.Distance(transform.position,Camera.main.transform.position)).GetPoint(0.1f);
            }
          }
          else
          {
            intersectionPoint = new Ray(transform.position, cameraRay.direction.normalized * Vector3.Distance(transform.position,Camera.main.transform.position)).GetPoint(0.1f);
          }
          lastPosition = intersectionPoint;
        }
        else
        {
          CalculateManipulationMobile();
        }
      }
    }
    else
    {
      // Clearing grabbed makes the next activation capture a fresh start point rather than
      // measuring an angle from a stale position.
      grabbed = false;
      lastPosition = Vector3.zero;
      if(lineRenderer)
      {
        lineRenderer.enabled = false;
      }
    }
  }

  //Method to get the raycast intersection with a plane that contains the move direction vector
  private Vector3 GetIntersectionPoint(Ray ray){
    // The plane passes through the pivot, with the axis as its normal. If the ray is parallel to
    // the plane, Plane.Raycast leaves distance at 0 and the ray origin is returned. If the plane
    // lies behind the ray, the distance is negative and the returned point is behind the origin.
    Plane plane = new Plane(GetDirectionVector(planeDirection),transform.position);
    float distance = 0.0f;
    plane.Raycast(ray,out distance);
    return ray.GetPoint(distance);
  }

  //Calculate the rotation for desktop devices
  private void CalculateManipulationDesktop()
  {
    Vector3 intersectionPoint = GetIntersectionPoint(Camera.main.ScreenPointToRay(UnityEngine.InputSystem.Mouse.current.position.ReadValue()));
    lineRenderer.SetPositions(new Vector3[]{transform.position,intersectionPoint});
    // Both vectors point from the pointer toward the pivot. Vector3.Angle gives 0..180, and the
    // sign comes from the negated axis dotted with the cross product. Example with axis up:
    // last=(1,0,0), new=(0,0,1) gives cross (0,1,0), dot -1, angle -90. Mathf.Sign returns 1 for
    // 0.
    Vector3 newVector = Vector3.Normalize(transform.position - intersectionPoint);
    Vector3 lastVector = Vector3.Normalize(transform.position - lastPosition);
    float angle = Vector3.Angle(newVector,lastVector); //Get angle
    float sign = Mathf.Sign(Vector3.Dot(GetDirectionVector(planeDirection) * -1f, Vector3.Cross(newVector, lastVector))); // get signed direction
    // Ownership is taken before each Set so this client writes the networked value.
    TakeOwnership();
    rotationAngle.Set(angle * sign);
    lastPosition = intersectionPoint;
    // The property holds only this frame's delta. A zero delta raises no onTurn, and the local
    // rotation is applied here through onTurn.
    if(rotationAngle.Get() != 0) onTurn.Invoke(rotationAngle.Get());
  }

  private void CalculateManipulationMobile()
  {
    //Get current Mouse position
    Vector2 currentPosition = mouseScreenSpacePosAction.ReadValue<Vector2>();
    //Create a ray from the Mouse click position
    Ray ray = Camera.main.ScreenPointToRay(currentPosition);

    //Get the intersection point between the raycast and the plane
    Vector3 newPosition = GetIntersectionPoint(ray);
    lineRenderer.SetPositions(new Vector3[]{transform.position,newPosition});
    Vector3 newVector = Vector3.Normalize(transform.position - newPosition);
    Vector3 lastVector = Vector3.Normalize(transform.position - lastPosition);
    float angle = Vector3.Angle(newVector,lastVector); //Get angle
    float sign = Mathf.Sign(Vector3.Dot(GetDirectionVector(planeDirection) * -1f, Vector3.Cross(newVector, lastVector))); // get signed direction
    TakeOwnership();
    rotationAngle.Set(angle * sign);
    lastPosition = newPosition;
    if(rotationAngle.Get() != 0) onTurn.Invoke(rotationAngle.Get());
  }

  private void CalculateManipulationHMD()
  {
    // The angle uses the finger point projected into the plane at 0.1 units, but the line is drawn
    // to the raw finger position.
    if(controller.GetComponent<RayPointerToolInputBindingsHMDHand>())
    {
      InputAdapterHMDHand inputAdapter = controller.GetComponent<InputAdapterHMDHand>();
      Vector3 fingerPoint = inputAdapter.GetFingerPairProximalPointingMatrix(0).GetPosition();
      // ProjectOnPlane removes the component along the rotation axis.
      Vector3 proyection = Vector3.ProjectOnPlane(fingerPoint - transform.position, GetDirectionVector(planeDirection));

      fingerPoint = new Ray(transform.position, proyection).GetPoint(0.1f);
      lineRenderer.enabled = true;
      lineRenderer.SetPositions(new Vector3[]{transform.position,inputAdapter.GetFingerPairProximalPointingMatrix(0).GetPosition()});
      Vector3 newVector = Vector3.Normalize(transform.position - fingerPoint);
      Vector3 lastVector = Vector3.Normalize(transform.position - lastPosition);
      float angle = Vector3.Angle(newVector,lastVector); //Get angle
      float sign = Mathf.Sign(Vector3.Dot(GetDirectionVector(planeDirection) * -1f, Vector3.Cross(newVector, lastVector))); // get signed direction
      TakeOwnership();
      rotationAngle.Set(angle * sign);
      lastPosition = fingerPoint;
      if(rotationAngle.Get() != 0) onTurn.Invoke(rotationAngle.Get());
    }
    else
    {
      // Controller path: the controller's forward ray is intersected with the rotation plane
      // through GetIntersectionPoint.
      Ray ray = new Ray(controller.transform.position,controller.transform.forward);
      Vector3 intersectionPoint = GetIntersectionPoint(ray);
      lineRenderer.enabled = true;
      lineRenderer.SetPositions(new Vector3[]{transform.position,intersectionPoint});
      Vector3 newVector = Vector3.Normalize(transform.position - intersectionPoint);
      Vector3 lastVector = Vector3.Normalize(transform.position - lastPosition);
      float angle = Vector3.Angle(newVector,lastVector); //Get angle
      float sign = Mathf.Sign(Vector3.Dot(GetDirectionVector(planeDirection) * -1f, Vector3.Cross(newVector, lastVector))); // get signed direction
      TakeOwnership();
      rotationAngle.Set(angle * sign);
      lastPosition = intersectionPoint;
      if(rotationAngle.Get() != 0) onTurn.Invoke(rotationAngle.Get());
    }
  }

  /// <summary>
  /// Returns the signed angle multiplied by 100. Example: a=(1,0,0), b=(0,0,1), n=up gives cross
  /// (0,-1,0), so the result is 90 * -1 * 100 = -9000.
  /// </summary>
  private float SignedAngleBetween(Vector3 a, Vector3 b, Vector3 n)
  {
    // angle in [0,180]
    float angle = Vector3.Angle(a,b);
    float sign = Mathf.Sign(Vector3.Dot(n,Vector3.Cross(a,b)));

    float signed_angle = angle * sign * 100;

    return signed_angle;
  }

  private void ApplyRotationAngle(float angle)
  {
  }
  /// <summary>
  /// Raised with each nonzero per-frame delta, in degrees; Start adds TurnGameObject as a listener.
  /// </summary>
  public UnityEvent<float> onTurn = new UnityEvent<float>();
  /// <summary>
  /// Raised on every ChangeManipulationState call with the resulting state.
  /// </summary>
  public UnityEvent<bool> rotationActive = new UnityEvent<bool>();
  #endregion
  #region Public Methods

  /// <summary>
  /// Activates only when go is this object and state is true, and then records rootObject as the
  /// controller. Any other call deactivates this handle, including one made for a different object.
  /// </summary>
  public void ChangeManipulationState(GameObject go, GameObject rootObject, bool state)
  {
    if(go == gameObject && state)
    {
      activate = true;
      controller = rootObject;
    }
    else
    {
      activate = false;
    }
    rotationActive.Invoke(activate);
  }

  /// <summary>
  /// Holds the last per-frame delta, not the accumulated rotation.
  /// </summary>
  public NetworkProperty<float> rotationAngle;

  public void UpdateManipulation(Vector3 newPosition, Vector3 RayDirection)
  {
  }

  //Method to get the correct vector direction
  private Vector3 GetDirectionVector(Direction direction)
  {
    // Returns the world-space axis vector; a value outside the three enum entries yields
    // Vector3.zero.
    if(direction == Direction.UP) return transform.up;
    else if(direction == Direction.Forward) return transform.forward;
    else if(direction == Direction.Right) return transform.right;

    return Vector3.zero;
  }

  /// <summary>
  /// Must be assigned, since Start sets its widths unconditionally; it is drawn from the pivot to
  /// the pointer while grabbed.
  /// </summary>
  public LineRenderer lineRenderer;

  #endregion
}
