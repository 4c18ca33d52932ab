/*
 * Lets the user place label annotations on fixtures by casting a ray. CreateAnnotation spawns a
 * label from the manager's first prefab just in front of a hit on an object with a Fixture
 * ancestor. Before registering the label's JSON, it sets the label's parent, ray start, scale,
 * visibility range, design colour and rotation. While the input is held, UpdateAnnotationPosition
 * slides the label along the current ray; EndCreateAnnotation then saves the JSON and releases it,
 * and the input classes call the three in that order. While the tool is enabled, label visibility
 * is forced on, and the earlier state is restored on disable.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using IxsaRa.RayPointer;
using IxsaRa.Core;
using IxsaRa.ViewingSetupModule;
using IxsaRa.OldUI;
using TelneMex;

using Range = global::Range<float>; //override to avoid using System.Range

public class CreateAnnotationTool : ToolBaseClass
{
    /// <summary>
    /// Mirrors the flag last passed to Enable so ToggleEnable can invert it.
    /// </summary>
    private bool createAnnotationFlag = false;
    private GameObject annotationLabel = null;
    /// <summary>
    /// Distance from the tool's position along the ray at which the label being placed is held;
    /// during placement it only ever decreases.
    /// </summary>
    public float distance = 0f;
    private AnnotationsManager.VisibilityState preToolVisibilityState;
    /// <summary>
    /// Lets the visibility listener skip the first change it receives after enabling.
    /// </summary>
    bool first = false;
    private Vector3 createdPosition;

    public override void Awake()
    {
        base.Awake();
        sceneObjectDraggingSupport = true;
        uiObjectDraggingSupport = true;
        iconPath = "Textures/Icons/Label";
        enableEvent.AddListener(OnEnableEvent);
        // The tool starts disabled and runs only once something enables the component.
        this.enabled = false;
    }

    public override void OnEnable()
    {
        base.OnEnable();
        preToolVisibilityState = LabelAnnotationsManager.instance.GetVisibilityState();
        LabelAnnotationsManager.instance.SetVisibilityState(AnnotationsManager.VisibilityState.On);
        first = true;
        // Any visibility change after that first one is recorded, so OnDisable restores the user's
        // latest choice made while the tool was on rather than the state from before it.
        LabelAnnotationsManager.instance.visibilityChange.AddListener((AnnotationsManager.VisibilityState visibilityState) => {
            if (first)
            {
                first = false;
                return;
            }
            else
                preToolVisibilityState = visibilityState;
        });
    }

    public override void OnDisable()
    {
        base.OnDisable();
        LabelAnnotationsManager.instance.SetVisibilityState(preToolVisibilityState);
    }

    public override void Enable(bool flag)
    {
        base.Enable(flag);
        createAnnotationFlag = flag;

        if (!flag)
            annotationLabel = null;
    }

    public void ToggleEnable()
    {
        createAnnotationFlag = !createAnnotationFlag;
        Enable(createAnnotationFlag);
    }

    private void OnEnableEvent(bool flag)
    {
        LabelAnnotationsManager.instance.EnableEditing(flag);
    }

    /// <summary>
    /// Creates an annotation at the position where the ray hits a fixture in the scene. Nothing is created if the ray hits no object or a UI element.
    /// </summary>
    public void CreateAnnotation()
    {
        Vector3 realPoint = new Vector3();
        GameObject parentOfAnnotation = null;
        PointerHitInfo _hitInfo;
        _hitInfo = rayPointer.hitInfo;
        // A distance of zero or less means the ray hit nothing.
        if (_hitInfo.distance > 0)
        {
            realPoint = _hitInfo.point;
            GameObject hitObj = _hitInfo.gameObject;
            GameObject currObj = hitObj;
            if (hitObj != null && hitObj.layer == LayerMask.NameToLayer("UI"))
                return;
            // Walks from the hit object up through its parents and stops at the first with a
            // Fixture component; if none is found no annotation is created, though distance has
            // still been set below.
            while (currObj != null && parentOfAnnotation == null)
            {
                if (currObj.transform.GetComponent<Fixture>())
                {
                    parentOfAnnotation = currObj;
                }
                if (currObj.transform.parent != null)
                {
                    currObj = currObj.transform.parent.gameObject;
                }
                else
                    currObj = null;
            }
            // Keeps the label 0.01 units in front of the surface, so a hit at 2.0 gives 1.99.
            distance = _hitInfo.distance - 0.01f;
        }
        else
            return;

        if (parentOfAnnotation != null)
        {

            // Measured from this tool's position along the ray direction.
            Vector3 _tempLocation = this.transform.position + rayPointer.ray.direction * distance;
            //set initial annotation size based on scale
            float scale = (this.transform.lossyScale.x * 0.004f);
            if (scale > 100f)
            {
                scale = 100f;
            }
            else if (scale < 0.001f)
            {
                scale = 0.1f;
            }
            annotationLabel = Instantiate(LabelAnnotationsManager.instance.annotationLabelPrefabs[0].gameObject, _tempLocation, new Quaternion(0, 0, 0, 0));
            UILabelAnnotation uiLabelAnnotation = annotationLabel.GetComponent<UILabelAnnotation>();
            uiLabelAnnotation.SetBillboard(false);
            uiLabelAnnotation.SetParentGameObject(parentOfAnnotation.name);

            //set ray starting position - should be done AFTER a parent is assigned (see UILabel.cs SetParentGameObject())
            GameObject indicator = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            indicator.transform.localScale = Vector3.zero;
            indicator.transform.position = _hitInfo.point;
            indicator.transform.SetParent(uiLabelAnnotation.transform.parent, true);
            uiLabelAnnotation.SetRayStartingPosition(indicator.transform.localPosition);
            Destroy(indicator);

            //set scale
            uiLabelAnnotation.SetScale(scale);

            //set right visibility range
            Range tempRange = new Range();
            // Picks the decade bucket containing the scale, e.g. 0.004 falls in 0 to 1 and 3 in 1
            // to 10.
            if (scale < 1)
            {
                tempRange = new Range(0, 1);
            }
            else if (scale < 10)
            {
                tempRange = new Range(1, 10);
            }
            else if (scale < 100)
            {
                tempRange = new Range(10, 100);
            }
            else if (scale < 1000)
            {
                tempRange = new Range(100, 1000);
            }
            else
            {
                tempRange = new Range(1000, 10000);
            }

            Range? latestVisibilityRange = LabelAnnotationsManager.instance.GetLatestVisibilityRange();
            // A range the manager recorded last takes precedence over the computed bucket.
            if (latestVisibilityRange != null)
            {
                uiLabelAnnotation.SetVisibilityRange((Range)latestVisibilityRange);
            }
            else
            {
                uiLabelAnnotation.SetVisibilityRange(tempRange);
            }

            //set right design id
            Color color = LabelAnnotationsManager.instance.GetLatestDesign();
            // Snaps the manager's latest colour to a design id and back, so the label gets that
            // design's own colour.
            int id = annotationLabel.GetComponent<AnnotationDesign>().GetDesignIDByColor(color);
            color = annotationLabel.GetComponent<AnnotationDesign>().GetDesignColorByID(id);
            uiLabelAnnotation.SetDesign(color);

            //set rotation
            Vector3 newDirection = new Vector3(-_hitInfo.normal.x, -_hitInfo.normal.y, -_hitInfo.normal.z);
            Vector3 upVector;
            // Walls and downward faces (normal.y below 0.5) use world up; on upward faces the
            // label's up points from the camera's projection to the label's projection on a plane
            // perpendicular to the normal, away from the camera across the surface.
            if (_hitInfo.normal.y < 0.5f)
            {
                upVector = new Vector3(0, 1, 0);
            }
            else
            {
                Vector3 position = Vector3.ProjectOnPlane(annotationLabel.transform.position, _hitInfo.normal);
                Vector3 cameraPosition = Vector3.ProjectOnPlane(GameObject.FindGameObjectWithTag("MainCamera").transform.position, _hitInfo.normal);
                upVector = Vector3.Normalize(position - cameraPosition);
            }
            Quaternion newRotation = Quaternion.LookRotation(newDirection, upVector);
            annotationLabel.transform.rotation = newRotation;
            
            LabelAnnotationsManager.instance.CreateNewAnnotationJson(annotationLabel, true);
            // Stores the actual hit point, which UpdateAnnotationPosition measures against to
            // decide billboarding.
            createdPosition = realPoint;
        }
    }

    /// <summary>
    /// Updates the position and direction of the annotation label during the creation of the annotation.
    /// </summary>
    public void UpdateAnnotationPosition()
    {
        if (annotationLabel)
        {
            PointerHitInfo _hitInfo;
            _hitInfo = rayPointer.hitInfo;

            // Ownership is taken again on every update while placing.
            if (annotationLabel.GetComponent<UIAnnotation>())
                annotationLabel.GetComponent<UIAnnotation>().TakeOwnership();

            // A nearer non-UI hit pulls the label to 0.01 in front of it, e.g. distance 1.99 and a
            // hit at 1.5 give 1.49; farther hits leave distance unchanged, so the label just
            // follows the ray.
            if (_hitInfo.distance > 0 && _hitInfo.distance < distance && _hitInfo.gameObject.layer != LayerMask.NameToLayer("UI"))
            {
                distance = _hitInfo.distance - 0.01f;
                annotationLabel.transform.position = this.transform.position + rayPointer.ray.direction * distance;
            }
            else
            {
                annotationLabel.transform.position = this.transform.position + rayPointer.ray.direction * distance;
            }
            //show billboard behavior when label was created in VR space (distance to created position > 5cm away)
            if (Vector3.Distance(annotationLabel.transform.position, createdPosition) > 0.05 * transform.lossyScale.x)
            {
                annotationLabel.GetComponent<UILabelAnnotation>().SetBillboard(true);
            }
            annotationLabel.GetComponent<AnnotationLineRendererUpdate>().UpdateLineRenderer();
        }
    }

    /// <summary>
    /// Ends the creation of the annotation.
    /// </summary>
    public void EndCreateAnnotation()
    {
        if (annotationLabel)
        {
            // On mobile devices an editor is opened for the new label when placement ends.
            if (UserManager.instance.GetLocalUser().GetDeviceType() == ViewingSetup.DeviceType.Mobile)
            {
                annotationLabel.GetComponent<AnnotationEditor>().CreateEditing();
            }
        }
        GameObject tempLabel = annotationLabel;
        if (annotationLabel)
            LabelAnnotationsManager.instance.UpdateAnnotationJson(LabelAnnotationsManager.instance.GetAnnotationJson(tempLabel).id);
        annotationLabel = null;
        // Resets the inherited actionFlag along with the label reference.
        actionFlag = false;
    }
}
