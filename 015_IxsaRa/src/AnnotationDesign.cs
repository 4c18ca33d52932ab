using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The colour designs a label annotation can take, numbered from 1. The first design is the main
/// colour; an unknown colour maps to design 1.
/// </summary>
public class AnnotationDesign : MonoBehaviour
{
    public List<Color> designColors = new List<Color> { Color.white, Color.yellow, Color.cyan, Color.green, Color.red };

    public int GetNumberOfDesigns()
    {
        return designColors.Count;
    }

    public Color GetMainColor()
    {
        return designColors.Count > 0 ? designColors[0] : Color.white;
    }

    public int GetDesignIDByColor(Color color)
    {
        int idx = designColors.IndexOf(color);
        return idx < 0 ? 1 : idx + 1;
    }

    /// <summary>The colour of design id (1-based); ids out of range give the main colour.</summary>
    public Color GetDesignColorByID(int id)
    {
        return id >= 1 && id <= designColors.Count ? designColors[id - 1] : GetMainColor();
    }
}
