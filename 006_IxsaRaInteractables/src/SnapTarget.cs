/*
 * Marks a connection point that snapping code links to at most one other point, with the link
 * stored on both sides. Every instance joins a static list in Awake and leaves it in OnDestroy,
 * also releasing its partner. Once a NetworkObject is registered, the owner writes each change
 * into a synced reference property. Peers that do not own the object poll that property every
 * frame and mirror it locally.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using TelneMex;

namespace IxsaRa.Interactables
{
    public class SnapTarget : MonoBehaviour, INetworkBehaviour
    {
        public Transform snapableRoot;
        /// <summary>
        /// Distance is in world units and the angle in degrees; a pair uses the smaller of the two
        /// targets' values.
        /// </summary>
        public float snapDistanceThreshold = 1.0f;
        public float snapAngleThreshold = 45.0f;
        /// <summary>
        /// Number of allowed roll positions around the facing axis; paired targets need equal
        /// values, and 0 or 1 allows no roll.
        /// </summary>
        public int rotationSteps = 4;

        private NetworkObjectReferenceProperty connectedNetworkObjectProperty;
        public SnapTarget connectedSnapTarget;

        public UnityEvent<SnapTarget> connectedSnapTargetChanged = new UnityEvent<SnapTarget>();

        public NetworkObject networkObject { get; private set; }

        /// <summary>
        /// Static and shared across scenes; SnapInteractableExtension searches it on every
        /// candidate update.
        /// </summary>
        public static List<SnapTarget> allSnapTargets = new List<SnapTarget>();

        public bool isConnected { get { return connectedSnapTarget != null; } }

        private void Awake()
        {
            allSnapTargets.Add(this);
        }

        private void Update()
        {
            if(networkObject?.IsReady() == true)
            {
                if(networkObject?.IsOwnedByMe() == false)
                {
                    DetectConnectedSnapTargetChanged();
                }
            }
        }

        private void OnDestroy()
        {
            allSnapTargets.Remove(this);
            // Clears the partner's side so it does not keep pointing at a destroyed target.
            connectedSnapTarget?.Disconnect();
        }

        public float DistanceTo(SnapTarget other)
        {
            return Vector3.Distance(this.transform.position, other.transform.position);
        }

        public static void Connect(SnapTarget snapTargetA, SnapTarget snapTargetB)
        {
            // A link on either side counts as present, so a half-set pair is not repaired here.
            // Passing null for B disconnects A unless A is already free.
            bool alreadyConnected =
                snapTargetA?.connectedSnapTarget == snapTargetB ||
                snapTargetB?.connectedSnapTarget == snapTargetA;

            if (alreadyConnected) return;

            snapTargetA?.SetConnectedSnapTarget(snapTargetB);
            snapTargetB?.SetConnectedSnapTarget(snapTargetA);           
        }

        public void Connect(SnapTarget other)
        {
            Connect(this, other);
        }

        public void Disconnect()
        {
            this.Connect(null);
        }

        /// <summary>
        /// For a networked object owned by another peer, ownership must be taken first; if that
        /// fails, the change is dropped with no local update and no event.
        /// </summary>
        private void SetConnectedSnapTarget(SnapTarget snapTarget)
        {
            //Infinite ping-pong cascade through network sync in both directions can lead to network problems
            if (connectedSnapTarget == snapTarget) return;

            if(networkObject != null && networkObject.IsReady())
            {
                if (!networkObject.IsOwnedByMe())
                {
                    bool gotOwnership = networkObject.TakeOwnership();
                    if (!gotOwnership)
                    {
                        return;
                    }
                }  
                
                if(snapTarget == null)
                {
                    //wire empty reference to null value object, so we can differ from other connections later
                    connectedNetworkObjectProperty.Set(NetworkObjectNullValue.instance);
                }
                else
                {
                    connectedNetworkObjectProperty.Set(snapTarget?.networkObject);
                }
            }

            connectedSnapTarget = snapTarget;
            connectedSnapTargetChanged.Invoke(connectedSnapTarget);
        }

        /// <summary>
        /// Compares the synced reference with the current partner's network object. The null
        /// sentinel clears the partner, and any other value resolves to the SnapTarget on that
        /// object. The result is stored only locally, not on the partner or the property, so it is
        /// never sent back.
        /// </summary>
        private void DetectConnectedSnapTargetChanged()
        {
            NetworkObject connectedNetworkObject = connectedNetworkObjectProperty.Get();
            if (connectedNetworkObject != connectedSnapTarget?.networkObject)
            {
                if(connectedNetworkObject == NetworkObjectNullValue.instance)
                {
                    if (connectedSnapTarget == null) return;
                    connectedSnapTarget = null;
                }
                else
                {
                    connectedSnapTarget = connectedNetworkObject?.GetComponent<SnapTarget>();
                }
                
                connectedSnapTargetChanged.Invoke(connectedSnapTarget);
            }
        }

        /// <summary>
        /// Creates the synced property and adds it under a fixed name; until this runs,
        /// networkObject is null and the target acts locally only.
        /// </summary>
        public void Register(NetworkObject networkObject)
        {
            this.networkObject = networkObject;
            networkObject.WhenReady(OnReady);
            connectedNetworkObjectProperty = new NetworkObjectReferenceProperty(networkObject);
            networkObject.AddProperty("connectedNetworkObjectProperty", connectedNetworkObjectProperty);
        }

        /// <summary>
        /// A link made before the object became ready is written to the property once, and only by
        /// the owner.
        /// </summary>
        private void OnReady()
        {
            if(networkObject.IsOwnedByMe() && connectedSnapTarget?.networkObject != null)
            {
                connectedNetworkObjectProperty.Set(connectedSnapTarget.networkObject);
            }
        }
    }
}
