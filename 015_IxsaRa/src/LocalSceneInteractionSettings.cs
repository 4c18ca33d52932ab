using UnityEngine;

using IxsaRa;

/// <summary>
/// Applies this scene's interaction mode to the InteractionSettings singleton once it exists, and
/// sets ToolBased back when destroyed.
/// </summary>
public class LocalSceneInteractionSettings : MonoBehaviour
{
    public InteractionSettings.InteractionMode interactionMode;

    private bool initialized = false;

    // Start is called before the first frame update
    void Start()
    {
        if(InteractionSettings.instance != null)
        {
            InteractionSettings.instance.SetInteractionMode(interactionMode);
            initialized = true;
            Debug.Log("interaction is initialized " + interactionMode.ToString());
        }            
    }

    // Update is called once per frame
    void Update()
    {
        // Covers a singleton that appears after Start; the mode is applied only once.
        if(!initialized && InteractionSettings.instance != null)
        {
            InteractionSettings.instance.SetInteractionMode(interactionMode);
            initialized = true;
            Debug.Log("interaction is initialized " + interactionMode.ToString());
        }
    }

    private void OnDestroy()
    {
        //fallback to reset default interaction mode when leaving this scene
        if (InteractionSettings.instance != null)
        {
            // Resets to ToolBased no matter which mode was active before this scene.
            InteractionSettings.instance.SetInteractionMode(InteractionSettings.InteractionMode.ToolBased);
        }
    }
}
