/*
 * An asset type, created from the editor's Viewing Setup menu, that pairs a navigation mode from
 * Type with a prefab and a name to display for it.
 */
using UnityEngine;
using TelneMex;

namespace IxsaRa
{
    namespace ViewingSetupModule
    {
        [CreateAssetMenu(fileName = "[NavigationSetupType] New Navigation Setup", menuName = "Viewing Setup/Navigation Setup Type")]
        public class NavigationSetupType : ScriptableObject
        {
            public enum Type {KEYBOARD_MOUSE, KEYBOARD_MOUSE_TOUCH, TOUCH, TOUCH_AR, HMD_CONTROLLERS, HMD_HANDS, PLURAVIEW};

            public Type type;
            public GameObject prefab;
            public string displayName = "Unnamed";

        }
    }
}
