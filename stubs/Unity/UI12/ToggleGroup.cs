// Stand-in for UnityEngine.UI.ToggleGroup (Unity UI): finds the toggle that is on among its children.
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class ToggleGroup : UIBehaviour
    {
        public Toggle GetFirstActiveToggle() => GetComponentsInChildren<Toggle>().FirstOrDefault(t => t.isOn);
    }
}
