/*
 * Drives a hand-tracked pointer. Each frame, this object takes the hand's position and rotation
 * from input actions. A pinch action is passed on as the remote input sender's select state and
 * also tints the line renderer. Two listeners registered in Start, one for touch range and one for
 * hand tracking, each update a shared flag and then show or hide the sender and the line together.
 */
using Futurus.RemoteInput;
using UnityEngine;

public class HandInteraction : MonoBehaviour
{
    [SerializeField] private ExampleRemoteInputSender _sender;
    [SerializeField] public TouchRemoteInputSender _touchSender;
    /// <summary>
    /// Set by the touch sender's inRange event; while it is true, the pointer stays hidden even if
    /// the hand is tracked.
    /// </summary>
    private bool touchInRange = false;
    private bool handIsTracking = false;

    [SerializeField] private UnityEngine.InputSystem.InputActionReference handPos;
    [SerializeField] private UnityEngine.InputSystem.InputActionReference handRot;
    [SerializeField] private UnityEngine.InputSystem.InputActionReference pinchValue;
    [SerializeField] private GameObject debugSphere;

    [SerializeField] private bool debug = false;

    private LineRenderer lineRenderer;

    private Color pointerColor;
    private Color pointerDownColor;

    [SerializeField] public UnityEngine.XR.Hands.XRHandTrackingEvents trackingHelper;

    private void Awake()
    {
        if (_sender == null)
        {
            _sender = GetComponent<ExampleRemoteInputSender>();
        }
        if (debugSphere != null)
        {
            debugSphere.SetActive(debug);
        }
        if (lineRenderer == null)
        {
            lineRenderer = GetComponent<LineRenderer>();
            pointerColor = lineRenderer.material.color;
            pointerDownColor = lineRenderer.material.color + new Color(0.2f, 0.0f, 0.0f);
        }

        pointerColor = Color.red;
        pointerDownColor = Color.red;
    }
    void Start()
    {
        handPos.action.Enable();
        handRot.action.Enable();
        pinchValue.action.Enable();
        // Click_Performed is bound to both performed and canceled, so SelectDown is rewritten from
        // the pinch value on press and again on release.
        pinchValue.action.performed += Click_Performed;
        pinchValue.action.canceled += Click_Performed;
        pinchValue.action.performed += PointerDownColor;
        pinchValue.action.canceled += PointerUpColor;

        if (_touchSender != null)
        {
            _touchSender.inRange.AddListener(range => {
                touchInRange = range;
                // The pointer is visible only when both conditions hold. For example, tracking
                // true with touch in range true gives false, so the sender and the line are
                // switched off.
                TogglePointer(handIsTracking && !touchInRange);
            });
        }

        if(trackingHelper != null)
        {
            trackingHelper.trackingChanged.AddListener(tracking => {
                handIsTracking = tracking;
                TogglePointer(handIsTracking && !touchInRange);
            });
        }
    }

    void Update()
    {
        // Poses are applied as local values, so they are relative to this object's parent.
        transform.localPosition = handPos.action.ReadValue<Vector3>();
        transform.localRotation = handRot.action.ReadValue<Quaternion>();

        if (debug)
        {
            debugSphere.GetComponent<Renderer>().material.color = new Color(pinchValue.action.ReadValue<float>(), 0.0f, 0.0f);
        }    
    }

    void PointerDownColor(UnityEngine.InputSystem.InputAction.CallbackContext obj)
    {
        if (lineRenderer != null)
        {
            lineRenderer.material.color = pointerDownColor;
        }
    }

    void PointerUpColor(UnityEngine.InputSystem.InputAction.CallbackContext obj)
    {
        if (lineRenderer != null)
        {
            lineRenderer.material.color = pointerColor;
        }
    }

    void Click_Performed(UnityEngine.InputSystem.InputAction.CallbackContext obj)
    {
        if(_sender != null)
        {
            _sender.SelectDown = obj.ReadValueAsButton();
        }  
    }

    /// <summary>
    /// Switches the sender and the line renderer together; if either is absent it is skipped.
    /// </summary>
    private void TogglePointer(bool active)
    {
        if (_sender != null)
        {
            _sender.enabled = active;
        }

        if (lineRenderer != null)
        {
            lineRenderer.enabled = active;
        }
    }
}
