/*
 * Models a hydraulic unit. A driver unit splits the controller's motor speed among its connected
 * units by piston displacement, then passes the results to their gears and to the flow
 * visualization. In Start, a driver replaces each connected unit's list with one holding only
 * itself. Each frame, the driver checks direction and then corrects the planetary ratio toward
 * last frame's target before driving the connected units.
 */
using System.Collections.Generic;
using UnityEngine;

public class HydroComponent : MonoBehaviour
{
    [SerializeField]
    private Gear gear;
    [SerializeField]
    private float angle;
    [SerializeField]
    private float rpm;
    [SerializeField]
    private float pistonDisplacement;
    [SerializeField]
    private float hydroTransferRatio;

    public bool isDriver;
    public List<HydroComponent> connectedHydro;
    public VarioDriveController varioDriveController;
    public FlowVisualizationControl flowVisControl;

    [SerializeField]
    private Gear rearAxisGear;

    [SerializeField]
    private Gear sunGear;

    /// <summary>
    /// Target and measured values from the previous frame; they steer the ratio correction at the
    /// start of the next RotateConnectedHydros call.
    /// </summary>
    private float requested;
    private float actual;

    private bool reverse;

    private PlanetaryGear planetary;

    // Start is called before the first frame update
    void Start()
    {
        if (isDriver)
        {
            foreach (var hydro in connectedHydro)
            {
                hydro.connectedHydro = new List<HydroComponent>();
                hydro.connectedHydro.Add(this);
            }
        }
    }

    // Update is called once per frame
    void Update()
    {
        // Runs first because it fills planetary, which the reverse branch of RotateConnectedHydros
        // uses.
        checkDirection();
        RotateConnectedHydros();
        if (isDriver)
        {
            flowVisControl.UpdateUniforms();
        }
    }

    public void SetRPM(float value)
    {
        rpm = value;
    }

    public float GetRPM()
    {
        return rpm;
    }

    public void SetAngle(float angle)
    {
        this.angle = angle;

        // Drivers use the angle's magnitude, and other units treat negative angles as zero: at -30
        // degrees a driver gets sin 30° = 0.5, a non-driver 0.
        if (isDriver)
        {
            //pas Winkel auf Dispalcement / Kapazität um
            pistonDisplacement = Mathf.Sin(Mathf.Deg2Rad * Mathf.Abs(angle));
        }
        else
        {
            pistonDisplacement = Mathf.Sin(Mathf.Deg2Rad * Mathf.Abs(Mathf.Max(angle, 0)));
        }
    }

    public float GetAngle()
    {
        return angle;
    }

    public float GetPistonDisplacement()
    {
        return pistonDisplacement;
    }

    public float GetHydroTransferRatio()
    {
        return hydroTransferRatio;
    }

    public void SetHydroTransferRatio(float value)
    {
        hydroTransferRatio = value;
    }

    public void RotateConnectedGear()
    {
        if (gear == null) { return; }
        gear.SetRpm(GetRPM());
        gear.RotateGear();
    }

    public void RotateConnectedHydros()
    {
        if (!isDriver) { return; }

        float orbitRPM = 0f;
        float adjustPerSecond = 0.1f;

        //adjustment increases with bigger difference between requested and actual 
        float gearShifting = varioDriveController.GetPlanetaryGearRatioNormalized() - (requested - actual) * adjustPerSecond;

        // The correction uses last frame's values: ratio 0.5, requested 0.8 and actual 0.5 give
        // 0.5 - 0.3 * 0.1 = 0.47. A zero request forces the ratio to 0.
        if (requested == 0)
        {
            gearShifting = 0;
        }

        varioDriveController.SetPlanetaryGearRatioNormalized(gearShifting);

        //all pistons
        float jointDispl = 0f;
        foreach (var hydro in connectedHydro)
        {
            jointDispl += hydro.GetPistonDisplacement();
        }

        //this motors share
        float pistonDisplFactor = 0f;
        // This unit's share of the total displacement stays 0 when no connected unit has any
        // displacement, which avoids dividing by zero.
        if (jointDispl > 0f)
        {
            pistonDisplFactor = GetPistonDisplacement() / jointDispl;
        }

        orbitRPM = varioDriveController.GetPlanetaryGearRatioNormalized() * pistonDisplFactor * 1.245612f * varioDriveController.GetMotorRPM();

        orbitRPM = Mathf.Min(orbitRPM, GetRPM());

        foreach (var hydroBro in connectedHydro)
        {
            hydroBro.SetHydroTransferRatio(pistonDisplFactor);

            // In reverse only the second connected unit turns the other way; indices 0 and 1
            // require at least two connected units.
            if (reverse && hydroBro == connectedHydro[1])
            {
                hydroBro.SetRPM(-orbitRPM);
            }
            else
            {
                hydroBro.SetRPM(orbitRPM);
            }

            hydroBro.RotateConnectedGear();
        }

        if (!reverse)
        {
            HydroComponent rear = connectedHydro[0];
            float ratio = varioDriveController.GetPlanetaryGearRatioNormalized();
            // Nudged off zero so that requested stays nonzero (unless the rear transfer ratio is
            // 0) and the ratio is not reset next frame.
            if (ratio == 0)
            {
                ratio += 0.001f;
            }
            requested = ratio * rear.GetHydroTransferRatio();
            requested = Mathf.Min(requested, 1);
            actual = 1f - varioDriveController.GetPlanetaryGearRatioNormalized();
        }
        else
        {
            // Sun speed follows the rear unit's RPM scaled by rear axis teeth over sun teeth: 100
            // RPM with 30 and 15 teeth gives 200.
            var sunRpm = connectedHydro[0].GetRPM() * rearAxisGear.GetTeeth() / sunGear.GetTeeth();
            planetary.SetSunSpeed(sunRpm);
        }

        float planetaryRPM = 0f;
        // Left at 0 while the motor stands still.
        if (varioDriveController.GetMotorRPM() != 0)
        {
            planetaryRPM = orbitRPM / varioDriveController.GetMotorRPM();
        }
        flowVisControl.SetPumpFlowVelocity(planetaryRPM);

        float piVal = 0f;
        foreach (var hydro in connectedHydro)
        {
            piVal += hydro.GetAngle();
        }
        // The flow is split by each unit's share of the summed angles; this is skipped when the
        // angles sum to zero.
        if (piVal != 0)
        {
            float rearVelocity = connectedHydro[0].GetAngle() / piVal * planetaryRPM;
            float frontVelocity = connectedHydro[1].GetAngle() / piVal * planetaryRPM;
            flowVisControl.SetFrontFlowVelocity(frontVelocity);
            flowVisControl.SetRearFlowVelocity(rearVelocity);
        }
    }

    void checkDirection()
    {
        if (!isDriver) { return; }

        if (planetary == null)
        {
            planetary = varioDriveController.GetPlanetary();
        }

        var current = angle > 0;
        // A sign change flips the flow display and switches the planetary gear between ratio mode
        // and sun-speed mode.
        if (current != reverse)
        {
            flowVisControl.SwitchDirection(false);
            reverse = current;
            planetary.UseRatio(!reverse);
        }
    }
}
