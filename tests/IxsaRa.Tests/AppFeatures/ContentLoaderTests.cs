/*
 * Tests of the content that is set up once the app has entered the hall, each through its own
 * AppStartHost that may first edit the hall's JSON settings. They check the texture loader's URL,
 * credentials and cache, a recorded robot path turned into a line, a point of interest that moves
 * the user to their role's pose, and a GLB model streamed from the backend. Asynchronous results
 * are polled with host.Until.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using IxsaRa.Core;
using IxsaRa.Database;
using IxsaRa.GLoD;
using IxsaRa.Tests.AppStart;
using IxsaRa.Tests.Behavior;
using IxsaRa.Textures;
using TelneMex;
using UnityEngine;
using Xunit;

namespace IxsaRa.Tests.AppFeatures
{
    /// <summary>Content loaders of the hall the app entered: textures and robot paths from the backend.</summary>
    [Collection("Engine")]
    public class ContentLoaderTests
    {
        /// <summary>
        /// Positions count as equal within 0.1 mm.
        /// </summary>
        static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 1e-4f, expected + " != " + actual);

        [Fact]
        public void TexturesLoaderGetsTheScenesTextureListWithItsOwnCredentials()
        {
            // The hall gets texture settings with a scene-relative list URL and a user name and
            // password of their own.
            using var host = new AppStartHost(editHall: hall => hall["ralbetorTextureSettings"] = new JsonObject { ["url"] = "textures/list.json", ["userName"] = "tex", ["passWord"] = "secret" });
            host.EnterHall();
            var loader = TexturesLoaderManager.instance.GetComponent<TexturesLoader>();
            Assert.True(loader.enabled);
            Assert.Equal(UserManager.instance.database.GetSceneRelativeUrl(AppStartHost.HallId, "textures/list.json"), loader.jsonUrl);
            Assert.Equal(IxsaRa.Utility.CreateAuthString.CreateString("tex", "secret"), loader.jsonAuthString);
            // Cached textures go into a folder named after the texture user name.
            Assert.Equal(System.IO.Path.Combine(DataCacheManager.instance.diskCachePath, "tex/"), loader.diskCachePath);

            var textured = new GameObject("Wall");
            loader.onLoaded.Invoke(textured); // a textured object came in: it can be picked by the camera ray
            Assert.NotEqual(0, IxsaRa.CameraRaycast.LookupTable.Instance.GetGameObjectID(textured));
        }

        [Fact]
        public void RobotPathFromTheScenesThingsFeedsTheArmAnimatorAndItsPathLine()
        {
            using var host = new AppStartHost();
            host.EnterHall();
            // Stores the path among the hall's things under rlmPath, where the loader reads it.
            var things = new ThingDatabase<RLMPath>(ApplicationManager.instance.database, "/scenes/" + AppStartHost.HallId + "/things/rlmPath/");
            var recorded = new RLMPath { path = new List<RLMPathEntry>() };
            // Six samples, one second apart, with X running from 0 to 500 mm and fixed Y and Z.
            for (int i = 0; i < 6; i++)
                recorded.path.Add(new RLMPathEntry { time = "2026-01-01T10:00:0" + i + "Z", X = 100 * i, Y = 250, Z = -50, Q4 = -1 });
            RLMPath stored = null;
            things.Add(recorded, (p, e) => stored = p);
            Assert.True(host.Until(() => stored != null, 300));

            var target = GameObject.CreatePrimitive(PrimitiveType.Cube);
            target.SetActive(false);
            var handle = target.AddComponent<DragHandle>();
            handle.registrationMode = NetworkRegistrationMode.Link;
            handle.networkName = "RobotTarget";
            target.SetActive(true);
            // The root stays inactive until the animator, visualiser and loader are wired with
            // With.
            GameObject robot = SceneFields.InactiveRoot("RobotPath");
            var animator = robot.AddComponent<ArmTargetAnimator>().With("target", target);
            animator.registrationMode = NetworkRegistrationMode.Link;
            animator.networkName = "RobotPath";
            var line = robot.AddComponent<LineRenderer>();
            robot.AddComponent<ArmPathVisualizer>().With("showFullPath", true);
            robot.AddComponent<RLMPathLoader>().With("targetAnimator", new List<ArmTargetAnimator> { animator })
                .With("pathVisualizer", new List<ArmPathVisualizer> { robot.GetComponent<ArmPathVisualizer>() });
            robot.SetActive(true);

            Assert.True(host.Until(() => line.positionCount == 2, 300)); // every 4th of the 6 samples
            Near(new Vector3(0, 0.25f, -0.05f), line.GetPosition(0)); // millimetres to metres
            // Sample 4 has X = 400 mm, which gives 0.4 m.
            Near(new Vector3(0.4f, 0.25f, -0.05f), line.GetPosition(1));
        }

        [Fact]
        public void ActivatedPoiJumpsTheUserToThePoseOfTheirRole()
        {
            using var host = new AppStartHost();
            host.EnterHall();
            // Makes the local user a Trainer, so the trainer pose should be chosen.
            UserManager.instance.GetLocalUser().SetUserRole("Trainer");
            GameObject root = SceneFields.InactiveRoot("Poi-Press");
            root.transform.position = new Vector3(2, 0, 0);
            var poi = root.AddComponent<IxsaRa.SceneObjects.Poi.Poi>();
            poi.networkName = root.name;
            poi.registrationMode = NetworkRegistrationMode.FromLocal;
            PoiPose Pose(string name, Vector3 at)
            {
                var pose = root.Child(name, at).AddComponent<PoiPose>();
                pose.networkName = name;
                pose.registrationMode = NetworkRegistrationMode.FromLocal;
                return pose;
            }
            // The trainer pose sits 1 m along x and 1 m along z from the POI at (2, 0, 0), which
            // is (3, 0, 1) in the world, turned 90 degrees about y.
            PoiPose visitors = Pose("Pose-Default", new Vector3(0, 0, -3)), trainers = Pose("Pose-Trainer", new Vector3(1, 0, 1));
            trainers.transform.localRotation = Quaternion.Euler(0, 90, 0);
            root.SetActive(true);
            Assert.True(host.Until(() => poi.IsReady() && visitors.IsReady() && trainers.IsReady(), 300));
            // The role is assigned only once the poses are ready.
            trainers.role.Set("Trainer");

            poi.SetActive(true);
            Vector3 position = Vector3.zero, scale = Vector3.one;
            Quaternion rotation = Quaternion.identity;
            // Polls the platform's navigation pose until the jump has reached (3, 0, 1).
            Assert.True(host.Until(() =>
            {
                UserManager.instance.GetLocalUser().GetNavigationPlatform().GetNavigationPose(ref position, ref rotation, ref scale, IxsaRa.Navigation.NavigationPlatform.ReferenceMode.PLATFORM);
                return Vector3.Distance(new Vector3(3, 0, 1), position) < 1e-3f;
            }, 300));
            Assert.Equal(90f, rotation.eulerAngles.y, 1);
        }

        [Fact]
        public void ModelObjectStreamsTheGlodModelAtItsSharedUrlAndParentsIt()
        {
            // The hall gets a GLoD desktop GPU memory limit of 0.5.
            using var host = new AppStartHost(editHall: hall => hall["memoryUsageSettings"] = new JsonObject { ["gpuMemoryPercentageLimit_GLoD_Desktop"] = 0.5 });
            string models = System.IO.Path.Combine(host.Dir, "data", "content", "models");
            System.IO.Directory.CreateDirectory(models);
            // Writes a 1 m quad with a gray 2x2 texture as Pump.glb, which the backend serves
            // under /content/models.
            System.IO.File.WriteAllBytes(System.IO.Path.Combine(models, "Pump.glb"), Tests.GraphicsContent.ContentFiles.QuadGlb(1f, new[] { 0f, 0f, 0f }, new[] { 1f, 1f, 1f, 1f },
                Tests.GraphicsContent.ContentFiles.Png(2, 2, (x, y) => new Color32(200, 200, 200, 255))));
            host.EnterHall();
            var glod = GLoDLoaderManager.instance;
            Assert.True(glod.glodRuntimeInitialized);
            Assert.False(glod.glodRuntime.IsRunning()); // the licence stand-in refuses; the runtime is run as Initialize does once granted
            // Runs the runtime with the first camera of the local user's viewing setup, without
            // the extra option.
            glod.glodRuntime.Run(UserManager.instance.GetLocalUser().GetViewingSetup().GetCameraGO(0).GetComponent<Camera>(), false);

            GameObject root = SceneFields.InactiveRoot("Pump");
            var model = root.AddComponent<ModelObject>();
            model.networkName = root.name;
            model.registrationMode = NetworkRegistrationMode.FromLocal;
            root.transform.position = new Vector3(0, 1, 3);
            root.SetActive(true);
            // Setting the url property starts the download of the model.
            model.SetPropertyValueFromString("url", host.Backend.BaseUrl + "/content/models/Pump.glb");
            Assert.True(host.Until(() => model.GetComponentInChildren<GLBObject>() != null, 600)); // loaded when ready, its node streamed in view
            GLoDObject streamed = model.GetComponentInChildren<GLoDObject>();
            // The streamed node is named after the file, is parented directly to the model and
            // shares its position.
            Assert.Equal("Pump", streamed.name);
            Assert.Same(model.transform, streamed.transform.parent);
            Assert.Equal(model.transform.position, streamed.transform.position);
            Assert.NotNull(streamed.GetComponent<GLoDObjectVisualizationManager>());
        }
    }
}
