using UnityEngine;

namespace RalbeTorUIRaycast
{
    /// <summary>
    /// The UI raycaster of a pick camera: UI elements are picked only up to pickDistance from the camera.
    /// </summary>
    public class UIRaycaster : MonoBehaviour
    {
        public float pickDistance = float.PositiveInfinity;

        public void SetPickDistance(float distance)
        {
            pickDistance = distance;
        }

        /// <summary>Whether a UI hit at that distance from the camera can be picked.</summary>
        public bool InPickRange(float distance) => distance <= pickDistance;
    }
}
