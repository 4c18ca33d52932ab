/*
 * Pauses steering support on the parent's NavigationBaseClass while an interactor holds a
 * selection, and restores it afterwards. Only one InteractorEventAggregator is wired: the first in
 * the list at Start, or else the first one announced through instanceAdded, after which the
 * listener removes itself.
 */
using UnityEngine;
using UnityEngine.Events;
using IxsaRa.Interactables;
using IxsaRa.Navigation;

public class InteractorNavigationConnector : MonoBehaviour
{
    bool navigationStateBeforeBlocking;

    NavigationBaseClass navigationBaseClass;

    // Start is called before the first frame update
    void Start()
    {
        // A parent with a NavigationBaseClass is expected here, because both select handlers
        // dereference this reference.
        navigationBaseClass = transform.parent.GetComponent<NavigationBaseClass>();
        if (InteractorEventAggregator.instances.Count > 0)
        {
            RegisterNewXRITInteractorEventAggregator(InteractorEventAggregator.instances[0]);
        }
        else
        {
            InteractorEventAggregator.instanceAdded.AddListener(RegisterNewXRITInteractorEventAggregator);
        }
    }

    void RegisterNewXRITInteractorEventAggregator(InteractorEventAggregator interactorEventAggregator)
    {
        interactorEventAggregator.firstSelectEntered.AddListener(() =>
        {
            // The flag is saved before it is cleared, so the last select exit restores its earlier
            // value, and false stays false.
            navigationStateBeforeBlocking = navigationBaseClass.steeringSupportFlag;
            navigationBaseClass.steeringSupportFlag = false;
        });


        interactorEventAggregator.lastSelectExited.AddListener(() =>
        {
            navigationBaseClass.steeringSupportFlag = navigationStateBeforeBlocking;
        });

        InteractorEventAggregator.instanceAdded.RemoveListener(RegisterNewXRITInteractorEventAggregator);
    }

    // Update is called once per frame
    void Update()
    {
        
    }

}
