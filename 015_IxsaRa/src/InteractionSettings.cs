/*
 * Holds the scene's single interaction mode and pushes it to every InteractorEventAggregator. It
 * covers the aggregators already in InteractorEventAggregator.instances when Awake runs, each one
 * announced later through instanceAdded, and all of them again whenever SetInteractionMode is
 * called. The mode reduces to one flag, false for ToolBased and true for Interactables or Hybrid,
 * which is passed to both SetEventInvokeState and SetInteractorsActive.
 */
using UnityEngine;
using IxsaRa.Interactables;

public class InteractionSettings : MonoBehaviour
{
    public static InteractionSettings instance { get; private set; }

    public InteractionMode mode;
    // Start is called before the first frame update
    void Awake()
    {
        //singleton pattern
        if (instance != null && instance != this)
        {
            // A second copy removes only this component, not its GameObject, and returns before
            // subscribing to instanceAdded.
            Destroy(this);
            return;
        }
        else
        {
            instance = this;
        }


        // Subscribing first covers aggregators created after this Awake, and the loop below
        // handles the ones that already exist.
        InteractorEventAggregator.instanceAdded.AddListener(RegisterNewXRITInteractorEventAggregator);

        if (InteractorEventAggregator.instances.Count > 0)
        {
            foreach (var interactorEventAggregator in InteractorEventAggregator.instances)
            {
                RegisterNewXRITInteractorEventAggregator(interactorEventAggregator);
            }
        }

    }

    void RegisterNewXRITInteractorEventAggregator(InteractorEventAggregator interactorEventAggregator)
    {
        Debug.Log("new even aggregator is added " + mode.ToString());

        //invokes its interactors on the grab proxinteractable and excludes it from grab filter
        bool state = mode == InteractionMode.ToolBased ? false : true;
        // This reads the current mode field, so an aggregator added after SetInteractionMode still
        // gets the latest setting.
        interactorEventAggregator.SetEventInvokeState(state);

        interactorEventAggregator.SetInteractorsActive(state);
    }


    public void SetInteractionMode(InteractionMode interactionMode)
    {
        Debug.Log("interaction mode for this scene is " + interactionMode.ToString() + " number of event aggregators is " + InteractorEventAggregator.instances.Count.ToString());
        // The mode is stored so that aggregators registering later through instanceAdded receive
        // the same mode.
        mode = interactionMode;

        bool state = mode == InteractionMode.ToolBased ? false : true;

        //invokes its interactors on the grab proxinteractable and excludes it from grab filter
        foreach (var interactorEventAggregator in InteractorEventAggregator.instances)
        {
            interactorEventAggregator.SetEventInvokeState(state);

            interactorEventAggregator.SetInteractorsActive(state);
        }

    }

    public enum InteractionMode
    {
        ToolBased,
        Interactables,
        Hybrid
    }
}
