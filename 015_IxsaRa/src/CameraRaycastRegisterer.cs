using UnityEngine;
using IxsaRa.Core;

/*
 * This script is used to register this object to the 
 * CameraraycastObjectRegistration after scene has finished loading
 */ 
public class CameraRaycastRegisterer : MonoBehaviour
{
    /// <summary>
    /// Only subscribes here. The actual registration runs when the scene manager raises its
    /// init-done event.
    /// </summary>
    void Awake()
    {
        // register OnSceneInitDone for scene init done event
        SceneManager.instance.sceneInitDoneEvent.AddListener(OnSceneInitDoneEvent);
    }

    void OnSceneInitDoneEvent()
    {
        // register this object after scene is loaded
        CameraRaycastObjectRegistration.instance.RegisterObject(gameObject, true);
    }
}
