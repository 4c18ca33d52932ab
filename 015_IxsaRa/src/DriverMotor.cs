using UnityEngine;

/// <summary>
/// Sets its gear to the motor rpm every frame; rpm starts at zero.
/// </summary>
public class DriverMotor : MonoBehaviour
{
    public Gear gear;

    [Range(-1000, 1000)]
    private float motorRPM;

    private bool reverse = false;

    // Start is called before the first frame update
    void Start()
    {
        motorRPM = 0;
    }

    public void SetRPM(float newRPM)
    {
        motorRPM = newRPM;
        reverse = motorRPM < 0;
    }

    // Update is called once per frame
    void Update()
    {
        if (gear != null)
        {
            gear.SetRpm(motorRPM);
            gear.RotateGear();
        }
    }
}
