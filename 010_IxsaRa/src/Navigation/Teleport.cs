/*
 * Lets a user aim a controller ray or parabola, previews the landing pose, and hands the chosen
 * pose to a NavigationPlatform to move there. An outside caller drives it: SetTeleportState
 * switches phases, UpdateTeleportRayAndCalcIntersection is fed the controller matrix each update,
 * and UpdateCurrentTargetPoseVisualization moves the avatar preview. Depending on the state, a hit
 * sets position and yaw, turns only the yaw, or does both at once. Each new pose is appended to a
 * history list that ResetNavigationToLastPose pops. Entering TRANSITION applies the pose, and the
 * platform's callback or transition event returns the state to OFF.
 */
using UnityEngine;
using System.Collections.Generic;
using IxsaRa.ViewingSetupModule;
using IxsaRa.CameraRaycast;
using System;

namespace IxsaRa.Navigation
{
  public class Teleport : MonoBehaviour
  {
    public TargetSelector targetSelector;
    public GameObject mainCamera;

    public enum IntersectionMode { LINE, PARABOLA };
    public IntersectionMode intersectionMode = IntersectionMode.PARABOLA;
    public float parabolaVelocity = 10f;
    [Range(10f, 100f)]
    public float parabolaSamplingTimeStep = 0.05f;
    public int parabolaMaxSegmentCount = 35;
    public float rayWidth = 0.015f;
    public float intersectionSphereSize = 0.05f;
    /// <summary>
    /// Seconds after entering ROTATION_DEF during which hits do not change the yaw.
    /// </summary>
    public float previewUpdateBlockDuration = 0.3f;
    public bool keepUserScale = true;
    public bool staticPlaneIntersectionFlag = false;

    public NavigationPlatform navigationPlatform;
    public NavigationPlatform.TransitionType transitionType = NavigationPlatform.TransitionType.FADE_IN_FADE_OUT;
    public NavigationPlatform.ReferenceMode referenceMode = NavigationPlatform.ReferenceMode.CAMERA;

    /// <summary>
    /// Idle, Active and Targeting are aliases with the values of OFF, POSITION_DEF and
    /// ROTATION_DEF, so setting one counts as the other in every comparison here.
    /// </summary>
    public enum TeleportState { OFF, POSITION_DEF, ROTATION_DEF, TRANSITION, INSTANT_DEF, Idle = OFF, Active = POSITION_DEF, Targeting = ROTATION_DEF };
    public TeleportState teleportState = TeleportState.OFF;

    /// <summary>
    /// Filled by the target selector on each ray update and kept between calls.
    /// </summary>
    private CameraRaycastObject.CrcHitInfo hitInfo = new CameraRaycastObject.CrcHitInfo();

    private NetworkLineRenderer parabolaNLR = null;
    private NetworkGeometryPrimitive intersectionNGP = null;
    private NetworkGeometryPrefab avatarPreviewNGP = null;

    public class TargetPose
    {
      public Vector3 pos = Vector3.zero;
      public Quaternion rot = Quaternion.identity;
      public Vector3 scale = Vector3.one;

      public TargetPose(Vector3? pos = null, Quaternion? rot = null, Vector3? scale = null)
      {
        if (pos.HasValue) { this.pos = pos.Value; }
        if (rot.HasValue) { this.rot = rot.Value; }
        if (scale.HasValue) { this.scale = scale.Value; }
      }
    }
    /// <summary>
    /// History of target poses. Each new pose is appended once when created, and later edits change
    /// that same entry because the list holds the reference.
    /// </summary>
    private List<TargetPose> targetPoseList = new List<TargetPose>();
    /// <summary>
    /// Pose being defined; null means the next update starts a new pose.
    /// </summary>
    public TargetPose currentTargetPose = null;

    private float rotationEnabledTimestamp;

    /// <summary>
    /// Result of the latest ray update; cleared when the state goes to OFF.
    /// </summary>
    public bool hitFlag = false;

    void Start()
    {
      // Init network line renderer
      {
        var lrPrefab = Resources.Load("Prefabs/NetworkLineRenderer", typeof(GameObject)) as GameObject;
        var go = Instantiate(lrPrefab);
        go.name += "_Teleport_LineRenderer";
        // Parented with worldPositionStays false, so the line moves with this object.
        go.transform.SetParent(transform, false);

        parabolaNLR = go.GetComponent<NetworkLineRenderer>();
        parabolaNLR.SetEnabledFlag(false);
        parabolaNLR.SetLineWidth(rayWidth);
        parabolaNLR.SetLayerMask("Ignore Raycast");
        parabolaNLR.SetColor(Color.cyan);
      }

      // Init network geometry primitive
      {
        var ngpPrefab = Resources.Load("Prefabs/NetworkGeometryPrimitive", typeof(GameObject)) as GameObject;
        var go = Instantiate(ngpPrefab);
        go.name += "_Teleport_IntersectionPoint";
        go.transform.SetParent(transform, false);

        intersectionNGP = go.GetComponent<NetworkGeometryPrimitive>();
        intersectionNGP.InitPrimitive(PrimitiveType.Sphere);
        intersectionNGP.SetEnabledFlag(false);
        intersectionNGP.SetColor(Color.yellow);
        intersectionNGP.SetTransform(null, null, new Vector3(intersectionSphereSize, intersectionSphereSize, intersectionSphereSize));
        intersectionNGP.SetLayerMask("Ignore Raycast");
      }

      // Init network geometry prefab (for target pose visualization)
      {
        // Unlike the line and sphere, the preview is not parented to this object.
        var ngpPrefab = Resources.Load("Prefabs/NetworkGeometryPrefab", typeof(GameObject)) as GameObject;
        var go = Instantiate(ngpPrefab);
        go.name += "_Teleport_PosePreview";

        avatarPreviewNGP = go.GetComponent<NetworkGeometryPrefab>();
        avatarPreviewNGP.SetPrefabPath("Navigation/Avatar/Avatar-PosePreview");
        avatarPreviewNGP.SetEnableFlag(false);
        avatarPreviewNGP.SetLayerMask("Ignore Raycast");
      }

      // navigationPlatform is dereferenced here, so it must be assigned before Start runs.
      navigationPlatform.navScaleChangedEvent.AddListener(OnNavScaleChangedEvent);
      navigationPlatform.RegisterTransitionEventListener(OnTransitionEvent);
    }

    private void OnDestroy()
    {
      if (parabolaNLR != null) { DestroyImmediate(parabolaNLR.gameObject); }
      if (intersectionNGP != null) { DestroyImmediate(intersectionNGP.gameObject); }
      if (avatarPreviewNGP != null) { DestroyImmediate(avatarPreviewNGP.gameObject); }
    }

    public void SetTeleportState(TeleportState teleportState)
    {
      // Setting the current state again does nothing, so repeated ROTATION_DEF calls do not
      // refresh its timestamp.
      if (this.teleportState == teleportState) { return; }
      this.teleportState = teleportState;

      if (this.teleportState == TeleportState.OFF) // off
      {
        hitFlag = false;
        parabolaNLR.SetEnabledFlag(false);
        intersectionNGP.SetEnabledFlag(false);
        avatarPreviewNGP.SetEnableFlag(false);
      }
      else if (this.teleportState == TeleportState.INSTANT_DEF) // instant def
      {
        parabolaNLR.SetEnabledFlag(true);
        intersectionNGP.SetEnabledFlag(true);
        avatarPreviewNGP.SetEnableFlag(true);
      }
      else if (this.teleportState == TeleportState.POSITION_DEF) // position def
      {
        parabolaNLR.SetEnabledFlag(true);
        intersectionNGP.SetEnabledFlag(true);
        avatarPreviewNGP.SetEnableFlag(true);
      }
      else if (this.teleportState == TeleportState.ROTATION_DEF) // rotation def
      {
        parabolaNLR.SetEnabledFlag(true);
        intersectionNGP.SetEnabledFlag(true);
        avatarPreviewNGP.SetEnableFlag(true);

        rotationEnabledTimestamp = Time.time;
      }
      else if (this.teleportState == TeleportState.TRANSITION) // transition
      {
        // Ray and sphere are hidden, but the avatar preview stays visible through the transition.
        parabolaNLR.SetEnabledFlag(false);
        intersectionNGP.SetEnabledFlag(false);

        if (currentTargetPose != null)
        {
          // Of the three callbacks, the first clears currentTargetPose so the next aim starts a
          // new pose, and the third returns the state to OFF; the middle one is null.
          navigationPlatform.ApplyNavigationPose(currentTargetPose.pos, currentTargetPose.rot, currentTargetPose.scale, transitionType, referenceMode,
          () => {
            currentTargetPose = null;
           }, null, () => {
            SetTeleportState(TeleportState.OFF);
          });
        }
        else
        {
          // With no pose to apply, fall straight back to OFF; the recursion ends because OFF
          // differs from TRANSITION.
          SetTeleportState(TeleportState.OFF);
        }
      }
    }

    /// <summary>
    /// Pops the newest history entry and applies it, returning false on an empty history. A pose
    /// still being defined is already in the list, so it is the one popped.
    /// </summary>
    public bool ResetNavigationToLastPose()
    {
      if (targetPoseList.Count == 0) { return false; }
      var tp = targetPoseList[targetPoseList.Count - 1];
      targetPoseList.RemoveAt(targetPoseList.Count - 1);
      currentTargetPose = null;
      navigationPlatform.ApplyNavigationPose(tp.pos, tp.rot, tp.scale, transitionType, referenceMode);
      return true;
    }

    public void ClearTeleportHistory()
    {
      targetPoseList.Clear();
      currentTargetPose = null;
    }

    public void UpdateTeleportRayAndCalcIntersection(Matrix4x4 controllerMat)
    {
      // Without a selector nothing is updated, and hitFlag keeps its previous value.
      if (targetSelector == null) { return; }

      hitFlag = false;
      // A fresh list each call, so the line shows only the points the selector fills in, also on a
      // miss.
      List<Vector3> controlPointList = new List<Vector3>();
      if (intersectionMode == IntersectionMode.LINE)
      {
        targetSelector.LineIntersection(controllerMat, ref hitFlag, ref controlPointList, ref hitInfo);
      }
      else if (intersectionMode == IntersectionMode.PARABOLA)
      {
        targetSelector.ParabolaIntersection(controllerMat, ref hitFlag, ref controlPointList, ref hitInfo);
      }
      parabolaNLR.SetControlPointList(controlPointList);

      UpdateTargetPoseVisualization(hitFlag, hitInfo);
    }

    /// <summary>
    /// Builds a full pose from a hit for POSITION_DEF. A surface whose normal is more than 60
    /// degrees from up counts as a wall.
    /// </summary>
    private void CalcTargetPose(CameraRaycastObject.CrcHitInfo hitInfo)
    {
      Vector3 targetPos = hitInfo.point;
      Quaternion targetRot = Quaternion.identity;
      Vector3 targetScale = Vector3.one;
      if (keepUserScale == true) { targetScale = transform.lossyScale; }
      // Hit object is a wall
      if (Vector3.Angle(hitInfo.normal, Vector3.up) > 60)
      {
        // Push the target one horizontal unit, times user scale, out of the wall: normal (1,0,0),
        // hit (5,2,0) and scale 1 give x 6.
        Vector3 offset = hitInfo.normal;
        offset.y = 0;
        offset = offset.normalized;
        targetPos += (offset) * targetScale.x;

        // Camera pose in this object's local space. Its y is the eye height above the platform,
        // subtracted so the eyes rather than the feet land at hit height: eye height 1.6 turns y 2
        // into 0.4.
        var camINav = transform.localToWorldMatrix.inverse * mainCamera.transform.localToWorldMatrix;
        targetPos += new Vector3(0, -camINav.GetPosition().y, 0) * targetScale.x;

        // Face into the wall, keeping only the yaw.
        var ntor = Quaternion.LookRotation(-hitInfo.normal.normalized, Vector3.up);
        targetRot = Quaternion.Euler(0, ntor.eulerAngles.y, 0);
      }
      // Hit object is floor
      else
      {
        // On a floor, keep the camera's current heading, yaw only.
        var ntor = Quaternion.LookRotation(mainCamera.transform.forward, Vector3.up);
        targetRot = Quaternion.Euler(0, ntor.eulerAngles.y, 0);
      }
      UpdateCurrentTargetPose(targetPos, targetRot, targetScale);
    }

    private void UpdateTargetPoseVisualization(bool hitFlag, CameraRaycastObject.CrcHitInfo hitInfo)
    {
      // On a miss nothing moves and the current pose is kept.
      if (hitFlag == true)
      {
        intersectionNGP.SetTransform(hitInfo.point);

        // These defaults are used only by the ROTATION_DEF and INSTANT_DEF branches.
        var targetPos = hitInfo.point;
        var targetRot = Quaternion.identity;
        var targetScale = Vector3.one;

        if (keepUserScale == true) { targetScale = transform.lossyScale; }

        // POSITION_DEF sets position and yaw, ROTATION_DEF turns the yaw toward the hit, and
        // INSTANT_DEF does both in one step; other states only move the sphere.
        if (teleportState == TeleportState.POSITION_DEF)
        {
          CalcTargetPose(hitInfo);
        }
        else if (teleportState == TeleportState.ROTATION_DEF)
        {
          // Preview update block
          if (Time.time - rotationEnabledTimestamp > previewUpdateBlockDuration)
          {
            // Check if target position is valid (px and pz)
            var v = targetPos - avatarPreviewNGP.transform.localPosition;
            v.y = 0;
            // Only horizontal distance from the preview counts. Hits within 0.25 times user scale
            // (0.2 units at scale 1 is ignored) are skipped, so a hit at or near the preview
            // cannot give an unstable direction.
            if (v.magnitude > 0.25f * transform.lossyScale.x)
            {
              // Uses the preview's localPosition as its location. Only the yaw is updated, so the
              // position set in POSITION_DEF stays.
              var targetRotation = Quaternion.LookRotation((targetPos - avatarPreviewNGP.transform.localPosition).normalized, Vector3.up);
              targetRot = Quaternion.Euler(0, targetRotation.eulerAngles.y, 0);

              UpdateCurrentTargetPose(null, targetRot, null);
            }
          }
        }
        else if (teleportState == TeleportState.INSTANT_DEF)
        {
          // Hit object is a wall
          if (Vector3.Angle(hitInfo.normal, Vector3.up) > 60)
          {
            {
              // v runs from the camera to the hit point with its vertical part included, so the
              // back-off also shifts height.
              var v = targetPos - mainCamera.transform.position;
              var ntor = Quaternion.LookRotation(v.normalized, Vector3.up);
              targetRot = Quaternion.Euler(0, ntor.eulerAngles.y, 0);

              var or = v.magnitude;
              // Back off a quarter of the unscaled distance, at least 0.15: at scale 1, 4 units
              // gives 1 and 0.4 units gives 0.15.
              or = Mathf.Max(or / transform.lossyScale.x * 0.25f, 0.15f);
              targetPos -= (v.normalized) * or * targetScale.x;
            }

            // Same eye-height correction as in CalcTargetPose, here via worldToLocalMatrix.
            var camINav = transform.worldToLocalMatrix * mainCamera.transform.localToWorldMatrix;
            targetPos += new Vector3(0, -camINav.GetPosition().y, 0) * targetScale.x;
          }
          else
          {
            // On a floor, face from the camera toward the hit point, yaw only.
            var ntor = Quaternion.LookRotation((targetPos - mainCamera.transform.position).normalized, Vector3.up);
            targetRot = Quaternion.Euler(0, ntor.eulerAngles.y, 0);
          }

          UpdateCurrentTargetPose(targetPos, targetRot, targetScale);
        }
      }
    }

    /// <summary>
    /// With no current pose, creates one and records it in the history; unspecified fields then
    /// default to origin, identity and unit scale. Otherwise only the given fields change.
    /// </summary>
    public void UpdateCurrentTargetPose(Vector3? pos = null, Quaternion? rot = null, Vector3? scale = null)
    {
      if (currentTargetPose == null)
      {
        currentTargetPose = new TargetPose(pos, rot, scale);
        targetPoseList.Add(currentTargetPose);
      }
      else
      {
        if (pos.HasValue) { currentTargetPose.pos = pos.Value; }
        if (rot.HasValue) { currentTargetPose.rot = rot.Value; }
        if (scale.HasValue) { currentTargetPose.scale = scale.Value; }
      }
    }

    /// <summary>
    /// The preview follows the pose only when a caller invokes this.
    /// </summary>
    public void UpdateCurrentTargetPoseVisualization()
    {
      if (currentTargetPose == null) { return; }

      SetAvatarPreviewTransform(currentTargetPose.pos, currentTargetPose.rot, currentTargetPose.scale);
    }

    public void SetAvatarPreviewTransform(Vector3 pos, Quaternion rot, Vector3 scale)
    {
      avatarPreviewNGP.SetTransform(pos, rot, scale);
    }

    private void OnNavScaleChangedEvent(float scale)
    {
      // Line width follows the navigation scale, starting from the base rayWidth.
      parabolaNLR.SetLineWidth(rayWidth * scale);
    }

    private void OnTransitionEvent(bool flag)
    {
      // A false event, the end of a transition, returns the teleport to OFF.
      if (flag == false) { SetTeleportState(TeleportState.OFF); }
    }
  }
}
