using UnityEngine;
using UnityEngine.EventSystems;
using TelneMex;

namespace IxsaRa.UI
{
    /// <summary>
    /// Base for networked elements; this class does not read its colour fields.
    /// </summary>
    public abstract class NetworkUIElement : NetworkHierarchyObject
    {
        public Color normalColor;
        public Color disabledColor;
        public Color highlightColor;
        public Color pressedColor;
        public Color selectedColor;

        // At runtime, should object use style auto updates
        // applied in the Start function or in reaction to
        // scene style changes.
        public bool followStyle = true;

        /// <summary>
        /// Same values as UIButton.ItemState, but these are separate enum types with no implicit
        /// conversion between them.
        /// </summary>
        public enum ItemState
        {
            DISABLED = 0,
            NORMAL = 1,
            HIGHLIGHTED = 2,
            PRESSED = 3,
            SELECTED = 4
        }
    }
}
