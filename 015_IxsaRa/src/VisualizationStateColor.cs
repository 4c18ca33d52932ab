/*
 * Small serializable data types and interfaces: a material with a list of material names, a named
 * color state, a show/hide contract, and a rotation tool contract.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public struct MaterialData
{
    public Material material;
    public List<string> matNames;
}

public interface IVisibility
{
    void ShowVisualization(bool showVisualization);
}

public interface RotationTool
{
    void ChangeManipulationState(GameObject manipulated, GameObject rootObject, bool state);
    void UpdateManipulation(Vector3 newPosition, Vector3 RayDirection);
}

[System.Serializable]
public struct VisualizationState
{
    public string name;
    public Color color;
}
