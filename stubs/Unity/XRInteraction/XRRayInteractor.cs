// Stand-in for UnityEngine.XR.Interaction.Toolkit.Interactors.XRRayInteractor (XR Interaction Toolkit): holds the ray origin; no device, casts nothing.
namespace UnityEngine.XR.Interaction.Toolkit.Interactors
{
    public class XRRayInteractor : XRBaseInteractor
    {
        public Transform rayOriginTransform;
    }
}
