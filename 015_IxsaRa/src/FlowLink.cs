/*
 * Serializable pair of an integer index and a FlowBehavior reference.
 */
using UnityEngine;
using UnityEngine.Events;

[System.Serializable]
public struct FlowLink
{
    public int index;
    public IxsaRa.Behavior.FlowBehavior flow;
}
