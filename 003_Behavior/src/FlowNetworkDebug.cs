/*
 * Shows a flow node's or connection's state in the scene. At start it subscribes to whichever of
 * the two components is on the same object, then recolours a renderer from the parameter vector
 * and writes the amount as short text. The component type found is stored so the text handler can
 * format connection values differently.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using IxsaRa.Behavior;

public class FlowNetworkDebug : MonoBehaviour {
    [SerializeField]
    private Renderer    debugRenderer;
    [SerializeField]
    private Text        debugText;
    private Type        type;
    [SerializeField]
    private bool showValue = false;

    /// <summary>
    /// Missing references are filled from children; either may still be null, and the matching
    /// handler then does nothing.
    /// </summary>
    private void Awake() {
        // if renderer = null try and find one on children.
        if(debugRenderer == null)
        {
            debugRenderer = GetComponentInChildren<Renderer>();
        }
        // if text = null try and find one on children.
        if(debugText == null)
        {
            debugText = GetComponentInChildren<Text>();
        }
    }

    private void Start() {

        // A FlowNode takes precedence; if neither component is present, nothing is subscribed and
        // type stays null.
        if(GetComponent<FlowNode>() != null)
        {
            FlowNode flowNode = GetComponent<FlowNode>();
            flowNode.parameterChanged.AddListener(UpdateRenderer);
            flowNode.amountChanged.AddListener(UpdateText);
            type = typeof(FlowNode);
            return;
        }

        if (GetComponent<FlowConnection>() != null)
        {
            FlowConnection flowNode = GetComponent<FlowConnection>();
            flowNode.parameterChanged.AddListener(UpdateRenderer);
            flowNode.amountChanged.AddListener(UpdateText);
            type = typeof(FlowConnection);
            return;
        }
    }

    private void UpdateText(float value )
    {
        if(debugText == null)
        {
            return;
        }
        // Connections show only direction here: values within 0.001 of zero display as "--".
        if(type == typeof(FlowConnection) && showValue == false)
        {
            debugText.text = "--";
            if (value > 0.001) debugText.text = "->";
            if (value < -0.001) debugText.text = "<-";
        }
        else
        {
            if (type == typeof(FlowConnection) && showValue == true)
            {
                // Dividing by the fixed step scales the value, e.g. 0.01 with a 0.02 step shows
                // 0.5.
                value /= Time.fixedDeltaTime;
                string text1 = value.ToString();
                debugText.text = value.ToString().Substring(0,Mathf.Min(6,text1.Length));
            }
            else
            {
                string text1 = value.ToString();
                debugText.text = value.ToString().Substring(0, Mathf.Min(6, text1.Length));
            }
        }
    }

    private void UpdateRenderer(Vector3 parameter)
    {
        if (debugRenderer == null)
        {
            return;
        }
        // Parameter components map directly to red, green and blue.
        debugRenderer.material.color = new Color(parameter.x, parameter.y, parameter.z);
    }
}
