/*
 * Holds drive settings (motor RPM, planetary ratio and a 0..1 stelleinheit), clamps them each
 * Update and sends them to the DriverMotor, PlanetaryGear and Stellachse found in children. A
 * normalized driving velocity from -1 to 1 is mapped onto stelleinheit, with
 * neutralStelleinheitValue at velocity 0. RPM and velocity changes raise UnityEvents. Awake
 * publishes this as the static instance, and the last one to wake wins. Start reads the Stellachse
 * angle and then applies neutral mode: 20 RPM, velocity 0 and ratio 1.
 */
using UnityEngine;

public class VarioDriveController : MonoBehaviour
{
    public static VarioDriveController instance { get; private set; }

    public float maxVelocityForward = 60f;
    /// <summary>
    /// This is negative so that CalcActualDrivingVelocity returns negative speeds in reverse.
    /// </summary>
    public float maxVelocityReverse = -30f;
    [Range(0f, 2000f)]
    public float maxRPM = 100f;
    [SerializeField]
    private float neutralStelleinheitValue = 0.5454546f;

    [Range(0, 2000)]
    public float motorRPM;
    [Range(-1, 1)]
    public float planetaryGearRatio;
    [Range(0, 1)]
    public float stelleinheit;

    public class RPMChangedEvent : UnityEngine.Events.UnityEvent<float> { }
    public RPMChangedEvent rpmChangedEvent = new RPMChangedEvent();
    public class NormalizedDrivingVelocityChangedEvent : UnityEngine.Events.UnityEvent<float> { }
    public NormalizedDrivingVelocityChangedEvent normalizedDrivingVelocityChangedEvent = new NormalizedDrivingVelocityChangedEvent();

    private DriverMotor motor;
    private PlanetaryGear planetary;
    private Stellachse stellachse;

    [SerializeField]
    private float velocityNormalized;

    private void Awake()
    {
        instance = this;
    }

    // Start is called before the first frame update
    void Start()
    {
        motor = GetComponentInChildren<DriverMotor>();

        planetary = GetComponentInChildren<PlanetaryGear>();

        stellachse = GetComponentInChildren<Stellachse>();
        // Start dereferences stellachse without a check, so a Stellachse child is required even
        // though Update tolerates its absence.
        stelleinheit = stellachse.GetAngle();

        SetStelleinheit(stellachse.GetAngle());

        ApplyNeutralDrivingMode();
    }

    // Update is called once per frame
    void Update()
    {
        // The public fields can be set from the inspector or elsewhere, so they are clamped and
        // resent every frame.
        planetaryGearRatio = Mathf.Clamp(planetaryGearRatio, -1f, 1f);
        motorRPM = Mathf.Clamp(motorRPM, 0f, 2000f);
        stelleinheit = Mathf.Clamp(stelleinheit, 0f, 1f);

        if(motor != null)
        {
            // The motor receives the RPM negated.
            motor.SetRPM(-motorRPM);
        }

        if(planetary != null)
        {
            planetary.SetRatio(planetaryGearRatio);
        }

        if(stellachse != null)
        {
            stellachse.SetAngle(stelleinheit);
        }
    }

    public void ApplyNeutralDrivingMode()
    {
        SetMotorRPM(20f);

        SetNormalizedDrivingVelocity(0f);

        SetPlanetaryGearRatio(1f);
    }

    public void TestForNeutralDrivingModeSnapping(float value)
    {
        // Speeds under 5 in either direction snap to neutral; e.g. 0.05 gives 3 forward and snaps,
        // while -0.2 gives -6 and is kept.
        if(Mathf.Abs(CalcActualDrivingVelocity(value)) < 5f)
        {
            SetNormalizedDrivingVelocity(0f);
        }
    }

    public void SetNormalizedDrivingVelocity(float value, bool distribute = false)
    {
        // The event gets the clamped value, but the mapping below uses the raw value. For example,
        // 1.5 gives a negative stelleinheit, which the next Update clamps to 0.
        velocityNormalized = Mathf.Clamp(value, -1f, +1f);

        normalizedDrivingVelocityChangedEvent.Invoke(velocityNormalized);

        if(value >= 0f)
        {
            float result = 1f - value;

            if(result != 0f)
            {
                // Dividing by 1/n is multiplying by n: value 0 gives n, value 1 gives 0, and value
                // 0.5 gives about 0.2727.
                result /= 1f / neutralStelleinheitValue;
            }

            SetStelleinheit(result);
        }
        else
        {
            // Reverse maps onto n..1: with n = 6/11, value -1 gives 6/11 + 5/11, i.e. n +
            // (1-n) = 1.
            float result = neutralStelleinheitValue + (value * (1f - neutralStelleinheitValue)) * -1f;

            SetStelleinheit(result);
        }
    }

    public float GetNormalizedDrivingVelocity()
    {
        return velocityNormalized;
    }

    public float CalcActualDrivingVelocity(float value)
    {
        float result = 0f;

        if(value > 0)
        {
            result = value * maxVelocityForward;
        }
        else if(value < 0)
        {
            // A negative value times the negative reverse maximum stays negative: -0.5 gives -15.
            result = Mathf.Abs(value) * maxVelocityReverse;
        }

        return result;
    }


    public void SetNormalizedMotorRPM(float value)
    {
        // With maxRPM 100, value 1 gives 100 RPM; SetMotorRPM then clamps the result to 0..2000.
        SetMotorRPM(value * maxRPM);
    }

    private void SetMotorRPM(float value, bool distribute = true)
    {
        motorRPM = Mathf.Clamp(value, 0f, 2000f);

        // The event fires on every call, even when the value has not changed.
        rpmChangedEvent.Invoke(motorRPM);
    }

    public float GetMotorRPM()
    {
        return motorRPM;
    }

    public float CalcNormalizedMotorRPM(float value)
    {
        float result = 0f;

        if(maxRPM != 0)
        {
            // A maxRPM of 0 returns 0 instead of dividing.
            result = value / maxRPM;
        }

        return result;
    }

    public void SetPlanetaryGearRatio(float value, bool distribute = true)
    {
        planetaryGearRatio = value;
    }

    public void SetPlanetaryGearRatioNormalized(float value)
    {
        // Maps 0..1 onto -1..1, so 0.5 gives 0; GetPlanetaryGearRatioNormalized reverses this.
        SetPlanetaryGearRatio(value * 2 - 1f);
    }

    public float GetPlanetaryGearRatioNormalized()
    {
        return (planetaryGearRatio + 1) * .5f;
    }

    private void SetStelleinheit(float value, bool distribute = false)
    {
        // No clamp is applied here; Update clamps to 0..1 before passing the value on.
        stelleinheit = value;
    }

    public PlanetaryGear GetPlanetary()
    {
        return planetary;
    }
}
