/*
 * Places this object on the main camera ray through the first touch while that touch begins or
 * moves, facing along the ray; otherwise the last pose is kept.
 */
using UnityEngine;

using UnityEngine.InputSystem;
using UnityEngine.InputSystem.EnhancedTouch;
using IxsaRa.Core;
using Touch = UnityEngine.InputSystem.EnhancedTouch.Touch;
using TouchPhase = UnityEngine.InputSystem.TouchPhase;

public class PointerProxyTouch : MonoBehaviour
{
    // Update is called once per frame
    void Update()
    {
        UpdateTransform();
    }

    public void UpdateTransform()
    {
        if (Touch.activeTouches.Count > 0 && (Touch.activeTouches[0].phase == TouchPhase.Began || Touch.activeTouches[0].phase == TouchPhase.Moved))
        {
            Touch touch = Touch.activeTouches[0];

            Ray ray = Camera.main.ScreenPointToRay(touch.screenPosition);

            transform.position = ray.origin;
            // The up vector is perpendicular to the ray within the vertical plane containing it;
            // for a vertical ray the inner cross product, and so the up vector, is zero.
            Vector3 up = Vector3.Cross(ray.direction, Vector3.Cross(ray.direction, new Vector3(0f, 1f, 0f)));
            transform.rotation = Quaternion.LookRotation(ray.direction, up);
        }
    }
}
