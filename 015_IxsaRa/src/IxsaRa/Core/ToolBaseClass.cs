using System.Collections.Generic;
using UnityEngine;


using UnityEngine.Events;
using UnityEngine.InputSystem;
using System.Threading.Tasks;

using IxsaRa.RayPointer;
using IxsaRa.Interactables;
using IxsaRa.Interactables;
using IxsaRa.InputSystem;

using IxsaRa.ViewingSetupModule;

namespace IxsaRa.Core
{
    /// <summary>
    /// Tool Base Class that has to be inherited by any new Tool. This Class provides some base Funtionality like dragging, rotating or grabbing interactables. To make the Tools known to IxsaRa the new Tool has to be registered with the InteractionSetupInitializer. A base functionality of a Tool is a unified interface for enabling/disabling and checking for activation which ever controller the tool is assigned to. A Tool should contain Raycasting, User feedback for Hit and Non-Hit (not as strictly necessary).
    /// </summary>
    public class ToolBaseClass : MonoBehaviour
    {
        /// <summary>
        /// Taken from outside; most calls below use it without a null check, so it must be set
        /// before the tool is enabled or used.
        /// </summary>
        [HideInInspector] public RayPointer.RayPointer rayPointer;
        [Header("Ray Pointer Settings")]
        [Tooltip("Ray Length [m]")][Range(1.0f, 50.0f)] public float rayLength = 100.0f;
        [Tooltip("Ray Width [m]")][Range(0.01f, 0.1f)] public float rayWidth = 0.015f;
        [Tooltip("Intersection Sphere Size [m]")][Range(0.01f, 0.2f)] public float intersectionSphereSize = 0.03f;

        /// <summary>
        /// Holds what the current drag grabbed so the release can undo it; null when nothing is
        /// dragged.
        /// </summary>
        IxsaRaInteractable rayInteractable;    // if none physics object has been picked => null

        RotationKnobHandle rotationKnobHandle;

        RotationLeverHandle rotationLeverHandle;

        public string toolName;

        private bool useGeometryRaycast = true;

        /// <summary>
        /// Define if Tool is currently activated/enabled by user
        /// </summary>
        public bool enabledFlag;

        bool useUIRaycast;

        protected List<string> disabledForUserRole = new();


        public string iconPath;


        //Support for basic actions based on Raycasting
        public bool sceneObjectDraggingSupport;
        public bool uiObjectDraggingSupport;

        private HighlightSystem highlightSystem;
        private HighlightHandle highlightHandle;

        private Grabbable grabbable;
        private RotationTool rotationTool;

        public UnityEvent<bool> enableEvent = new UnityEvent<bool>();   //true -> enable, false -> disable

        /// <summary>
        /// True while a drag or knob/lever turn is ongoing; RayUpdate stops re-casting while it is
        /// set.
        /// </summary>
        public bool actionFlag;

        //These Variables are used to avoid moving the ray on the first actionFrame
        //Rationale is the R key also used W/A/S/D that are needed in the left hand, while the right hand is already positioning the ray
        bool rayVisualizationEnabled = false;
        /// <summary>
        /// Set on Enable and honoured on the next allowed ray update, so the ray only appears after
        /// it was placed once.
        /// </summary>
        bool rayVisualizationEnableRequest = false;

        //Reason for using disable on top of None: OR Semantics for multiple colliders
        protected bool blockedByXRIT = false;
        
        /// <summary>
        /// Awake needs InteractionSetupInitializer.instance to exist already, or it throws.
        /// </summary>
        public virtual void Awake()
        {
            toolName = GetType().Name;

            //Register to our Tool Handling
            InteractionSetupInitializer.instance.RegisterInitilizedTool(this);


            //registration
            if (InteractorEventAggregator.instances.Count > 0)
                RegisterNewXRITInteractorEventAggregator(InteractorEventAggregator.instances[0]);
            else
                InteractorEventAggregator.instanceAdded.AddListener(RegisterNewXRITInteractorEventAggregator);
        }


        /// <summary>
        /// Removes itself from instanceAdded after the first call, so later aggregators are not
        /// followed.
        /// </summary>
        private void RegisterNewXRITInteractorEventAggregator(InteractorEventAggregator interactorEventAggregator)
        {
            Debug.Log("tool interactorEventAggregator register");
            interactorEventAggregator.firstInteractionStarted.AddListener(() => {
                blockedByXRIT = true;
            });
            interactorEventAggregator.lastInteractionEnded.AddListener(() => {
                blockedByXRIT = false;
            });

            InteractorEventAggregator.instanceAdded.RemoveListener(RegisterNewXRITInteractorEventAggregator);
        }

        public virtual void OnEnable()
        {
            enableEvent.Invoke(true);
        }
        public virtual void OnDisable()
        {
            // Turning the ray off before raising the event ensures no ray is left shown by a
            // disabled component.
            Enable(false);
            enableEvent.Invoke(false);
        }

        // Using Late Update as the line renderer is updated in Late Update, preventing jittering
        public virtual void LateUpdate()
        {
            // Drawn in LateUpdate because the line renderer is too; otherwise it jitters a frame
            // behind.
            if (!blockedByXRIT && enabledFlag && rayVisualizationEnabled && rayPointer != null)
                rayPointer.UpdateRayVisualization();
        }

        /// <summary>
        /// Enabled or Disable the Tool. Use this to have a unified interface to activate any Tool.
        /// </summary>
        /// <param name="flag"></param>
        public virtual void Enable(bool flag)
        {
            enabledFlag = flag;

            if (rayPointer != null)
            {
                rayPointer.Enable(enabledFlag);
                // Enabling only requests the drawing; it is shown after the next ray update not
                // blocked by XR interaction.
                EnableRayPointerVisualization(enabledFlag);
                if (enabledFlag)
                {
                    // Settings are pushed to the shared pointer every time the tool is enabled,
                    // since several tools may use one pointer with other settings.
                    rayPointer.EnableGeometryRaycast(useGeometryRaycast);
                    rayPointer.EnableUIRaycast(useUIRaycast);
                    rayPointer.SetRayLength(rayLength);
                    rayPointer.SetRayWidth(rayWidth);
                    rayPointer.SetIntersectionSphereSize(intersectionSphereSize);
                }
            }
        }

        /// <summary>
        /// Enable the Raycasting on Geometry Objects (this also includes Physics and all other geometry colliders)
        /// </summary>
        /// <param name="flag"></param>
        public void EnableGeometryRaycast(bool flag)
        {
            useGeometryRaycast = flag;
        }

        /// <summary>
        /// Enable or Disable the Raycast hits on UI Objects
        /// </summary>
        /// <param name="flag"></param>
        public void EnableUIRaycast(bool flag)
        {
            useUIRaycast = flag;
            // Only forwarded while enabled; otherwise it takes effect at the next Enable(true).
            if (enabledFlag)
                rayPointer.EnableUIRaycast(useUIRaycast);
        }

        public bool GetUIRaycast()
        {
            return useUIRaycast;
        }

        /// <summary>
        /// Get the Interactable that is associated with the ray if interactables is enabled
        /// </summary>
        /// <returns></returns>
        public IxsaRaInteractable GetRayInteractable()
        {
            return rayInteractable;
        }

        public virtual async Task<PointerHitInfo> AsyncRayUpdate(Ray ray, float? pickDist = null, Vector3? feedbackRayOrigin = null)
        {
            PointerHitInfo hit = null;
            // While blocked, the drawing is hidden and a show request is kept so the ray returns
            // once the block ends; the result is null then.
            if (!blockedByXRIT)
            {
                hit = await rayPointer.AsyncRaycast(ray, pickDist, feedbackRayOrigin);

                if (rayVisualizationEnableRequest)
                {
                    rayVisualizationEnableRequest = false;
                    rayVisualizationEnabled = true;
                    rayPointer.EnableRayPointerVisualization(true);
                }
            }
            else
            {
                rayVisualizationEnableRequest = true;
                rayPointer.EnableRayPointerVisualization(false);
            }
            return hit;
        }

        /// <summary>
        /// Update RayPointer with Ray or Pose update. This function is used to trigger raycasting and ray visualization updates.
        /// </summary>
        /// <param name="ray"></param>
        public void RayUpdate(Ray ray, float? pickDist = null, Vector3? feedbackRayOrigin = null)
        {
            if (blockedByXRIT)
                return;

            // While an action is ongoing the ray is not re-cast, so the held object stays the hit.
            if (!actionFlag)
            {
                rayPointer.Raycast(ray, pickDist, feedbackRayOrigin);
            }

            if (rayVisualizationEnableRequest)
            {
                rayVisualizationEnableRequest = false;
                rayVisualizationEnabled = true;
                rayPointer.EnableRayPointerVisualization(true);
            }
        }

        public void EnableRayPointerVisualization(bool flag)
        {
            rayVisualizationEnableRequest = flag;

            // Turning off takes effect at once; turning on waits for a ray update.
            if (!rayVisualizationEnableRequest)
            {
                rayVisualizationEnabled = false;
                rayPointer.EnableRayPointerVisualization(false);
            }
        }

        public void UpdateRayVisualization()
        {
        }

        /// <summary>
        /// Start or stop the main action of the tool. A Tool should not start a new action if another action is still ongoing.
        /// </summary>
        /// <param name="flag"></param>
        /// <param name="controller"></param>
        public virtual void StartStopAction(bool flag, GameObject controller = null)
        {
            // While an XR interaction is ongoing no action is started; a stop is still handled.
            if (blockedByXRIT && flag)
                return;
            if (flag && controller == null)
                controller = gameObject;
            // Enable Drag Support
            if (InteractionSettings.instance == null || InteractionSettings.instance != null && InteractionSettings.instance.mode != InteractionSettings.InteractionMode.Interactables)
            HandleDraggingAction(flag, controller);

            HandleRotationKnobAction(flag, controller);

            HighlightAction(flag);

            GrabbingAction(flag);

            // UI clicks go through the UIRayCaster on this object; flag works as button down and
            // up.
            if (useUIRaycast && GetComponent<IxsaRa.RayPointer.UIRayCaster>() != null)
            {
                //Enable UI RayCast
                gameObject.GetComponent<IxsaRa.RayPointer.UIRayCaster>().SelectDown = flag;
            }
        }

        public bool LastRaycastHitSomething()
        {
            // A hit counts only with positive distance and an object, so a zero-distance hit is
            // ignored.
            if (!blockedByXRIT && rayPointer != null && rayPointer.hitInfo != null && rayPointer.hitInfo.distance > 0 && rayPointer.hitInfo.gameObject != null)
                return true;
            return false;
        }





        private void HandleDraggingAction(bool flag, GameObject attachmentRoot = null)
        {
            if (flag)
            {
                if (LastRaycastHitSomething())
                {
                    //Enable Dragging of object
                    rayInteractable = rayPointer.hitInfo.gameObject.GetComponentInParent<DragTrigger>()?.rayInteractable;
                    if (rayInteractable != null)
                    {
                        rayInteractable.ActivateDragging(true, attachmentRoot, rayPointer.hitInfo.point, this);
                        actionFlag = true;

                        //disable colliders to avoid further raycast hits
                        rayPointer.EnableColliders(false);
                    }
                }
            }
            else
            {
                //Disable Dragging of Object
                if (rayInteractable != null)
                {
                    rayInteractable.ActivateDragging(false);
                    rayInteractable = null;
                    actionFlag = false;

                    //reenable colliders
                    rayPointer.EnableColliders(true);
                }
            }
        }


        private void HandleRotationKnobAction(bool flag, GameObject controller = null)
        {
            if (flag)
            {
                if (LastRaycastHitSomething())
                {
                    //Enable RotationKnobHandle on Object
                    rotationKnobHandle = rayPointer.hitInfo.gameObject.GetComponentInParent<RotationKnobHandle>(true);

                    rotationLeverHandle = rayPointer.hitInfo.gameObject.GetComponentInParent<RotationLeverHandle>(true);

                    if (rotationKnobHandle != null)
                    {
                        rotationKnobHandle.Enable(true, controller);
                        actionFlag = true;

                        //disable colliders to avoid further raycast hits
                        rayPointer.EnableColliders(false);
                    }
                    else if (rotationLeverHandle)
                    {
                        rotationLeverHandle.Enable(true, controller);
                        actionFlag = true;
                        rayPointer.EnableColliders(false);
                    }
                }
            }
            else
            {
                //Disable RotationKnobHandle on Object
                if (rotationKnobHandle != null)
                {
                    rotationKnobHandle.Enable(false, null);
                    rotationKnobHandle = null;
                    actionFlag = false;

                    //reenable colliders
                    rayPointer.EnableColliders(true);
                }
                else if (rotationLeverHandle)
                {
                    rotationLeverHandle.Enable(false, null);
                    rotationLeverHandle = null;
                    actionFlag = false;
                    rayPointer.EnableColliders(true);
                }
            }
        }



        private void HighlightAction(bool flag)
        {
            if (flag)
            {

                //Select Highlitable Objects
                if (LastRaycastHitSomething() && rayPointer.hitInfo.distance > 0 && rayPointer.hitInfo.gameObject != null)
                {
                    highlightHandle = rayPointer.hitInfo.gameObject.GetComponent<HighlightHandle>();
                    if (highlightSystem == null)
                    {
                        // The highlight system is searched for by the name "Controller" and cached
                        // after it is found.
                        GameObject go = GameObject.Find("Controller");
                        if (go && !highlightSystem)
                            highlightSystem = go.GetComponent<HighlightSystem>();
                    }
                    if (highlightSystem != null && highlightHandle != null)
                        highlightSystem.UpdateSelectedObject(rayPointer.hitInfo.gameObject, rayPointer.hitInfo.point);
                }
            }
            else
            {
                //Remove selection when selection is active
                if (LastRaycastHitSomething())
                {
                    if (rayPointer.hitInfo.gameObject != null)
                    {
                        if (highlightSystem == null)
                        {
                            GameObject go = GameObject.Find("Controller");
                            if (go && !highlightSystem)
                                highlightSystem = go.GetComponent<HighlightSystem>();
                        }
                        if (highlightSystem != null && highlightHandle != null)
                            highlightSystem.UpdateSelectedObject(rayPointer.hitInfo.gameObject, rayPointer.hitInfo.point, false);
                    }
                    else
                    {
                        if (highlightSystem != null)
                            highlightSystem.UpdateSelectedObject(null, Vector3.zero);
                    }
                }
            }
        }

        private void GrabbingAction(bool flag)
        {
            if (flag)
            {
                //Start manipulation of grabbable objects
                if (LastRaycastHitSomething() && rayPointer.hitInfo.distance > 0 && rayPointer.hitInfo.gameObject != null)
                {
                    grabbable = rayPointer.hitInfo.gameObject.GetComponent<Grabbable>();

                    if (grabbable)
                    {
                        GameObject tempGrabbedObject = rayPointer.hitInfo.gameObject.GetComponent<Grabbable>().grabbedObject;
                        //Enable RotationTool on Manipulatable Object
                        rotationTool = tempGrabbedObject.GetComponent<RotationTool>();
                        if (rotationTool != null && grabbable != null)
                            rotationTool.ChangeManipulationState(tempGrabbedObject, gameObject, true);
                    }
                }
            }
            else
            {
                // Manipulation stops on release whether or not the last raycast hit something.
                if (LastRaycastHitSomething())
                {
                    if (rayPointer.hitInfo.gameObject != null)
                    {
                        if (rotationTool != null)
                        {
                            rotationTool.ChangeManipulationState(null, gameObject, false);
                            rotationTool = null;
                        }
                    }
                    else
                    {
                        if (rotationTool != null)
                        {
                            rotationTool.ChangeManipulationState(null, gameObject, false);
                            rotationTool = null;
                        }
                    }
                }
                else if (rotationTool != null)
                {
                    rotationTool.ChangeManipulationState(null, gameObject, false);
                    rotationTool = null;
                }

            }
        }
    }
}
