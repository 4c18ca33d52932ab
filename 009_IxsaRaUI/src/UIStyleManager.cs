/*
 * Holds the active theme in a single persistent instance. The first UIStyleManager becomes
 * Instance and survives scene loads, and any later one destroys its own GameObject. SetTheme picks
 * the theme whose themeKey matches, logs a warning when none does, and then restyles every
 * registered component through StylableBase.RefreshAll.
 */
using System;
using UnityEngine;

namespace IxsaRa.UI
{
    public class UIStyleManager : MonoBehaviour
    {
        public static UIStyleManager Instance { get; private set; }

        [SerializeField]
        private UITheme[] themes;
        public string CurrentKey = "light";
        public UITheme CurrentTheme { get; private set; }

        private void Awake()
        {
            if (Instance != null)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            DontDestroyOnLoad(gameObject);

            SetTheme(CurrentKey);
        }

        public void SetTheme(string key)
        {
            CurrentKey = key;
            CurrentTheme = Array.Find(themes, t => t.themeKey == key);
            if (CurrentTheme == null)
            {
                Debug.LogWarning($"Theme {key} not found.");
            }

            StylableBase.RefreshAll();
        }
    }
}
