// Stand-in for UnityEngine.EventSystems input modules and raycast results (Unity UI): the current module and a hit as the host reports it; no UI raycasting.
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

    public partial class EventSystem
    {
        /// <summary>The input module in use (set by the scene/host).</summary>
        public BaseInputModule currentInputModule { get; set; }
    }
}
