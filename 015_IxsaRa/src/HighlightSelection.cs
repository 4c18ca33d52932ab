/*
 * Highlights an object that the user clicks, that is, presses and releases on the same object
 * without moving away. Update waits until it finds a HighlightSystem on an object named
 * Controller. It then raycasts on both the press edge and the release edge of the trigger or of a
 * single touch. Raycast passes the hit to UpdateSelectedObject, which records the object and
 * position on press. On release it asks the HighlightSystem to highlight the object if both still
 * match, and it clears the selection after every release.
 */
using UnityEngine;
using UnityEngine.XR;
using IxsaRa.CameraRaycast;
using IxsaRa.Core;
using UnityEngine.InputSystem;
using Touch = UnityEngine.InputSystem.EnhancedTouch.Touch;

public class HighlightSelection : MonoBehaviour
{
    public bool uiRaycastEnabledFlag = false;


    public InputActionProperty trigger;
    public Ray ray;
    public enum userTypes
    {
        VR,
        Desktop,
        Mobile
    }

    public CameraRaycastObject.CrcHitInfo hitInfo = new CameraRaycastObject.CrcHitInfo();
    public userTypes user;

    public float pickDist = 10;

    public UnityEngine.InputSystem.Controls.TouchControl touch;

    private CameraRaycastObject cameraRaycast;

    private HighlightSystem highlightSystem;
    /// <summary>
    /// Previous-frame press state, used to detect both the press edge and the release edge.
    /// </summary>
    private bool pressed = false;

    private GameObject selectedObject;
    /// <summary>
    /// Position recorded on press and compared against the position on release.
    /// </summary>
    private Vector3 hitPosition;

    private Vector2 _mousePos;
    private InputAction mouseScreenSpacePosAction;

    private void Awake()
    {
        mouseScreenSpacePosAction = ApplicationManager.instance.ixsaraIA.FindAction("MouseScreenSpacePos");
    }

    void Start()
    {

        cameraRaycast = ApplicationManager.instance.cameraRaycast;
    }

    void Update()
    {
        // The lookup by name repeats each frame until it succeeds, and no input is processed
        // before then.
        if (highlightSystem == null)
        {
            GameObject hs = GameObject.Find("Controller");

            if (hs && !highlightSystem)
            {
                highlightSystem = hs.GetComponent<HighlightSystem>();
            }
        }

        if (highlightSystem)
        {
            if (user != userTypes.Mobile)
            {
                // True only on the two edge frames: press (down now, up before) or release (up
                // now, down before).
                if (trigger.action.IsPressed() && !pressed || (!trigger.action.IsPressed() && pressed))
                {
                    if (highlightSystem)
                    {
                        if (user == userTypes.VR)
                        {
                            ray.origin = transform.position;
                            ray.direction = transform.forward;
                        }
                        else if (user == userTypes.Desktop)
                        {
                            Camera cam = gameObject.GetComponent<Camera>();
                            ray = cam.ScreenPointToRay(Mouse.current.position.ReadValue());
                        }

                        // The current press state becomes the click flag: true records a
                        // selection, false tries to highlight it.
                        Raycast(5, trigger.action.IsPressed());

                        pressed = true;
                    }
                }

                pressed = trigger.action.IsPressed();
            }
            else
            {
                // Exactly one finger starts a selection. A second finger landing or all fingers
                // lifting makes the count differ from 1, which ends the selection and tries the
                // highlight.
                if (Touch.activeTouches.Count == 1 && !pressed)
                {
                    Camera cam = gameObject.GetComponent<Camera>();
                    Vector2 mousePos = mouseScreenSpacePosAction.ReadValue<Vector2>();
                    ray = cam.ScreenPointToRay(mousePos);

                    Raycast(5, true);

                    pressed = true;
                }
                else if (Touch.activeTouches.Count != 1 && pressed)
                {
                    Camera cam = gameObject.GetComponent<Camera>();
                    Vector2 mousePos = mouseScreenSpacePosAction.ReadValue<Vector2>();
                    ray = cam.ScreenPointToRay(mousePos);

                    Raycast(5, false);

                    pressed = false;
                }
            }
        }
    }

    private void Raycast(float pickDist, bool click = true)
    {
        // Pushes the reach passed in here, 5 from every caller, to a child UIRaycaster found by
        // name.
        if (uiRaycastEnabledFlag)
        {
            GameObject go = IxsaRa.Utility.Utility.FindRecursive(gameObject, "UIRaycaster");
            if (go != null)
            {
                go.GetComponent<RalbeTorUIRaycast.UIRaycaster>().SetPickDistance(pickDist);
            }
        }

        if (cameraRaycast != null)
        {
            cameraRaycast.Raycast(ray, ref hitInfo, pickDist);

            // On mobile the camera position is compared instead of the hit point, so the check
            // only tests that the camera did not move between touch and release.
            if (user == userTypes.Mobile)
            {
                UpdateSelectedObject(hitInfo.gameObject, transform.position, click);
            }
            else
            {
                UpdateSelectedObject(hitInfo.gameObject, hitInfo.point, click);
            }


        }

    }

    /// <summary>
    /// Works in two phases. With click true, it records go and selectPosition. With click false, it
    /// highlights only if the recorded object equals go and the two positions are under 0.025 units
    /// apart. For example, a press on A at (1,0,0) and a release on A at (1.01,0,0) are 0.01 apart
    /// and highlight A, while a release at (1.05,0,0) is 0.05 apart and does not.
    /// </summary>
    private void UpdateSelectedObject(GameObject go, Vector3 selectPosition, bool click)
    {

        if (!click)
        {
            if (selectedObject != null)
            {
                if (selectedObject == go)
                {
                    if ((hitPosition - selectPosition).magnitude < 0.025f)
                    {
                        highlightSystem.Highlight(selectedObject);
                    }
                }
            }

            // Cleared whether or not the highlight fired, so every release ends the selection.
            selectedObject = null;
            return;
        }
        else
        {
            selectedObject = go;
            hitPosition = selectPosition;
        }
    }
}
