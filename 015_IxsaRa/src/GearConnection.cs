using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Passes the driving gear's speed to each driven gear by tooth ratio.
/// </summary>
public class GearConnection : MonoBehaviour
{
    [SerializeField]
    private Gear drivingGear;
    [SerializeField]
    private List<Gear> drivenGears;

    private void Awake()
    {
        if (drivingGear != null)
        {
            drivingGear.AddGearConnection(this);
        }
    }

    // Update is called once per frame
    void Update()
    {

    }

    public void UpdateGears()
    {
        if (drivingGear == null) { return; }

        foreach (var driven in drivenGears)
        {
            // A return, not continue: one zero-tooth or self entry stops the rest of the list.
            if (driven.GetTeeth() == 0) { return; }

            if (driven == drivingGear) { return; }

            //new rpm = own rpm * own num of teeth / driven num of teeth
            float newRpm = drivingGear.GetTeeth() * drivingGear.GetRpm() / driven.GetTeeth();
            driven.SetRpm(-newRpm);
            driven.RotateGear();
        }
    }
}
