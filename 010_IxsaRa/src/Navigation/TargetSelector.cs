/*
 * Builds a selection path from a controller matrix, either a straight ray or a sampled ballistic
 * arc, and tests it segment by segment. It tests first against scene geometry through the
 * CameraRaycastObject, then, if nothing is hit, against a horizontal plane through this object's
 * position. When staticPlaneIntersectionFlag is set, only the plane is tested. Results come back
 * through ref parameters: the hit flag, the hit info, and the visited segment start points plus
 * the hit point. Path lengths grow with lossyScale.x. The raycaster is fetched in Start, so the
 * intersection calls rely on Start having run.
 */
using System.Collections.Generic;
using UnityEngine;
using IxsaRa.CameraRaycast;
using IxsaRa.ViewingSetupModule;

namespace IxsaRa.Navigation
{
    public class TargetSelector : MonoBehaviour
    {
        // Line Selection
        public float rayLength = 500.0f;

        // Parabola Selection
        public float parabolaVelocity = 10.0f;
        public float parabolaSamplingTimeStep = 0.05f;
        public int parabolaMaxSegmentCount = 35;


        // Intersector
        public bool staticPlaneIntersectionFlag = false;
        private CameraRaycastObject cameraRaycast;

        private void Start()
        {
            cameraRaycast = NavigationInitializer.instance.cameraRaycast;
        }

        // Update is called once per frame
        void Update()
        {

        }

        /// <summary>
        /// The line is a single segment whose end lies rayLength times the scale ahead, e.g. 500 *
        /// 2 = 1000 units. Points are appended to the caller's list, which is cleared only before
        /// the plane fallback, so the fallback path starts fresh.
        /// </summary>
        public void LineIntersection(UnityEngine.Matrix4x4 controllerMat, ref bool hitFlag, ref List<Vector3> sampledControlPoints, ref CameraRaycastObject.CrcHitInfo hitInfo)
        {
            Vector3[] controlPoints = new Vector3[2];
            controlPoints[0] = controllerMat.GetPosition();
            controlPoints[1] = controllerMat.GetPosition() + controllerMat.rotation * Vector3.forward * rayLength * this.transform.lossyScale.x;
            if(staticPlaneIntersectionFlag)
            {
                PlatformPlaneIntersection(controlPoints, ref hitFlag, ref hitInfo, ref sampledControlPoints);
                return;
            }
            SceneGeometryIntersection(controlPoints, ref hitFlag, ref hitInfo, ref sampledControlPoints);
            if (!hitFlag)
            {
                hitFlag = false;
                sampledControlPoints.Clear();
                PlatformPlaneIntersection(controlPoints, ref hitFlag, ref hitInfo, ref sampledControlPoints);
            }
        }

        public void ParabolaIntersection(UnityEngine.Matrix4x4 controllerMat, ref bool hitFlag, ref List<Vector3> sampledControlPoints, ref CameraRaycastObject.CrcHitInfo hitInfo)
        {
            // Calculating sampled control points on parabola path
            Vector3 startPos = controllerMat.GetPosition();
            Vector3 controllerFwdVec = controllerMat.rotation * Vector3.forward;
            Vector3 controllerFwdFlatVec = controllerMat.rotation * Vector3.forward;
            controllerFwdFlatVec.y = 0;
            // The signed angle from forward to its flattened copy about the controller's right
            // axis is positive when aiming above the horizon, and it is used as the launch
            // elevation.
            float startPitchAngle = Vector3.SignedAngle(controllerFwdVec, controllerFwdFlatVec, controllerMat.rotation * Vector3.right);
            float startYawAngle = controllerMat.rotation.eulerAngles.y;
            
            // Samples t = i * 0.05 s for i from 0 to 34, covering 0 to 1.7 s. Each sample is then
            // scaled about the start by lossyScale.x, so the arc grows with the navigation scale.
            Vector3[] controlPoints = new Vector3[parabolaMaxSegmentCount];
            for (int i = 0; i < parabolaMaxSegmentCount; i++)
            {
                Vector3 controlPoint = SampleParabolaPoint(startPos, startPitchAngle, startYawAngle, parabolaVelocity, i * parabolaSamplingTimeStep);
                controlPoint = startPos + (controlPoint - startPos) * this.transform.lossyScale.x;
                controlPoints[i] = controlPoint;
            }
            if(staticPlaneIntersectionFlag)
            {
                PlatformPlaneIntersection(controlPoints, ref hitFlag, ref hitInfo, ref sampledControlPoints);
                return;
            }
            SceneGeometryIntersection(controlPoints, ref hitFlag, ref hitInfo, ref sampledControlPoints);
            if (!hitFlag)
            {
                hitFlag = false;
                sampledControlPoints.Clear();
                PlatformPlaneIntersection(controlPoints, ref hitFlag, ref hitInfo, ref sampledControlPoints);
            }
        }

        private Vector3 SampleParabolaPoint(Vector3 startPos, float startPitchAngle, float startYawAngle, float shotVelocity, float timeStep)
        {
            // Projectile motion in the yaw frame: z = v·cos(θ)·t and y = -g/2·t² + v·sin(θ)·t +
            // start height. For example, v = 10, θ = 0 and t = 1 give z = 10 and a height 4.905
            // below the start. Turning about Y leaves the height unchanged, and the start's x and
            // z are added back.
            float gAcc = 9.81f;

            Vector3 parabolaPos = Vector3.zero;
            parabolaPos.z = shotVelocity * Mathf.Cos(Mathf.Deg2Rad * startPitchAngle) * timeStep;
            parabolaPos.y = (gAcc * -0.5f) * Mathf.Pow(timeStep, 2) + shotVelocity * Mathf.Sin(Mathf.Deg2Rad * startPitchAngle) * timeStep + startPos.y;

            Quaternion rotation = Quaternion.Euler(0.0f, startYawAngle, 0.0f);

            return new Vector3(startPos.x, 0,startPos.z) + rotation * parabolaPos;
        }

        private void PlatformPlaneIntersection(Vector3[] controlPoints, ref bool hit, ref CameraRaycastObject.CrcHitInfo hitInfo, ref List<Vector3> sampledControlPoints)
        {
            // Each pair of neighbouring points forms a segment. With fewer than two points,
            // nothing is added and hit is left unchanged. Without a hit, the last point is never
            // added, so the drawn path ends at the start of the final segment.
            for (int i=0; i<controlPoints.Length; i++)
            {
                if (i < controlPoints.Length - 1)
                {
                    Vector3 p1 = controlPoints[i];
                    Vector3 path = controlPoints[i + 1] - p1;
                    float maxDist = path.magnitude;
                    var ray = new Ray(p1, path);



                    // A horizontal plane at this object's height. A ray that is parallel to it, or
                    // points away from it, is reported as a miss.
                    Plane plane = new Plane(Vector3.up, this.transform.position);

                    float dist = 0f;
                    hit = plane.Raycast(ray, out dist);

                    // The Ray normalizes the direction, so dist is in world units and is compared
                    // with the segment length.
                    if (hit && dist <= maxDist)
                    {
                        hitInfo.distance = dist;
                        hitInfo.point = ray.GetPoint(dist);
                        hitInfo.normal = plane.normal;
                        sampledControlPoints.Add(p1);
                        sampledControlPoints.Add(hitInfo.point);
                        return;
                    }
                    else
                    {
                        hit = false;
                        sampledControlPoints.Add(p1);
                    }
                }
            }
        }

        private void SceneGeometryIntersection(Vector3[] controlPoints, ref bool hit, ref CameraRaycastObject.CrcHitInfo hitInfo, ref List<Vector3> sampledControlPoints)
        {
            // Works like the plane test, but each segment is cast into the scene through the
            // camera raycaster, limited to its own length. It stops at the first hit, adding the
            // segment start and the hit point.
            for (int i = 0; i < controlPoints.Length; i++)
            {
                if (i < controlPoints.Length - 1)
                {
                    Vector3 p1 = controlPoints[i];
                    Vector3 path = controlPoints[i + 1] - p1;
                    float maxDist = path.magnitude;

                    hit = cameraRaycast.Raycast(new Ray(p1, path), ref hitInfo, maxDist);
                    if (hit)
                    {
                        sampledControlPoints.Add(p1);
                        sampledControlPoints.Add(hitInfo.point);
                        return;
                    }
                    else
                    {
                        sampledControlPoints.Add(p1);
                    }
                }
            }
        }
    }
}
