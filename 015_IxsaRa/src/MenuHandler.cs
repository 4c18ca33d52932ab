using TMPro;
using UnityEngine;
using IxsaRa.Core;

/// <summary>
/// Places a hand menu on the watch while a hand is tracked, and opens or resets the task menu
/// canvas.
/// </summary>
public class MenuHandler : MonoBehaviour
{

    bool attached = true;
    public TMP_Text handMenuText;
    public Canvas menu;
    public Vector3 positionOffset;
    public Vector3 rotationOffset;

    Vector3 lastPosition;
    Quaternion lastRotation;

    // Position when menu is deatttched
    Vector3 menuPosition;
    Quaternion menuRotation;

    // Original position of menu
    Vector3 menuOriginalPosition;
    Quaternion menuOriginalRot;
    Vector3 menuOriginalScale;

    Vector3 menuCurrentScale; 

    public Transform followedObject;
    public Transform menuAttachmentObject;

    float userScale = 1;

    bool handInteraction;

    public GameObject visibleGO;

    public UnityEngine.UI.Button closeButton;

    UnityEngine.XR.Hands.XRHandTrackingEvents xRHandTrackingEvents;

    // Start is called before the first frame update
    void Start()
    {
        // Find the followedObject
        GameObject followObject = GameObject.Find("WatchFollowObject");
        if (followObject != null)
        {
            followedObject = followObject.transform;
        }


        if (followedObject)
        {
            lastRotation = followedObject.transform.rotation;
            lastPosition = followedObject.transform.position;
        }

        // Scale all objects to size of user - assuming uniform scaling
        userScale = IxsaRa.Core.UserManager.instance.GetLocalUser().GetNavigationPlatform().transform.localScale.x;


        if (menu)
        {
            menuOriginalPosition = menu.transform.position;
            menuOriginalScale = menu.transform.localScale;
            // Menu size follows the user, e.g. an original scale of 0.001 at user scale 2 gives
            // 0.002.
            menuCurrentScale = menuOriginalScale * userScale;
            menuOriginalRot = menu.transform.rotation;

        }

        if(closeButton)
        {
            closeButton.onClick.AddListener(CloseTaskMenu);
        }

        xRHandTrackingEvents = UserManager.instance.gameObject.GetComponentInChildren<User>().GetViewingSetup().gameObject
            .GetComponentInChildren<UnityEngine.XR.Hands.XRHandTrackingEvents>();


        // When nav system changes scale it calls scale menu function
        UserManager.instance.GetLocalUser().GetNavigationPlatform().navScaleChangedEvent.AddListener(OnNavScaleChanged);

    }

    // Update is called once per frame
    void Update()
    {
        
        if (xRHandTrackingEvents)
        {
            // The flag makes the child show or hide only on a change in tracking, not every frame.
            if (!xRHandTrackingEvents.handIsTracked && handInteraction)
            { 
                transform.GetChild(0).gameObject.SetActive(false);
                handInteraction = false;
           }
            else if (xRHandTrackingEvents.handIsTracked &&!handInteraction)
            { 
                transform.GetChild(0).gameObject.SetActive(true);
                // The label reflects whether the task menu is already open at the moment tracking
                // starts.
                handMenuText.text = menu.gameObject.activeSelf ? "Reposition Menu" : "Open Menu";
                handInteraction = true;
            }

            // Open menu on controller button down
            var controllerGO = UserManager.instance.GetLocalUser().GetViewingSetup().GetControllerOrigin(0);
            // Button index 2 of the first controller opens the task menu in front of that
            // controller.
            if(controllerGO.transform.GetComponentInChildren<IxsaRa.InputSystem.InputAdapterBaseClass>().GetButtonStateDown(2))
            {
                OpenTaskMenu(controllerGO, true);
            }


            if (handInteraction && attached)
            {
                UpdateTransform();
            }
        }
    }

    // takes an object that it will be attached to move towards - choose the controllers
    public void OpenTaskMenu(GameObject attachedObject = null, bool ActivateTaskMenu = false)
    {
        menu.gameObject.SetActive(true);

        // If an object that should open the menu is sent then show it next to it
        if (attachedObject)
        {
            // The menu is placed half a metre ahead, scaled by user size, so it stays at arm's
            // reach when the user is scaled.
            menu.transform.position = attachedObject.transform.position + ( attachedObject.transform.forward * 0.5f * userScale);
        }
        else
        {
            // Otherwise show it next to the camera
            menu.transform.position = Camera.main.transform.position + (Camera.main.transform.forward * 0.5f * userScale);
        }

        // make the scale the scale it needs to be
        menu.transform.localScale = menuCurrentScale;
        // Billboarding is enabled only while the menu is open and turned off again on close.
        menu.GetComponentInChildren<MenuOriantation>().SetBillboard(true);
    }

    public void CloseTaskMenu()
    {
        menu.GetComponentInChildren<MenuOriantation>().SetBillboard(false);
        // Closing does not deactivate the menu; it moves it back to the pose captured in Start.
        menu.transform.position = menuOriginalPosition;
        menu.transform.localScale = menuOriginalScale;
        menu.transform.rotation = menuOriginalRot;
    }




    public void toggleAttachement()
    {
        if (attached)
        {
            DeattachMenu();
        }
        else
        {
            AttachMenu();
        }
    }

    // leaves the menu in its position in space
    public void DeattachMenu()
    {
        attached = false;
        menuPosition = menu.transform.position;
        menuRotation = menu.transform.rotation;
    }

    // Will attach the menu to the watch
    public void AttachMenu()
    {
        attached = true;
        // Snaps straight back to the watch instead of waiting for the next frame.
        UpdateTransform();
    }

    // Every frame, update the position of the menu to where the watch is.
    private void UpdateTransform()
    {
        if (followedObject)
        {

            transform.position = followedObject.transform.position;
            transform.rotation = followedObject.transform.rotation;
            // Rotation is applied before translation so the position offset is along the rotated
            // axes of the watch.
            transform.Rotate(rotationOffset);
            transform.Translate(positionOffset * userScale, Space.Self);
            transform.localScale = new Vector3(userScale, userScale, userScale);


            lastPosition = followedObject.transform.position;
            lastRotation = followedObject.transform.rotation;

        }
    }

    // Refresh the attachment position when the size changes so the offset can be correct
    private void OnNavScaleChanged(float scale)
    {
        userScale = scale;
        // Only the stored scale changes; an open menu keeps its size until it is opened again.
        menuCurrentScale = menuOriginalScale * scale;
    }
    private void OnTriggerEnter(Collider collision)
    {

        if (collision.gameObject.layer == LayerMask.NameToLayer("HandInteractor"))
        {
            //For this to trigger you need to set the layer to HandInteractor.
            OpenTaskMenu(null, true);
        }
    }


    private void TransferMenuToOriginalPosition()
    {
        menu.transform.position = menuOriginalPosition;
        menu.transform.localScale = menuOriginalScale;
    }
}
