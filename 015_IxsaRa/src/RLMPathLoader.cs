/*
 * Loads a recorded arm path for the active scene from the application database and hands it to arm
 * animators and path visualizers. The serializable classes mirror the stored list of paths, where
 * each entry holds a timestamp string, a position and quaternion components. ReadPathData scales
 * the positions, reorders and offsets the rotations, parses the times, and shares one set of
 * arrays with every listed component.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using IxsaRa.Core;


[System.Serializable]
public class RLMPathList
{
    public List<RLMPath> list;
}

[System.Serializable]
public class RLMPath
{
    public List<RLMPathEntry> path;
}

[System.Serializable]
public class RLMPathEntry
{
    public string time;
    public string PartID;
    public float X;
    public float Y;
    public float Z;
    public float Q1;
    public float Q2;
    public float Q3;
    public float Q4;
    public int J1;
    public int J4;
    public int J6;
    public int JX;
}

public class RLMPathLoader : MonoBehaviour
{
    [SerializeField]
    private List<ArmTargetAnimator> targetAnimator;
    [SerializeField]
    private List<ArmPathVisualizer> pathVisualizer;


    private RLMPath rlmPath;


    [SerializeField]
    private Vector3 rotationOffset = new Vector3(180, 0, -90);

    [SerializeField]
    private float scaleFactor = 1000.0f;

    void Start()
    {
        LoadPathFromDB();
    }

    private void LoadPathFromDB()
    {
        ApplicationManager.instance.database.AccessGetList<RLMPathList>("/scenes/" + SceneManager.instance.GetActiveSceneDescription().id + "/things/rlmPath/", (result, error) =>
        {
            if (error != null)
            {
                Debug.Log("error loading path: " + error);
                return;
            }

            // Only the first path in the list is used.
            rlmPath = result.list[0];

            ReadPathData(rlmPath.path);
        });
    }

    private void ReadPathData(List<RLMPathEntry> p)
    {
        Vector3[] positions = new Vector3[p.Count];
        Quaternion[] rotations = new Quaternion[p.Count];
        DateTime[] times = new DateTime[p.Count];

        // The loop reads rlmPath.path, which is the same list passed in as p here.
        for (int i = 0; i < rlmPath.path.Count; i++)
        {
            // Positions are divided by scaleFactor; with the default of 1000, X=1500 becomes 1.5.
            positions[i] = new Vector3(rlmPath.path[i].X / scaleFactor, rlmPath.path[i].Y / scaleFactor, rlmPath.path[i].Z / scaleFactor);
            // Components are placed as (Q3, Q2, Q1, -Q4) and then pre-rotated by the
            // rotationOffset Euler angles, which default to (180, 0, -90).
            rotations[i] = new Quaternion(rlmPath.path[i].Q3, rlmPath.path[i].Q2, rlmPath.path[i].Q1, rlmPath.path[i].Q4 * -1);
            
            rotations[i] = Quaternion.Euler(rotationOffset) * rotations[i];

            // RoundtripKind keeps any UTC or offset designator; only the differences between times
            // are used later.
            times[i] = DateTime.Parse(rlmPath.path[i].time, null, DateTimeStyles.RoundtripKind);
        }

        // All animators receive the same array instances.
        foreach (ArmTargetAnimator o in targetAnimator)
        {
            o.SetPositions(positions);
            o.SetRotations(rotations);
            o.SetTimes(times);
        }
        foreach (ArmPathVisualizer o in pathVisualizer)
        {
            o.SetAllPositions(positions);
        }
    }
}
