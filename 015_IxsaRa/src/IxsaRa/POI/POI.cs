using System.Collections.Generic;

using Newtonsoft.Json;
using UnityEngine;

using IxsaRa.CameraExtensions;

/// <summary>
/// POI class to handle poi json serialized data
/// also serialized by json to transit over communication channel
/// </summary>
namespace IxsaRa.POI
{
    [System.Serializable]
    public class POIList
    {
        public List<POI> pois;
    }

    /// <summary>
    /// stores individual pose of a person role, if POI is pointed out (singleuser)
    /// </summary>
    [System.Serializable]
    public class POIPose
    {
        public int id;
        public string role;
        public Vector3 position;
        public Vector3 rotation;
        public float scale;

        /// <summary>
        /// black/white list for individual role selection
        /// </summary>
        public bool overrideBlackWhitelists;
        public List<string> blacklist;
        public List<string> whitelist;
    }

    [System.Serializable]
    public class POITransition
    {
        public string toPoiId;
        public string fromPoiId;
        public float time;
        public string cameraPathUrl;
        public CameraPath cameraPath;
        public string role;
    }

    [System.Serializable]
    public class CameraBackgroundDescription
    {
        public string skymapImagePath;
        public float yawAngle;

        /// <summary>
        /// The default -1 leaves the camera background as it is.
        /// </summary>
        public int clearFlag = -1; /*values: 1 - skymap, 2 - color -1 - no change*/
        public Color backgroundColor = new(0.2f, 0.2f, 0.2f, 1f);
    }

    /// <summary>
    /// POI class
    /// </summary>
    [System.Serializable]
    public class POI
    {
        public int id;
        public int order;
        /// <summary>
        /// Unique label for an POI
        /// </summary>
        public string poiId;

        public string description;               /*optional*/
        public string fixtureReference;          /*optional*/

        public Vector3 position;                 /*optional, some could also be linked to fixtures*/

        /// <summary>
        /// A dwellTime of 0 means the POI never advances on its own.
        /// </summary>
        public float dwellTime;                  /*optional; 0 means that POI is indefinite*/

        public string imageUrl;  /*optional*/
        public string audioUrl;  /*optional*/

        /// <summary>
        /// Several poses may exist for one POI, one for each role, chosen through role.
        /// </summary>
        public List<POIPose> poses;              /*optional, multi-view configurations*/
        public List<string> blacklist;           /*optional: list of objects that are not shown when visiting the POI, single name, can be object name, shader name, '!' prefix excludes*/
        public List<string> whitelist;           /*optional: list of objects that are shown when visiting the POI, single name, can be object name, shader name, '!' prefix excludes*/
        public List<POITransition> transitions;  /*optional: list of transitions for start of visit of poi; multiple entries for other POIs*/
        public CameraBackgroundDescription cameraBackgroundDescription;    /*optional; background image/skymap-image/tex_path to show while POI is active*/
        /// <summary>
        /// This encoding differs from the POIPassthroughMode enum index, which is this value plus
        /// 1.
        /// </summary>
        public int passthrough = -1; /*0: keep as is, -1: (off) VR, 1: (on) Mixed Reality */
    }
}
