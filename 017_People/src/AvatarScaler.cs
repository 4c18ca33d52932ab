using System;
using UnityEngine;
using TelneMex;

/// <summary>
/// Component that handles scaling of avatars and manages network authority for body scaling.
/// </summary>
public class AvatarScaler : MonoBehaviour
{
    /// <summary>
    /// Editor slider keeps avatarScale between 0.1 and 1; the AvatarScale setter clamps to the same
    /// range in code.
    /// </summary>
    [SerializeField]
    [Range(0.1f, 1f)]
    private float avatarScale = 1f;
    private Animator _animatorTargetSkeleton;
    NetworkObject networkObject;

    /// <summary>
    /// Initializes the component by validating the target skeleton.
    /// </summary>
    private void Start()
    {
        _animatorTargetSkeleton = GetComponent<Animator>();
        networkObject = GetComponent<NetworkObject>();

        if (_animatorTargetSkeleton == null)
        {
            Debug.LogError("Animator component not found!");
            enabled = false;
            return;
        }

        // Applies the serialized value once the Animator is known, so an edited Inspector value
        // takes effect at startup.
        ApplyAvatarScale();
    }
    /// <summary>
    /// Updates whenever a property is changed in the Inspector.
    /// </summary>
    private void OnValidate()
    {
        // OnValidate can run before Start; ApplyAvatarScale then does nothing while the Animator
        // reference is still null.
        ApplyAvatarScale();
    }

    public float AvatarScale
    {
        get => avatarScale;
        set
        {
            avatarScale = Mathf.Clamp(value, 0.1f, 1f); // Ensure the scale is within a reasonable range
            ApplyAvatarScale();
        }
    }

    /// <summary>
    /// Updates the avatar's scale according to the set scale value.
    /// </summary>
    private void ApplyAvatarScale()
    {
        if (_animatorTargetSkeleton != null)
        {
            // Uniform scale, e.g. avatarScale 0.5 gives localScale (0.5, 0.5, 0.5).
            _animatorTargetSkeleton.transform.localScale = Vector3.one * avatarScale;
        }
    }

    private void Update()
    {
        if (networkObject != null)
        {
            networkObject.IsOwnedByMe();
        }
    }
}
