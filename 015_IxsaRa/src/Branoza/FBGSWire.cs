/*
 * Exposes the receiver's serverAddress and divisor and the visualization's lineWidth as named
 * network properties, so values arriving from the network are written into those components. Awake
 * resolves both components, which RequireComponent places on the same object. It creates each
 * property from the component's current value and a setter, registers them, then runs base.Awake
 * and logs the address once the object is ready.
 */
using UnityEngine;
using UnityEngine.Events;
using TelneMex;

namespace Branoza
{
    [RequireComponent(typeof(FBGSVisualization))]
    [RequireComponent(typeof(FBGSReceiver))]
    public class FBGSWire : NetworkHierarchyObject
    {
        public FBGSVisualization viz;
        public FBGSReceiver recv;

        #region Networking

        private NetworkProperty<string> serverAddress;
        private NetworkProperty<float> divisor;
        private NetworkProperty<float> lineWidth;

        #endregion

        protected override void Awake()
        {

            if (viz == null)
            {
                viz = GetComponent<FBGSVisualization>();
            }
            if (recv == null)
            {
                recv = GetComponent<FBGSReceiver>();
            }

            // An incoming address is only stored, and it takes effect at the receiver's next
            // Connect call.
            serverAddress = new NetworkProperty<string>(
                value => { recv.serverAddress = value; },
                recv.serverAddress);
            
            AddProperty("serverAddress", serverAddress);

            // A new divisor applies to messages parsed after the change.
            divisor = new NetworkProperty<float>(
                value => { recv.divisor = value; },
                recv.divisor);
            
            AddProperty("divisor", divisor);

            lineWidth = new NetworkProperty<float>(
                value => { viz.SetLineWidth(value); },
                viz.lineWidth);
            
            AddProperty("lineWidth", lineWidth);

            // The properties are registered before base.Awake, so they are in place when the base
            // initialization runs.
            base.Awake();

            WhenReady(() =>
            {
                Debug.Log("FBGSWire Ready, url " + serverAddress.Get());
            });
        }
    }
}
