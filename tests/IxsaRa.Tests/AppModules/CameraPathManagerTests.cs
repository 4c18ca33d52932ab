/*
 * Checks the camera path feature for a headset user. Keyframes are saved through the scene's input
 * actions while the platform is moved, and playback carries the platform to the last keyframe.
 * Leaving the hall for the yard writes the hall's path to a JSON file in the disk cache and loads
 * the yard's empty path, and coming back loads the two keyframes again. Press presses and releases
 * a named action with a step after each.
 */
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
        [Fact]
        public void HeadsetUserRecordsAPathPlaysItBackWithThePlatformAndGetsItBackPerScene()
        {
            // The yard gives the test a second scene to switch to.
            using var host = new AppStartHost(yard: true);
            var s = host.EnterHall(ViewingSetup.DeviceType.QUEST, NavigationSetupType.Type.HMD_CONTROLLERS); // camera paths are recorded on headsets
            var paths = CameraExtensionsManager.instance;
            Transform platform = UserManager.instance.GetLocalUser().GetviewingSetupPlatformGO().transform;

            // Edit mode has to be on for the save action to add keyframes.
            paths.SetEditActive(true);
            // Two keyframes, with the platform at x 0 and then x 4.
            foreach (float x in new[] { 0f, 4f })
            {
                platform.position = new Vector3(x, 0, 0);
                Press(s, "SaveCameraKeyframe");
            }
            Assert.Equal(2, paths.GetMovementController().GetKeyframeCount());
            paths.SetTime(0.5f);
            int done = 0;
            paths.transitionDoneEvent.AddListener(() => done++);
            // The platform is moved away to x 10 first, so ending at x 4 shows that playback moved
            // it.
            platform.position = new Vector3(10, 0, 0);
            Press(s, "StartCameraAnimation");
            // The done event counts finished transitions; the wait lasts up to 200 frames.
            Assert.True(host.Until(() => done == 1, 200));
            Assert.True(Vector3.Distance(new Vector3(4, 0, 0), platform.position) < 0.01f, platform.position.ToString());

            s.SceneManager.SetActiveSceneID(AppStartHost.YardId); // leaving the hall saves its path, the yard has none
            // The hall's path is written to cameraPaths/<hall id>.json under the disk cache.
            string file = Path.Combine(DataCacheManager.instance.diskCachePath, "cameraPaths", AppStartHost.HallId + ".json");
            Assert.True(host.Until(() => File.Exists(file) && paths.GetMovementController().GetName() == "Test Yard"));
            Assert.Equal(0, paths.GetMovementController().GetKeyframeCount());
            System.Threading.Thread.Sleep(600); // past the ownership debounce
            s.SceneManager.SetActiveSceneID(AppStartHost.HallId);
            // Coming back to the hall loads its saved path with both keyframes.
            Assert.True(host.Until(() => paths.GetMovementController().GetKeyframeCount() == 2));
        }

        /// <summary>
        /// A step after the press and after the release puts each in its own frame, so the action
        /// sees both.
        /// </summary>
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
