using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using IxsaRa.OldUI;

namespace IxsaRa.Core
{
    /// <summary>
    /// Singleton parent of the world-space menus; it keeps the named menu styles and the active
    /// one, and tells the network UI elements when the active style changes.
    /// </summary>
    public class MenuManager : MonoBehaviour
    {
        public static MenuManager instance { get; private set; }

        public UnityEvent<MenuStyle> activeMenuStyleChanged = new UnityEvent<MenuStyle>();

        private readonly Dictionary<string, MenuStyle> menuStyles = new Dictionary<string, MenuStyle>();
        private MenuStyle activeMenuStyle;

        private void Awake()
        {
            if (instance != null && instance != this)
            {
                Destroy(this);
                return;
            }
            instance = this;
        }

        public MenuStyle GetActiveMenuStyle()
        {
            return activeMenuStyle;
        }

        /// <summary>Registers a style under name; overwrite false keeps an existing one.</summary>
        public void AddMenuStyle(string name, MenuStyle style, bool overwrite)
        {
            if (overwrite || !menuStyles.ContainsKey(name))
            {
                menuStyles[name] = style;
            }
        }

        /// <summary>Makes the named style active; an unknown name changes nothing.</summary>
        public void SetMenuStyle(string name)
        {
            if (menuStyles.TryGetValue(name, out MenuStyle style))
            {
                activeMenuStyle = style;
                activeMenuStyleChanged.Invoke(activeMenuStyle);
            }
        }
    }
}
