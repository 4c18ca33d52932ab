/*
 * The driving gear registers this connection in Awake and calls UpdateGears as it turns, which
 * copies its rpm to each driven gear and rotates it.
 */
using System.Collections.Generic;
using UnityEngine;

public class AxisConnection : MonoBehaviour
{
    [SerializeField]
    private Gear drivingGear;

    [SerializeField]
    private List<Gear> drivenGears;

    void Awake()
    {
        if(drivingGear != null)
        {
            drivingGear.AddAxisConnection(this);
        }
    }

    // Update is called once per frame
    void Update()
    {

    }

    public void UpdateGears()
    {
        if (drivingGear == null)
        {
            return;
        }

        foreach (Gear driven in drivenGears)
        {
            // A match ends the whole loop and skips any later gears.
            if (driven == drivingGear)
            {
                return;
            }
            float newRPM = drivingGear.GetRpm();
            driven.SetRpm(newRPM);
            driven.RotateGear();
        }
    }
}
