using UnityEngine;

/// <summary>
/// Component that controls avatar size transitions between predefined sizes.
/// </summary>
public class AvatarSizeController : MonoBehaviour
{
    private Transform avatarTransform;
    /// <summary>
    /// The three sizes are relative to the male scale of 1: 0.61538464 is 8/13 and 0.82051283 is
    /// 32/39.
    /// </summary>
    private Vector3 childScale = new Vector3(0.61538464f, 0.61538464f, 0.61538464f); // Rough measurements of an 8 year old child
    private Vector3 femaleScale = new Vector3(0.82051283f, 0.82051283f, 0.82051283f); // Rough measurements of an adult female
    private Vector3 maleScale = new Vector3(1f, 1f, 1f); // Rough measurements of an adult male

    /// <summary>
    /// Initializes the component by setting up the avatar transform and initial scale.
    /// </summary>
    private void Start()
    {
        // Scale is set on this object's own transform, replacing whatever localScale it had in the
        // scene.
        avatarTransform = transform;

        // Set the initial size
        avatarTransform.localScale = childScale;
        Debug.Log("Initial avatar size set to child.");
    }

    /// <summary>
    /// Cycles through predefined avatar sizes when called.
    /// </summary>
    private void CycleAvatarSize()
    {
        // Exact Vector3 equality decides the next size, so any scale set elsewhere that matches
        // none of the presets falls through to child.
        if (avatarTransform.localScale == childScale)
        {
            avatarTransform.localScale = femaleScale;
            Debug.Log("Avatar size changed to female.");
        }
        else if (avatarTransform.localScale == femaleScale)
        {
            avatarTransform.localScale = maleScale;
            Debug.Log("Avatar size changed to male.");
        }
        else
        {
            avatarTransform.localScale = childScale;
            Debug.Log("Avatar size changed to child.");
        }
    }
}
