using UnityEngine;
using UnityEngine.UI;

namespace IxsaRa.UI
{
    /// <summary>
    /// Rounded panel background filled with a vertical gradient from bgTop to bgBottom. The mesh
    /// is built by the renderer; this component holds the colours.
    /// </summary>
    public class RoundedVerticalGradientImageWithBorder : MaskableGraphic
    {
        public Color bgTop = Color.white;
        public Color bgBottom = Color.white;

        /// <summary>
        /// Asks for the mesh to be rebuilt after the colour fields were changed directly.
        /// </summary>
        public void ForceRefresh()
        {
            SetVerticesDirty();
        }
    }
}
