using UnityEngine;

/// <summary>
/// Spins its object about local X at rotVelocity degrees per second while enabled.
/// </summary>
public class Rotator : MonoBehaviour
{
    public float rotVelocity = 360f;
    public bool enabledFLag = true;
    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        if (enabledFLag)
        {
            // Scaled by deltaTime, so speed does not depend on frame rate.
            transform.localRotation = transform.localRotation * Quaternion.Euler(rotVelocity * Time.deltaTime, 0, 0);
        }
    }
    public void SetEnableFlag(bool flag)
    {
        enabledFLag = flag;
    }

    public void ToggleSetEnabledFlag()
    {
        SetEnableFlag(!enabledFLag);
    }

}
