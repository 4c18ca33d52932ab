/*
 * Shares a normalized driving value in [-1, 1] over the network and applies it to a
 * VarioDriveController. The value changes from the slider or from rotation of a
 * RotationManipulator on the same object. Each applied change updates the controller, moves the
 * slider without raising its event, and shows the actual speed as text. Its public fields must be
 * assigned before Start, as StelleinheitManipulatorCreator does.
 */
using TelneMex;
using TMPro;
using Unity.VisualScripting;
using UnityEngine;
using UnityEngine.UI;

public class StelleinheitManipulator : NetworkObject
{
    [SerializeField]
    float speedMinValue = 0.5f;

    private NetworkProperty<float> stelleinheitValue;

    protected override void Awake()
    {
        // The property is created and registered with its apply callback before the base Awake
        // runs.
        stelleinheitValue = new NetworkProperty<float>(ApplyStelleinheitValue);

        AddProperty(nameof(stelleinheitValue), stelleinheitValue);

        base.Awake();
    }

    private void ApplyStelleinheitValue(float value)
    {
        varioDriveController.SetNormalizedDrivingVelocity(value, false);
        // Setting without notify keeps the slider listener from writing the value back and taking
        // ownership again.
        stelleinheitSlider.SetValueWithoutNotify(value);

        float actualSpeed = varioDriveController.CalcActualDrivingVelocity(value);
        // Rounds to two decimals: 12.346 becomes 1234.6, then 1235, then 12.35.
        actualSpeed *= 100;
        actualSpeed = Mathf.Round(actualSpeed);
        actualSpeed /= 100;
        drivingVelocityText.text = actualSpeed.ToString() + " km/h";
    }

    protected override void Start()
    {
        GetComponent<RotationManipulator>().onTurn.AddListener(CalculateStelleinheitManipulator);
        stelleinheitSlider.onValueChanged.AddListener(UpdateStelleinheit);

        base.Start();
    }

    public Slider stelleinheitSlider;

    public VarioDriveController varioDriveController;
    public TMP_Text drivingVelocityText;

    private void UpdateStelleinheit(float newValue)
    {
        TakeOwnership();

        // Dead zone: any value whose actual speed is below speedMinValue (0.5 by default) is sent
        // as 0.
        if (Mathf.Abs(varioDriveController.CalcActualDrivingVelocity(newValue)) < speedMinValue)
        {
            newValue = 0f;
        }

        stelleinheitValue.SetIfChanged(newValue);
    }

    private void CalculateStelleinheitManipulator(float angle)
    {

        // 500 degrees of turning spans one unit: a 50° turn adds 0.1. The result is then clamped
        // to [-1, 1].
        float newVal = stelleinheitValue.Get() + angle / 500.0f;
        if (newVal > 1)
        {
            newVal = 1;
        }
        if (newVal < -1)
        {
            newVal = -1;
        }

        TakeOwnership();
        stelleinheitValue.Set(newVal);
    }
}
