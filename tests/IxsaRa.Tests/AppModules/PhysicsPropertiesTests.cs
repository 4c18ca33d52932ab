/*
 * Two networked clients share a crate built by the owner. The copy on the second client must carry
 * the owner's Rigidbody flags, both when it is created and after the owner changes a property by
 * string.
 */
using IxsaRa.Tests.TelneMex;
using IxsaRa.UI;
using TelneMex;
using UnityEngine;
using Xunit;

namespace IxsaRa.Tests.AppModules
{
    [Collection("Engine")]
    public class PhysicsPropertiesTests : NetTest
    {
        [Fact]
        public void RigidbodyGravityAndKinematicFlagsReachTheOtherClient()
        {
            // The list is filled while its object is inactive, so the crate prefab is already
            // listed when the component's activation runs on SetActive(true).
            var prefabs = new GameObject("Prefabs11");
            prefabs.SetActive(false);
            prefabs.AddComponent<PrefabList>().prefabs.Add(Resources.Load<GameObject>("AppModules/Crate"));
            prefabs.SetActive(true);
            NetworkConnection a = Connect("A"), b = Connect("B");
            // the owner's crate, built as a manager script does: components first, then the networked collection
            var crate = new GameObject("Crate");
            var body = crate.AddComponent<Rigidbody>();
            body.isKinematic = true;
            crate.AddComponent<PhysicsProperties>();
            NetworkObject.AddNetworkObjectComponent<NetworkBehaviourCollection>(crate, NetworkRegistrationMode.FromLocal, PersistenceLevel.Deletable, "Crate", a);
            var copy = CopyOn<NetworkBehaviourCollection>(b, crate.GetComponent<NetworkObject>()).GetComponent<Rigidbody>();
            // The copy starts kinematic like the owner's body, with gravity at Rigidbody's default
            // of true.
            Assert.True(Pump(() => copy.isKinematic && copy.useGravity));

            crate.GetComponent<NetworkObject>().SetPropertyValueFromString("useGravity", "false"); // as a property editor does
            Assert.True(Pump(() => !copy.useGravity));
            // The string change is applied to the owner's own body too, not only to the copy.
            Assert.False(body.useGravity);
        }
    }
}
