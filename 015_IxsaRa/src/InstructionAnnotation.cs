using System.Collections.Generic;
using UnityEngine;
using IxsaRa.Core;

/// <summary>
/// Saved form of a multi-page instruction panel.
/// </summary>
[System.Serializable]
public class InstructionAnnotation : Annotation
{
    public bool footerVisibility = false;

    /// <summary>
    /// Starts tiny, not zero, so a new panel has a size that is not zero.
    /// </summary>
    public Vector2 size = new Vector2(0.01f, 0.01f);
    public List<InstructionPage> pages = new List<InstructionPage>();
}

[System.Serializable]
public class InstructionPage
{
    public int id;
    public string title = "title";
    public string text = "text";
    public string imageUrl = "";
}
