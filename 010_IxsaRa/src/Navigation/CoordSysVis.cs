/*
 * Tints a coordinate-system marker: the center yellow and the x, y and z axes red, green and blue.
 */
using UnityEngine;

namespace IxsaRa.Navigation
{
    public class CoordSysVis : MonoBehaviour
    {
        public GameObject center;
        public GameObject x_axis;
        public GameObject y_axis;
        public GameObject z_axis;

        void Awake()
        {
            // Reading .material gives each renderer its own material instance, so the tint stays
            // local to this marker.
            center.GetComponent<MeshRenderer>().material.color = UnityEngine.Color.yellow;
            x_axis.GetComponent<MeshRenderer>().material.color = UnityEngine.Color.red;
            y_axis.GetComponent<MeshRenderer>().material.color = UnityEngine.Color.green;
            z_axis.GetComponent<MeshRenderer>().material.color = UnityEngine.Color.blue;
        }
    }

}
