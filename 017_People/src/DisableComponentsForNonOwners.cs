using System.Collections.Generic;
using TelneMex;
using UnityEngine;

/// <summary>
/// Manages component enabling/disabling based on network ownership.
/// </summary>
public class DisableComponentsForNonOwners : MonoBehaviour
{
    public NetworkObject networkObject;

    /// <summary>
    /// Scripts to disable for non-owners.
    /// </summary>
    public List<MonoBehaviour> scriptsToDisable;

    /// <summary>
    /// Initializes the component and disables scripts during awake.
    /// </summary>
    private void Awake()
    {
        // Scripts start disabled on every client and are re-enabled only once ownership is
        // confirmed, so non-owners never run them.
        ToggleScripts(false);
    }

    /// <summary>
    /// Starts the component and sets up network ownership check.
    /// </summary>
    private void Start()
    {
        // Without a NetworkObject the scripts stay disabled for good.
        if (networkObject == null)
        {
            return;
        }

        // Ownership is checked only when the network object reports ready; before that IsOwnedByMe
        // may not be meaningful.
        networkObject.WhenReady(OnReadyEvent);
    }

    /// <summary>
    /// Called when the network object is ready, enables scripts for owners.
    /// </summary>
    private void OnReadyEvent()
    {
        if (networkObject.IsOwnedByMe())
        {
            ToggleScripts(true);
        }
    }

    /// <summary>
    /// Toggles the enabled state of the designated scripts.
    /// </summary>
    /// <param name="enable">Whether to enable or disable the scripts.</param>
    private void ToggleScripts(bool enable)
    {
        // scriptsToDisable must be assigned; null entries are skipped but a null list throws here.
        foreach (var script in scriptsToDisable)
        {
            if (script != null)
            {
                script.enabled = enable;
                Debug.Log((enable ? "enabled" : "disabled") + " script: " + script.GetType().Name);
            }
        }
    }
}
