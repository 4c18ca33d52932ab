// Stand-in for the XR Hands sample's HandVisualizer (XR Hands package sample): holds the hand subsystem it shows; draws nothing.
namespace UnityEngine.XR.Hands.Samples.VisualizerSample
{
    public class HandVisualizer : MonoBehaviour
    {
        public XRHandSubsystem m_Subsystem;
    }
}
