/*
 * Computes joint angles that bring an arm's tip to a world target. The base joint P0 swings about
 * the vertical axis toward the target's horizontal direction. The three links P1–P2–P3–P4 are then
 * solved by BowIK as a bend that fits the P1-to-target distance, and one middle angle is shared by
 * P2 and P3. P1 is set from the first link angle minus the target's elevation, and P4 makes up the
 * difference so the nozzle gets the requested angle. Awake measures link lengths and rest angles
 * from the scene and reads limits from each JointControl, while xDirectionArm mirrors every result
 * for arms built along negative x.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Mechanics
{
    public class Generic_IK : MonoBehaviour
    {
        public List<GameObject> bowPoints;
        public List<float> minAngles;
        public List<float> maxAngles;

        public GameObject P0;
        public GameObject P1;
        public GameObject P2;
        public GameObject P3;
        public GameObject P4;

        public GameObject excavatorParent;

        /// <summary>
        /// Defaults only; Awake overwrites both from the joint limits and the rest angles.
        /// </summary>
        private float P2maxAngle = 102.0f; //degree
        private float P3maxAngle = 89.2f; //degree

        /// <summary>
        /// +1 or −1, flipped in Awake when the arm points toward negative local x.
        /// </summary>
        private float xDirectionArm = 1f;

        private float[] computedAngles;
        

        BowIK bowIK = new BowIK();

        private float P0minAngle;
        private float P0maxAngle;
        private float P1minAngle;
        private float P1maxAngle;
        private float P4minAngle;
        private float P4maxAngle;

        void Awake()
        {
            computedAngles = new float[5];

            // Built from x and y only, so each link vector lies in the z = 0 plane.
            Vector3 lP1P2 = new Vector2(P2.transform.position.x, P2.transform.position.y) - new Vector2(P1.transform.position.x, P1.transform.position.y);
            Vector3 lP2P3 = new Vector2(P3.transform.position.x, P3.transform.position.y) - new Vector2(P2.transform.position.x, P2.transform.position.y);
            Vector3 lP3P4 = new Vector2(P4.transform.position.x, P4.transform.position.y) - new Vector2(P3.transform.position.x, P3.transform.position.y);

            Vector3 P4inP0coordinates = excavatorParent.transform.worldToLocalMatrix * P4.transform.position;
            Vector3 P1inP0coordinates = excavatorParent.transform.worldToLocalMatrix * P1.transform.position;

            // When P4 lies at a smaller local x than P1, the arm is treated as mirrored and later
            // signs are flipped.
            if (P4inP0coordinates.x - P1inP0coordinates.x < 0.0f)
                xDirectionArm = -1.0f;
            Debug.Log("xDirection = " + xDirectionArm);

            P0minAngle = P0.GetComponent<JointControl>().minAngle;
            P0maxAngle = P0.GetComponent<JointControl>().maxAngle;
            P1minAngle = P1.GetComponent<JointControl>().minAngle;
            P1maxAngle = P1.GetComponent<JointControl>().maxAngle;

            // Negated lower limits become upper bend limits; a minAngle of −102 gives 102.
            P2maxAngle = P2.GetComponent<JointControl>().minAngle * -1.0f;
            P3maxAngle = P3.GetComponent<JointControl>().minAngle * -1.0f;

            P4minAngle = P4.GetComponent<JointControl>().minAngle;
            P4maxAngle = P4.GetComponent<JointControl>().maxAngle;

            // The horizontal reference is the first link's x part only, since lP1P2.z is zero;
            // angles are measured about P1's forward axis.
            float lP1P2Angle = Vector3.SignedAngle(new Vector3(lP1P2.x * xDirectionArm, 0, lP1P2.z), lP1P2, P1.transform.forward * xDirectionArm);
            float lP2P3Angle = Vector3.SignedAngle(lP1P2, lP2P3, P1.transform.forward * xDirectionArm);
            float lP3P4Angle = Vector3.SignedAngle(lP2P3, lP3P4, P1.transform.forward * xDirectionArm);

            // Limits are made relative to the rest bend: a limit of 102 with a rest angle of 12
            // leaves 90.
            P2maxAngle -= lP2P3Angle;
            P3maxAngle -= lP3P4Angle;

            Debug.Log("P1P2 " + lP1P2.magnitude);
            // Each link's current rest angle becomes its lower bound; only the first link can bend
            // up to 180.
            bowIK.AddLink(lP1P2.magnitude, lP1P2Angle, 180);
            bowIK.AddLink(lP2P3.magnitude, lP2P3Angle, P2maxAngle);
            bowIK.AddLink(lP3P4.magnitude, lP3P4Angle, P3maxAngle);
        }

        public bool SetNozzlePose(Vector3 targetPos, float nozzleAngle, ref float[] currentAngles)
        {
            if (Solve(targetPos, nozzleAngle))
            {
                // A new array replaces the caller's, so the caller's old array is not written on
                // success.
                currentAngles = new float[] { computedAngles[0], computedAngles[1], computedAngles[2], computedAngles[3], computedAngles[4] };
                return true;
            }
            return false;
        }


        /// <summary>
        /// Runs the full solve, so it also overwrites computedAngles.
        /// </summary>
        public bool IsReachable(Vector3 targetPosition, float nozzleAngle = 0)
        {
            return Solve(targetPosition, nozzleAngle);
        }

        private bool Solve(Vector3 targetPosition, float nozzleAngle)
        {
            float lP0Angle = swingArm(targetPosition);

            // Bounds are strict: an angle exactly at a limit is rejected.
            if (lP0Angle < P0maxAngle && lP0Angle > P0minAngle)
            {
                computedAngles[0] = lP0Angle;
            }
            else
            {
                Debug.Log("P0 out of limits" + lP0Angle);
                return false;
            }

            //calculate in z y plane
            float lTargetLength = Vector3.Distance(P1.transform.position, targetPosition);
            // Tolerance is 0.1 degree converted to radians (about 0.00175 length units), with up
            // to 15 iterations.
            if (bowIK.ComputeAngle(lTargetLength, Mathf.Deg2Rad * 0.1f, 15))
            {
                float lMiddleAngle = bowIK.GetAngleBetweenLinks();
              
                // The shared middle angle must fit both the P2 and the P3 limit.
                if (lMiddleAngle  > P2maxAngle || lMiddleAngle > P3maxAngle)
                {
                    Debug.Log("P2 or P3 out of limits");
                    return false;
                }

                
                float lAngle1 = bowIK.GetFirstAngle();

                var targetPointinP0Coordinates = P0.transform.worldToLocalMatrix * targetPosition;
                var P1inP0Coordinates = P0.transform.worldToLocalMatrix * P1.transform.position;
                // Elevation of the target seen from P1, in P0's local frame with x mirrored for
                // mirrored arms.
                float lP1P0Angle = Vector2.SignedAngle(new Vector2(targetPointinP0Coordinates.x * xDirectionArm, targetPointinP0Coordinates.y) - new Vector2(P1inP0Coordinates.x * xDirectionArm, P1inP0Coordinates.y), new Vector2(1f, 0f));


                // For example, a first-link angle of 40 and an elevation of 15 give 25 for P1 when
                // xDirectionArm is 1.
                float lP1Angle = (lAngle1 - lP1P0Angle) * xDirectionArm;

                if (lP1Angle < P1maxAngle && lP1Angle > P1minAngle)
                {
                    float lNozzleAngle = lP1Angle;
                    // Nozzle pitch before P4 is P1 plus both middle bends; P1 20 and middle 15
                    // give 20 − 30 = −10.
                    lNozzleAngle += (-lMiddleAngle * xDirectionArm * 2.0f);
                    computedAngles[1] = lP1Angle;
                    computedAngles[2] = -lMiddleAngle * xDirectionArm;
                    computedAngles[3] = -lMiddleAngle * xDirectionArm;

                    //Set nozzle joint(is set relatively to the cases joint)
                    float lP4Angle = nozzleAngle - lNozzleAngle;

                    // Continuing the example, a requested nozzle angle of 0 needs P4 = 10, which
                    // must lie within P4's limits.
                    if (lP4Angle > P4maxAngle || lP4Angle < P4minAngle)
                    {
                        Debug.Log("P4angle out of limits");
                        return false;
                    }

                    computedAngles[4] = lP4Angle;

                    return true;
                }
                else
                {
                    Debug.Log("P1 out of limits");
                    return false;
                }
            }
            Debug.Log("bowIK out of limits");
            return false;
        }

        private float swingArm(Vector3 targetPosition)
        {
            // Signed angle about the parent's up axis, from the parent's right axis to the
            // target's horizontal direction from P0, flipped by xDirectionArm.
            float lAngle = Vector3.SignedAngle(new Vector3(targetPosition.x, 0, targetPosition.z) - new Vector3(P0.transform.position.x, 0, P0.transform.position.z), P0.transform.parent.right * xDirectionArm, P0.transform.parent.up);
            return lAngle * (-xDirectionArm);
        }
    }
}
