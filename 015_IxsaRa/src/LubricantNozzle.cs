/*
 * Starts or stops a particle system on request, using the ParticleSystem on the same object if
 * none is assigned.
 */
using UnityEngine;
public class LubricantNozzle : MonoBehaviour
{
    [SerializeField]
    private ParticleSystem pSystem;


    /// <summary>
    /// Last requested state. It is updated only when a particle system exists.
    /// </summary>
    bool enabledFlag = false;

    private void Awake()
    {
        if (pSystem == null)
        {
            pSystem = GetComponent<ParticleSystem>();
        }
    }

    public void RunParticleSystem(bool flag)
    {
        if (pSystem == null)
        {
            return;
        }
        enabledFlag = flag;
        if (enabledFlag)
        {
            pSystem.Play();
        }
        else
        {
            pSystem.Stop();
        }
    }
}
