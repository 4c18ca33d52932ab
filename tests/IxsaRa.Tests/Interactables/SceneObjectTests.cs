/*
 * Tests saving and loading of scene objects under versions. Crates are instantiated from the
 * Resources prefab Interactables/Crate and carry a SerializableGameObject. A
 * SerializablePrefabEditor in group lab saves them into a PrefabEditorDataRepository, which can
 * start new empty versions and move between them. Switching versions takes several frames: the
 * tests step the engine until editor.isBlocked clears and the expected crates exist.
 * currentVersionNameChanged reports each switch with a name of the form Lab Version n.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxsaRa.Interactables;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace IxsaRa.Tests.Interactables
{
    /// <summary>Scene-object save/load with versions (006), crates made from a Resources prefab as the app places them.</summary>
    [Collection("Engine")]
    public class SceneObjectTests : IDisposable
    {
        public SceneObjectTests() => Player.Reset();
        public void Dispose() => Player.Reset();

        static SerializableGameObject Crate(Vector3 bodyPosition)
        {
            var crate = UnityEngine.Object.Instantiate(Resources.Load<GameObject>("Interactables/Crate"));
            // Only the crate's Body child is moved, so its local offset is what tells the crates
            // apart after a reload.
            crate.transform.Find("Body").localPosition = bodyPosition;
            return crate.GetComponent<SerializableGameObject>();
        }

        /// <summary>
        /// Sorting by x makes the comparison independent of the order in which FindObjectsByType
        /// returns the crates.
        /// </summary>
        static List<Vector3> Bodies() => UnityEngine.Object.FindObjectsByType<SerializableGameObject>(FindObjectsSortMode.None)
            .Select(c => c.transform.Find("Body").localPosition).OrderBy(p => p.x).ToList();

        static (SerializablePrefabEditor editor, PrefabEditorDataRepository repository) Editor()
        {
            var go = new GameObject("Lab");
            var editor = go.AddComponent<SerializablePrefabEditor>();
            editor.group = "lab";
            return (editor, go.AddComponent<PrefabEditorDataRepository>());
        }

        [Fact]
        public void SavedVersionIsReloadedIntoFreshInstancesAfterANewEmptyVersion()
        {
            var (editor, repository) = Editor();
            var names = new List<string>();
            repository.currentVersionNameChanged.AddListener(names.Add);
            Crate(new Vector3(1, 0, 0));
            Crate(new Vector3(2, 0, 0));
            Player.Step(0.02f);

            editor.Save();
            string json = editor.ToJson();
            Assert.Contains("\"id\":\"Lab Version 0\"", json);
            Assert.Contains("\"prefabName\":\"Interactables/Crate\"", json);
            // Only the Body children were moved, so an x of 2.0 in the JSON shows their positions
            // are part of what is saved.
            Assert.Contains("\"position\":{\"x\":2.0", json);

            repository.NewVersion();                                          // a new version starts empty
            // Waits up to 50 steps for the editor to unblock with no crates left in the scene.
            Assert.True(Player.StepUntil(() => !editor.isBlocked && Bodies().Count == 0, 0.02f, 50));
            editor.Save();
            // Saving into the new version makes two versions in the repository.
            Assert.Equal(2, repository.versions.Count);

            // Going back reloads version 0 as fresh crates with the saved Body offsets. The names
            // record NewVersion's switch to 1 and then this switch back to 0.
            repository.LoadPreviousVersion();
            Assert.True(Player.StepUntil(() => !editor.isBlocked && Bodies().Count == 2, 0.02f, 50));
            Assert.Equal(new[] { new Vector3(1, 0, 0), new Vector3(2, 0, 0) }, Bodies());
            Assert.Equal(new[] { "Lab Version 1", "Lab Version 0" }, names);
        }

        [Fact]
        public void VersionNavigationWrapsAndIgnoresOutOfRangeAndSingleVersions()
        {
            var (editor, repository) = Editor();
            var names = new List<string>();
            repository.currentVersionNameChanged.AddListener(names.Add);
            Player.Step(0.02f);
            editor.Save();
            repository.LoadNextVersion();                                     // only one version: nothing happens
            repository.LoadPreviousVersion();
            // Neither the first Save nor navigation with one version reports a version name.
            Assert.Empty(names);

            repository.NewVersion();
            Player.StepUntil(() => !editor.isBlocked, 0.02f, 20);
            editor.Save();
            repository.NewVersion();
            Player.StepUntil(() => !editor.isBlocked, 0.02f, 20);
            editor.Save();
            names.Clear();
            repository.LoadNextVersion();                                     // from the last (2) wraps to 0
            Player.StepUntil(() => !editor.isBlocked, 0.02f, 20);
            repository.LoadPreviousVersion();                                 // from 0 wraps back to 2
            Player.StepUntil(() => !editor.isBlocked, 0.02f, 20);
            // Indexes 7 and -1 are outside the three versions and are ignored, so only the two
            // wrap switches appear in the names.
            repository.LoadVersion(7);
            repository.LoadVersion(-1);
            Assert.Equal(new[] { "Lab Version 0", "Lab Version 2" }, names);
        }
    }
}
