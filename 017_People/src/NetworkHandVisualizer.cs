/**
 * This component applies tracking data from a tracked hand to a representative visualization. Both hands must have the same hierarchy, but may have different models.
 */

using System.Collections.Generic;
using TelneMex;
using System.Linq;
using UnityEngine;

/**
 * This class receives the joint data of a tracked hand model and transfers it to a visual hand model, making the joints of both hands rigidly move together.
 */
public class NetworkHandVisualizer : NetworkObject
{
    /**
    * Tracks the state of all tracked joints of the tracked hand
    */
    private NetworkProperty<List<float>> handData;
    private NetworkProperty<bool> isVisible; // Optional, sometimes hand models need to be toggled off. May be may not necessary

    /** Helps to validate the correct application of prestored data*/
    private int handDataCount;
    private int fullHandDataCount;

    /** Points to root of hand visualization*/

    [SerializeField]
    private GameObject visuJointsRoot;
    private List<TrackedHandJoint> visuJoints;

    /** The mesh renderer used to display the hand, which can be toggled on and off.*/
    [SerializeField]
    private Renderer handMeshRenderer;


    protected override void Awake()
    {
        // Remote changes to handData arrive through ApplyHandData; the property names must match
        // on every client.
        handData = new NetworkProperty<List<float>>(ApplyHandData);
        AddProperty("handData", handData);

        isVisible = new NetworkProperty<bool>(ApplyIsVisible);
        AddProperty("isVisible", isVisible);


        /** Loading of joints of visualized hand*/
        if (visuJointsRoot == null)
        {
            visuJointsRoot = gameObject;
        }
        // Joint order comes from hierarchy order, and tracked and visual hands are matched index
        // by index, so both hierarchies must list joints in the same order.
        visuJoints = visuJointsRoot.GetComponentsInChildren<TrackedHandJoint>().ToList();

        if(handMeshRenderer == null)
        {
            handMeshRenderer = GetComponentInChildren<Renderer>();
        }
        
        // Properties are registered before base.Awake runs.
        base.Awake();
    }

    /** 
    * Not necessary, but need for some hand models!
    */
    public void SetVisible(bool visible)
    {
        isVisible.Set(visible);
    }

    /** 
    * Not necessary, but need for some hand models!
    */
    private void ApplyIsVisible(bool visible)
    {
        // Safety check (just to make sure there is a renderer assigned)
        if (handMeshRenderer == null)
        {
            return;
        }

        // This is how you toggle visibility on a Renderer in Unity
        handMeshRenderer.enabled = visible;
    }

    /**
    * Validates matching tracked joint configurations between visualization hand and tracked hand
    */
    public void VerifyJoints(List<TrackedHandJoint> trackedJoints) {
    
        
        // A count mismatch is only logged; if the tracked hand has more joints than the visual
        // one, the loop below indexes past visuJoints and throws.
        if (trackedJoints.Count != visuJoints.Count)
        {
            Debug.Log("Joint count of tracked hand (" + trackedJoints .Count + ") does not match joint count of hand mesh (" + visuJoints.Count + ")");
        }


        // Expected payload sizes are recomputed from the tracked hand, e.g. 20 joints give a full
        // count of 120.
        handDataCount = 0;
        fullHandDataCount = 0;

        for (int i = 0; i < trackedJoints.Count; i++) {
            List<bool> trackedHandJointConfig = trackedJoints[i].GetJointConfig();
            List<bool> visualHandJointConfig = visuJoints[i].GetJointConfig();

            // Sizes come from the tracked joints, so they match ApplyHandData only when both hands
            // share the same per-joint flags.
            handDataCount += trackedJoints[i].GetTrackedCompCount();
            fullHandDataCount += trackedJoints[i].GetFullCompCount();

            bool isMissmatch = false;

            for(int j = 0; j < trackedHandJointConfig.Count; j++)
            {
                if(trackedHandJointConfig[j] != visualHandJointConfig[j])
                {
                    isMissmatch = true;
                }

            }

            if (isMissmatch)
            {
                Debug.LogWarning("Hand joint config mismatch in joint " + trackedJoints[i].gameObject.name + " and "  + visuJoints[i].gameObject.name);
            }
        }
    }

    /** 
    * Sets the current pose state data of the tracked hand
    */
    public void SetHandData(List<float> newData) {
        handData.Set(newData);
    }

    /** 
    * Applies new pose data to the hand mesh (fast event call)
    */
    private void ApplyHandData(List<float> newData)
    {
        // The payload's length alone picks the format; a tracked payload whose length happens to
        // equal the full count is read as full data.
        if(newData.Count == fullHandDataCount)
        {
            ApplyFullData(newData);
        }
        else
        {
            ApplyTrackedData(newData);
        }
    }

    /** 
    * Applies new pose data to the hand mesh - only selected components
    */
    private void ApplyTrackedData(List<float> newData)
    {
        int index = 0;


        // Only a warning: a short payload still makes GetRange below throw once index runs past
        // the end.
        if(newData.Count < handDataCount)
        {
            Debug.LogWarning("Not enough data for hand visualization");
        }

        foreach (TrackedHandJoint joint in visuJoints) {
            int compCount = joint.GetTrackedCompCount();
            // Each joint consumes its own tracked-component count in sequence, so sender and
            // receiver must agree on order and flags.
            joint.ApplyTackedData(newData.GetRange(index, compCount));
            index += compCount;
        }
    }

    /** 
    * Applies new pose data to the hand mesh - all components
    */
    private void ApplyFullData(List<float> newData)
    {
        int index = 0;

        foreach (TrackedHandJoint joint in visuJoints)
        {
            int compCount = joint.GetFullCompCount();
            // Six values per joint: position x, y, z then Euler rotation x, y, z.
            joint.ApplyFullData(newData.GetRange(index, compCount));
            index += compCount;
        }
    }
}
