using System;
using System.Collections.Generic;
using UnityEngine;
using TelneMex;

/// <summary>
/// Saved form of an annotation placed in a scene, as the backend stores it: its id, pose relative
/// to the object it is attached to (named by gameObject), and, at runtime only, the UI object that
/// shows it.
/// </summary>
[Serializable]
public class Annotation
{
    public int id;
    public Vector3 position;
    public Vector3 rotation;
    public string gameObject;

    [NonSerialized]
    private GameObject uiElement;

    public GameObject GetUIElement()
    {
        return uiElement;
    }

    public void SetUIElement(GameObject element)
    {
        uiElement = element;
    }
}

/// <summary>Saved form of a text label with a pointer ray.</summary>
[Serializable]
public class LabelAnnotation : Annotation
{
    public string text;
    public Color color = Color.white;
    public float scale = 1f;
    public bool billboard;
    public Vector3 rayStartingPosition;
    public Range<float> visibilityRange;
}

/// <summary>The label annotations of a scene.</summary>
[Serializable]
public class LabelAnnotationList
{
    public List<LabelAnnotation> list = new List<LabelAnnotation>();
}

/// <summary>The instruction panels of a scene.</summary>
[Serializable]
public class InstructionsList
{
    public List<InstructionAnnotation> list = new List<InstructionAnnotation>();
}

/// <summary>The content frames of a scene.</summary>
[Serializable]
public class annotationList
{
    public List<ContentFrameAnnotation> list = new List<ContentFrameAnnotation>();
}
