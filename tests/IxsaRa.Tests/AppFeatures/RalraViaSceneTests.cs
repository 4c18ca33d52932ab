/*
 * Runs the local initializers of the two costume scenes in the hall. The fitting room test adds
 * its initializer in the lobby before the session starts; once the scene has loaded, it reads the
 * mirror portal's camera pose, its eye setting and the sign of its plane's x scale. The hat test
 * lists two draggable object IDs in the hall settings and feeds matching objects to the loader. It
 * then checks that the local avatar's headwear slot holds a docking slot named by its client ID,
 * and that both hats can target it.
 */
using System.Text.Json.Nodes;
using IxsaRa.Core;
using IxsaRa.Tests.AppStart;
using IxsaRa.Tests.UI;
using RalraVia;
using TelneMex;
using UnityEngine;
using Xunit;
using Avatar = IxsaRa.People.Avatar;

namespace IxsaRa.Tests.AppFeatures
{
    /// <summary>The RalraVia costume scenes: each avatar's head gets a docking slot for the scene's hats; the fitting room adds a mirror.</summary>
    [Collection("Engine")]
    public class RalraViaSceneTests : UiScene
    {
        [Fact]
        public void TheFittingRoomHangsItsMirrorOnceTheSceneIsIn()
        {
            using var host = new AppStartHost();
            host.Build();
            Assert.True(host.Until(host.InLobby));
            var scene = new GameObject("Proberarum");
            scene.AddComponent<RalraVia_Proberarum_LocalComponentInitializer>();
            host.StartSessionInHall();
            Assert.True(host.Until(host.SceneLoaded));

            var mirror = PortalLoaderManager.instance.loader.GetPortalObject("Mirror");
            Assert.NotNull(mirror);
            var camera = mirror.GetCameraGameObject();
            Assert.Equal(new Vector3(-2.12f, 1.8f, 24.85f), camera.transform.localPosition);
            Assert.Equal(StereoTargetEyeMask.None, camera.GetComponent<Camera>().stereoTargetEye);
            Assert.Equal(-0.35f, mirror.planes[0].transform.localScale.x); // mirrored image
        }

        [Fact]
        public void EachAvatarsHeadwearSlotBecomesADockingSlotForTheScenesHats()
        {
            // The two IDs are the names the hats below are given.
            using var host = new AppStartHost(editHall: hall => hall["draggingSettings"] = JsonNode.Parse(
                "{\"draggableObjects\":[{\"objectId\":\"Ritterhelm\"},{\"objectId\":\"Krone\"}]}"));
            host.Build();
            Assert.True(host.Until(host.InLobby));
            host.StartSessionInHall();
            Assert.True(host.Until(() => host.SceneLoaded() && AvatarManager.instance.GetLocalAvatar() != null));
            var hats = new GameObject[2];
            for (int i = 0; i < 2; i++)
            {
                hats[i] = new GameObject(i == 0 ? "Ritterhelm" : "Krone");
                hats[i].AddComponent<BoxCollider>();
                hats[i].AddComponent<Fixture>();
            }
            // Calling the loader's event by hand makes the two hats count as the scene's loaded
            // objects.
            NexusLoaderManager.instance.loader.onAllLoaded.Invoke(new System.Collections.Generic.List<GameObject>(hats));
            Avatar me = AvatarManager.instance.GetLocalAvatar();
            Assert.True(host.Until(() => me.GetHeadwearSlotGO() != null && hats[1].GetComponent<DragHandle>() != null, 300));

            new GameObject("Elsterberg").AddComponent<RalraVia_Elsterberg_LocalComponentInitializer>();
            int id = me.GetComponentInChildren<AudioPeer>().clientId.Get();
            // The slot name carries the client ID, e.g. "DS_Headwear_Avatar7" for client 7.
            var slot = me.GetHeadwearSlotGO().transform.Find("DS_Headwear_Avatar" + id); // hidden with the own head
            Assert.NotNull(slot);
            // Two frames pass before the slot's rotation and the hats' target lists are read.
            Frames(2);
            Assert.Equal(new Vector3(0, 180, 0), slot.GetComponent<NetworkDockingSlot>().rot); // a hat sits facing forward
            Assert.Contains(id, hats[0].GetComponent<DragHandle>().targetPoseIDs);
            Assert.Contains(id, hats[1].GetComponent<DragHandle>().targetPoseIDs);
        }
    }
}
