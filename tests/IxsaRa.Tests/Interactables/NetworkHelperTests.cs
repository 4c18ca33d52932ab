/*
 * Checks network state helpers between two clients, A and B, on NetTest's room server. It covers a
 * synced LineRenderer and active flag, shared hover and locking by the other user, snap links that
 * point at other networked objects, and a delete-zone warning raised on one client and shown on
 * the other. Objects are created on A. CopyOn fetches the matching copy on B, and Pump keeps the
 * network running until a condition holds, returning whether it did. The constructor registers the
 * prefab names under which objects are created.
 */
using System.Linq;
using IxsaRa.Interactables;
using IxsaRa.Tests.TelneMex;
using TelneMex;
using UnityEngine;
using Xunit;

namespace IxsaRa.Tests.Interactables
{
    /// <summary>Network state helpers of 006 between two clients of the room-server stand-in.</summary>
    [Collection("Engine")]
    public class NetworkHelperTests : NetTest
    {
        public NetworkHelperTests()
        {
            var prefabs = new GameObject("Prefabs8");
            prefabs.SetActive(false);
            // The five names match the prefab strings used by Place and AddNetworkObjectComponent
            // below. The list is set while its object is inactive, so PrefabList is enabled with
            // it already filled.
            prefabs.AddComponent<PrefabList>().prefabs = new[] { "SyncedLine", "Bin", "SnapPart", "NullValue", "Valve" }.Select(n => Resources.Load<GameObject>("Interactables/" + n)).ToList();
            prefabs.SetActive(true);
        }

        /// <summary>The owner's object, built as a manager script does: components first, then the networked collection.</summary>
        static GameObject Place(NetworkConnection connection, string prefab, params System.Type[] components)
        {
            var go = new GameObject(prefab);
            foreach (var type in components) go.AddComponent(type);
            // FromLocal with Deletable persistence, under the prefab name given, which must be one
            // of the names in the constructor's PrefabList.
            NetworkObject.AddNetworkObjectComponent<NetworkBehaviourCollection>(go, NetworkRegistrationMode.FromLocal, PersistenceLevel.Deletable, prefab, connection);
            return go;
        }

        [Fact]
        public void OwnersLineAndActiveStateArriveAtTheOtherClient()
        {
            NetworkConnection a = Connect("A"), b = Connect("B");
            var line = Place(a, "SyncedLine", typeof(LineRenderer), typeof(NetworkLineSerializer), typeof(NetworkActiveState));
            line.GetComponent<NetworkLineSerializer>().updatePolicy = NetworkLineSerializer.UpdatePolicy.Always;
            var renderer = line.GetComponent<LineRenderer>();
            renderer.positionCount = 3;
            renderer.SetPosition(0, Vector3.zero); renderer.SetPosition(1, Vector3.up); renderer.SetPosition(2, new Vector3(1, 1, 0));
            renderer.startColor = Color.red;
            renderer.endWidth = 0.2f;
            // CopyOn gives B's copy of A's object as the requested component, or null, which the
            // next line rules out.
            var copy = CopyOn<NetworkBehaviourCollection>(b, line.GetComponent<NetworkObject>());
            Assert.NotNull(copy);
            var copyRenderer = copy.GetComponent<LineRenderer>();
            // Points, colour and width may arrive over several pumps, so each check waits rather
            // than asserting at once.
            Assert.True(Pump(() => copyRenderer.positionCount == 3 && copyRenderer.GetPosition(2) == new Vector3(1, 1, 0)));
            Assert.True(Pump(() => copyRenderer.startColor == Color.red && copyRenderer.endWidth == 0.2f));

            bool shown = false;
            // The listener is added on B before A changes the state, so B's change event is
            // captured.
            copy.GetComponent<NetworkActiveState>().activeStateChanged.AddListener(s => shown = s);
            line.GetComponent<NetworkActiveState>().SetActive(true);
            Assert.True(Pump(() => shown && copy.GetComponent<NetworkActiveState>().currentActiveState));
        }

        [Fact]
        public void HoverIsSharedAndALockByTheOtherUserShowsAsLocked()
        {
            NetworkConnection a = Connect("A"), b = Connect("B");
            var valve = Place(a, "Valve", typeof(BaseInteractable), typeof(VisualFeedbackInteractableExtension));
            var lockShown = new GameObject("LockShown");
            valve.GetComponent<VisualFeedbackInteractableExtension>().lockFeedbackGameObjects.Add(lockShown);
            var copy = CopyOn<NetworkBehaviourCollection>(b, valve.GetComponent<NetworkObject>()).GetComponent<BaseInteractable>();
            var mine = valve.GetComponent<BaseInteractable>();
            var hand = new GameObject("Hand").AddComponent<UnityEngine.XR.Interaction.Toolkit.Interactors.XRDirectInteractor>();

            // Hovering on A is enough for B's copy to report hovered. No lock is needed.
            mine.interactionManager.HoverEnter(hand, mine);
            Assert.True(Pump(() => copy.GetNetworkState().isHovered));
            bool locked = false;
            // B asks for the lock through its copy, and the callback reports whether the request
            // was granted.
            copy.GetNetworkState().SetLocked(true, ok => locked = ok);
            // On A the lock shows as held by the other user, and A's lock feedback object is
            // switched on.
            Assert.True(Pump(() => locked && mine.GetNetworkState().isLockedByOther && lockShown.activeSelf));
            Assert.False(mine.GetNetworkState().isLockedByMe);
        }

        [Fact]
        public void SnapLinkMadeByTheOwnerIsFollowedByTheOtherClient()
        {
            NetworkConnection a = Connect("A"), b = Connect("B");
            var nullValue = new GameObject("NullValue");
            NetworkObject.AddNetworkObjectComponent<NetworkObjectNullValue>(nullValue, NetworkRegistrationMode.FromLocal, PersistenceLevel.Deletable, "NullValue", a);
            var plug = Place(a, "SnapPart", typeof(SnapTarget)).GetComponent<SnapTarget>();
            var socket = Place(a, "SnapPart", typeof(SnapTarget)).GetComponent<SnapTarget>();
            // B must hold its own copy of the null-value object before the disconnect at the end
            // can be resolved there.
            Assert.NotNull(CopyOn<NetworkObjectNullValue>(b, nullValue.GetComponent<NetworkObject>()));
            var plugOnB = CopyOn<NetworkBehaviourCollection>(b, plug.networkObject).GetComponent<SnapTarget>();
            Assert.NotNull(CopyOn<NetworkBehaviourCollection>(b, socket.networkObject));

            plug.Connect(socket);
            // B's connected target is B's copy, not A's socket, so the check compares network ids.
            Assert.True(Pump(() => plugOnB.connectedSnapTarget != null && plugOnB.connectedSnapTarget.networkObject.GetId() == socket.networkObject.GetId()));
            plug.Disconnect();                                                // sent as the shared null-value object
            Assert.True(Pump(() => plugOnB.connectedSnapTarget == null));
        }

        [Fact]
        public void DeleteZoneWarningIsOnForEveryoneWhileAnyUserHasAnObjectInside()
        {
            NetworkConnection a = Connect("A"), b = Connect("B");
            var bin = Place(a, "Bin", typeof(BoxCollider), typeof(DeleteZone));
            var copy = CopyOn<NetworkBehaviourCollection>(b, bin.GetComponent<NetworkObject>());
            var warning = new GameObject("Warning");
            // The warning object is attached to B's copy only, so it can light up only through
            // state sent from A.
            copy.GetComponent<DeleteZone>().deletionFeedbackObjects.Add(warning);
            warning.SetActive(false);
            var trash = new GameObject("Trash");
            // The trash is a local object that is not networked. Enter and exit are called
            // directly on A's zone instead of coming from physics.
            trash.AddComponent<BaseInteractable>();
            var deletable = trash.AddComponent<DeleteZoneInteractableExtension>();

            bin.GetComponent<DeleteZone>().OnDeleteZoneEnter(deletable);
            Assert.True(Pump(() => warning.activeSelf));
            bin.GetComponent<DeleteZone>().OnDeleteZoneExit(deletable);
            Assert.True(Pump(() => !warning.activeSelf));
        }
    }
}
