// Stand-in for UnityEngine.XR.Interaction.Toolkit.Interactors.Visuals.XRInteractorLineVisual (XR Interaction Toolkit): holds the line origin; draws nothing.
namespace UnityEngine.XR.Interaction.Toolkit.Interactors.Visuals
{
    public class XRInteractorLineVisual : MonoBehaviour
    {
        public Transform lineOriginTransform;
    }
}
