/*
 * Turns the object to face the main camera every LateUpdate while billboard mode is on and no drag
 * is in progress. The billboard flag starts from the serialized value and then follows the
 * UILabelAnnotation's billboard value and change event, when that component exists. The
 * interactable and camera are looked up again in LateUpdate if they were missing at Start.
 */
using Unity.VisualScripting;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using IxsaRa.Core;
using IxsaRa.UI;

public class MenuOriantation : MonoBehaviour
{
    public IxsaRaRayInteractable interactable;
    private bool updateOriantation = true;

    private GameObject cameraGO;
    [SerializeField]
    private bool billboard;

    private UILabelAnnotation uiAnnotation;

    private void Start()
    {
        cameraGO = Camera.main.gameObject;

        interactable = GetComponent<IxsaRaRayInteractable>();
        if (interactable)
        {
            interactable.draggingStartStopEvent.AddListener(SetUpdateOriantation);
        }

        uiAnnotation = GetComponent<UILabelAnnotation>();
        if (uiAnnotation)
        {
            // Later billboard changes on the annotation overwrite whatever SetBillboard set.
            uiAnnotation.billboardChange.AddListener((Flag) => 
            {
                billboard = Flag;
            });

            billboard = uiAnnotation.GetBillboard();
        }
    }

    private void LateUpdate()
    {
        // An interactable added after Start is picked up here. Its listener is attached once,
        // because the field is no longer null afterwards.
        if (interactable == null)
        {
            interactable = GetComponent<IxsaRaRayInteractable>();
            if (interactable)
            {
                interactable.draggingStartStopEvent.AddListener(SetUpdateOriantation);
            }
        }

        if (cameraGO == null)
        {
            cameraGO = Camera.main.gameObject;
        }

        if (cameraGO != null && updateOriantation && billboard)
        {
            transform.LookAt(cameraGO.transform);
            // LookAt aims the forward axis at the camera, and the 180° turn about Y leaves the
            // side facing the local -Z axis looking at the camera instead.
            transform.Rotate(0, 180, 0);
        }
    }

    private void SetUpdateOriantation(bool flag)
    {
        // A drag start (true) freezes the orientation, and a drag stop (false) resumes it.
        updateOriantation = !flag;
    }

    public void SetBillboard(bool flag)
    {
        billboard = flag;
    }
}
