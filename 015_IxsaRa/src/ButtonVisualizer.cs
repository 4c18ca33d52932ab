/*
 * Changes the color of a mesh renderer through a list of states whenever a Button3dInteraction
 * raises buttonDown, and goes back to the first state when it raises buttonReset. Awake finds the
 * renderer and button if they are not set and supplies default states. Start then subscribes to
 * the button's events. SetStateIndex is the only place that writes stateIndex and the renderer
 * color.
 */
using System.Collections.Generic;
using UnityEngine;

public class ButtonVisualizer : MonoBehaviour
{
    [SerializeField]
    private List<VisualizationState> states;

    [SerializeField]
    private MeshRenderer rend;
    [SerializeField]
    private Button3dInteraction button;

    private int stateIndex;

    protected void Awake()
    {
        // The renderer is searched on this object first, then on its children; if neither has one,
        // rend stays null.
        if (rend == null)
        {
            if (GetComponent<MeshRenderer>() != null)
            {
                rend = GetComponent<MeshRenderer>();
            }
            else if (GetComponentInChildren<MeshRenderer>() != null)
            {
                rend = GetComponentInChildren<MeshRenderer>();
            }
        }

        if (button == null)
        {
            button = GetComponent<Button3dInteraction>();
        }

        // The fallback applies when the list is null or empty, so NextState always has
        // states to cycle through.
        if (states == null || states.Count == 0)
        {
            states = new List<VisualizationState>();
            states.Add(new VisualizationState { name = "Default", color = Color.gray });
            states.Add(new VisualizationState { name = "One", color = Color.white });
        }
    }

    protected void Start()
    {
        // The listeners are added in Start so that the button reference found in Awake is already
        // in place.
        button.buttonDown.AddListener(NextState);

        button.buttonReset.AddListener(ResetVisualization);
    }

    private void SetStateIndex(int newIndex)
    {
        stateIndex = newIndex;
        // Reading rend.material gives this renderer its own material instance, so other objects
        // that share the material keep their color.
        rend.material.color = states[newIndex].color;
    }

    private void NextState()
    {
        // The modulo wraps the index back to 0: with the two default states, index 1 goes to 0.
        int newIndex = (stateIndex + 1) % states.Count;
        SetStateIndex(newIndex);
    }

    private void ResetVisualization()
    {
        SetStateIndex(0);
    }

    private void SetInitalState()
    {
        SetStateIndex(0);
    }
}
