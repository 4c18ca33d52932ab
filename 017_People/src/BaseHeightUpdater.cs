using UnityEngine;

/// <summary>
/// Component that updates the base height of an object to match floor level.
/// </summary>
public class BaseHeightUpdater : MonoBehaviour
{
    public GameObject platform; // The platform to base the height on
    public GameObject head; // The player's head

    /// <summary>
    /// Updates the base height to match the floor level relative to head position.
    /// </summary>
    private void LateUpdate()
    {
        if (platform == null || head == null)
        {
            return;
        }

        // Head pose expressed in the platform's local space.
        Matrix4x4 localMat = platform.transform.worldToLocalMatrix * head.transform.localToWorldMatrix;

        // Moves this object down by the head's height above the platform, so with the head 1.7
        // above the platform the base sits at y -1.7.
        transform.localPosition = new Vector3(0, -localMat.GetPosition().y, 0);
    }
}
