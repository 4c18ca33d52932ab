using System.IO;
using IxsaRa.CameraExtensions;
using IxsaRa.Core;
using IxsaRa.Tests.AppStart;
using IxsaRa.ViewingSetupModule;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace IxsaRa.Tests.AppModules
{
    [Collection("Engine")]
    public class CameraPathManagerTests
    {
        /// <summary>The headset build of the start scene (camera paths are recorded on headsets), in the hall.</summary>
        internal static Example.StartScene HeadsetInHall(AppStartHost host)
        {
            var s = host.Build();
            var rig = s.ViewingGO.GetComponent<ViewingSetupModuleInitializer>();
            rig.deviceType = ViewingSetup.DeviceType.QUEST;
            rig.navigationSetupType = NavigationSetupType.Type.HMD_CONTROLLERS;
            Assert.True(host.Until(() => s.State == ApplicationManager.SessionState.LOBBY)); // the world-space lobby menu
            host.StartSessionInHall();
            Assert.True(host.Until(host.SceneLoaded));
            return s;
        }

        [Fact]
        public void HeadsetUserRecordsAPathPlaysItBackWithThePlatformAndGetsItBackPerScene()
        {
            using var host = new AppStartHost(yard: true);
            var s = HeadsetInHall(host);
            var paths = CameraExtensionsManager.instance;
            Transform platform = UserManager.instance.GetLocalUser().GetviewingSetupPlatformGO().transform;

            paths.SetEditActive(true);
            foreach (float x in new[] { 0f, 4f })
            {
                platform.position = new Vector3(x, 0, 0);
                Press(s, "SaveCameraKeyframe");
            }
            Assert.Equal(2, paths.GetMovementController().GetKeyframeCount());
            paths.SetTime(0.5f);
            int done = 0;
            paths.transitionDoneEvent.AddListener(() => done++);
            platform.position = new Vector3(10, 0, 0);
            Press(s, "StartCameraAnimation");
            Assert.True(host.Until(() => done == 1, 200));
            Assert.True(Vector3.Distance(new Vector3(4, 0, 0), platform.position) < 0.01f, platform.position.ToString());

            s.SceneManager.SetActiveSceneID(AppStartHost.YardId); // leaving the hall saves its path, the yard has none
            string file = Path.Combine(DataCacheManager.instance.diskCachePath, "cameraPaths", AppStartHost.HallId + ".json");
            Assert.True(host.Until(() => File.Exists(file) && paths.GetMovementController().GetName() == "Test Yard"));
            Assert.Equal(0, paths.GetMovementController().GetKeyframeCount());
            System.Threading.Thread.Sleep(600); // past the ownership debounce
            s.SceneManager.SetActiveSceneID(AppStartHost.HallId);
            Assert.True(host.Until(() => paths.GetMovementController().GetKeyframeCount() == 2));
        }

        internal static void Press(Example.StartScene s, string action)
        {
            var a = s.Actions.FindAction(action);
            a.Press();
            Player.Step(AppStartHost.Dt);
            a.Release();
            Player.Step(AppStartHost.Dt);
        }
    }
}
