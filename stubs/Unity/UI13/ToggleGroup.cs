// Stand-in for UnityEngine.UI.ToggleGroup (Unity UI): the group's toggles are the Toggles below its GameObject.
using System.Linq;

namespace UnityEngine.UI
{
    public class ToggleGroup : MonoBehaviour
    {
        public Toggle GetFirstActiveToggle() => GetComponentsInChildren<Toggle>(true).FirstOrDefault(t => t.isOn);
    }
}
