/*
 * Serializable record of a tracker anchor that holds two string identifiers, a slot index, and
 * position and rotation offsets, all defaulting to null or zero.
 */
using UnityEngine;




[System.Serializable]
public class BELTARIARemoteControlTrackerAnchor
{
    public string id = null;
    public string name = null;
    public int slotID = 0;
    public Vector3 offsetPos = new Vector3(0, 0, 0);
    public Vector3 offsetRot = new Vector3(0, 0, 0);

    public BELTARIARemoteControlTrackerAnchor()
    {

    }
}
