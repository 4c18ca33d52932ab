/*
 * Turns a static hand pose into a two-part motion: the pose must start with the hand above the
 * head and end with it below, and only then does complexGesturePerformed fire. Awake binds the
 * base class's gesture start and end events to the two steps. SetDirectInteractor wires in grab
 * state, so holding an object prevents the gesture from arming.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.XR.Hands.Samples.GestureSample;
using UnityEngine.XR.Interaction.Toolkit;
using UnityEngine.XR.Interaction.Toolkit.Interactors;


public class GrabFromAboveHead : StaticHandGesture
{
    public UnityEvent complexGesturePerformed = new UnityEvent();

    public bool sendActivationEvent = true;

    public GameObject head;

    public GameObject hand;  

    private bool firstStep = false;
    private bool selected = false;
    XRDirectInteractor directInteractor;


    private void Awake()
    {
        gesturePerformed.AddListener(StartGesture);
        gestureEnded.AddListener(EndGesture);
    }


    void RemoveSelected(SelectExitEventArgs arg0)
    {
        selected = false;
    }

    void SetSelected(SelectEnterEventArgs arg0)
    {
        // A grab cancels an armed gesture. For example, a hand at y 1.8 over a head at 1.6 arms
        // it, but a grab before the pose ends stops the later drop below 1.6 from firing.
        firstStep = false;
        selected = true;
    }

    private void StartGesture()
    {
        if(!sendActivationEvent) return;
        if (hand.transform.position.y > head.transform.position.y && !selected)
        {
            firstStep = true;
        }
    }

    private void EndGesture()
    {
        if (!sendActivationEvent) return;
        if (hand.transform.position.y < head.transform.position.y && firstStep)
        {
            complexGesturePerformed.Invoke();
        }
        firstStep = false;
    }

    public void SetDirectInteractor(XRDirectInteractor directInteractor)
    {
        this.directInteractor = directInteractor;

        directInteractor.selectEntered.AddListener(SetSelected);
        directInteractor.selectExited.AddListener(RemoveSelected);

    }
}
