/*
 * Forwards trigger enter and exit events to any GrabInteraction on the other collider. It reports
 * GrabbableGameObject as the object touched.
 */
using UnityEngine;

public class CollisionDetector : MonoBehaviour
{
    public GameObject GrabbableGameObject;

    void Start()
    {
        if (GrabbableGameObject == null)
        {
            // If unset, this object itself is reported.
            GrabbableGameObject = this.gameObject;
        }
    }

    void Update()
    {
        
    }



    void OnTriggerEnter(Collider other)
    {
        if (other.gameObject.GetComponent<GrabInteraction>())
        {
            other.gameObject.GetComponent<GrabInteraction>().CollideEnter(GrabbableGameObject) ;
        }
    }

    void OnTriggerExit(Collider other)
    {
        if (other.gameObject.GetComponent<GrabInteraction>())
        {
            other.gameObject.GetComponent<GrabInteraction>().CollideExit(GrabbableGameObject);
        }

    }

}
