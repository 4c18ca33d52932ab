/*
 * Declares a base for settings panels whose setup runs when the public initialize flag is set,
 * plus one panel for world-lock anchors. CollocationSettingsPanel runs SetInitialeValues on the
 * next Update after the flag is set and then clears it, so each time the flag is set, setup runs
 * once more. Setup finds its controls by name below its own object, disables them, adds listeners,
 * and re-enables them only for an HMD or HMDStereo viewing setup. The reset path deletes all
 * anchors asynchronously and then sets the world reference back to the origin.
 */
using TelneMex;
using IxsaRa.Core;
using IxsaRa.Utility;
using IxsaRa.ViewingSetupModule;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using WorldLock;


public abstract class SettingsPanel : MonoBehaviour
{
    /// <summary>
    /// Other code sets this to true. The panel's next Update then runs setup and resets it to
    /// false.
    /// </summary>
    public bool initialize = false;

    protected abstract void SetInitialeValues();
}


public class CollocationSettingsPanel : SettingsPanel
{
    /// <summary>
    /// Cached once during setup and checked by the anchor handlers. The visualization toggle
    /// handler looks the coordinator up again instead.
    /// </summary>
    WorldLock.WorldLockCoordinator _coordinator;

    Button button_CreateAnchor, button_ResetAnchors;

    Toggle toggle_WorldLockVisualization;


    private void Update()
    {
        if (initialize)
        {
            SetInitialeValues();
            initialize = false;
        }
    }

    protected override void SetInitialeValues()
    {
        _coordinator = WorldLockCoordinator.FindAnyObjectByType<WorldLockCoordinator>();

        // The child objects must carry exactly these names, because FindRecursive locates them by
        // name.
        button_CreateAnchor = Utility.FindRecursive(gameObject, "Button_CreateAnchor").GetComponent<Button>();
        button_CreateAnchor.interactable = false;
        button_CreateAnchor.onClick.AddListener(OnCreateAnchorClick);

        button_ResetAnchors = Utility.FindRecursive(gameObject, "Button_ResetAnchors").GetComponent<Button>();
        button_ResetAnchors.interactable = false;
        button_ResetAnchors.onClick.AddListener(OnResetClick);

        toggle_WorldLockVisualization = Utility.FindRecursive(gameObject, "Toggle_WorldLockVisualization").GetComponent<Toggle>();
        toggle_WorldLockVisualization.interactable = false;

        if (WorldLockCoordinator.FindAnyObjectByType<WorldLockCoordinator>() != null)
        {
            // The toggle only reflects the coordinator's visualization state when a coordinator
            // exists; otherwise it keeps its scene value.
            toggle_WorldLockVisualization.isOn = WorldLockCoordinator.FindAnyObjectByType<WorldLockCoordinator>().GetVisualizationFlag();
        }
        toggle_WorldLockVisualization.onValueChanged.AddListener(WorldLockVisualizationToggleOnValueChanged);


        ViewingSetup viewingSetup = UserManager.instance.GetLocalUser().GetViewingSetup();
        // The controls stay non-interactable for every other device type.
        if ((viewingSetup.deviceType == ViewingSetup.DeviceType.HMD) || (viewingSetup.deviceType == ViewingSetup.DeviceType.HMDStereo))
        {
            button_CreateAnchor.interactable = true;
            button_ResetAnchors.interactable = true;
            toggle_WorldLockVisualization.interactable = true;
        }
    }


    void OnCreateAnchorClick()
    {

        Debug.Log("OnCreateAnchorClick");

        if (_coordinator == null)
        {
            Debug.LogError("No WordLockCoordinator");
            return;
        }


        ViewingSetup viewingSetup = UserManager.instance.GetLocalUser().GetViewingSetup();
        // HMD and HMDStereo are both the headset rig (QUEST).
        if (viewingSetup.deviceType == ViewingSetup.DeviceType.HMD)
        {
            viewingSetup.GetComponent<TrackingSpaceRegistrationHMD>()?.StartCreateAnchorAndWorldReferenceProcedure();
        }
    }

    void OnResetClick()
    {
        Debug.Log("[WorldLock] OnResetClick");
        ResetAnchors();
    }

    /// <summary>
    /// The world reference is reset only after anchor deletion completes; the click handler returns
    /// before then.
    /// </summary>
    async void ResetAnchors()
    {
        if (_coordinator == null)
        {
            Debug.LogError("[WorldLock] No WordLockCoordinator");
            return;
        }

        // Cleanup anchors
        Debug.Log("[WorldLock] DeleteAllAnchors");
        await _coordinator.DeleteAllAnchorsAsync();

        Debug.Log("[WorldLock] Set WorldReference to Origin");
        _coordinator.SetWorldReference(Vector3.zero, Quaternion.identity);

        Debug.Log("[WorldLock] Reset");
    }

    void WorldLockVisualizationToggleOnValueChanged(bool value)
    {
        WorldLock.WorldLockCoordinator.FindAnyObjectByType<WorldLockCoordinator>()?.EnableVisualization(value);
    }

}
