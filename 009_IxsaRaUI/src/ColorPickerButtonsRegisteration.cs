using UnityEngine;

namespace IxsaRa.UI
{
    /// <summary>
    /// Sits on each colour swatch of a ColorPicker; its selection marker is shown while the swatch
    /// is the picked colour.
    /// </summary>
    public class ColorPickerButtonsRegisteration : MonoBehaviour
    {
        public GameObject selectionGameObject;
    }
}
