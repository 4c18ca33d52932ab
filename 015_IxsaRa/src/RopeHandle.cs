/*
 * Keeps a short rolling history of this object's world position and answers averaged and
 * path-length queries over it. It also makes the object draggable once the scene has finished
 * initialising. Update adds one frame per frame at the front, newest first, and trims frames older
 * than timeRange from the end. GetAveragePosition and GetTotalLength walk from the newest frame
 * backward and can stop early at a shorter window.
 */
using TelneMex;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;
using IxsaRa.Core;
using IxsaRa.Utility;

public class RopeHandle : MonoBehaviour
{
    public struct RopeHandleFrame
    {
        public float time;
        public Vector3 pos;

        public RopeHandleFrame(float time, Vector3 pos)
        {
            this.time = time;
            this.pos = pos;
        }
    }

    /// <summary>
    /// Seconds of history to keep. At 0.4 and 60 fps, roughly 25 frames are held.
    /// </summary>
    public float timeRange = 0.4f;

    List<RopeHandleFrame> frameList = new List<RopeHandleFrame>();

    void Awake()
    {
        // Drag setup waits until SceneManager raises its scene-init-done event.
        SceneManager.instance.sceneInitDoneEvent.AddListener(InitObjectManipulation);
    }

    // Update is called once per frame
    void Update()
    {
        AddRopeHandleFrame();
    }

    void InitObjectManipulation()
    {
        ObjectDraggingManager odmInstance = ObjectDraggingManager.instance;
        GameObject objectToManipulate = gameObject;
        string transformationFilter = gameObject.name;
        bool applyObjectCenterScale = false;
        float objectCenterScaleMaxDistance = 0.1f;
        float objectCenterScaleMinDistance = 10f;
        DragHandle dragHandle = odmInstance.AddDragHandle(objectToManipulate, objectId: transformationFilter,
            relativeConstFlag: applyObjectCenterScale, maxTransDelta: objectCenterScaleMaxDistance,
            maxRotDelta: objectCenterScaleMinDistance, registrationMode: NetworkRegistrationMode.NONE, persistenceLevel: PersistenceLevel.LOCAL,
            networkName: gameObject.name);

        IxsaRaRayInteractable rayInteractable = ObjectDraggingManager.instance.AddIxsaRaRayInteractable(gameObject);
        // The drag trigger goes on the first MeshRenderer found on this object or its children, so
        // that mesh is what the ray has to hit.
        gameObject.GetComponentInChildren<MeshRenderer>().gameObject.AddComponent<DragTrigger>().rayInteractable = rayInteractable;
        rayInteractable.draggingStartStopEvent.AddListener(dragHandle.OnDraggingStartStopEvent);
        CameraRaycastObjectRegistration.instance.RegisterObject(gameObject);

    }

    void AddRopeHandleFrame()
    {
        float currentTime = Time.time;

        // New frames go in at index 0, which keeps the list in descending time order; both query
        // methods rely on this to stop early.
        frameList.Insert(0, new RopeHandleFrame(Time.time, this.transform.position));
        RemoveOldFrames(currentTime, ref frameList);
    }

    void RemoveOldFrames(float time, ref List<RopeHandleFrame> frameList)
    {
        // Only the oldest entry is checked, and the method recurses until it is within range. The
        // frame just added has age 0, so the list never becomes empty here.
        if (time - frameList[frameList.Count-1].time > timeRange)
        {
            frameList.RemoveAt(frameList.Count-1);
            RemoveOldFrames(time, ref frameList);
        }
    }

    public Vector3 GetAveragePosition(float? timeRange = null)
    {
        Vector3 avPos = Vector3.zero;
        int num = 0;
        for(int i = 0; i < frameList.Count; i++)
        {
            if (timeRange != null && Time.time - frameList[i].time > timeRange)
            {
                break;
            }
            avPos += frameList[i].pos;
            num++;
        }
        // With no frames counted the result is the zero vector; with one frame its position is
        // returned unchanged.
        if (num > 1)
        {
            avPos /= num;
        }
        return avPos;
    }

    public float GetTotalLength(float? timeRange = null)
    {
        float distance = 0f;
        for (int i = 0; i < frameList.Count-1; i++)
        {
            // A segment is skipped once its older end falls outside the window. For example,
            // frames 0.1 s apart with a window of 0.15 give only the newest segment.
            if (timeRange != null && Time.time - frameList[i+1].time > timeRange)
            {
                break;
            }
            distance += (frameList[i + 1].pos - frameList[i].pos).magnitude;
        }
        return distance;
    }
}
