/*
 * Holds the data that JsonUtility reads and writes for a saved camera setup: a name, speed, loop
 * flag, and parallel position and aim waypoint lists.
 */
using System.Collections.Generic;
using Unity.Cinemachine;
using System;

namespace IxsaRa.CameraExtensions
{
    [Serializable]
    public class CameraPath
    {
        public string name;
        public float speed;
        public bool loop;
        public List<Waypoints> posPoints = new List<Waypoints>();
        public List<Waypoints> aimPoints = new List<Waypoints>();
    }

    [Serializable]
    public class Waypoints
    {
        public CinemachineSmoothPath.Waypoint[] points = Array.Empty<CinemachineSmoothPath.Waypoint>();
    }
}
