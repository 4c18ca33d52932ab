using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using IxsaRa.Core;
using IxsaRa.Database;
using TelneMex;
using IxsaRa.UI;

/// <summary>
/// Saved form of a content frame as sent to and read from the backend.
/// </summary>
[System.Serializable]
public class ContentFrameAnnotation : Annotation
{
    public string title;
    public string text;
    public string imageUrl;
    public float scale;
    public float textFontSize;
    public float titleFontSize;
    /// <summary>
    /// Defaults to 1 so data without this field keeps frames at normal size.
    /// </summary>
    public float sizeFactor = 1.0f;
    public Range<float> visibilityRange;
}
