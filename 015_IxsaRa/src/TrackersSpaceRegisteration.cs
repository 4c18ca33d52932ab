/*
 * Aligns the tracking space with a room anchor using two tracked devices, tracker0 and tracker1.
 * On each local scene load, a root object with an enabled TrackingSpaceRegistrationByTrackerAnchor
 * becomes the anchor, both trackers are activated, and per-slot offsets are loaded from a
 * scene-specific ThingDatabase into a dictionary keyed by slot ID.
 * CalcTrackerToTrackerOffsetMatrix stores tracker1's pose relative to tracker0 as the slot 1
 * offset and writes it back to the database. TrackingSpaceRecenterByTracker runs a sound
 * countdown, then moves trackingSpaceOffsetGO so that tracker0, with its slot offset undone, lands
 * on the anchor. Sounds and an on-screen info display report success, failure and tracker states.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using UnityEngine.Events;
using UnityEngine.XR;

using UnityEngine.InputSystem;
using UnityEngine.InputSystem.XR;

using IxsaRa.Core;
using IxsaRa.Database;
using IxsaRa.ViewingSetupModule;
using IxsaRa.UI;

using SceneManager = IxsaRa.Core.SceneManager;

public class TrackersSpaceRegisteration : MonoBehaviour
{
    /// <summary>
    /// Transform whose world position and rotation are rewritten by recentering.
    /// </summary>
    public GameObject trackingSpaceOffsetGO;

    public HMDTrackingSlotMonitor hmdTrackingSlotMonitorHead;

    public GameObject viveTracker0;
    public GameObject viveTracker1;

    private AudioSource audioSource;
    private IEnumerator trackingSpaceResetCountdownCoroutine;
    public string audioClipPathResetCountdown = "Sounds/initialization";
    private AudioClip audioClipResetCountdown;

    public string audioClipPathResetSuccess = "Sounds/success";
    private AudioClip audioClipResetSuccess;

    public string audioClipPathResetFailure = "Sounds/fail";
    private AudioClip audioClipResetFailure;

    /// <summary>
    /// Offset records stored under the active scene's path; null when the scene has no enabled
    /// anchor, in which case loading and saving do nothing.
    /// </summary>
    private ThingDatabase<BELTARIARemoteControlTrackerAnchor> trackerDB;
    
    /// <summary>
    /// Offset records by slot ID; a slot without a record reads as identity in
    /// GetTrackerOffsetMatrix and is skipped by SetTrackerOffsetMatrix.
    /// </summary>
    private Dictionary<int, BELTARIARemoteControlTrackerAnchor> beltariaRemoteControlTrackerAnchorDict =
                                new Dictionary<int, BELTARIARemoteControlTrackerAnchor>();


    bool trackerToTrackerCalibrationInProcessFlag = false;

    /// <summary>The opting-in scene object: where the chosen tracker belongs in the room.</summary>
    private Transform trackerAnchor;

    private  PersistentSpatialAnchor persistentSpatialAnchor;
    // Use this for initialization
    void Start()
    {
        UserManager.instance.GetLocalUser().GetViewingSetup().GetCameraGO(0)
            .GetComponent<HMDTrackingSlotMonitor>();

        audioSource = GetComponent<AudioSource>();
        // Clips come from Resources at the inspector-set paths.
        audioClipResetCountdown = Resources.Load<AudioClip>(audioClipPathResetCountdown);
        audioClipResetSuccess = Resources.Load<AudioClip>(audioClipPathResetSuccess);
        audioClipResetFailure = Resources.Load<AudioClip>(audioClipPathResetFailure);

        //initial state is inactive to make initialization of grabbing easier
        viveTracker0.SetActive(false);
        viveTracker1.SetActive(false);



        // All anchor and offset state is rebuilt on every local scene load.
        SceneManager.instance.localSceneLoadedEvent.AddListener(OnLocalSceneLoadedEvent);

        persistentSpatialAnchor = FindFirstObjectByType<PersistentSpatialAnchor>();
    }

    // Update is called once per frame
    void Update()
    {
        VisualizeTrackerPoseAndActivityState();
    }

    private void OnLocalSceneLoadedEvent(Scene? scn)
    {
        // Previous-scene state is cleared first and both trackers are turned off. They come back
        // on only if the new scene has an enabled anchor, so a null scene leaves everything
        // cleared.
        trackerDB = null;
        trackerAnchor = null;
        beltariaRemoteControlTrackerAnchorDict.Clear();
        //initial state is inactive to make initialization of grabbing easier
        viveTracker0.SetActive(false);
        viveTracker1.SetActive(false);

        if (scn != null)
        {
            //check model assets to determine whether this class is necessary
            foreach (GameObject go in ((Scene)scn).GetRootGameObjects())
            {
                // Only root objects are checked, and the first one with an enabled component
                // becomes the anchor; the break ignores any others.
                TrackingSpaceRegistrationByTrackerAnchor trackingSpaceRegistrationByTrackerAnchor =
                                         go.GetComponent<TrackingSpaceRegistrationByTrackerAnchor>();

                //should be in dedicated model asset instead of RoomAdjustment for this
                if (trackingSpaceRegistrationByTrackerAnchor != null &&
                     trackingSpaceRegistrationByTrackerAnchor.enableFlag)
                {
                    trackerAnchor = go.transform;
                    //make sure they are active before loading data
                    viveTracker0.SetActive(true);
                    viveTracker1.SetActive(true);

                    // With a scene id of "abc" the path is
                    // "/scenes/abc/things/BELTARIARemoteControlTrackerAnchor/".
                    trackerDB = new ThingDatabase<BELTARIARemoteControlTrackerAnchor>(ApplicationManager.instance.database,
                        "/scenes/" + SceneManager.instance.GetActiveSceneDescription().id + "/" +
                        "things/" + "BELTARIARemoteControlTrackerAnchor" + "/");

                    // Records arrive through a callback, so offsets fall back to identity until
                    // the dictionary is filled.
                    GetTrackerAnchorSettingsFromDB();
                    break;
                }
            }
        }
    }

    public void CalcTrackerToTrackerOffsetMatrix()
    {
        // Each driver's tracking-state input is read as an int, and any value above 0 is treated
        // as tracked.
        TrackedPoseDriver trackedPoseDriverTracker0 = viveTracker0.GetComponent<TrackedPoseDriver>();
        TrackedPoseDriver trackedPoseDriverTracker1 = viveTracker1.GetComponent<TrackedPoseDriver>();

        //assume a has properly reset reference frame


        if (trackedPoseDriverTracker0.trackingStateInput.reference.action.ReadValue<int>() > 0)
        {
            if (trackedPoseDriverTracker1.trackingStateInput.reference.action.ReadValue<int>() > 0)
            {
                // inverse(T0)·T1 is tracker1's pose in tracker0's frame, so T0 times the offset
                // gives T1 again. For example, unrotated trackers at (1,0,0) and (1,0,2) give an
                // offset translation of (0,0,2).
                Matrix4x4 TA_inverse_mul_TB = viveTracker0.transform.localToWorldMatrix.inverse *
                                          viveTracker1.transform.localToWorldMatrix;
                // Stored only under slot 1, and saved only if slot 1 already has a database
                // record.
                SetTrackerOffsetMatrix(1, TA_inverse_mul_TB);

                if (audioSource != null)
                {
                    audioSource.PlayOneShot(audioClipResetSuccess);
                }
                return;
            }
        }

        //fallback if reset was unsuccessful
        if (InfoDisplayManager.instance.onDemandInfoDisplay != null)
        {
            // When either tracker is untracked, the info display opens with an auto-hide timer of
            // 15 and lists each tracker's state.
            InfoDisplayManager.instance.onDemandInfoDisplay.Enable(true, false);
            InfoDisplayManager.instance.onDemandInfoDisplay.StartAutoHideTimer(15);

            if (trackedPoseDriverTracker0.trackingStateInput.reference.action.ReadValue<int>() > 0)
            {
                InfoDisplayManager.instance.onDemandInfoDisplay.AddEntry("Tracker0: tracked");
            }
            else
            {
                InfoDisplayManager.instance.onDemandInfoDisplay.AddEntry("Tracker0: untracked");
            }

            if (trackedPoseDriverTracker1.trackingStateInput.reference.action.ReadValue<int>() > 0)
            {
                InfoDisplayManager.instance.onDemandInfoDisplay.AddEntry("Tracker1: tracked");
            }
            else
            {
                InfoDisplayManager.instance.onDemandInfoDisplay.AddEntry("Tracker1: untracked");
            }
        }
    }

    private void VisualizeTrackerPoseAndActivityState()
    {
        IxsaRa.Core.ApplicationManager.SessionState appState = ApplicationManager.instance.GetSessionState();
     }

    public bool IsTrackerActive(int trackerSlotID = 0)
    {
        // Slot IDs other than 0 and 1 always return false.
        if (trackerSlotID == 0)
        {
            if (viveTracker0.GetComponent<TrackedPoseDriver>().trackingStateInput.reference.action.ReadValue<int>() > 0)
            {
                return true;
            }
        }
        else if (trackerSlotID == 1)
        {
            if (viveTracker1.GetComponent<TrackedPoseDriver>().trackingStateInput.reference.action.ReadValue<int>() > 0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// After a countdown (a beep at once and at 1, 2, 3 s, a high one at 4 s) the tracking space is moved at 6 s so that the
    /// pose of the body worn on the slot (tracker0 and the slot's offset) meets the room's tracker anchor. Without a tracked
    /// tracker0 or an anchor in the scene the failure sound plays and nothing moves. A running countdown is restarted.
    /// </summary>
    public void TrackingSpaceRecenterByTracker(int trackerSlotID = 0)
    {
        // Pitch is reset to 1 because the countdown's last beep leaves it at 2.
        if (audioSource != null)
        {
            audioSource.pitch = 1;
            audioSource.PlayOneShot(audioClipResetCountdown);
        }
        // The old countdown is stopped before the handle is replaced, so only one countdown can
        // move the space.
        if (trackingSpaceResetCountdownCoroutine != null)
        {
            StopCoroutine(trackingSpaceResetCountdownCoroutine);
        }
        trackingSpaceResetCountdownCoroutine = TrackingSpaceResetCountdownCoroutine(trackerSlotID, 6);
        StartCoroutine(trackingSpaceResetCountdownCoroutine);
    }

    IEnumerator TrackingSpaceResetCountdownCoroutine(int trackerSlotID, float timeout)
    {
        // Each pass waits a frame, then adds deltaTime; the loop ends on the first frame where the
        // total reaches timeout (6 s here).
        for (float timer = 0f; timer < timeout; )
        {
            yield return null;
            float last = timer;
            timer += Time.deltaTime;
            // Comparing the previous and new totals fires each second's beep exactly once, even
            // when one long frame crosses several seconds. For example, going from 0.98 to 2.05
            // beeps for seconds 1 and 2 together.
            for (int second = 1; second <= 4; second++)
            {
                if (last < second && timer >= second && audioSource != null)
                {
                    audioSource.pitch = second == 4 ? 2 : 1;
                    audioSource.PlayOneShot(audioClipResetCountdown);
                }
            }
        }

        // The tracking state is checked only after the countdown, so it is tracker0's state at the
        // end that counts.
        if (!IsTrackerActive(0) || trackerAnchor == null || trackingSpaceOffsetGO == null)
        {
            Debug.Log("TrackingSpaceRecenterByTracker: tracker0 untracked or no tracker anchor in the scene");
            if (audioSource != null)
            {
                audioSource.PlayOneShot(audioClipResetFailure);
            }
            yield break;
        }

        // new space = anchor * inverse(tracked body) * space, so the body (a pose inside the space) lands on the anchor
        Matrix4x4 trackerMat = viveTracker0.transform.localToWorldMatrix * GetTrackerOffsetMatrix(trackerSlotID).inverse;
        // Example without rotation: anchor at (5,0,0), body at (1,0,0) and space at the origin
        // give a new space at (4,0,0), which moves the body to (5,0,0).
        Matrix4x4 spaceMat = trackerAnchor.localToWorldMatrix * trackerMat.inverse * trackingSpaceOffsetGO.transform.localToWorldMatrix;
        // Only position and rotation are applied; any scale in the product is dropped.
        trackingSpaceOffsetGO.transform.SetPositionAndRotation(spaceMat.GetPosition(), spaceMat.rotation);

        if (audioSource != null)
        {
            audioSource.PlayOneShot(audioClipResetSuccess);
        }
    }

    private void GetTrackerAnchorSettingsFromDB()
    {
        if (trackerDB != null)
        {
            // Entries are added with Dictionary.Add, so a second record with the same slotID
            // throws ArgumentException at that entry. The clear on scene load stops a reload from
            // colliding with old entries.
            trackerDB.List((ThingList<BELTARIARemoteControlTrackerAnchor> list, string error) =>
            {
                if (error == null)
                {
                    Debug.Log("GetTrackerAnchorSettingsFromDB: " + list.list.Count);
                    foreach (BELTARIARemoteControlTrackerAnchor t in list.list)
                    {
                        beltariaRemoteControlTrackerAnchorDict.Add(t.slotID, t);
                    }
                }
                else
                {
                    Debug.LogError("Tracker list failed: " + error);
                }
            });
        }
    }

    private Matrix4x4 GetTrackerOffsetMatrix(int id)
    {
        if (beltariaRemoteControlTrackerAnchorDict.ContainsKey(id))
        {
            BELTARIARemoteControlTrackerAnchor t = beltariaRemoteControlTrackerAnchorDict[id];
            // The offset is built from a position and Euler angles in degrees, with unit scale.
            return Matrix4x4.TRS(t.offsetPos, Quaternion.Euler(t.offsetRot), Vector3.one); ;
        }
        return Matrix4x4.identity;
    }
    /// <summary>
    /// Changes the cached record in place and then pushes it to the database; nothing happens for a
    /// slot without a record.
    /// </summary>
    private void SetTrackerOffsetMatrix(int id, Matrix4x4 mat)
    {
        if (beltariaRemoteControlTrackerAnchorDict.ContainsKey(id))
        {
            BELTARIARemoteControlTrackerAnchor t = beltariaRemoteControlTrackerAnchorDict[id];
            // Only translation and rotation are kept; eulerAngles yields degrees in the 0–360
            // range.
            t.offsetPos = mat.GetPosition();
            t.offsetRot = mat.rotation.eulerAngles;
            SetTrackerOffsetMatrixInDB(id);
        }
    }

    private void SetTrackerOffsetMatrixInDB(int id)
    {
        if (trackerDB != null)
        {
            if (beltariaRemoteControlTrackerAnchorDict.ContainsKey(id))
            {
                BELTARIARemoteControlTrackerAnchor _tracker = beltariaRemoteControlTrackerAnchorDict[id];
                // The update is keyed by the record's own id. On success the display shows
                // "Updated Tracker Offset: " followed by the slot ID.
                trackerDB.Update(_tracker.id, _tracker, (result, error) =>
                {
                    if (error != null)
                    {
                        Debug.Log("Error updating TrackerAnchor: " + error);
                    }
                    else
                    {
                        Debug.Log($"Updated TrackerAnchorSlot<{_tracker.slotID}> in DB!");

                        if (InfoDisplayManager.instance.onDemandInfoDisplay != null)
                        {
                            InfoDisplayManager.instance.onDemandInfoDisplay.Enable(true, false);
                            InfoDisplayManager.instance.onDemandInfoDisplay.StartAutoHideTimer(15);
                            InfoDisplayManager.instance.onDemandInfoDisplay.AddEntry("Updated Tracker Offset: " +_tracker.slotID);
                        }
                    }
                });
            }
        }
    }

    /// <summary>
    /// Returns tracker0's world pose with the offset of the slot saved under the
    /// "SelectedTrackerSlot" PlayerPrefs key undone. Returns null if tracker0 is untracked or no
    /// slot has been saved.
    /// </summary>
    public Matrix4x4? GetMainTrackerWorldTransform()
    {
        if (IsTrackerActive(0) 
            && PlayerPrefs.HasKey("SelectedTrackerSlot"))
        {
            return viveTracker0.transform.localToWorldMatrix * 
                   (GetTrackerOffsetMatrix(PlayerPrefs.GetInt("SelectedTrackerSlot")).inverse);
        }
        
        return null;
    }
    
    /// <summary>
    /// Marks whether a tracker-to-tracker calibration is in process.
    /// </summary>
    public void SetTrackerToTrackerCalibrationInProcessFlag(bool flag)
    {
        trackerToTrackerCalibrationInProcessFlag = flag;
    }
}
