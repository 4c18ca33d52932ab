using TelneMex;
using IxsaRa.Core;
using IxsaRa.UI;
using IxsaRa.Utility;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

/// <summary>
/// Adds a draggable handle in edit mode that moves the point where the label's ray begins.
/// </summary>
public class LabelAnnotationEditor : AnnotationEditor
{

    public GameObject draggableCube;

    private UILabelAnnotation uiLabelAnnotation;

    private GameObject rayStartEditingGO;

    private bool editingRay;

    protected override void Awake()
    {
        uiLabelAnnotation = GetComponent<UILabelAnnotation>();
        uiLabelAnnotation.scaleChange.AddListener(ScaleUpdate);
        uiLabelAnnotation.rayStartingPositionChanged.AddListener(UpdaterayEditingGameObjectPosition);
        base.Awake();
    }

    // Update is called once per frame
    void Update()
    {
        // While the handle is being dragged, the label follows the handle's local position every
        // frame; outside a drag, the handle follows the label.
        if(editingRay && rayStartEditingGO)
        {
            uiLabelAnnotation.SetRayStartingPosition(rayStartEditingGO.transform.localPosition); ;
        }
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        // The handle is parented to the label's parent, not the label, so it has to be
        // deregistered and destroyed by hand.
        if (rayStartEditingGO)
        {
            CameraRaycastObjectRegistration.instance.DeregisterObject(rayStartEditingGO);
            Destroy(rayStartEditingGO);
        }
    }

    public void ScaleUpdate(float scale)
    {
        if(rayStartEditingGO)
        {
            // Handle size is seven times the label scale, so a scale of 0.2 gives a handle edge of
            // 1.4.
            float scaleSize = scale * 7;
            rayStartEditingGO.transform.localScale = new Vector3(scaleSize, scaleSize, scaleSize);
        }
    }

    public override void SetEditMode(bool flag)
    {
        base.SetEditMode(flag);
        // Only one handle exists at a time; turning edit mode on again keeps the existing one.
        if(flag && rayStartEditingGO == null)
        {
            // The handle goes under the label's parent, so it moves with the attached object but
            // not with the label.
            rayStartEditingGO = Instantiate(draggableCube, GetComponent<AnnotationLineRendererUpdate>().rayStartingPoint.transform.position, new Quaternion(0, 0, 0, 0), transform.parent);
            rayStartEditingGO.transform.localScale = transform.lossyScale * 7;
            rayStartEditingGO.GetComponent<IxsaRaInteractable>().draggingStartStopEvent.AddListener(UpdateRayStartingPosition);
            rayStartEditingGO.name = "rayEditingGameObject" + GetID();
            CameraRaycastObjectRegistration.instance.RegisterObject(rayStartEditingGO);
        }
        else if (!flag)
        {
            if(rayStartEditingGO)
            { 
                CameraRaycastObjectRegistration.instance.DeregisterObject(rayStartEditingGO);
                Destroy(rayStartEditingGO);
            }
        }
    }

    private void UpdateRayStartingPosition(bool flag)
    {
        editingRay = flag;
        // Ownership is taken before editing so that the changed ray start is sent from this
        // participant.
        if (!uiLabelAnnotation.IsOwnedByMe())
        {
            uiLabelAnnotation.TakeOwnership();
        }
        // The position is saved to the database only once, when the drag ends, not on every frame.
        if (!flag)
        {
            UpdateAnnotationJson();
        }
    }

    private void UpdaterayEditingGameObjectPosition(Vector3 newPosition)
    {  
        if(rayStartEditingGO && !editingRay)
        {
            // The new position is relative to the label's parent, which is also the handle's parent.
            rayStartEditingGO.transform.localPosition = newPosition;
        }
    }
}
