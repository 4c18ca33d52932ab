/*
 * Reports through an event whenever this object's local position enters or leaves a 0.01 radius
 * around a home position, captured in Start unless set later with SetInitialPos.
 */
using UnityEngine;
using UnityEngine.Events;

public class HomePositionStateObserver : MonoBehaviour
{
    private Vector3 homePos = Vector3.zero;

    private bool onHomePosFlag = false;
    public UnityEvent<bool> onHomePositionStateChangedEvent =new UnityEvent<bool>();

    void Start()
    {
        // Start overwrites any value given to SetInitialPos before it.
        homePos = transform.localPosition;
    }

    private void Update()
    {
        EvaluateOnHomePositionState();
    }

    public void SetInitialPos(Vector3 pos)
    {
        homePos = pos;
    }

    private void EvaluateOnHomePositionState()
    {
        float err = 0.01f;
        float dist = (transform.localPosition - homePos).magnitude;

        // The flag starts false, so an object already at home fires true on its first update;
        // moving to 0.02 from home then fires false.
        if(onHomePosFlag && dist > err)
        {
            onHomePosFlag = false;
            onHomePositionStateChangedEvent.Invoke(onHomePosFlag);
        }else if(!onHomePosFlag && dist <= err)
        {
            onHomePosFlag = true;
            onHomePositionStateChangedEvent.Invoke(onHomePosFlag);
        }
    }

    public bool GetOnHomePositionState()
    {
        return onHomePosFlag;
    }
}
