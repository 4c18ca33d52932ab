using UnityEngine;

namespace IxsaRa.RayPointer
{
    /// <summary>
    /// Marks an interaction origin as a pointer; activeUIRaycast says whether its ray is meant to hit UI
    /// as well as scene geometry.
    /// </summary>
    public class Pointer : MonoBehaviour
    {
        public bool activeUIRaycast = false;
    }
}
