/*
 * Solves joint angles for a five-joint arm so that its tip reaches a target: P0 swings about the
 * parent's up axis, P1 lifts the chain, P2 and P3 bend by one shared angle from a three-link BowIK
 * chain, and P4 sets the nozzle angle. Awake reads the joint limits from JointControl components,
 * finds whether the arm is mirrored, measures the rest angles between links and builds the chain.
 * Solve fills computedAngles joint by joint and returns false at the first limit breach.
 * SetNozzlePose copies the result out only on success.
 */
using UnityEngine;
using Mechanics;

namespace vBELTARIA
{
    public class BELTARIA_IK : MonoBehaviour
    {
        public GameObject P0; public GameObject P1; public GameObject P2; public GameObject P3; public GameObject P4;
        public GameObject armRoot;
        /// <summary>
        /// Angles in degrees for P0 to P4. Solve writes them in order, so a failed solve can leave
        /// earlier entries updated.
        /// </summary>
        float[] computedAngles;

        float P0minAngle;
        float P0maxAngle;
        float P1minAngle;
        float P1maxAngle;
        /// <summary>
        /// These defaults are overwritten in Awake by the negated JointControl minimum, then
        /// reduced by the rest angles.
        /// </summary>
        private float P2maxAngle = 102.0f;
        private float P3maxAngle = 89.2f;
        float P4minAngle;
        float P4maxAngle;
        /// <summary>
        /// Either 1 or -1; mirrors x coordinates and angle signs when P4 lies at a smaller
        /// armRoot-local x than P1.
        /// </summary>
        float xDirectionArm = 1;

        BowIK bowIK = new BowIK();

        void Awake()
        {
            computedAngles = new float[5];

            // Only world x and y are kept, so the rest angles below are measured in the world XY
            // plane with z set to 0.
            Vector3 v1 = new Vector2(P2.transform.position.x, P2.transform.position.y) - new Vector2(P1.transform.position.x, P1.transform.position.y);
            Vector3 v2 = new Vector2(P3.transform.position.x, P3.transform.position.y) - new Vector2(P2.transform.position.x, P2.transform.position.y);
            Vector3 v3 = new Vector2(P4.transform.position.x, P4.transform.position.y) - new Vector2(P3.transform.position.x, P3.transform.position.y);

            // Both points go through armRoot's world-to-local matrix, and only the sign of their x
            // difference matters.
            if ((armRoot.transform.worldToLocalMatrix * P4.transform.position).x - (armRoot.transform.worldToLocalMatrix * P1.transform.position).x < 0)
            {
                xDirectionArm = -1;
            }
            Debug.Log("xDirection = " + xDirectionArm);

            P0minAngle = P0.GetComponent<Mechanics.JointControl>().minAngle;
            P0maxAngle = P0.GetComponent<Mechanics.JointControl>().maxAngle;
            P1minAngle = P1.GetComponent<Mechanics.JointControl>().minAngle;
            P1maxAngle = P1.GetComponent<Mechanics.JointControl>().maxAngle;
            // P2 and P3 bend by negative angles (see Solve), so their usable range is the negated
            // minimum; a minAngle of -102 gives 102.
            P2maxAngle = P2.GetComponent<Mechanics.JointControl>().minAngle * -1.0f;
            P3maxAngle = P3.GetComponent<Mechanics.JointControl>().minAngle * -1.0f;
            P4minAngle = P4.GetComponent<Mechanics.JointControl>().minAngle;
            P4maxAngle = P4.GetComponent<Mechanics.JointControl>().maxAngle;



            // Angle of the first link against a horizontal vector, about P1's forward axis,
            // mirrored by xDirectionArm.
            float initialAngle_0 = Vector3.SignedAngle(new Vector3(v1.x * xDirectionArm, 0, v1.z), v1, P1.transform.forward * xDirectionArm);
            float initialAngle_1 = Vector3.SignedAngle(v1, v2, P1.transform.forward * xDirectionArm);
            float initialAngle_2 = Vector3.SignedAngle(v2, v3, P1.transform.forward * xDirectionArm);

            // The limits become relative to the rest pose: a limit of 102 with a rest angle of 12
            // leaves 90 for the solved bend.
            P2maxAngle -= initialAngle_1;
            P3maxAngle -= initialAngle_2;

            // Each link length is the magnitude of the next joint's localPosition, and each link
            // starts at its rest angle.
            bowIK.AddLink(P2.transform.localPosition.magnitude, initialAngle_0, 180);
            bowIK.AddLink(P3.transform.localPosition.magnitude, initialAngle_1, 180);
            bowIK.AddLink(P4.transform.localPosition.magnitude, initialAngle_2, 180);
        }
        /// <summary>
        /// currentAngles is replaced by a new array only when the solve succeeds; on failure the
        /// caller's array stays as it was.
        /// </summary>
        public bool SetNozzlePose(Vector3 targetPos, float nozzleAngle, ref float[] currentAngles)
        {
            if (Solve(targetPos, nozzleAngle))
            {
                currentAngles = new float[]{
                computedAngles[0],
                computedAngles[1],
                computedAngles[2],
                computedAngles[3],
                computedAngles[4]
                };
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs the full solve, so it also overwrites computedAngles as a side effect.
        /// </summary>
        public bool IsReachable(Vector3 targetPosition, float nozzleAngle = 0)
        {
            return Solve(targetPosition, nozzleAngle);
        }

        bool Solve(Vector3 targetPosition, float nozzleAngle)
        {
            float P0Angle = SwingArm(targetPosition);
            // The comparisons are strict, so an angle exactly at a limit counts as out of range.
            if (P0Angle < P0maxAngle && P0Angle > P0minAngle)
            {
                computedAngles[0] = P0Angle;
            }
            else
            {
                Debug.Log("P0 out of limits" + P0Angle);
                return false;
            }
            // The straight-line distance from P1 to the target is the reach the bow chain must
            // span.
            float newPos = Vector3.Distance(P1.transform.position, targetPosition);

            if (bowIK.ComputeAngle(newPos, 0.0017453292f, 15))
            {
                float angleBetweenLinks = bowIK.GetAngleBetweenLinks();
                // Both bending joints take the same angle, so it must fit under both reduced
                // limits.
                if (angleBetweenLinks > P2maxAngle || angleBetweenLinks > P3maxAngle)
                {
                    Debug.Log("P2 or P3 out of limits");

                    return false;
                }
                float angle1 = bowIK.GetFirstAngle();

                Vector3 targetPosInP0 = P0.transform.worldToLocalMatrix * targetPosition;
                Vector3 P1posInP0 = P0.transform.worldToLocalMatrix * P1.transform.position;
                // Direction from P1 to the target in P0's local XY plane, with x mirrored,
                // measured as a signed angle to Vector2.right.
                float positiveAngleP0ToP1Raw = Vector2.SignedAngle(new Vector2(targetPosInP0.x * xDirectionArm, targetPosInP0.y) - new Vector2(P1posInP0.x * xDirectionArm, P1posInP0.y), Vector2.right);
                // The P1 angle is the chain's first-link angle minus the direction angle, with the
                // sign flipped for a mirrored arm.
                float positiveAngleP0ToP1 = angle1 - positiveAngleP0ToP1Raw;
                positiveAngleP0ToP1 *= xDirectionArm;
                if (positiveAngleP0ToP1 < P1maxAngle && positiveAngleP0ToP1 > P1minAngle)
                {
                    float T1 = positiveAngleP0ToP1;
                    // T1 adds both bends to the P1 angle to get the last link's pitch. For
                    // example, P1 = 30, bend = 20 and xDirectionArm = 1 give T1 = -10, and a
                    // nozzleAngle of 0 then gives P4 = 10.
                    T1 += -angleBetweenLinks * 2.0f * xDirectionArm;
                    computedAngles[1] = positiveAngleP0ToP1;
                    computedAngles[2] = -angleBetweenLinks * xDirectionArm;
                    computedAngles[3] = -angleBetweenLinks * xDirectionArm;
                    // P0Angle is reused here to hold the P4 angle.
                    P0Angle = nozzleAngle - T1;
                    if (P0Angle > P4maxAngle || P0Angle < P4minAngle)
                    {
                        Debug.Log("P4angle out of limits");

                        return false;
                    }
                    computedAngles[4] = P0Angle;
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
        /// <summary>
        /// Yaw of the target's offset from P0, projected onto world XZ and measured from the
        /// parent's (mirrored) right axis about its up axis, then negated and mirrored.
        /// </summary>
        float SwingArm(Vector3 targetPosition)
        {
            return Vector3.SignedAngle(new Vector3(targetPosition.x, 0, targetPosition.z) - new Vector3(P0.transform.position.x, 0, P0.transform.position.z), P0.transform.parent.right * xDirectionArm, P0.transform.parent.up) * -xDirectionArm;
        }
    }
}
