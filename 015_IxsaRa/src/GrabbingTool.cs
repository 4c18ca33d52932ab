/*
 * Picks up an object for grabbing when the grab input or first touch begins. It casts a ray
 * through the shared camera raycaster from the controller pose on VR, the mouse on desktop or the
 * screen-space pointer action on mobile. Update detects the start of a press and calls Raycast,
 * which stores the target of the hit Grabbable and a start position. The public getters expose
 * that object and the start and current positions. Releasing clears the target, and on mobile a
 * successful grab also blocks touch navigation until every finger lifts.
 */
using UnityEngine;
using UnityEngine.XR;
using IxsaRa.CameraRaycast;
using IxsaRa.Core;
using IxsaRa.Utility;
using UnityEngine.InputSystem;
using Touch = UnityEngine.InputSystem.EnhancedTouch.Touch;
using IxsaRa.Navigation;
public class GrabbingTool : MonoBehaviour
{
    /// <summary>
    /// When set, each raycast first pushes pickDist to a child named UIRaycaster, so UI picking
    /// uses the same reach.
    /// </summary>
    public bool uiRaycastEnabledFlag = false;

    public enum UserType
    {
        Vr,
        Desktop,
        Mobile
    }

    public UserType userType;
    public InputActionProperty grabb;
    public Ray ray;
    /// <summary>
    /// Reused for every raycast and filled by reference, so it keeps the last hit between presses.
    /// </summary>
    public CameraRaycastObject.CrcHitInfo hitInfo = new CameraRaycastObject.CrcHitInfo();
    public float pickDist = 5.0f;

    private CameraRaycastObject cameraRaycast;
    /// <summary>
    /// Input state from the previous frame, so a grab is attempted only on the frame the press
    /// begins rather than on every held frame.
    /// </summary>
    private bool pressed = false;
    private GameObject grabbedObject;
    /// <summary>
    /// Start position in the space of the user type: world position of this transform for VR, and
    /// screen pixels for desktop and mobile, with z left at 0.
    /// </summary>
    private Vector3 initialPosition;
    private Vector3 currentPosition;

    private Touch touch;
    private InputAction mouseScreenSpacePosAction;

    private void Awake()
    {
        // Resolved in Awake so the action exists before the first Update;
        // ApplicationManager.instance must already be set at this point.
        mouseScreenSpacePosAction = ApplicationManager.instance.ixsaraIA.FindAction("MouseScreenSpacePos");
    }

    void Start()
    {
        cameraRaycast = ApplicationManager.instance.cameraRaycast;
    }

    void Update()
    {
        if (userType != UserType.Mobile)
        {
            if (grabb.action.IsPressed() && !pressed)
            {
                if (userType == UserType.Vr)
                {
                    ray.origin = transform.position;
                    ray.direction = transform.forward;
                }
                else if (userType == UserType.Desktop)
                {
                    // The desktop and mobile paths need a Camera on this same GameObject.
                    Camera cam = gameObject.GetComponent<Camera>();
                    ray = cam.ScreenPointToRay(Mouse.current.position.ReadValue());
                }

                Raycast();
            }
            else if (!grabb.action.IsPressed())
            {
                // Cleared on every frame the input is up, so a release always ends the grab even
                // without a new raycast.
                grabbedObject = null;
            }
            pressed = grabb.action.IsPressed();
        }
        else
        {
            // Any touch count above zero starts the grab once; pressed then stays true until all
            // fingers lift, even if the raycast hit nothing.
            if (Touch.activeTouches.Count > 0 && !pressed)
            {
                Camera cam = gameObject.GetComponent<Camera>();
                Vector2 mousePos = mouseScreenSpacePosAction.ReadValue<Vector2>();
                ray = cam.ScreenPointToRay(mousePos);

                Raycast();

                if (grabbedObject != null)
                {
                    // Keeps touch navigation from also moving the view while a finger drags a
                    // grabbed object.
                    UserManager.instance.GetLocalUser().GetNavigationPlatform().GetComponent<NavigationTouchAndAR>().SetNavigationBlockedFlag(true);
                }

                pressed = true;
            }
            else if (Touch.activeTouches.Count == 0)
            {
                grabbedObject = null;
                pressed = false;
                // Navigation is re-enabled on release only when the navigation platform carries
                // this component.
                if (UserManager.instance.GetLocalUser().GetNavigationPlatform().GetComponent<NavigationTouchAndAR>())
                {
                    UserManager.instance.GetLocalUser().GetNavigationPlatform().GetComponent<NavigationTouchAndAR>().SetNavigationBlockedFlag(false);
                }
            }
        }
    }

    private void Raycast()
    {
        if (uiRaycastEnabledFlag)
        {
            GameObject go = IxsaRa.Utility.Utility.FindRecursive(gameObject, "UIRaycaster");
            if (go != null)
            {
                go.GetComponent<RalbeTorUIRaycast.UIRaycaster>().SetPickDistance(pickDist);
            }
        }

        //start raycast
        if (cameraRaycast != null)
        {
            cameraRaycast.Raycast(ray, ref hitInfo, pickDist);

            if (hitInfo.gameObject)
            {
                // A hit counts only if it has a Grabbable, and the grabbed object is the one that
                // component names, which can differ from the object hit.
                if (hitInfo.gameObject.GetComponent<Grabbable>())
                {
                    grabbedObject = hitInfo.gameObject.GetComponent<Grabbable>().grabbedObject;

                    if (userType == UserType.Vr)
                    {
                        initialPosition = transform.position;
                    }
                    else
                    {
                        initialPosition = userType == UserType.Mobile ? mouseScreenSpacePosAction.ReadValue<Vector2>() : Mouse.current.position.ReadValue();
                    }
                }
            }
        }
    }

    public GameObject getGrabbedObject()
    {
        return grabbedObject;
    }

    public Vector3 InitialPosition()
    {
        return initialPosition;
    }

    /// <summary>
    /// Returns the live position in the same space as InitialPosition, so a caller can subtract the
    /// two; for example, a mouse press at (100,200) and a current position of (130,180) give a
    /// delta of (30,-20,0).
    /// </summary>
    public Vector3 CurrentPosition()
    {
        if (userType == UserType.Vr)
        {
            return transform.position;
        }
        else if (userType == UserType.Desktop)
        {
            return Mouse.current.position.ReadValue();
        }
        else
        {
            return mouseScreenSpacePosAction.ReadValue<Vector2>();
        }
    }

}
