// Stand-in for UnityEngine.UI.ToggleGroup (Unity UI): the group's toggles are the Toggles below it; reports those that are on.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UI
{
    public class ToggleGroup : EventSystems.UIBehaviour
    {
        public IEnumerable<Toggle> ActiveToggles() => GetComponentsInChildren<Toggle>(true).Where(t => t.isOn);
        public Toggle GetFirstActiveToggle() => ActiveToggles().FirstOrDefault();
    }
}
