using UnityEngine;
using TMPro;
using System;
using System.Globalization;

/// <summary>
/// Shows the local time and date, refreshed once per second.
/// </summary>
public class TimeDateUpdater : MonoBehaviour
{
    [SerializeField]
    private TextMeshProUGUI textMeshProComponent;

    void Start()
    {
        // The component is disabled when no text is assigned, so the repeated update never runs
        // against null.
        if (textMeshProComponent == null)
        {
            Debug.LogError("TextMeshProUGUI component is not assigned.");
            enabled = false;
            return;
        }

        // Invoke the UpdateDateTime method every second
        InvokeRepeating("UpdateDateTime", 0f, 1f);
    }

    void UpdateDateTime()
    {
        // Get the current time in German time and format it as HH:mm:ss
        string timeString = DateTime.Now.ToString("HH:mm:ss", CultureInfo.GetCultureInfo("de-DE"));

        string dateString = DateTime.Now.ToString("dd.MM.yyyy", CultureInfo.GetCultureInfo("de-DE"));
        textMeshProComponent.text = timeString + "\n" + dateString;
    }
}
