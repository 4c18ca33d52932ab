using UnityEngine;

/// <summary>
/// Component that maintains a base position below the avatar's hips.
/// </summary>
public class BasePosition : MonoBehaviour
{
    public GameObject Hips; // The hips bone from the tracking steam object
    public GameObject RightToe_End; // The toes from the tracking steam object
    /// <summary>
    /// Places the base 0.02 below the toe height.
    /// </summary>
    private float yOffset = -0.02f;
    /// <summary>
    /// Updates the base position to match the avatar's height.
    /// </summary>
    private void Update()
    {
        if (Hips != null && RightToe_End != null)
        {
            // Horizontal position follows the hips, height follows the right toe, so the base
            // stays under the body at foot level.
            transform.position = new Vector3(Hips.transform.position.x, RightToe_End.transform.position.y + yOffset, Hips.transform.position.z);
        }
    }
}
