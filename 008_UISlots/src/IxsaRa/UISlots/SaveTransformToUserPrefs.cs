using UnityEngine;

namespace IxsaRa.UISlots
{
    /// <summary>
    /// Holds no state or behaviour yet.
    /// </summary>
    public class SaveTransformToUserPrefs : MonoBehaviour
    {
        // no public fields or methods yet
    }
}
