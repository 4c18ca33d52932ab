// Stand-in for UnityEngine.EventSystems.BaseInputModule and RaycastResult (Unity UI): a hit as the host reports it; no UI raycasting.
namespace UnityEngine.EventSystems
{
    public abstract class BaseInputModule : UIBehaviour { }

    public struct RaycastResult
    {
        public GameObject gameObject;
        public float distance;
        public Vector3 worldPosition;
        public Vector3 worldNormal;
        public bool isValid => gameObject != null;
    }
}
