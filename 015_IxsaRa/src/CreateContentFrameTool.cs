/*
 * Places content frames on fixtures hit by the tool's ray. While the component is enabled it
 * forces content frames visible, and on disable it restores the saved visibility. CreateAnnotation
 * finds the nearest ancestor of the hit object carrying a TelneMex.Fixture. It then instantiates
 * the frame prefab in front of the hit point under a ScaleCompensation container on that fixture,
 * sizes, scales and orients it against the surface, and registers it with ContentFramesManager.
 * EndCreateAnnotation opens editing on HMD devices and pushes the frame's final state to the
 * manager.
 */
using UnityEngine;
using TelneMex;
using IxsaRa.Core;
using IxsaRa.ViewingSetupModule;
using UnityEngine.Events;
using IxsaRa.RayPointer;

public class CreateContentFrameTool : ToolBaseClass
{
    /// <summary>
    /// Mirrors the last Enable flag so ToggleEnable can flip it.
    /// </summary>
    bool createAnnotationFlag = false;
    /// <summary>
    /// Frame created during the current press; cleared by EndCreateAnnotation or Enable(false).
    /// </summary>
    GameObject annotationLabel = null;

    /// <summary>
    /// Ray distance used for the last placed frame, 0.05 short of the hit.
    /// </summary>
    public float distance = 0;

    AnnotationsManager.VisibilityState preToolVisibilityState;
    

    public override void Awake()
    {
        base.Awake();
        sceneObjectDraggingSupport = true;
        uiObjectDraggingSupport = true;

        iconPath = "Textures/Icons/content-frame-tool";

        enableEvent.AddListener(OnEnableEvent);

        // Starts disabled; becomes active only when something enables the component.
        enabled = false;
    }

    private void Start()
    {

    }

    private void Update()
    {

    }

    public override void OnEnable()
    {
        base.OnEnable();

        
        preToolVisibilityState = ContentFramesManager.instance.GetVisibilityState();

        ContentFramesManager.instance.SetVisibilityState(AnnotationsManager.VisibilityState.On);

        // Visibility changes made while the tool is active overwrite the saved state, so OnDisable
        // restores the latest choice.
        ContentFramesManager.instance.visibilityChange.AddListener((AnnotationsManager.VisibilityState visibilityState) =>
        {
            preToolVisibilityState = visibilityState;
        });
    }

    public override void OnDisable()
    {
        base.OnDisable();
        ContentFramesManager.instance.SetVisibilityState(preToolVisibilityState);
    }



    public void OnDestroy()
    {
        base.OnDisable();
    }

    public override void Enable(bool flag)
    {
        base.Enable(flag);
        // Disabling drops the reference to the current frame without ending its creation.
        createAnnotationFlag = flag;
        if(!flag)
        {
            annotationLabel = null;
        }
    }

    public void ToggleEnable()
    {

        createAnnotationFlag = !createAnnotationFlag;

        Enable(createAnnotationFlag);
    }

    /// <summary>
    /// Forwarded from enableEvent: switches editing on or off in the instructions and content frame
    /// managers together.
    /// </summary>
    void OnEnableEvent(bool flag)
    {
        InstructionsManager.instance.EnableEditing(flag);
        ContentFramesManager.instance.EnableEditing(flag);
    }

    public void CreateAnnotation()
    {
        Vector3 hitPoint = Vector3.zero;

        GameObject scalingObject = null;

        var hitInfo = rayPointer.hitInfo;

        // A zero distance is treated as no hit, and nothing is created.
        if (hitInfo.distance > 0)
        {
            hitPoint = hitInfo.point;

            GameObject target = hitInfo.gameObject;

            if (target != null && target.layer == LayerMask.NameToLayer("UI"))
            {
                return;
            }

            // Walks up from the hit object through its parents and stops at the first object
            // carrying a Fixture, so the nearest fixture ancestor is used; it ends at the root if
            // none is found.
            while (target != null && scalingObject == null)
            {
                if (target.transform.GetComponent<TelneMex.Fixture>())
                {
                    scalingObject = target;
                }

                if (target.transform.parent != null)
                {
                    target = target.transform.parent.gameObject;
                }
                else
                {
                    target = null;
                }
            }

            // The frame is placed 0.05 units before the hit point, measured from this tool's
            // position along the ray direction.
            distance = hitInfo.distance - 0.05f;
        }
        else
        {
            return;
        }


        // A hit with no fixture ancestor creates nothing.
        if (scalingObject != null)
        {
            Vector3 pos = transform.position + rayPointer.ray.direction * distance;

            annotationLabel = Instantiate(ContentFramesManager.instance.contentFramePrefab.gameObject, pos, new Quaternion(0, 0, 0, 0));

            // The container starts at the fixture's position and keeps its world pose when
            // parented, so the frame moves with the fixture.
            GameObject compensationContainer = new GameObject();
            compensationContainer.name = "ScaleCompensation";
            compensationContainer.transform.position = scalingObject.transform.position;
            compensationContainer.transform.SetParent(scalingObject.transform, true);

            annotationLabel.transform.SetParent(compensationContainer.transform, true);

            var uiContentFrame = annotationLabel.GetComponent<UIContentFrame>();
            uiContentFrame.SetSizeFactor(ContentFramesManager.instance.GetLatestSize());

            float scale = 0.01f;
            Range<float> range;

            // Picks the frame scale and default visibility range from this tool's world x scale.
            // For example, lossyScale.x 5 falls in the second band (scale 0.01, range 1 to 10),
            // and 0.5 gives scale 0.001 with range 0 to 1.
            if (transform.lossyScale.x < 0.9)
            {
                scale = 0.001f;
                range = new Range<float>(0, 1);
            }
            else if (transform.lossyScale.x < 10)
            {
                scale = 0.01f;
                range = new Range<float>(1, 10);
            }
            else if (transform.lossyScale.x < 100)
            {
                scale = 0.1f;
                range = new Range<float>(10, 100);
            }
            else
            {
                scale = 1f;
                range = new Range<float>(100, 1000);
            }

            uiContentFrame.SetScale(scale);

            // A visibility range stored in the manager takes precedence over the band default.
            Range<float>? visibilityRange = ContentFramesManager.instance.GetLatestVisibilityRange();

            if(visibilityRange.HasValue)
            {
                uiContentFrame.SetVisibilityRange(visibilityRange.Value);
            }
            else
            {
                uiContentFrame.SetVisibilityRange(range);
            }
            
            uiContentFrame.SetTextFontSize(ContentFramesManager.instance.GetLatestTextFontSize());
            uiContentFrame.SetTitleFontSize(ContentFramesManager.instance.GetLatestTitleFontSize());



            // Temporary helper whose rotation gives the frame a surface-aligned local space for
            // the offset below; it is destroyed once the offset is applied.
            var tagObject = new GameObject();
            tagObject.name = "ScaleCompensation";
            tagObject.transform.position = scalingObject.transform.position;
            tagObject.transform.SetParent(compensationContainer.transform, true);


            // LookRotation points the frame's forward axis into the surface, against the normal.
            // Where normal.y is below 0.5, world up is the up hint. Otherwise the hint is the
            // direction from the camera to the frame, with both positions projected onto the
            // surface plane.
            Vector3 up = new Vector3(-hitInfo.normal.x, -hitInfo.normal.y, -hitInfo.normal.z);

            Vector3 forward;

            if (hitInfo.normal.y < 0.5)
            {
                forward = new Vector3(0, 1, 0);
            }
            else
            {

                Vector3 pos0 = Vector3.ProjectOnPlane(annotationLabel.transform.position, hitInfo.normal);
                Vector3 posCam = Vector3.ProjectOnPlane(GameObject.FindGameObjectWithTag("MainCamera").transform.position, hitInfo.normal);


                forward = Vector3.Normalize(pos0 - posCam);
            }

            Quaternion rotation = Quaternion.LookRotation(up, forward);


            tagObject.transform.rotation = rotation;


            annotationLabel.transform.SetParent(tagObject.transform, true);

            annotationLabel.transform.localRotation = new Quaternion(0, 0, 0, 0);




            // Shifts the frame in the helper's space by -(layout width + 40) × scale / 2 along x
            // and width × scale / 2 along y; for example, width 400 and scale 0.01 give -2.2 and
            // 2.0.
            annotationLabel.transform.Translate(new Vector3(-((annotationLabel.GetComponent<UIContentFrame>().verticalLayout.GetComponent<RectTransform>().rect.width + 40f) * scale) / 2f, (annotationLabel.GetComponent<UIContentFrame>().verticalLayout.GetComponent<RectTransform>().rect.width * scale) / 2f, 0), Space.Self);

            // Returns the frame to the container with its shifted position kept and the surface
            // rotation applied, before the helper is removed.
            annotationLabel.transform.SetParent(compensationContainer.transform, true);
            annotationLabel.transform.rotation = rotation;

            Destroy(tagObject);



            // Records the fixture's name on the frame before the manager stores its JSON.
            uiContentFrame.SetParentGameObject(scalingObject.name);

            ContentFramesManager.instance.CreateNewAnnotationJson(annotationLabel, true);
        }

    }

    public void EndCreateAnnotation()
    {
        // On HMD devices a finished frame goes straight into editing.
        if (annotationLabel && UserManager.instance.GetLocalUser().GetDeviceType() == ViewingSetup.DeviceType.HMD)
        {
            annotationLabel.GetComponent<AnnotationEditor>().CreateEditing();
        }

        // Clears the reference and action flag first, then updates the manager's JSON for the
        // frame through the kept copy.
        var annotationLabelCopy = annotationLabel;
        annotationLabel = null;
        actionFlag = false;

        if (annotationLabelCopy)
        {
            ContentFramesManager.instance.UpdateAnnotationJson(ContentFramesManager.instance.GetAnnotationJson(annotationLabelCopy).id);
        }
    }


}
