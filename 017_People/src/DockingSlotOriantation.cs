using UnityEngine;

/// <summary>
/// Component that updates avatar orientation to match another tracked object.
/// </summary>
public class DockingSlotOriantation : MonoBehaviour
{
    public GameObject FollowedObject; // The GameObject to follow (will be set dynamically)
    public Vector3 offset;
    /// <summary>
    /// Initializes the component (currently empty).
    /// </summary>
    private void Start()
    {
    }

    /// <summary>
    /// Updates the avatar's position, rotation, and offset to match the followed object.
    /// </summary>
    private void Update()
    {
        if (FollowedObject != null)
        {
            // Set position and rotation
            transform.position = FollowedObject.transform.position;
            // Position and rotation are copied first so the offset below is measured along the
            // followed object's axes.
            transform.rotation = FollowedObject.transform.rotation;

            // Apply the offset
            transform.Translate(offset, Space.Self);
        }
    }
}
