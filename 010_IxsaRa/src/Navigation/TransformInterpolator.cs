/*
 * Moves this object's local position, rotation and scale from their current values to a target
 * over a set duration, using a coroutine that steps once per frame. StartAnimation records the
 * start pose, stops any running animation and starts a new one, announcing it with
 * transitionEvent(true). The coroutine snaps to the exact target at the end and announces this
 * with transitionEvent(false).
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.Events;

namespace IxsaRa.Navigation
{
  public class TransformInterpolator : MonoBehaviour
  {
    private bool slowInSlowOutFlag = false;
    float animationDuration = 2.0f;
    Vector3 animationStartPos = Vector3.zero;
    Vector3 animationTargetPos = Vector3.zero;
    Quaternion animationStartRot = Quaternion.identity;
    Quaternion animationTargetRot = Quaternion.identity;
    Vector3 animationStartScale = Vector3.one;
    Vector3 animationTargetScale = Vector3.one;
    float animationStartTime;
    IEnumerator animationCoroutine;

    public UnityEvent<bool> transitionEvent = new UnityEvent<bool>();

    void Start()
    {
    }

    void Update()
    {
    }

    public void StartAnimation(Vector3 targetPos, Quaternion targetRot, Vector3 targetScale, float duration = 2.0f, bool slowInSlowOutFlag = false)
    {
      this.animationStartTime = Time.time;
      this.animationStartPos = transform.localPosition;
      this.animationStartRot = transform.localRotation;
      this.animationStartScale = transform.localScale;
      this.animationTargetPos = targetPos;
      this.animationTargetRot = targetRot;
      this.animationTargetScale = targetScale;
      this.animationDuration = duration;
      this.slowInSlowOutFlag = slowInSlowOutFlag;

      // Start values are read before stopping, so an interrupted animation continues from where it
      // was. The coroutine's first step runs inside StartCoroutine, so with zero duration the snap
      // and the false event come before the true event.
      StopAnimation();
      animationCoroutine = AnimateTransform();
      StartCoroutine(animationCoroutine);

      transitionEvent.Invoke(true);
    }

    public void StopAnimation()
    {
      // Stopping does not invoke transitionEvent(false).
      if (animationCoroutine != null) { StopCoroutine(animationCoroutine); }
    }

    IEnumerator AnimateTransform()
    {
      while (true)
      {
        var t = (Time.time - animationStartTime) / animationDuration;
        // Zero duration makes t NaN on the first step, which fails this test and snaps to the
        // target.
        if (t < 1)
        {
          if (slowInSlowOutFlag == true)
          {
            // Cosine ease: t 0.25 becomes about 0.146, and 0.5 stays 0.5.
            t = (Mathf.Cos(t * Mathf.PI) * -1 + 1) * 0.5f;
          }
          transform.localPosition = Vector3.Lerp(animationStartPos, animationTargetPos, t);
          transform.localRotation = Quaternion.Slerp(animationStartRot, animationTargetRot, t);
          transform.localScale = Vector3.Lerp(animationStartScale, animationTargetScale, t);
        }
        else
        {
          transform.localPosition = animationTargetPos;
          transform.localRotation = animationTargetRot;
          transform.localScale = animationTargetScale;

          transitionEvent.Invoke(false);
          break;
        }
        yield return null;
      }
    }
  }
}
