/*
 * Collects every HydroCylinderControl and ShearControl under this object once in Start, then each
 * frame rotates all shears before all cylinders.
 */
using UnityEngine;

/// <summary>
/// Order 100 runs this Update after scripts left at the default order.
/// </summary>
[DefaultExecutionOrder(100)]
public class ArmAnimator : MonoBehaviour
{ 
    HydroCylinderControl[] cylinderScripts;
    ShearControl[] shearScripts;
    void Start()
    {
        cylinderScripts = transform.GetComponentsInChildren<HydroCylinderControl>();
        shearScripts = transform.GetComponentsInChildren<ShearControl>();
    }

    // Update is called once per frame
    void Update()
    {
        foreach (ShearControl shearControl in shearScripts)
        {
            shearControl.RotateShears();
        }
        foreach (HydroCylinderControl cylinderControl in cylinderScripts)
        {
            cylinderControl.RotateHydroCylinder();
        }
    }
}
