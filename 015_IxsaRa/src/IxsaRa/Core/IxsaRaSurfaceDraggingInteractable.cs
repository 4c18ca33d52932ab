/*
 * While the tool's ray hits some other surface within pickUpDistance, puts the object on the hit
 * point, facing into the surface and lifted off it, and reports that surface through
 * intersectedGameObject. On the first frame the ray misses or reaches past that distance, the
 * object is placed along the root's forward at the last hit distance and the ray drag is
 * re-anchored there through StartDragging. Later frames fall back to the inherited pointer
 * dragging. ActivateDragging works out pickUpDistance and handles the tool's UI raycast before
 * handing over to the base.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using IxsaRa.RayPointer;
using IxsaRa.ViewingSetupModule;

namespace IxsaRa.Core
{
    public class IxsaRaSurfaceDraggingInteractable : IxsaRaRayInteractable
    {
        /// <summary>
        /// Raised with each surface the object is placed on, and on stop with the last in-range hit
        /// object, or null if the ray last missed.
        /// </summary>
        public UnityEvent<GameObject> intersectedGameObject = new();

        private GameObject sphere;
        private bool lastHit;
        private GameObject lastHitGameObject;
        /// <summary>
        /// Hit distance of the last placement; zeroed once the ray misses.
        /// </summary>
        private float distance;
        private PointerHitInfo lastHitInfo;
        private float pickUpDistance;

        public override void ActivateDragging(bool flag, GameObject attachmentRoot = null, Vector3? contactPos = null, ToolBaseClass tool = null)
        {
            if (!flag)
            {
                lastHit = false;
                intersectedGameObject.Invoke(lastHitGameObject);
            }
            else
            {
                // Grab distance plus 0.05 plus 0.2 times the viewing setup's x scale; e.g. a hit
                // at 1.0 with scale 1 gives 1.25.
                pickUpDistance = tool.rayPointer.hitInfo.distance + 0.05f + 0.2f * ViewingSetupManager.instance.GetViewingSetup().transform.lossyScale.x;
            }

            if (flag)
            {
                // The UI raycast is saved and switched off only when a network object exists and
                // locks, and both drag values are given.
                if (networkObject != null
                    && networkObject.Lock()
                    && attachmentRoot != null
                    && contactPos != null)
                {
                    this.tool = tool;
                    
                    intersectWithUI = tool.GetUIRaycast();
                    this.tool.EnableUIRaycast(false);
                }
            }
            else
            {
                if (this.tool != null)
                {
                    this.tool.EnableUIRaycast(intersectWithUI);
                    this.tool = null;
                }
            }

            base.ActivateDragging(flag, attachmentRoot, contactPos, tool); 
        }

        protected override void UpdateDraggingTransform()
        {
            //check if dragging is enabled
            if (!isDraggedFlag)
            {
                return;
            }

            //check if attachmentRoot exists
            if (attachmentRoot == null)
            {
                return;
            }

            //raypointer to prevent users to grab objects behind hitInfo       
            if (tool == null)
            {
                return;
            }

            PointerHitInfo hitInfo = tool.rayPointer.hitInfo;

            // Only hits farther than zero and closer than pickUpDistance place the object;
            // anything else takes the fallback branch.
            if (hitInfo.distance > 0 && hitInfo.distance < pickUpDistance)
            {   
                lastHitGameObject = hitInfo.gameObject;

                //To not allow to position the object above itself
                if (hitInfo.gameObject != gameObject &&
                    !GetComponentsInChildren<Transform>().ToList().Contains(hitInfo.gameObject.transform))
                {                    
                    distance = hitInfo.distance;
                    lastHit = true;
                    Vector3 hitpoint = tool.rayPointer.hitInfo.point;
                    transform.position = hitpoint;
                    // Local Z points into the surface, opposite the normal.
                    Vector3 orientationZ = new Vector3(-hitInfo.normal.x, -hitInfo.normal.y, -hitInfo.normal.z);

                    Vector3 orientationY = new Vector3();
                    //objects on horizontal surfaces face the user, otherwise they are kept upright
                    if (hitInfo.normal.y < 0.5f)
                    {
                        orientationY = new Vector3(0,1,0);
                    }
                    else {
                        Vector3 wallUpperPointProjectedOnPlane = Vector3.ProjectOnPlane(transform.position, hitInfo.normal);
                        // Finds the main camera by tag on every such frame.
                        Vector3 cameraPointProjectedOnPlane = Vector3.ProjectOnPlane(GameObject.FindGameObjectWithTag("MainCamera").transform.position, hitInfo.normal);

                        //to make objects face the user always
                        orientationY = Vector3.Normalize(wallUpperPointProjectedOnPlane - cameraPointProjectedOnPlane);
                    }
                    
                    Quaternion rotation = Quaternion.LookRotation(orientationZ, orientationY);
                    transform.rotation = rotation;
                    // Moves back by the contact offset in x and y so the grabbed spot sits on the
                    // hit point, and by 0.05 against local Z, away from the surface.
                    transform.Translate(new Vector3(-contactOffset.x, -contactOffset.y, -0.05f), Space.Self);
                    
                    intersectedGameObject.Invoke(hitInfo.gameObject);
                }

                lastHitInfo = hitInfo;
            }
            else
            { 
                lastHitGameObject = null;


                if (lastHit)
                {
                    transform.position = attachmentRoot.transform.position + attachmentRoot.transform.forward * distance;
                    transform.Translate(new Vector3(-contactOffset.x, -contactOffset.y, -0.05f), Space.Self);

                    // A temporary child sphere at the contact offset, divided by the x scale to
                    // get local units, gives the contact's world position for StartDragging and is
                    // then destroyed.
                    sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    sphere.transform.SetParent(transform, false);

                    sphere.transform.localScale = new Vector3(1f, 1f, 1f);
                    sphere.transform.localPosition = new Vector3(contactOffset.x / transform.lossyScale.x, contactOffset.y / transform.lossyScale.x, 0f);

                    StartDragging(attachmentRoot, sphere.transform.position);
                    Destroy(sphere);

                    contactMatLF = attachmentRoot.transform.localToWorldMatrix * Matrix4x4.Translate(pointerToContactOffsetPos);
                    base.UpdateDraggingTransform();
                }
                else
                {
                    if (sphere)
                    {
                        Destroy(sphere);
                    }

                    base.UpdateDraggingTransform();
                }
                
                // Cleared so that the re-anchoring runs only on the first missed frame.
                lastHit = false;
                distance = 0;
            }
        }
    }
}
