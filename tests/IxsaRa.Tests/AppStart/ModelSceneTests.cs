/*
 * Starts the hall with GLoD or Nexus models named in its scene description and checks how the
 * model loaders react. With the licence refused, each loader logs its refusal once, the hall still
 * reaches the scene state and no model objects are created. The last test writes a Nexus model
 * file and its loader config into the host's data folders and forces the loader's private licensed
 * flag through reflection. It then caches all models and counts the node files on disk. EnterHall
 * hooks the engine log only while the hall is entered, so later tests do not get its handler.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using Galdatec.RalbeTorNexus;
using IxsaRa.Core;
using IxsaRa.Tests.RalbeTorNexus;
using UnityEngine;
using Xunit;

namespace IxsaRa.Tests.AppStart
{
    /// <summary>Scenes naming GLoD or Nexus models, from the start: their licence checks refuse, the scene loads
    /// without the models and the session goes on. Behind the Nexus check (as tests/RalbeTorNexus start it) the
    /// manager caches the models.</summary>
    [Collection("Engine")]
    public class ModelSceneTests
    {
        /// <summary>
        /// Points the hall's RalbeTor settings at nexus.json. The caching test writes that file
        /// into the hall's scene folder under data/scenes.
        /// </summary>
        static void NameNexusModels(JsonObject hall) => hall["ralbetorLoaderSettings"] = new JsonObject { ["nexusUrl"] = "nexus.json" };

        /// <summary>Enters the hall from the lobby; returns the logged lines that contain refusal.</summary>
        static List<string> EnterHall(AppStartHost host, string refusal)
        {
            var logged = new List<string>();
            // Keeps only the log lines that contain the refusal text, so the caller can require
            // exactly one refusal.
            Application.LogCallback record = (text, stack, type) => { if (text.Contains(refusal)) logged.Add(text); };
            Application.logMessageReceived += record;
            try { host.EnterHall(); }
            finally { Application.logMessageReceived -= record; }
            Assert.Equal(ApplicationManager.SessionState.SCENE, host.Scene.State);
            return logged;
        }

        [Fact]
        public void AHallNamingGLoDModelsLoadsWithoutThemWhileTheLicenceIsRefused()
        {
            using var host = new AppStartHost(glod: true);
            Assert.Single(EnterHall(host, "licence refused"));
            // With the licence refused, the GLoD runtime is not running and holds no objects, yet
            // the scene state was still reached.
            Assert.False(GLoDLoaderManager.instance.glodRuntime.IsRunning());
            Assert.Empty(GLoDLoaderManager.instance.glodRuntime.GetGLoDObjects());
        }

        [Fact]
        public void AHallNamingNexusModelsLoadsWithoutThemWhileTheLicenceIsRefused()
        {
            using var host = new AppStartHost(editHall: NameNexusModels);
            Assert.Single(EnterHall(host, "License check failed"));
            // AllLoaded holds although no Nexus object was created, so the scene load does not
            // wait for the refused models.
            Assert.True(NexusLoaderManager.instance.AllLoaded());
            Assert.Empty(NexusLoaderManager.instance.loader.GetNexusObjects());
        }

        [Fact]
        public void BehindTheNexusCheckCacheAllStoresEveryNodeOfTheModels()
        {
            using var host = new AppStartHost(editHall: NameNexusModels);
            Directory.CreateDirectory(Path.Combine(host.Dir, "data", "scenes", AppStartHost.HallId));
            Directory.CreateDirectory(Path.Combine(host.Dir, "data", "content"));
            // The model file goes under data/content, which the backend serves at
            // BaseUrl/content/hall.nxs, the url named in nexus.json below.
            File.WriteAllBytes(Path.Combine(host.Dir, "data", "content", "hall.nxs"), NexusFiles.Build(0.01f));
            // maxRequests 1 lets the loader fetch one node at a time.
            File.WriteAllText(Path.Combine(host.Dir, "data", "scenes", AppStartHost.HallId, "nexus.json"), "{\"nexusLoadBalancingConfig\":{\"maxRequests\":1},"
                + "\"nexusObjectConfigs\":[{\"name\":\"Hall\",\"url\":\"" + host.Backend.BaseUrl + "/content/hall.nxs\",\"scale\":{\"x\":1,\"y\":1,\"z\":1}}]}");
            host.Build();
            Assert.True(host.Until(host.InLobby));
            var nexus = NexusLoaderManager.instance;
            // Sets the loader's private licensed field directly, so its licence check passes for
            // this test.
            typeof(RalbeTorNexusObjectLoader).GetField("licensed", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(nexus.loader, true);
            // At 50 m away only the root node is needed for the view, so any further node files
            // must come from caching and not from viewing.
            UserManager.instance.GetLocalUser().GetviewingSetupPlatformGO().transform.localPosition = new Vector3(0, 0, -50); // far: the view needs the root only
            host.StartSessionInHall();
            Assert.True(host.Until(() => host.SceneLoaded() && nexus.IsRunning()));

            var progress = new List<float>();
            nexus.nexusCachingProgressChangedEvent.AddListener(progress.Add);
            nexus.StartCacheAllModels();
            // Caching reports progress while it runs and clears nexusCachingInProgress when it is
            // done.
            Assert.True(host.Until(() => !nexus.nexusCachingInProgress));
            Assert.NotEmpty(progress);
            string cache = Path.Combine(nexus.loader.diskCachePath, "Hall");
            // The written model has nodes 0 to 2 plus a sink that holds no data, so three .node
            // files are expected in the model's cache folder.
            Assert.True(host.Until(() => Directory.GetFiles(cache, "*.node").Length == 3)); // nodes 0-2; the sink holds no data
        }
    }
}
