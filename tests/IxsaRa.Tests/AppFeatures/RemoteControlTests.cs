/*
 * Drives the remote control through the whole chain in the hall. The chain is a tracker anchor
 * stored in the backend for slot 1, two tracker objects under the local user's viewing setup fed
 * by test InputActions, the tracker-space registration, and a linked arm and remote. Taking
 * ownership of the arm must make the remote owned here and put it at the main tracker, and
 * choosing slot 1 must shift it by the stored offset. Later tracker moves must carry the remote
 * along, while a lost tracking state leaves it where it was.
 */
using IxsaRa.Core;
using IxsaRa.Database;
using IxsaRa.Tests.AppStart;
using IxsaRa.Tests.UI;
using TelneMex;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.XR;
using vBELTARIA;
using Xunit;

namespace IxsaRa.Tests.AppFeatures
{
    /// <summary>The vBELTARIA remote control followed by a Vive tracker on the user's rig, in the running app.</summary>
    [Collection("Engine")]
    public class RemoteControlTests : UiScene
    {
        /// <summary>
        /// Returns the InputActions behind the pose driver, so the test can set the tracker's
        /// position and tracking state with SetValue.
        /// </summary>
        static (GameObject tracker, InputAction position, InputAction state) Tracker(string name, Transform rig)
        {
            var go = new GameObject(name);
            go.transform.SetParent(rig, false);
            var driver = go.AddComponent<TrackedPoseDriver>();
            var position = new InputAction(name + "/position");
            var state = new InputAction(name + "/trackingState");
            driver.positionInput = new InputActionProperty(InputActionReference.Create(position));
            driver.trackingStateInput = new InputActionProperty(InputActionReference.Create(state));
            return (go, position, state);
        }

        /// <summary>
        /// Created inactive so that the registration mode and network name are set before the
        /// object starts; the caller activates it.
        /// </summary>
        static T Linked<T>(string name) where T : NetworkObject
        {
            var go = new GameObject(name);
            go.SetActive(false);
            var n = go.AddComponent<T>();
            n.registrationMode = NetworkRegistrationMode.Link;
            n.networkName = name;
            return n;
        }

        [Fact]
        public void RemoteFollowsTheMainTrackerThroughTheSlotOffsetFromTheBackendOnceTheArmIsMine()
        {
            using var host = new AppStartHost();
            host.EnterHall();
            var anchors = new ThingDatabase<BELTARIARemoteControlTrackerAnchor>(ApplicationManager.instance.database,
                "/scenes/" + AppStartHost.HallId + "/things/BELTARIARemoteControlTrackerAnchor/");
            BELTARIARemoteControlTrackerAnchor stored = null;
            // The callback sets stored once the backend has taken the anchor, and the next line
            // waits for that.
            anchors.Add(new BELTARIARemoteControlTrackerAnchor { name = "Remote", slotID = 1, offsetPos = new Vector3(0, 0.5f, 0) }, (a, e) => stored = a);
            Assert.True(host.Until(() => stored != null));

            // the Vive rig's trackers and their registration, on the local user's viewing setup
            var rig = UserManager.instance.GetLocalUser().GetViewingSetup().gameObject;
            var (tracker0, position, state) = Tracker("ViveTracker0", rig.transform);
            var (tracker1, _, _) = Tracker("ViveTracker1", rig.transform);
            var registration = rig.AddComponent<TrackersSpaceRegisteration>();
            registration.viveTracker0 = tracker0;
            registration.viveTracker1 = tracker1;
            Frames(1);
            new GameObject("BeltariaModel").AddComponent<TrackingSpaceRegistrationByTrackerAnchor>();
            Core.SceneManager.instance.localSceneLoadedEvent.Invoke(UnityEngine.SceneManagement.SceneManager.GetActiveScene()); // the scene's local part loaded
            // Slot 0 has no stored offset, so the first position the remote takes is the tracker's
            // own.
            PlayerPrefs.SetInt("SelectedTrackerSlot", 0); // a slot without stored offset
            position.SetValue(new Vector3(1, 2, 3));
            state.SetValue(3);

            var arm = Linked<NetworkObject>("SuctionArm");
            var remote = Linked<BELTARIARemoteTrackingConnector>("Remote");
            remote.armControl = arm;
            arm.gameObject.SetActive(true);
            remote.gameObject.SetActive(true);
            Assert.True(host.Until(() => arm.IsReady() && remote.IsReady()));
            arm.TakeOwnership(); // who drives the arm holds the remote
            Assert.True(host.Until(() => remote.transform.localPosition != Vector3.zero));
            Assert.True(remote.IsOwnedByMe());
            Vector3 atTracker = remote.transform.localPosition;
            var turn = remote.transform.localRotation;
            PlayerPrefs.SetInt("SelectedTrackerSlot", 1); // the slot whose offset the backend holds
            // Slot 1's stored offset of (0, 0.5, 0) is subtracted, so the remote is expected 0.5
            // below where it stood at the tracker.
            Vector3 withOffset = atTracker - new Vector3(0, 0.5f, 0);
            Assert.True(host.Until(() => Vector3.Distance(withOffset, remote.transform.localPosition) < 1e-3f));
            // Moving the tracker one unit along x must move the remote by Vector3.right while its
            // rotation stays as it was.
            position.SetValue(new Vector3(2, 2, 3));
            Frames(2);
            BeltariaTests.Near(withOffset + Vector3.right, remote.transform.localPosition);
            Assert.Equal(turn, remote.transform.localRotation);

            state.SetValue(0); // tracking lost: the remote stays where it was
            // The far jump to (9, 9, 9) would show plainly if the remote still followed; it must
            // stay put.
            position.SetValue(new Vector3(9, 9, 9));
            Frames(2);
            BeltariaTests.Near(withOffset + Vector3.right, remote.transform.localPosition);
        }
    }
}
