/*
 * Three-way setting: turn passthrough off, turn it on, or leave it as it is.
 */
using UnityEngine;

namespace IxsaRa.SceneObjects.Poi
{
    public enum PassthroughMode
    {
        OFF,
        ON,
        UNCHANGED,
    }

}
