using UnityEngine;
using UnityEngine.UI;

using UnityEngine.XR.Hands.Samples.GestureSample;
using Futurus.RemoteInput;
using UnityEngine.XR.Hands;
using UnityEngine.XR.Interaction.Toolkit.Interactors.Visuals;
using UnityEngine.XR.Interaction.Toolkit.Interactors;
using IxsaRa.InputSystem;
using System;
using IxsaRa.Interactables;

#if VALTEZA_WEBRTC && (!UNITY_WEBGL || UNITY_EDITOR)
using WebRtcVideoPlugin;
#endif

using IxsaRa.Core;
using IxsaRa.ViewingSetupModule;

using IxsaRa.Utility;


using IxsaRa.RayPointer;

public class PointersAndInteractionsInitializer : MonoBehaviour
{

    public static PointersAndInteractionsInitializer instance { get; private set; }

    public Material lineRendererMaterial;

    void Start()
    {
        if(instance != null && instance != this)
        {
            Destroy(this);

            return;
        }

        instance = this;
    }

    public void InitInteractors(ViewingSetup viewingSetup)
    {
        GameObject viewingSetupGO = viewingSetup.gameObject;

        foreach (GameObject originGO in viewingSetup.interactionOriginList)
        {
            Pointer pointer = originGO.AddComponent<Pointer>();
            RayPointerVisualization pointerVisualization = originGO.AddComponent<RayPointerVisualization>();
            RayPointer rayPointer = originGO.AddComponent<RayPointer>();

            pointer.activeUIRaycast = true;

            if (viewingSetup.deviceType == ViewingSetup.DeviceType.DesktopMouse)
            {
                PointerProxyMouse pointerProxy = originGO.AddComponent<PointerProxyMouse>();

            }
            else if (viewingSetup.deviceType == ViewingSetup.DeviceType.DesktopTouch)
            {
                PointerProxyTouch pointerProxy = originGO.AddComponent<PointerProxyTouch>();
            }
            else if (viewingSetup.deviceType == ViewingSetup.DeviceType.HMD || viewingSetup.deviceType == ViewingSetup.DeviceType.DisplayWall || viewingSetup.deviceType == ViewingSetup.DeviceType.MobileDevice)
            {
                GameObject touchColliderGO = Utility.FindRecursive(originGO, "TouchCollider");
                if (touchColliderGO != null)
                {
                    TouchRemoteInputSender touchInputSender = touchColliderGO.AddComponent<TouchRemoteInputSender>();

                    if (originGO.GetComponent<InputAdapterHMDController>() == null)
                    {
                        originGO.AddComponent<InputAdapterHMDController>().controllerType = originGO.transform.GetComponent<InputAdapterHMDController>().controllerType;
                    }
                }
                else
                {
                    if (originGO.GetComponent<XRHandTrackingEvents>() != null)
                    {
                        Debug.Log("interaction origin with XRHandTrackingEvents");

                        HandInteractionSphere handInteractionSphere = originGO.AddComponent<HandInteractionSphere>();
                        handInteractionSphere.trackingEvents = originGO.GetComponent<XRHandTrackingEvents>();


                        GameObject touchRaycastGO = Utility.FindRecursive(originGO, "TouchRaycast");
                        if (touchRaycastGO != null)
                        {
                            Debug.Log("interaction origin with TouchRaycast " + touchRaycastGO.transform.parent.name);
                            TouchRemoteInputSender touchInputSender = touchRaycastGO.AddComponent<TouchRemoteInputSender>();
                            touchInputSender.maxLength = 0.5f;

                            if (originGO.GetComponent<XRHandTrackingEvents>().handedness == Handedness.Right)
                            {
                                GameObject pointerProxyRight = GameObject.Instantiate(Resources.Load("Right_HandPointer", typeof(GameObject))) as GameObject;

                                pointerProxyRight.GetComponent<HandInteraction>()._touchSender = touchInputSender;

                                pointerProxyRight.GetComponent<HandInteraction>().trackingHelper = originGO.GetComponent<XRHandTrackingEvents>();

                                GameObject TrackingSpaceOffsetGO = Utility.FindRecursive(viewingSetupGO, "TrackingSpaceOffset");
                                pointerProxyRight.transform.SetParent(TrackingSpaceOffsetGO.transform, false);

                            }
                            else if (originGO.GetComponent<XRHandTrackingEvents>().handedness == Handedness.Left)
                            {
                                GameObject pointerProxyLeft = GameObject.Instantiate(Resources.Load("Left_HandPointer", typeof(GameObject))) as GameObject;

                                pointerProxyLeft.GetComponent<HandInteraction>()._touchSender = touchInputSender;
                                pointerProxyLeft.GetComponent<HandInteraction>().trackingHelper = originGO.GetComponent<XRHandTrackingEvents>();

                                GameObject TrackingSpaceOffsetGO = Utility.FindRecursive(viewingSetupGO, "TrackingSpaceOffset");
                                pointerProxyLeft.transform.SetParent(TrackingSpaceOffsetGO.transform, false);

                            }
                        }

                        handInteractionSphere.handInteractionSphere = Utility.FindRecursive(originGO, "TouchInteraction");

                        XRHandSkeletonDriver handSkeleton = originGO.GetComponent<XRHandSkeletonDriver>();
                        Transform rootTransformHS = handSkeleton.rootTransform;

                        InputAdapterHMDHand handController = originGO.AddComponent<InputAdapterHMDHand>();

                        foreach (JointToTransformReference skeletonJoint in originGO.GetComponent<XRHandSkeletonDriver>().jointTransformReferences)
                        {
                            if (skeletonJoint.xrHandJointID == UnityEngine.XR.Hands.XRHandJointID.ThumbProximal)
                            {
                                handController.thumbProximalGO = skeletonJoint.jointTransform.gameObject;
                            }
                            if (skeletonJoint.xrHandJointID == UnityEngine.XR.Hands.XRHandJointID.Wrist)
                            {
                                handController.wristGO = skeletonJoint.jointTransform.gameObject;
                            }
                            if (skeletonJoint.xrHandJointID == UnityEngine.XR.Hands.XRHandJointID.ThumbTip)
                            {
                                handController.thumbTipGO = skeletonJoint.jointTransform.gameObject;
                            }
                            if (skeletonJoint.xrHandJointID == UnityEngine.XR.Hands.XRHandJointID.IndexProximal)
                            {
                                handController.indexProximalGO = skeletonJoint.jointTransform.gameObject;
                            }
                            if (skeletonJoint.xrHandJointID == UnityEngine.XR.Hands.XRHandJointID.IndexTip)
                            {
                                handController.indexTipGO = skeletonJoint.jointTransform.gameObject;
                            }
                            if (skeletonJoint.xrHandJointID == UnityEngine.XR.Hands.XRHandJointID.MiddleProximal)
                            {
                                handController.middleProximalGO = skeletonJoint.jointTransform.gameObject;
                            }
                            if (skeletonJoint.xrHandJointID == UnityEngine.XR.Hands.XRHandJointID.MiddleTip)
                            {
                                handController.middleTipGO = skeletonJoint.jointTransform.gameObject;
                            }
                        }
                    }
                }
            }
        }

        InteractionSetupInitializer.instance.InitToolSetup(viewingSetupGO.GetComponent<ViewingSetup>(), ApplicationManager.instance.GetSessionState());
    }

    public void InitGestures(ViewingSetup viewingSetup)
    {
        foreach (GameObject originGO in viewingSetup.interactionOriginList)
        {
            if (originGO.GetComponent<XRHandTrackingEvents>() != null)
            {
                        
                                if (originGO.GetComponent<XRHandTrackingEvents>().handedness == Handedness.Right)
                                 {
                                    XRHandSkeletonDriver handSkeleton = originGO.GetComponent<XRHandSkeletonDriver>();

                                    if (handSkeleton == null || handSkeleton.rootTransform == null)
                                        {
                                            Debug.LogError("XRHandSkeletonDriver or rootTransform is missing on: " + originGO.name);
                                            continue;
                                        }

                                    Transform rootTransformHS = handSkeleton.rootTransform;

                                    GameObject directInteractorRight = Instantiate(Resources.Load("right/DirectInteractor", typeof(GameObject)), rootTransformHS) as GameObject;
                                    GameObject grabGestureGO = Instantiate(Resources.Load("right/GrabGesture", typeof(GameObject)), rootTransformHS) as GameObject;
                                    GameObject releaseGestureGO = Instantiate(Resources.Load("right/ReleaseGesture", typeof(GameObject)), rootTransformHS) as GameObject;
                                    GameObject toolOpenGesture = Instantiate(Resources.Load("right/SceneSelectionToolOpenGesture", typeof(GameObject)), rootTransformHS) as GameObject;
                                    GameObject settingsOpenGesture = Instantiate(Resources.Load("right/SettingsToolOpenGesture", typeof(GameObject)), rootTransformHS) as GameObject;

                                    Image emptyImage = originGO.AddComponent<Image>();
                                    emptyImage.enabled = false;

                                    grabGestureGO.GetComponent<GrabInteraction>().directInteractor = directInteractorRight.GetComponent<XRDirectInteractor>();
                                    grabGestureGO.GetComponent<StaticHandGesture>().handTrackingEvents = originGO.GetComponent<XRHandTrackingEvents>();
                                    grabGestureGO.GetComponent<StaticHandGesture>().background = emptyImage;
                                    grabGestureGO.GetComponent<StaticHandGesture>().enabled = true;

                                    releaseGestureGO.GetComponent<StaticHandGesture>().handTrackingEvents = originGO.GetComponent<XRHandTrackingEvents>();
                                    releaseGestureGO.GetComponent<StaticHandGesture>().background = emptyImage;
                                    releaseGestureGO.GetComponent<StaticHandGesture>().gesturePerformed.AddListener(grabGestureGO.GetComponent<GrabInteraction>().StopManipulation);
                                    releaseGestureGO.GetComponent<StaticHandGesture>().enabled = true;

                                    toolOpenGesture.GetComponent<GrabFromBeneathHead>().handTrackingEvents = originGO.GetComponent<XRHandTrackingEvents>();
                                    toolOpenGesture.GetComponent<GrabFromBeneathHead>().background = emptyImage;
                                    toolOpenGesture.GetComponent<GrabFromBeneathHead>().SetDirectInteractor(directInteractorRight.GetComponent<XRDirectInteractor>());
                                    toolOpenGesture.GetComponent<GrabFromBeneathHead>().head = viewingSetup.GetCameraGO(0);
                                    toolOpenGesture.GetComponent<GrabFromBeneathHead>().hand = rootTransformHS.gameObject;
                                    toolOpenGesture.GetComponent<GrabFromBeneathHead>().enabled = true;

                                    settingsOpenGesture.GetComponent<GrabFromAboveHead>().handTrackingEvents = originGO.GetComponent<XRHandTrackingEvents>();
                                    settingsOpenGesture.GetComponent<GrabFromAboveHead>().background = emptyImage;
                                    settingsOpenGesture.GetComponent<GrabFromAboveHead>().SetDirectInteractor(directInteractorRight.GetComponent<XRDirectInteractor>());
                                    settingsOpenGesture.GetComponent<GrabFromAboveHead>().head = viewingSetup.GetCameraGO(0);
                                    settingsOpenGesture.GetComponent<GrabFromAboveHead>().hand = rootTransformHS.gameObject;
                                    settingsOpenGesture.GetComponent<GrabFromAboveHead>().enabled = true;
                                }
                                else if (originGO.GetComponent<XRHandTrackingEvents>().handedness == Handedness.Left)
                                {
                                    XRHandSkeletonDriver handSkeleton = originGO.GetComponent<XRHandSkeletonDriver>();

                                    if (handSkeleton == null || handSkeleton.rootTransform == null)
                                        {
                                             Debug.LogError("XRHandSkeletonDriver or rootTransform is missing on: " + originGO.name);
                                            continue;
                                        }

                                    Transform rootTransformHS = handSkeleton.rootTransform;

                                    GameObject directInteractorLeft = Instantiate(Resources.Load("left/DirectInteractor", typeof(GameObject)), rootTransformHS) as GameObject;
                                    GameObject grabGestureGO = Instantiate(Resources.Load("left/GrabGesture", typeof(GameObject)), rootTransformHS) as GameObject;
                                    GameObject releaseGestureGO = Instantiate(Resources.Load("left/ReleaseGesture", typeof(GameObject)), rootTransformHS) as GameObject;
                                    GameObject toolOpenGesture = Instantiate(Resources.Load("left/SceneSelectionToolOpenGesture", typeof(GameObject)), rootTransformHS) as GameObject;
                                    GameObject settingsOpenGesture = Instantiate(Resources.Load("left/SettingsToolOpenGesture", typeof(GameObject)), rootTransformHS) as GameObject;

                                    Image emptyImage = originGO.AddComponent<Image>();
                                    emptyImage.enabled = false;

                                    grabGestureGO.GetComponent<GrabInteraction>().directInteractor = directInteractorLeft.GetComponent<XRDirectInteractor>();
                                    grabGestureGO.GetComponent<StaticHandGesture>().handTrackingEvents = originGO.GetComponent<XRHandTrackingEvents>();
                                    grabGestureGO.GetComponent<StaticHandGesture>().background = emptyImage;
                                    grabGestureGO.GetComponent<StaticHandGesture>().enabled = true;

                                    releaseGestureGO.GetComponent<StaticHandGesture>().handTrackingEvents = originGO.GetComponent<XRHandTrackingEvents>();
                                    releaseGestureGO.GetComponent<StaticHandGesture>().background = emptyImage;
                                    releaseGestureGO.GetComponent<StaticHandGesture>().gesturePerformed.AddListener(grabGestureGO.GetComponent<GrabInteraction>().StopManipulation);
                                    releaseGestureGO.GetComponent<StaticHandGesture>().enabled = true;

                                    toolOpenGesture.GetComponent<GrabFromBeneathHead>().handTrackingEvents = originGO.GetComponent<XRHandTrackingEvents>();
                                    toolOpenGesture.GetComponent<GrabFromBeneathHead>().background = emptyImage;
                                    toolOpenGesture.GetComponent<GrabFromBeneathHead>().SetDirectInteractor(directInteractorLeft.GetComponent<XRDirectInteractor>());
                                    toolOpenGesture.GetComponent<GrabFromBeneathHead>().head = viewingSetup.GetCameraGO(0);
                                    toolOpenGesture.GetComponent<GrabFromBeneathHead>().hand = rootTransformHS.gameObject;
                                    toolOpenGesture.GetComponent<GrabFromBeneathHead>().enabled = true;

                                    settingsOpenGesture.GetComponent<GrabFromAboveHead>().handTrackingEvents = originGO.GetComponent<XRHandTrackingEvents>();
                                    settingsOpenGesture.GetComponent<GrabFromAboveHead>().background = emptyImage;
                                    settingsOpenGesture.GetComponent<GrabFromAboveHead>().SetDirectInteractor(directInteractorLeft.GetComponent<XRDirectInteractor>());
                                    settingsOpenGesture.GetComponent<GrabFromAboveHead>().head = viewingSetup.GetCameraGO(0);
                                    settingsOpenGesture.GetComponent<GrabFromAboveHead>().hand = rootTransformHS.gameObject;
                                    settingsOpenGesture.GetComponent<GrabFromAboveHead>().enabled = true;
                                }
                        }
                    }

                }



    public void InitXRIT(ViewingSetup viewingSetup)
    {
        //Add the script to listen the Events of the Interactors
        viewingSetup.gameObject.AddComponent<InteractorEventAggregator>();
        viewingSetup.gameObject.AddComponent<InteractorNavigationConnector>();

        foreach (GameObject originGO in viewingSetup.controllersOriginList)
        {
            if (originGO.name.Contains("Right"))
            {

                //Get the pointerProxy of the XRController
                GameObject pointerProxyRightGO = Utility.FindRecursive(originGO, "PointerProxyRight");

                //Instantiate de XRIT version of the Controller and subscribe to the pointerProxy of the XRController
                GameObject instXRITR = Instantiate((Resources.Load("Prefabs/XRITRight", typeof(GameObject))) as GameObject, originGO.transform);
                instXRITR.transform.localPosition = Vector3.zero;
                instXRITR.transform.localRotation = Quaternion.identity;
                instXRITR.GetComponent<XRInteractorLineVisual>().lineOriginTransform = pointerProxyRightGO.transform;
                instXRITR.GetComponent<XRRayInteractor>().rayOriginTransform = pointerProxyRightGO.GetComponentInChildren<Collider>().transform;

            }
            else if (originGO.name.Contains("Left"))
            {
                GameObject pointerProxyLeftGO = Utility.FindRecursive(originGO, "PointerProxyLeft");

                GameObject instXRITL = Instantiate((Resources.Load("Prefabs/XRITLeft", typeof(GameObject))) as GameObject, originGO.transform);
                instXRITL.transform.localPosition = Vector3.zero;
                instXRITL.transform.localRotation = new Quaternion(0, 0, 0, 0);
                instXRITL.GetComponent<XRInteractorLineVisual>().lineOriginTransform = pointerProxyLeftGO.transform;
                instXRITL.GetComponent<XRRayInteractor>().rayOriginTransform = pointerProxyLeftGO.GetComponentInChildren<Collider>().transform;
            }
        }
    }

}
