// Stand-in for UnityEngine.XR.ARFoundation.ARAnchor (AR Foundation): the anchor's pose (its transform in world space) and the id of the session that made it.
namespace UnityEngine.XR.ARFoundation
{
    public partial class ARAnchor
    {
        public Pose pose => new Pose(transform.position, transform.rotation);
        public System.Guid sessionId { get; set; }
    }
}
