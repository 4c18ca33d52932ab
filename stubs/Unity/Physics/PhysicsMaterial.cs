// Stand-in for UnityEngine.PhysicsMaterial (Unity engine): friction values held.
namespace UnityEngine
{
    public partial class PhysicsMaterial : Object
    {
        public float dynamicFriction = 0.6f;
        public float staticFriction = 0.6f;
    }
}
