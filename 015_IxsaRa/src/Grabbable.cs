/*
 * Makes an object grabbable and registers it with the camera raycast registry, if that registry
 * exists yet. With recursive set, it also gives each direct child without its own Grabbable a
 * Grabbable whose grabbedObject points back at this object.
 */
using Unity.VisualScripting;
using UnityEngine;
using IxsaRa.Core;


public class Grabbable : MonoBehaviour
{
    public bool recursive = false;

    public GameObject grabbedObject;

    void Awake()
    {
        if (grabbedObject == null)
        {
            grabbedObject = gameObject;
        }

        if (CameraRaycastObjectRegistration.instance != null)
        {
            // The registry receives this GameObject, not grabbedObject.
            CameraRaycastObjectRegistration.instance.RegisterObject(gameObject, true);
        }
    }

    void Start()
    {
        if (recursive)
        {
            ADDGrabbableToChildren();
        }
    }

    // Update is called once per frame
    void Update()
    {

    }

    private void ADDGrabbableToChildren()
    {
        if(recursive)
        {
            // Only direct children are visited. The added components keep recursive false, so
            // nothing deeper is reached.
            foreach (Transform child in transform)
            {
                if (!child.GetComponent<Grabbable>())
                {
                    Grabbable g = child.AddComponent<Grabbable>();
                    // AddComponent runs the child's Awake at once, which first sets grabbedObject
                    // to the child itself. This assignment then overwrites it with the parent.
                    g.grabbedObject = gameObject;
                }
            }
        }
    }
}
