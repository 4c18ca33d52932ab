/*
 * Holds a root object for behavior, falling back in Awake to its own GameObject when none is
 * assigned in the inspector.
 */
using Unity.VisualScripting;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;
using IxsaRa.Core;

public class NexusObjectAnimationLinker : MonoBehaviour
{
    [SerializeField]
    private GameObject behaviorObjectRoot;
    private AnimationLinker animationManager;

    void Awake()
    {
        if (behaviorObjectRoot == null)
        {
            behaviorObjectRoot = this.gameObject;
        }
    }

    void Start()
    {
        
    }

    void Update()
    {

    }
}
