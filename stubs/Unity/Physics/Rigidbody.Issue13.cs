// Stand-in for UnityEngine.Rigidbody.AddForce (Unity engine): no dynamics; a force changes the velocity by force/mass over one fixed step.
namespace UnityEngine
{
    public partial class Rigidbody
    {
        public float mass = 1f;

        public void AddForce(Vector3 force)
        {
            if (isKinematic) return;
            linearVelocity += force * (Time.fixedDeltaTime / mass);
        }
    }
}
