using System.Collections.Generic;
using UnityEngine;


/**
 * This class tracks the joints of a tracked hand model and transfers the data to a visual hand model, making the joints of both hands rigidly move together.
 */
public class TrackedHandJoint : MonoBehaviour
{
    /* Toggles to select which components of the tracked joint are fully synchronized*/
    [SerializeField]
    private bool trackXPos;

    [SerializeField]
    private bool trackYPos;

    [SerializeField]
    private bool trackZPos;

    [SerializeField]
    private bool trackXRot;

    [SerializeField]
    private bool trackYRot;

    [SerializeField]
    private bool trackZRot;

    [SerializeField]
    private bool debug;
    
    /// <summary>
    /// Between 0 and 6, one per enabled flag.
    /// </summary>
    public int GetTrackedCompCount() {
        return (trackXPos ? 1 : 0) + (trackYPos ? 1 : 0) + (trackZPos ? 1 : 0) + (trackXRot ? 1 : 0) + (trackYRot ? 1 : 0) + (trackZRot ? 1 : 0);
    }

    public int GetFullCompCount()
    {
        return 6;
    }

    public List<float> GetTrackedData()
    {
        List<float> data = new List<float>();

        Vector3 pos = transform.localPosition;
        // Rotation is sent as Euler angles in degrees, in the 0 to 360 range Unity returns.
        Vector3 rot = transform.localEulerAngles;

        // Values are appended in fixed order position x, y, z then rotation x, y, z;
        // ApplyTackedData reads them back in the same order.
        if (trackXPos)
        {
            data.Add(pos.x);
        }
        if (trackYPos)
        {
            data.Add(pos.y);
        }
        if (trackZPos)
        {
            data.Add(pos.z);
        }
        if (trackXRot)
        {
            data.Add(rot.x);
        }
        if (trackYRot)
        {
            data.Add(rot.y);
        }
        if (trackZRot)
        {
            data.Add(rot.z);
        }

        
        if (debug)
        {
            string dataString = "pos: " + pos.x + " " + pos.y + " " + pos.z;
            dataString += " - rot: " + rot.x + " " + rot.y + " " + rot.z;

            Debug.Log(gameObject.name + " joint data " + dataString);
        }

        return data;
    }

    /// <summary>
    /// Always six values regardless of the tracking flags.
    /// </summary>
    public List<float> GetFullData()
    {
        Vector3 pos = transform.localPosition;
        Vector3 rot = transform.localEulerAngles;

        List<float> data = new List<float>();
        data.Add(pos.x);
        data.Add(pos.y);
        data.Add(pos.z);
        data.Add(rot.x);
        data.Add(rot.y);
        data.Add(rot.z);

        return data;
    }

    /**
     * Returns a list of booleans that represent the configuration of the joint, indicating which components are tracked (e.g., position and rotation on each axis). This can be used to ensure that the tracked joint and the visual joint are properly configured to match each other.
     */
    public List<bool> GetJointConfig()
    {
        List<bool> jointConfig = new List<bool>();
        jointConfig.Add(trackXPos);
        jointConfig.Add(trackYPos);
        jointConfig.Add(trackZPos);
        jointConfig.Add(trackXRot);
        jointConfig.Add(trackYRot);
        jointConfig.Add(trackZRot);

        return jointConfig;
    }

    public bool ApplyTackedData(List<float> newData) { 
        // A wrong-sized slice leaves the joint untouched and returns false.
        if(newData.Count != GetTrackedCompCount()) { 
            Debug.LogWarning("");
            return false;
        }

        // Untracked components keep their current local values.
        Vector3 pos = transform.localPosition;
        Vector3 rot = transform.localEulerAngles;

        int index = 0;
        if (trackXPos)
        {
            pos.x = newData[index];
            index++;
        }
        if (trackYPos)
        {
            pos.y = newData[index];
            index++;
        }
        if (trackZPos)
        {
            pos.z = newData[index];
            index++;
        }
        if (trackXRot)
        {
            rot.x = newData[index];
            index++;
        }
        if (trackYRot)
        {
            rot.y = newData[index];
            index++;
        }
        if (trackZRot)
        {
            rot.z = newData[index];
            index++;
        }

        transform.localPosition = pos;
        transform.localEulerAngles = rot;

        return true;
    }

    /**
    * Applies new pose data to the hand mesh - all components
    */
    public void ApplyFullData(List<float> newData)
    {
        if (newData.Count != 6)
        {
            return;
        }

        Vector3 pos = new Vector3(newData[0], newData[1],newData[2]);
        Vector3 rot = new Vector3(newData[3], newData[4], newData[5]);

        transform.localPosition = pos;
        transform.localEulerAngles = rot;
    }
}
