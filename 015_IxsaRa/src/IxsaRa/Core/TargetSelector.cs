using System.Collections.Generic;
using UnityEngine;
using IxsaRa.CameraRaycast;

namespace IxsaRa.Core
{
    //This class selects a target object in a scene using a virtual ray, curved ray (parabola)
    public class TargetSelector : MonoBehaviour
    {
        //virtual ray length
        public float rayLength = 100;
        #region Curved Ray Settings
        //launch velocity of the curved ray
        public float parabolaVelocity = 10;
        //time interval between any 2 sample points
        public float parabolaSamplingTimeStep = 0.05f;
        //maximum number of segments in the curved ray
        public int parabolaMaxSegmentCount = 35;
        #endregion
        //If true, the plane function is applied to the scene , does not check for scene objects
        public bool staticPlaneIntersectionFlag = false;

        /// <summary>
        /// Filled in Start from the application manager, so LineIntersection and
        /// ParabolaIntersection must not run before Start or the scene raycast has no target.
        /// </summary>
        CameraRaycastObject cameraRaycast = null;


        #region Virtual Ray cs Hit Check

        private void Start()
        {
            //getting camera raycast object from application manager
            cameraRaycast = ApplicationManager.instance.cameraRaycast;
        }
        
        private void Update()
        {   

        }

        //Checks intersection of virtual ray(line) with scene collidables
        public void LineIntersection(
            Matrix4x4 controllerMat, 
            ref bool hitFlag,
            ref List<Vector3>sampledControlPoints, 
            ref CameraRaycastObject.CrcHitInfo hitInfo)
        {
            //initializing positions for ray 
            Vector3[] p = new Vector3[2];
            //position of controller
            p[0] = controllerMat.GetPosition();
            //position of ray, the formula signifies raylength with controller orientation
            p[1] = controllerMat.GetPosition() + controllerMat.rotation * Vector3.forward * rayLength * transform.lossyScale.x;

            //check for plane intersection
            if (staticPlaneIntersectionFlag)
            {
                // In plane-only mode scene colliders are never tested; the plane at this object's
                // height is the only target.
                PlatformPlaneIntersection(p, ref hitFlag, ref hitInfo, ref sampledControlPoints);
                return;
            }
            // Scene geometry is tried first, so a collider above the platform plane wins over the
            // plane behind it.
            SceneGeometryIntersection(p, ref hitFlag, ref hitInfo, ref sampledControlPoints);
            //if scene geometry intersection not found , then check plane intersection
            if (!hitFlag)
            {
                // The scene pass appended every segment origin it walked, so the list is emptied
                // before the plane pass rebuilds it from the first point.
                hitFlag = false;
                sampledControlPoints.Clear();//removing all stored locations
                //check for plane intersection
                PlatformPlaneIntersection(p, ref hitFlag, ref hitInfo, ref sampledControlPoints);
            }
        }
        #endregion

        #region Parabola Ray cs Hit Check
        //Checks intersection of parabola ray with scene elements
        public void ParabolaIntersection(
            Matrix4x4 controllerMat,
            ref bool hitFlag,
            ref List<Vector3> sampledControlPoints, 
            ref CameraRaycastObject.CrcHitInfo hitInfo)
        {
            //Formatting for the angle of parabola
            Vector3 startPos = controllerMat.GetPosition();

            // The same forward vector is used twice: startDir keeps its height, forwardProjected
            // has it flattened to give the pitch.
            Vector3 startDir = controllerMat.rotation * Vector3.forward;

            //Compute startPitchAngle & startYawAngle
            Vector3 forwardProjected = controllerMat.rotation * Vector3.forward;
            forwardProjected.y = 0;
            // Pitch is measured about the controller's right axis; pointing up gives a positive
            // angle, so the arc rises first. Straight up or down makes the flattened vector zero
            // and the angle undefined.
            float startPitchAngle = Vector3.SignedAngle(startDir, forwardProjected, controllerMat.rotation * Vector3.right);
            // Only the yaw of the controller orientation is used; roll has no effect on the arc.
            float startYawAngle = controllerMat.rotation.eulerAngles.y;


            // Sample i is taken at time i * step, so with the defaults 35 points span 0 to 1.7
            // seconds of flight.
            Vector3[] p = new Vector3[parabolaMaxSegmentCount];
            for (int i = 0; i < parabolaMaxSegmentCount; i++)
            {
                //Sample point from projectile motion equations
                Vector3 samplePoint = SampleParabolaPoint(startPos, startPitchAngle, startYawAngle, parabolaVelocity, i * parabolaSamplingTimeStep);
                //Adjust sample point for the scale of the object
                samplePoint = startPos + (samplePoint - startPos) * transform.lossyScale.x;
                // Scaling the offset from the start point keeps the arc proportional to the
                // platform scale; gravity and velocity stay in unscaled units.
                p[i] = samplePoint;
            }

            
            if (staticPlaneIntersectionFlag)
            {
                PlatformPlaneIntersection(p, ref hitFlag, ref hitInfo, ref sampledControlPoints);
                return;
            }
            // With fewer than two points there is no segment, so hitFlag is left as passed in.
            SceneGeometryIntersection(p, ref hitFlag, ref hitInfo, ref sampledControlPoints);
            //if scene geometry intersection not found , then check plane intersection
            if (!hitFlag)
            {
                hitFlag = false;
                sampledControlPoints.Clear();//removing all stored locations
                PlatformPlaneIntersection(p, ref hitFlag, ref hitInfo, ref sampledControlPoints);
            }
        }

        //Function to construct a parabola (projectile motion equations)
        Vector3 SampleParabolaPoint(
            Vector3 startPos,
            float startPitchAngle,
            float startYawAngle,
            float shotVelocity,
            float timeStep)
        {
            // Fixed earth gravity in metres per second squared; it is not read from the physics
            // settings.
            float gravityAcceleration = 9.81f;
            Vector3 localPos = Vector3.zero;

            //Distance along z axis, initially z = 0
            localPos.z = shotVelocity * Mathf.Cos(Mathf.Deg2Rad * startPitchAngle) * timeStep;
            //Distance along y axis, initially y = starting y position
            localPos.y = -0.5f * gravityAcceleration * Mathf.Pow(timeStep, 2) + shotVelocity * Mathf.Sin(Mathf.Deg2Rad * startPitchAngle) * timeStep + startPos.y;
            // The arc is built in a yaw-only local frame around the start x and z; y already holds
            // the absolute height, because startPos.y is added inside localPos.y and yaw does not
            // change y.
            return new Vector3(startPos.x, 0, startPos.z) + Quaternion.Euler(0, startYawAngle, 0) * localPos;
        }

        #endregion
        #region Scene & Plane Intersections
        //checks plane intersection with the formed ray(in both modes - curved, straigt)
        void PlatformPlaneIntersection(
            Vector3[] controlPoints, 
            ref bool hit, 
            ref CameraRaycastObject.CrcHitInfo hitInfo, 
            ref List<Vector3> sampledControlPoints)
        {
            // Each segment runs from point i to point i+1; the last point only serves as an end.
            for (int i = 0; i < controlPoints.Length; i++)
            {
                #region Ray line logic
                if (i < controlPoints.Length - 1)
                {
                    Vector3 origin = controlPoints[i];
                    Vector3 dir = controlPoints[i + 1] - origin;

                    float dirLength = dir.magnitude;

                    //create representation of ray
                    Ray ray = new Ray(origin, dir);
                    //create representation of the plane
                    Plane plane = new Plane(Vector3.up, transform.position);//normal & point

                    //Define temporary hit info variable
                    float distance = 0;

                    //Linetrace
                    hit = plane.Raycast(ray, out distance) && distance <= dirLength;

                    // Plane.Raycast finds the infinite ray, so the distance is checked against the
                    // segment length to keep hits inside this segment.
                    if (hit && distance <= dirLength)
                    {
                        hitInfo.distance = distance;
                        Vector3 point = ray.GetPoint(distance);
                        hitInfo.point = point;
                        hitInfo.normal = plane.normal;
                        // On a hit the list ends with the segment origin and the hit point, giving
                        // the visible ray up to the hit.
                        sampledControlPoints.Add(origin);
                        sampledControlPoints.Add(hitInfo.point);
                        return;
                    }
                    // On a miss only the origin is kept; if nothing hits, the final end point
                    // never gets added.
                    sampledControlPoints.Add(origin);
                }
                #endregion

            }
        }

        //checks scene(actual) intersection with the formed ray(in both modes - curved, straigt)
        void SceneGeometryIntersection(
            Vector3[] controlPoints, 
            ref bool hit, 
            ref CameraRaycastObject.CrcHitInfo hitInfo, 
            ref List<Vector3> sampledControlPoints)
        {
            for (int i = 0; i < controlPoints.Length; i++)
            {
                #region Ray line logic
                if (i < controlPoints.Length - 1)
                {
                    Vector3 origin = controlPoints[i];
                    Vector3 dir = controlPoints[i + 1] - origin;

                    float dirLength = dir.magnitude;
                    // The raycast length is limited to the segment length, so each segment tests
                    // only its own span.
                    hit = cameraRaycast.Raycast(new Ray(origin, dir), ref hitInfo, dirLength);

                    if (hit)
                    {
                        sampledControlPoints.Add(origin);
                        sampledControlPoints.Add(hitInfo.point);
                        return;
                    }
                    sampledControlPoints.Add(origin);
                }
                #endregion

            }

        }
        #endregion

    }

}
