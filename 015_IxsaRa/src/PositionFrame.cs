/*
 * A time-stamped position. ToString with time 1.234 and (0.5, 1, 2) gives "@1.23
 * (0.50,1.00,2.00)".
 */
using UnityEngine;

public class PositionFrame
{
    public double time;
    public float x;
    public float y;
    public float z;

    public override string ToString() {
        return "@" + time.ToString("0.00") + " (" + x.ToString("0.00") + "," + y.ToString("0.00") + "," + z.ToString("0.00") + ")";
    }
}
