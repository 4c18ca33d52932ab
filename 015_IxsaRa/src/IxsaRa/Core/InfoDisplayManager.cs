using System.Collections.Generic;
using UnityEngine;

namespace IxsaRa.Core
{
    /// <summary>
    /// A text panel listing entries (input-binding help, status lines). The lines are kept here and
    /// shown through the optional text component; the panel can hide itself after a delay.
    /// </summary>
    [System.Serializable]
    public class InfoDisplay
    {
        public TMPro.TMP_Text text;
        public GameObject panel;
        public float defaultAutoHideSeconds = 5f;

        private readonly List<string> entries = new List<string>();
        private float hideAt = -1f;

        public IReadOnlyList<string> Entries => entries;
        public bool IsEnabled { get; private set; }

        public void AddEntry(string entry)
        {
            entries.Add(entry);
            Refresh();
        }

        public void ClearEntries()
        {
            entries.Clear();
            Refresh();
        }

        /// <summary>Shows or hides the panel; keepTimer false cancels a pending auto-hide.</summary>
        public void Enable(bool flag = true, bool keepTimer = true)
        {
            IsEnabled = flag;
            if (!keepTimer)
            {
                hideAt = -1f;
            }
            if (panel != null)
            {
                panel.SetActive(flag);
            }
        }

        /// <summary>Hides the panel after the given seconds (default: defaultAutoHideSeconds).</summary>
        public void StartAutoHideTimer(float seconds = -1f)
        {
            hideAt = Time.time + (seconds < 0 ? defaultAutoHideSeconds : seconds);
        }

        internal void Tick()
        {
            if (hideAt >= 0 && Time.time >= hideAt)
            {
                hideAt = -1f;
                Enable(false);
            }
        }

        private void Refresh()
        {
            if (text != null)
            {
                text.text = string.Join("\n", entries);
            }
        }
    }

    /// <summary>
    /// Singleton with the application's on-screen information: a log of application messages,
    /// the input-binding help of the active tools and an on-demand status display.
    /// </summary>
    public class InfoDisplayManager : MonoBehaviour
    {
        public static InfoDisplayManager instance { get; private set; }

        public InfoDisplay inputBindingsDisplay = new InfoDisplay();
        public InfoDisplay onDemandInfoDisplay = new InfoDisplay();
        public TMPro.TMP_Text logText;
        public int maxLogLines = 20;

        private readonly List<string> logLines = new List<string>();
        public IReadOnlyList<string> LogLines => logLines;

        private void Awake()
        {
            if (instance != null && instance != this)
            {
                Destroy(this);
                return;
            }
            instance = this;
        }

        private void Update()
        {
            inputBindingsDisplay.Tick();
            onDemandInfoDisplay.Tick();
        }

        /// <summary>Adds a line to the message log (the oldest lines drop out past maxLogLines).</summary>
        public void Log(string message)
        {
            logLines.Add(message);
            while (logLines.Count > maxLogLines)
            {
                logLines.RemoveAt(0);
            }
            if (logText != null)
            {
                logText.text = string.Join("\n", logLines);
            }
        }
    }
}
