using UnityEngine;
using IxsaRa.Core;


// this script handles hiding the pit objects when passthrough is on
public class HidePitObj : MonoBehaviour
{
    private LightingAndVisualizationManager lightingManager;

    void Start()
    {
        // Applies the current passthrough state once before subscribing, so the pit starts correct
        // even if passthrough was already on.
        lightingManager = LightingAndVisualizationManager.instance;

        // hide current objects when passthrough is already on
        HideObjs(lightingManager.GetLocalPassthroughMode());

        // register HideObjs for passthrough change
        lightingManager.localPassthroughChangedEvent.AddListener(HideObjs);
    }

    void OnDestroy()
    {
        // unregister HideObjs when this object goes away
        if (lightingManager != null)
        {
            lightingManager.localPassthroughChangedEvent.RemoveListener(HideObjs);
        }
    }

    private void HideObjs(bool hidden)
    {
        // set hidden property
        Renderer[] renderer = GetComponentsInChildren<Renderer>();
        foreach(Renderer render in renderer)
        {
            render.enabled = !hidden;
        }
    }
}
