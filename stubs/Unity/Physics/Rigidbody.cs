// Stand-in for UnityEngine.Rigidbody and CollisionDetectionMode (Unity engine): settings held; no dynamics, so AddForce changes the velocity by force/mass over one fixed step.
namespace UnityEngine
{
    public partial class Rigidbody : Component
    {
        public bool isKinematic;
        public bool useGravity = true;
        public Vector3 linearVelocity;
        public Vector3 angularVelocity;
        public CollisionDetectionMode collisionDetectionMode;

        public bool detectCollisions = true;

        public float mass = 1f;

        public void AddForce(Vector3 force)
        {
            if (isKinematic) return;
            linearVelocity += force * (Time.fixedDeltaTime / mass);
        }
    }

    public enum CollisionDetectionMode { Discrete = 0, Continuous = 1, ContinuousDynamic = 2, ContinuousSpeculative = 3 }
}
