// Stand-in for UnityEngine.Transform.InverseTransformVector (Unity engine): world vector to local space, scale included.
namespace UnityEngine
{
    public partial class Transform
    {
        public Vector3 InverseTransformVector(Vector3 v)
        {
            Vector3 d = Quaternion.Inverse(rotation) * v;
            Vector3 s = lossyScale;
            return new Vector3(d.x / s.x, d.y / s.y, d.z / s.z);
        }
    }
}
