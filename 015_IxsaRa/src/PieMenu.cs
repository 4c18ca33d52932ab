/*
 * Turns a pointing ray into a selected slice of a radial menu and shares the selected index over
 * the network. After Enable(true, controller), Update casts the controller's ray onto the menu's
 * plane. If a hand input adapter is found on the controller's parents, its finger pointing matrix
 * is used instead. The signed angle from the menu's right axis is then mapped to a section. When
 * the section changes, the menu takes ownership and sets the networked property. Its apply
 * callback raises activeSectionisChange on every peer.
 */
using TelneMex;
using System.Collections.Generic;
using UnityEngine;
using IxsaRa.InputSystem;
using IxsaRa.UI;
using UnityEngine.Events;

public class PieMenu : NetworkObject
{
    public UnityEvent<float> diffAngleEvent = new UnityEvent<float>();
    public UnityEvent<int> activeSectionisChange = new UnityEvent<int>();
    public List<UIImage> sections = new List<UIImage>();
    Vector3 planeNormal;
    Vector3 originVector;

    GameObject controller;
    private bool enabledFlag = false;

    private UIImage activeSection = null;

    private NetworkProperty<int> activeSectionID;
    protected override void Awake()
    {
        // The plane normal and the zero-angle direction are captured only here, so rotating the
        // menu later does not change them.
        planeNormal = transform.forward;
        originVector = transform.right;

         activeSectionID = new NetworkProperty<int>(ApplyActiveSetionID);
         AddProperty("activeSectionID", activeSectionID);
        base.Awake();
    }

    private void ApplyActiveSetionID(int value)
    {
        activeSectionisChange.Invoke(value);
    }

    void Update()
    {
        if (enabledFlag)
        {
            Vector3 intersectionPoint = GetIntersectionPointOnHelperPlane(new Ray(controller.transform.position, controller.transform.forward));
            InputAdapterHMDHand iaHand = controller.GetComponentInParent<InputAdapterHMDHand>();
            if (iaHand != null)
            {
                Matrix4x4 fingerPairMat = iaHand.GetFingerPairProximalPointingMatrix(0);
                intersectionPoint = GetIntersectionPointOnHelperPlane(new Ray(fingerPairMat.GetPosition(), fingerPairMat.rotation * Vector3.forward));
            }
            Vector3 n = planeNormal;
            Vector3 u = (intersectionPoint - transform.position).normalized;
            // The signed angle is measured around the plane normal and falls in -180..180 degrees,
            // so SetActiveSection must wrap it.
            float angle = Vector3.SignedAngle(originVector, u, n);
            diffAngleEvent.Invoke(angle);
            
            SetActiveSection(angle);
        }
    }

    void SetActiveSection(float angle)
    {
        float sectionAngle = 360f / sections.Count;

        // Wraps the angle into [0, 360). For example, with 4 sections sectionAngle is 90, so -30
        // becomes 330 and gives index 3.
        while (!(angle < 360f && angle >= 0f))
        {
            if (angle < 0)
            {
                angle += 360;
            }
            else
            {
                angle -= 360;
            }
        }
        int index = (int)(angle / sectionAngle);

        // Only a change of slice takes ownership and writes the networked value, so a steady
        // pointer causes no network traffic.
        if (sections[index] != activeSection)
        {
            activeSection = sections[index];
            TakeOwnership();
            activeSectionID.Set(index);
        }
    }

    /// <summary>
    /// Disabling also clears the stored controller, so Update must not run with the flag on and a
    /// null controller.
    /// </summary>
    public void Enable(bool flag, GameObject controller = null)
    {
        enabledFlag = flag;
        this.controller = controller;
        GetComponent<Canvas>().enabled = flag;
    }

    Vector3 GetIntersectionPointOnHelperPlane(Ray ray)
    {
        Plane plane = new Plane(planeNormal, this.transform.position);
        float distance = 0;
        // The hit result is ignored. For a ray parallel to the plane the distance stays 0, so the
        // ray's origin is returned.
        plane.Raycast(ray, out distance);
        return ray.GetPoint(distance);
    }
}
