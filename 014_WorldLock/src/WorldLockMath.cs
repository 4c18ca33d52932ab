using UnityEngine;

namespace WorldLock
{
    public static class WorldLockMath
    {
        /// <summary>
        /// Where the world reference lies when the anchor is at anchorWorldPose, given the
        /// reference expressed in the anchor's frame (anchor⁻¹ · reference).
        /// </summary>
        public static Pose ComputeReferenceFromAnchor(Pose anchorWorldPose, Matrix4x4 referenceFromAnchor)
        {
            var world = Matrix4x4.TRS(anchorWorldPose.position, anchorWorldPose.rotation, Vector3.one) * referenceFromAnchor;
            return new Pose(world.GetPosition(), world.rotation);
        }
    }
}
