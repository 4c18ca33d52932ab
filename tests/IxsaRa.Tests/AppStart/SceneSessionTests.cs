/*
 * Tests what happens in a scene session once the app is in the hall: avatars, the room-shared
 * scene id, streamed GLoD objects, visualisation and video avatar objects, animation links, event
 * volumes and networked lights, panels and boards. SecondClient adds a second NetworkConnection to
 * the same room address, and objects linked by the same name on it act as the other user's copies.
 * Changes made on one side are checked on the other by polling host.Until. Ownership is taken
 * before a change is sent, and the tests note that ownership changes are debounced. WebSocket
 * servers made inside the tests supply the wire and video streams and are stopped in finally
 * blocks.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Linq;
using IxsaRa.GLoD;
using IxsaRa.Core;
using IxsaRa.Example;
using LayerControl;
using TelneMex;
using UnityEngine;
using UnityEngine.UI;
using WebSocketSharp.Server;
using Xunit;
using Avatar = IxsaRa.People.Avatar;

namespace IxsaRa.Tests.AppStart
{
    /// <summary>The scene session after the start: avatars and what a second user of the room sees. The app's
    /// singletons allow one full client per process, so the second user is a room-server client made from the
    /// TelneMex classes (as in tests/TelneMex) on the app's room address.</summary>
    /// <summary>The second user's side of the room's networked SceneManager: linked by the same name, with its
    /// scene-id property (what that client's SceneManager holds and reacts to).</summary>
    public class SceneIdProbe : NetworkObject
    {
        /// <summary>
        /// Holds the room's scene id as this second client sees it. The test reads it and sets it
        /// directly.
        /// </summary>
        public NetworkProperty<string> activeSceneID;
        protected override void Awake()
        {
            // The property is added before base.Awake, so the object registers with it included.
            // Its change callback does nothing, because the test polls Get instead.
            AddProperty("activeSceneID", activeSceneID = new NetworkProperty<string>(v => { }));
            base.Awake();
        }
    }

    [Collection("Engine")]
    public class SceneSessionTests
    {
        internal static NetworkConnection SecondClient(AppStartHost host, StartScene s)
        {
            var go = new GameObject("SecondUser");
            // The object is inactive while the connection is added, so serverAddress is already
            // set when the component starts. It is set to the app's room address with its token.
            go.SetActive(false);
            var connection = go.AddComponent<NetworkConnection>();
            connection.serverAddress = s.NetworkConnection.serverAddress;
            go.SetActive(true);
            bool ready = false;
            connection.WhenReady(() => ready = true);
            // Waits until WhenReady has called back, so callers get a connection they can link
            // objects on at once.
            Assert.True(host.Until(() => ready));
            return connection;
        }

        /// <summary>The other user's avatar: the same prefab, owned by that client, its linked peer belonging to the same client.</summary>
        static Avatar OtherUsersAvatar(NetworkConnection other)
        {
            // These options apply to the next network object created. The instantiated avatar
            // therefore registers on the other connection as a client-persistent object named
            // Avatar.
            NetworkObject.SetInitializationOptions(other, 0, NetworkRegistrationMode.FromLocal, PersistenceLevel.Client, "Avatar");
            var theirs = UnityEngine.Object.Instantiate(Resources.Load<GameObject>("Avatars/Avatar")).GetComponent<Avatar>();
            // Cleared right after the Instantiate, so later network objects do not pick up the
            // options.
            NetworkObject.ClearInitializationOptions();
            // The peer must belong to the same client as its avatar, so its connection is pointed
            // at the other user's connection before Initialize runs.
            theirs.GetComponentInChildren<Peer>()._connection = other;
            theirs.Initialize(true);
            return theirs;
        }

        /// <summary>
        /// Reads the alpha of the name tag background inside the avatar's FemaleHMD model; the fade
        /// tests compare it with 1 and 0.5.
        /// </summary>
        static float NameTagAlpha(Avatar a) => a.transform.Find("FemaleHMD(Clone)/NameTag/Background").GetComponent<Image>().color.a;

        [Fact]
        public void EachPeerGetsOneAvatarTheLocalOneFollowsTheRigAndNearOnesFade()
        {
            using var host = new AppStartHost();
            var s = host.EnterHall();
            // Only the local avatar exists at first, so exactly one avatar is expected.
            Assert.True(host.Until(() => AvatarManager.instance.GetLocalAvatar() != null && AvatarManager.instance.GetAllAvatars().Count == 1));
            Avatar local = AvatarManager.instance.GetLocalAvatar();
            Assert.True(local.IsOwnedByMe());
            Assert.Equal("tester", local.GetUserName());
            Assert.Equal(UserManager.instance.GetLocalUser().GetUserColor(), local.GetColor());

            // poses streamed: the rig's camera and platform drive the avatar each frame
            Transform camera = UserManager.instance.GetLocalUser().GetViewingSetup().GetCameraGO(0).transform;
            camera.localPosition = new Vector3(0.2f, 1.6f, 0.1f);
            UserManager.instance.GetLocalUser().GetviewingSetupPlatformGO().transform.localPosition = new Vector3(3, 0, 0);
            // The head follows the camera's local pose and the platform follows the rig platform.
            // The 5 limits this wait.
            Assert.True(host.Until(() => local.GetHeadGO().transform.localPosition == camera.localPosition, 5));
            Assert.Equal(new Vector3(3, 0, 0), local.GetPlatformPosition());

            // a second user's avatar joins the room
            Avatar theirs = OtherUsersAvatar(SecondClient(host, s));
            theirs.SetUserName("guest");
            Assert.True(host.Until(() => AvatarManager.instance.GetAllAvatars().Count == 2));
            // The app's copy of the second user's avatar is the one that is not local.
            Avatar copy = AvatarManager.instance.GetAllAvatars().Select(a => a.GetComponent<Avatar>()).Single(a => a != local);
            // A new avatar's tag fades in, so the wait holds until it is fully opaque (alpha 1)
            // and has its name and head.
            Assert.True(host.Until(() => copy.GetUserName() == "guest" && copy.GetHeadGO() != null && NameTagAlpha(copy) == 1f)); // faded in

            // distance fade: 1 m between the heads (fade from 1.5 m to 0.5 m) makes the other half transparent
            AvatarManager.instance.SetFadeActive(true);
            // Moves the copy by the gap between the heads, so its head ends up exactly 1 m to the
            // right of the local head.
            copy.transform.position += local.GetHeadGO().transform.position + Vector3.right - copy.GetHeadGO().transform.position;
            // 1 m lies halfway between the 1.5 m start and the 0.5 m end of the fade, which gives
            // alpha 0.5.
            Assert.True(host.Until(() => Mathf.Abs(NameTagAlpha(copy) - 0.5f) < 0.01f));
            AvatarManager.instance.SetFadeActive(false);
            Assert.Equal(1f, NameTagAlpha(copy), 3);
            // Turning the fade off restores full opacity and is saved as 0 under AvatarFadeActive.
            Assert.Equal(0, PlayerPrefs.GetInt("AvatarFadeActive"));
        }
    
        [Fact]
        public void TheActiveSceneIsSharedWithTheRoomAndAChangeFromTheOtherUserLoadsOnThisClient()
        {
            using var host = new AppStartHost(yard: true);
            var s = host.EnterHall();
            NetworkConnection other = SecondClient(host, s);
            // Linked under the name SceneManager on the other connection, so it shares the room's
            // scene id with the app's SceneManager.
            var remote = (SceneIdProbe)NetworkObject.AddNetworkObjectComponent<SceneIdProbe>(new GameObject("SceneManager"),
                NetworkRegistrationMode.Link, PersistenceLevel.Deletable, "SceneManager", other);
            Assert.True(host.Until(() => remote.activeSceneID.Get() == AppStartHost.HallId)); // the late joiner gets the room's scene
            int loadings = 0;
            LoadingProgressAccumulator.Instance.OnLoadingCompleted += () => loadings++;

            // TakeOwnership is retried until it reports success. Only then is the new id sent.
            Assert.True(host.Until(remote.TakeOwnership)); // as SceneManager.SetActiveSceneID does on that client (ownership changes are debounced)
            remote.activeSceneID.Set(AppStartHost.YardId);
            // The app loads the yard because the id changed in the room, not because this client
            // called SetActiveSceneID.
            Assert.True(host.Until(() => host.SceneLoaded() && s.SceneManager.GetActiveSceneDescription().sceneName == "Test Yard" && loadings > 0));
            // The yard's centre and dimensions come from its own description, so a hall value
            // still showing here would mean the switch did not happen.
            Assert.Equal(new Vector3(-5, 0, 0), s.SceneManager.GetSceneCenter());
            Assert.Equal(new Vector3(40, 8, 20), s.SceneManager.GetSceneDimensions());

            System.Threading.Thread.Sleep(600); // the user picks the next scene later than the ownership debounce (0.5 s)
            // A local choice goes into the room as well, so the other client's property returns to
            // the hall id.
            s.SceneManager.SetActiveSceneID(AppStartHost.HallId);
            Assert.True(host.Until(() => remote.activeSceneID.Get() == AppStartHost.HallId && host.SceneLoaded() && s.SceneManager.GetActiveSceneDescription().sceneName == "Test Hall"));
        }
    
        /// <summary>Starts GLoD behind the licence check the way tests/GraphicsContent do: when the check has
        /// refused (and logged it), the runtime runs as Initialize does once granted, so the scene waits for its models.</summary>
        internal static void RunGLoDWhenRefused()
        {
            Application.LogCallback behind = null;
            // The handler removes itself on the first refusal line, so Run is called only once,
            // with the rig's first camera.
            behind = (text, stack, type) =>
            {
                if (!text.Contains("licence refused")) return;
                Application.logMessageReceived -= behind;
                GLoDLoaderManager.instance.glodRuntime.Run(UserManager.instance.GetLocalUser().GetViewingSetup().GetCameraGO(0).GetComponent<Camera>(), false);
            };
            Application.logMessageReceived += behind;
        }

        /// <summary>The hall with two streamed GLoD models, started behind the licence check.</summary>
        internal static List<GLoDObject> StreamedHall(AppStartHost host)
        {
            var s = host.Build();
            Assert.True(host.Until(host.InLobby));
            // Placing the platform 8 m back keeps the hall's models in view of the camera GLoD
            // runs with.
            UserManager.instance.GetLocalUser().GetviewingSetupPlatformGO().transform.localPosition = new Vector3(0, 0, -8);
            // The hook has to be in place before the session starts, because the refusal is logged
            // while the scene loads.
            RunGLoDWhenRefused();
            host.StartSessionInHall();
            Assert.True(host.Until(host.SceneLoaded));
            return GLoDLoaderManager.instance.glodRuntime.GetGLoDObjects();
        }

        [Fact]
        public void SubgroupsGatherStreamedObjectsByPrefixAndSwitchTheirVisibility()
        {
            using var host = new AppStartHost(glod: true);
            List<GLoDObject> objects = StreamedHall(host);
            GLoDObject pipe = objects.Single(o => o.name == "Pipe_1"), tank = objects.Single(o => o.name == "Tank_1");
            var subgroups = SubgroupManager.instance;
            // Subgroups are gathered by name prefix, so Pipes holds only Pipe_1 and not Tank_1.
            Assert.Equal(new[] { "Pipe_1" }, subgroups.GetSubgroupObject("Pipes").GetObjectNameList());
            int changes = 0;
            subgroups.subgroupStateHasChangedEvent.AddListener(() => changes++);

            subgroups.SetSubgroupVisibility("Pipes", IObjectVisualizationManager.Visibility.ForceOff);
            // ForceOff stops only the pipe from being traversed; the tank is not affected.
            Assert.False(pipe.wantsToBeTraversed);
            Assert.True(tank.wantsToBeTraversed);
            Assert.Equal(IObjectVisualizationManager.Visibility.ForceOff, subgroups.GetSubgroupVisibility("Pipes"));
            subgroups.SetSubgroupVisibility("Pipes", IObjectVisualizationManager.Visibility.Default);
            Assert.True(pipe.wantsToBeTraversed);
            // Tanks is not a subgroup, so nothing changes and its visibility reads null.
            subgroups.SetSubgroupVisibility("Tanks", IObjectVisualizationManager.Visibility.ForceOff); // no such subgroup: ignored
            Assert.Null(subgroups.GetSubgroupVisibility("Tanks"));
            // Two changes were counted, ForceOff and Default on Pipes; the call for the unknown
            // group fired no event.
            Assert.Equal(2, changes);
        }
    
        [Fact]
        public void AStreamedObjectsRenderModeColourAndBoundingBoxFollowItsVisualizationManager()
        {
            using var host = new AppStartHost(glod: true);
            GLoDObject tank = StreamedHall(host).Single(o => o.name == "Tank_1");
            // Render modes act on streamed renderers, so the test waits until the tank's node has
            // been loaded as a GLBObject.
            Assert.True(host.Until(() => tank.GetComponentInChildren<GLBObject>() != null)); // its node streamed in view
            IObjectVisualizationManager look = tank.GetComponent<GLoDObjectVisualizationManager>(); // added by the loader manager
            MeshRenderer mr = tank.GetComponentInChildren<MeshRenderer>();
            Material transparent = MaterialOverrideSwitcher.instance._transparentOverrideMaterial;

            look.SetRenderMode(IObjectVisualizationManager.RenderMode.Transparent);
            Assert.Same(transparent, mr.sharedMaterial);
            look.SetColorOverride(Color.red);
            Assert.Equal(Color.red, mr.sharedMaterial.GetColor("_Color"));
            // The colour override tints a copy made for the renderer. The shared transparent
            // material keeps its own colour.
            Assert.NotEqual(Color.red, transparent.GetColor("_Color")); // tinted on the renderer's own copy

            look.EnableBoundingBox(true);
            var box = tank.GetComponentInChildren<BoundingBoxVisualization>();
            Assert.Equal(new Vector3(2, 0, 0), box.transform.Find("center").localPosition); // the model's bbox centre
            // One centre child plus three bracket pieces for each of the 8 corners: 1 + 8 × 3 =
            // 25.
            Assert.Equal(25, box.transform.childCount); // centre and 8 corners x 3 brackets
            look.EnableBoundingBox(false);
            // The condition never holds, so this only lets time pass (the 2 sets how long) for the
            // box to be destroyed. The result is ignored.
            host.Until(() => false, 2);
            // Passing true also searches inactive children, so a box that was only hidden would
            // still be found.
            Assert.Null(tank.GetComponentInChildren<BoundingBoxVisualization>(true));
        }

        [Fact]
        public void DefaultRenderModeBringsBackTheMaterialOfEachStreamedRenderer()
        {
            using var host = new AppStartHost(glod: true);
            GLoDObject tank = StreamedHall(host).Single(o => o.name == "Tank_1");
            Assert.True(host.Until(() => tank.GetComponentInChildren<GLBObject>() != null));
            IObjectVisualizationManager look = tank.GetComponent<GLoDObjectVisualizationManager>();
            MeshRenderer mr = tank.GetComponentInChildren<MeshRenderer>();
            // The material the loader gave the renderer, which Default mode must bring back.
            Material loaded = mr.sharedMaterial;

            look.SetRenderMode(IObjectVisualizationManager.RenderMode.Transparent);
            look.SetRenderMode(IObjectVisualizationManager.RenderMode.Default);
            // Default mode restores the same material instance that was loaded, not an equal copy
            // of it.
            Assert.Same(loaded, mr.sharedMaterial);
        }
    
        /// <summary>A fibre-optic shape sensor's server: sends one frame of two points when the wire connects.</summary>
        class WireService : WebSocketBehavior
        {
            protected override void OnOpen()
            {
                // 16 bytes: a 2-byte message id, a 2-byte point count and then 2 points of three
                // 2-byte coordinates each (2 + 2 + 12).
                var frame = new byte[16];
                BitConverter.GetBytes((ushort)1).CopyTo(frame, 0); // message id
                BitConverter.GetBytes((ushort)2).CopyTo(frame, 2); // points
                // Coordinates are in millimetres: the second point (1500, -500, 250) becomes (1.5,
                // -0.5, 0.25) in the line, which means a divisor of 1000.
                short[] xyz = { 0, 0, 0, 1500, -500, 250 };
                for (int i = 0; i < xyz.Length; i++) BitConverter.GetBytes(xyz[i]).CopyTo(frame, 4 + 2 * i);
                Send(frame);
            }
        }

        [Fact]
        public void TheScenesVisualizationObjectDrawsTheWireItsServerStreams()
        {
            // A free loopback port is taken so the scene's wire url can point at this server.
            int port = VolumetricVideo.VolumetricFrames.FreePort();
            var server = new WebSocketServer(IPAddress.Loopback, port);
            server.AddWebSocketService<WireService>("/fbgs");
            server.Start();
            try
            {
                using var host = new AppStartHost(wireUrl: "ws://127.0.0.1:" + port + "/fbgs");
                host.EnterHall();
                Transform visualizations = VisualizationObjectManager.instance.transform;
                Transform handle = visualizations.Find("FBGS");
                // The wire handle sits at the position the scene description gives this
                // visualisation object.
                Assert.True(handle.position == new Vector3(1, 0, 2));
                Assert.NotNull(handle.GetComponent<DragHandle>()); // draggable
                var line = handle.Find("Wire").GetComponent<LineRenderer>();
                // The line renderer gets one position for each streamed point, so 2 means the
                // frame arrived and was drawn.
                Assert.True(host.Until(() => line.positionCount == 2));
                Assert.True(line.GetPosition(1) == new Vector3(1.5f, -0.5f, 0.25f)); // millimetres scaled by the divisor
                // The description also lists an object of an unknown type; it is skipped, so no
                // child named Other exists.
                Assert.Null(visualizations.Find("Other")); // unknown type: logged and skipped
            }
            finally { server.Stop(); }
        }
    
        /// <summary>A volumetric video server: keeps the viewing feedback its avatars send.</summary>
        class VideoService : WebSocketBehavior
        {
            /// <summary>
            /// The server runs on its own threads, so the test shares a concurrent queue with it
            /// that the service initializer fills in.
            /// </summary>
            public System.Collections.Concurrent.ConcurrentQueue<byte[]> feedback;
            protected override void OnMessage(WebSocketSharp.MessageEventArgs e) { feedback.Enqueue(e.RawData); }
        }

        [Fact]
        public void TheScenesVideoAvatarIsPlacedAndItsUpdaterStreamsFromTheScenesServer()
        {
            var feedback = new System.Collections.Concurrent.ConcurrentQueue<byte[]>();
            int port = VolumetricVideo.VolumetricFrames.FreePort();
            var server = new WebSocketServer(IPAddress.Loopback, port);
            // The initializer gives each service instance the test's queue.
            server.AddWebSocketService<VideoService>("/vv", v => v.feedback = feedback);
            server.Start();
            try
            {
                using var host = new AppStartHost(editHall: hall => hall["videoAvatarObjectSettings"] = System.Text.Json.Nodes.JsonNode.Parse(
                    "{\"videoAvatarObjects\":[{\"name\":\"Presenter\",\"pos\":{\"x\":2,\"y\":0,\"z\":1},\"rot\":{\"x\":0,\"y\":90,\"z\":0},\"scale\":{\"x\":1,\"y\":1,\"z\":1},"
                    + "\"websocketServer\":\"ws://127.0.0.1:" + port + "/vv\",\"sendViewingFeedback\":true}]}"));
                host.EnterHall();
                // The video avatar's name joins the prefab clone's name with the entry's name
                // Presenter.
                Transform avatar = VideoAvatarObjectManager.instance.transform.Find("VolumetricAvatar_TransformableParent(Clone)_Presenter");
                // Position and rotation come from the pos and rot fields of the hall's
                // videoAvatarObjects entry.
                Assert.True(avatar.localPosition == new Vector3(2, 0, 1) && avatar.localRotation == Quaternion.Euler(0, 90, 0));
                var updater = avatar.GetComponentInChildren<VALTEZA.VolumetricVideo.VolumetricVideoUpdater>();
                Assert.Equal("ws://127.0.0.1:" + port + "/vv", updater.volumetric_video_geometry_websocket_server);

                // the updater runs: it connects to the scene's server and sends it what the app's cameras see
                Assert.True(host.Until(() => !feedback.IsEmpty));
                feedback.TryDequeue(out byte[] message);
                // The first int is the camera count.
                int cameras = BitConverter.ToInt32(message, 0);
                Assert.True(cameras > 0);
                // Each camera adds 64 bytes of matrix and 8 of resolution after the 4-byte count.
                // One camera gives 4 + 72 = 76 bytes.
                Assert.Equal(4 + cameras * (64 + 8), message.Length); // a view-projection matrix and a resolution per camera
            }
            finally { server.Stop(); }
        }
    
        [Fact]
        public void TheScenesAnimationLinksMakeTheFollowingObjectTrackItsLead()
        {
            // Fixtures from earlier tests are cleared, so only Lead and Follow are present when
            // the scene links them.
            Fixture.ClearFixtures();
            using var host = new AppStartHost(animation: true);
            var lead = new GameObject("Lead");
            lead.AddComponent<Fixture>();
            var follow = new GameObject("Follow");
            follow.AddComponent<Fixture>();
            // Both fixtures exist before the hall is entered, so the scene's animation links can
            // find them when they are set up.
            host.EnterHall();

            lead.transform.SetPositionAndRotation(new Vector3(1, 2, 3), Quaternion.Euler(0, 90, 0));
            // The follower copies the lead's position and rotation. The 200 gives this wait a
            // longer limit.
            Assert.True(host.Until(() => follow.transform.position == lead.transform.position, 200));
            Assert.True(follow.transform.rotation == lead.transform.rotation);
            // The linker reports the follower as the object linked to the lead.
            Assert.Same(follow, AnimationLinker.instance.GetLinkedNexusObject(lead));
        }
    
        [Fact]
        public void AnEventVolumeCountsWhatEntersItAndShowsItselfWhileOccupied()
        {
            using var host = new AppStartHost();
            host.EnterHall();
            // as the scene content holds it: a trigger box with its renderer, linked by name in the room
            var zone = GameObject.CreatePrimitive(PrimitiveType.Cube);
            zone.name = "DangerZone";
            zone.GetComponent<BoxCollider>().isTrigger = true;
            zone.GetComponent<MeshRenderer>().enabled = false;
            var volume = (EventVolume)NetworkObject.AddNetworkObjectComponent<EventVolume>(zone, NetworkRegistrationMode.Link, PersistenceLevel.Scene, "DangerZone", host.Scene.NetworkConnection);
            var states = new List<bool>();
            volume.intersetionStateEvent.AddListener(states.Add);
            var box = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The box starts 5 m away, outside the unit trigger cube, so nothing is counted at
            // first.
            box.transform.position = new Vector3(5, 0, 0);
            Assert.True(host.Until(volume.IsReady));

            // At x = 0.5 the unit box overlaps the unit zone at the origin, so the zone counts one
            // object.
            box.transform.position = new Vector3(0.5f, 0, 0);
            Assert.True(host.Until(() => volume.numberOfIntersectedObjects.Get() == 1, 20));
            // An occupied zone turns its renderer on, and turns it off again once empty.
            Assert.True(zone.GetComponent<MeshRenderer>().enabled);
            box.transform.position = new Vector3(5, 0, 0);
            Assert.True(host.Until(() => volume.numberOfIntersectedObjects.Get() == 0, 20));
            Assert.False(zone.GetComponent<MeshRenderer>().enabled);
            // One event on entry and one on exit, in that order.
            Assert.Equal(new[] { true, false }, states);
        }
    
        static NetworkLight Lamp(INetworkConnection connection = null)
        {
            var go = new GameObject("Lamp");
            go.AddComponent<Light>().type = LightType.Spot;
            // Linked by the name Lamp, so lamps made on different connections are copies of the
            // same room object.
            return (NetworkLight)NetworkObject.AddNetworkObjectComponent<NetworkLight>(go, NetworkRegistrationMode.Link, PersistenceLevel.Scene, "Lamp", connection);
        }

        [Fact]
        public void ANetworkedLightsSettingsReachTheOtherUsersCopy()
        {
            using var host = new AppStartHost();
            var s = host.EnterHall();
            NetworkLight mine = Lamp(s.NetworkConnection);
            Assert.True(host.Until(mine.IsReady));
            // Made after the app's lamp is ready, so the other client links to a room object that
            // already has a pose.
            NetworkLight theirs = Lamp(SecondClient(host, s)); // links to the room's lamp, which by now has a pose to send
            Assert.True(host.Until(theirs.IsReady));
            Assert.Same(mine.networkTransform, s.NetworkConnection.GetTransforms(mine.id)[0]); // each copy's pose on its own connection
            Assert.Same(theirs.networkTransform, theirs.connection.GetTransforms(theirs.id)[0]);
            Assert.True(host.Until(mine.TakeOwnership)); // the user who changes it owns it (ownership changes are debounced)

            mine.SetColor(Color.red);
            mine.SetIntensity(2.5f);
            mine.SetAngle(40f);
            mine.SetEnableFlag(false);
            Light light = theirs.GetComponent<Light>(); // each value is its own message: wait for all of them
            // The checks wait until all four values have arrived on the other copy, since each
            // setter sends its own message.
            Assert.True(host.Until(() => !light.enabled && light.color == Color.red && light.intensity == 2.5f && light.spotAngle == 40f));
            // The disabled flag switches off only the Light component and leaves the game object
            // active.
            Assert.True(theirs.gameObject.activeSelf); // a false flag turns off only the Light
        }
    
        static NetworkLayerGroup Panel(INetworkConnection connection = null)
        {
            var go = new GameObject("Panel", typeof(RectTransform));
            // The network object is added first and the layer group after it, both linked under
            // the name Panel.
            NetworkObject.AddNetworkObjectComponent<NetworkObject>(go, NetworkRegistrationMode.Link, PersistenceLevel.Scene, "Panel", connection);
            return go.AddComponent<NetworkLayerGroup>(); // adds its property before the object registers
        }

        [Fact]
        public void ALayoutGroupChosenByOneUserIsBuiltOnTheOtherUsersPanel()
        {
            using var host = new AppStartHost();
            var s = host.EnterHall();
            NetworkLayerGroup mine = Panel(s.NetworkConnection);
            NetworkObject mineNet = mine.GetComponent<NetworkObject>();
            Assert.True(host.Until(mineNet.IsReady));
            // Made after the app's panel is ready, so the other client links to the existing room
            // object.
            NetworkLayerGroup theirs = Panel(SecondClient(host, s)); // the other user joins the room with the scene loaded
            Assert.True(host.Until(theirs.GetComponent<NetworkObject>().IsReady));
            Assert.True(host.Until(mineNet.TakeOwnership));

            mine.SetLayoutGroupType(NetworkLayerGroup.LayoutGroupType.VERTICAL);
            // The other user's panel builds a VerticalLayoutGroup from the networked type alone.
            Assert.True(host.Until(() => theirs.GetComponent<VerticalLayoutGroup>() != null));
            var layout = theirs.GetComponent<VerticalLayoutGroup>();
            // The built layout has padding 10, spacing 10 and a middle-centre alignment.
            Assert.Equal(10, layout.padding.left);
            Assert.Equal(10f, layout.spacing);
            Assert.Equal(TextAnchor.MiddleCenter, layout.childAlignment);
            Assert.Null(theirs.GetComponent<HorizontalLayoutGroup>());
        }

        [Fact]
        public void AutoPositionedObjectsTakeThePoseTheRoomHoldsWhenThisClientLinksThemLaterOrHideForOtherRoles()
        {
            using var host = new AppStartHost();
            var s = host.EnterHall();
            NetworkConnection other = SecondClient(host, s);
            // Visitor is set before the local boards are made, so the role filter is checked
            // against it when they link.
            UserManager.instance.GetLocalUser().SetUserRole("Visitor");
            NetworkObject Board(string name, INetworkConnection connection)
            {
                var go = new GameObject(connection == null ? name : "Their" + name);
                go.AddComponent<AutoPositioningBehaviour>();
                // Links by the shared name, while the game object names differ so the two sides'
                // objects can be told apart.
                return NetworkObject.AddNetworkObjectComponent<NetworkBehaviourCollection>(go, NetworkRegistrationMode.Link, PersistenceLevel.Deletable, name, connection);
            }
            NetworkObject theirs = Board("Board", other), theirPanel = Board("TrainerPanel", other);
            Assert.True(host.Until(() => theirs.IsReady() && theirPanel.IsReady()));
            // The values are set on the other user's copies, so they reach the room before this
            // client links its own.
            theirs.SetPropertyValueFromString("positioningMode", "1"); // Transform, set after the object is in the room
            theirPanel.SetPropertyValueFromString("roleFilter", "Trainer;Operator");
            // The rotation (0, 0.7071, 0, 0.7071) is a 90° turn about y, which gives the 90
            // checked below.
            theirs.SetPropertyValueFromString("initialTransform", "{\"position\":{\"x\":1,\"y\":2,\"z\":3},\"rotation\":{\"x\":0,\"y\":0.70710677,\"z\":0,\"w\":0.70710677},\"scale\":{\"x\":2,\"y\":2,\"z\":2}}");
            host.Until(() => false, 5);
            bool locked = false;
            // The lock answer comes back after the values sent earlier, so locked shows that the
            // room holds them all.
            theirs.Lock(ok => locked = ok); // answered once the server has handled the values sent before it
            Assert.True(host.Until(() => locked));

            NetworkObject mine = Board("Board", null), panel = Board("TrainerPanel", null);
            Assert.True(host.Until(() => mine.IsReady() && panel.IsReady()));
            // The TrainerPanel filter allows only Trainer and Operator, so the Visitor's copy is
            // hidden.
            Assert.False(panel.gameObject.activeSelf); // the visitor is not in the panel's role filter
            // The pose comes from initialTransform as the room holds it, because positioningMode 1
            // selects Transform.
            Assert.Equal(new Vector3(1, 2, 3), mine.transform.localPosition);
            Assert.Equal(90f, mine.transform.localEulerAngles.y, 1);
            Assert.Equal(new Vector3(2, 2, 2), mine.transform.localScale);
        }

        [Fact]
        public void TheUsersVoiceSettingsReachThePageAndASecondUsersPeerPairsWithIt()
        {
            using var host = new AppStartHost();
            var s = host.EnterHall();
            Assert.True(host.Until(() => AvatarManager.instance.GetLocalAvatar() != null && WebViewMessenger.Instance.isReady));
            var page = Vuplex.WebView.Web.LastCreated;
            // The local avatar's audio peer sends its audio settings to the web page once the
            // messenger is ready.
            Assert.True(host.Until(() => page.PostedMessages.Any(m => m.Contains("localAudioSettings")))); // through the avatar's AudioPeer

            NetworkConnection other = SecondClient(host, s);
            OtherUsersAvatar(other);
            // The second avatar's peer leads to an addPeer message with the other connection's id
            // as peerId and the app's own id as myId.
            Assert.True(host.Until(() => page.PostedMessages.Any(m => m.Contains("\"type\":\"addPeer\",\"peerId\":" + other.GetId() + ",\"myId\":" + s.NetworkConnection.GetId()))));
        }
    }
}
