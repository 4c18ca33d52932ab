/*
 * Shows the drive controller's state as text. Each normalized velocity event is converted to an
 * actual velocity and written with two decimals. Each rpm event is written as a four-digit,
 * zero-padded number, for example 850.6 becomes "0851".
 */
using Unity.VisualScripting;
using UnityEngine;
using UnityEngine.Events;

public class VelbevoOneDisplay : MonoBehaviour
{
    public VarioDriveController varioDriveController;

    /// <summary>
    /// The two text fields, set in the scene.
    /// </summary>
    [SerializeField] private TMPro.TMP_Text tmpText_velocity;
    [SerializeField] private TMPro.TMP_Text tmpText_rpm;

    void Start()
    {
        varioDriveController.normalizedDrivingVelocityChangedEvent.AddListener(OnNormalizedDrivingVelocityChangedEvent);
        varioDriveController.rpmChangedEvent.AddListener(OnRPMChangedEvent);
    }

    // Update is called once per frame
    void Update()
    {

    }

    private void OnNormalizedDrivingVelocityChangedEvent(float value)
    {
        float actualDrivingVelocity = varioDriveController.CalcActualDrivingVelocity(value);
        tmpText_velocity.text = string.Format("{0:0.00}", actualDrivingVelocity);
    }

    private void OnRPMChangedEvent(float value)
    {
        tmpText_rpm.text = string.Format("{0:0000}", value);
    }
}
