/*
 * Keeps a list of saved editor data versions for a SerializablePrefabEditor and switches between
 * them. Awake loads the first stored version, or a fresh empty one, and subscribes to the editor's
 * saved event. Each save replaces the version with the same id, or appends it and makes it
 * current. NewVersion only hands the editor new data, so the list grows when that data is saved.
 * Every switch reports the version id through currentVersionNameChanged.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace IxsaRa.Interactables
{
    public class PrefabEditorDataRepository : MonoBehaviour
    {
        public List<SerializablePrefabEditor.EditorData> versions = new List<SerializablePrefabEditor.EditorData>();
        public SerializablePrefabEditor prefabEditor;
        
        public UnityEvent<string> currentVersionNameChanged = new UnityEvent<string>();
        /// <summary>
        /// Stays -1 until a version is loaded or appended.
        /// </summary>
        private int currentVersionIndex = -1;
        
        [Header("Debug")]
        public bool newVersion;
        public bool loadNextVersion;
        public bool loadPreviousVersion;
        
        private void Awake()
        {
            if (prefabEditor == null)
                prefabEditor = GetComponent<SerializablePrefabEditor>();
            
            prefabEditor.saved.AddListener(OnVersionSaved);
            
            var selectedVersionId = "";
            if (versions.Count > 0)
            {
                currentVersionIndex = 0;
                prefabEditor.FromData(versions[currentVersionIndex]);
                selectedVersionId = versions[currentVersionIndex].id;
            }
            else
            {
                // With no stored versions, the first id for an object named Shelf is "Shelf
                // Version 0".
                selectedVersionId = CreateVersionId(0);
                prefabEditor.FromData(new SerializablePrefabEditor.EditorData()
                {
                    id = selectedVersionId
                });
            }
            
            currentVersionNameChanged.Invoke(selectedVersionId);
        }

        private void Update()
        {
            if (prefabEditor == null) return;

            if (newVersion)
            {
                newVersion = false;
                NewVersion();
            }
            if (loadNextVersion)
            {
                loadNextVersion = false;
                LoadNextVersion();
            }
            if (loadPreviousVersion)
            {
                loadPreviousVersion = false;
                LoadPreviousVersion();
            }
        }

        private void OnVersionSaved(SerializablePrefabEditor.EditorData data)
        {
            for (var v = 0; v < versions.Count; v++)
            {
                if (versions[v].id != data.id)
                    continue;
                
                versions[v] = data;
                return;
            }
            
            //No existing version found - Assume new version.
            versions.Add(data);
            // A newly appended version becomes current, so next and previous navigate from it.
            currentVersionIndex = versions.Count - 1;
        }
        
        private string CreateVersionId(int versionNumber)
        {
            return name + " Version " + versionNumber;
        }
        
        public void NewVersion()
        {
            // Numbered by the current count, so with three stored versions the new id ends in
            // "Version 3".
            var versionId = CreateVersionId(versions.Count);
            prefabEditor.SetData(new SerializablePrefabEditor.EditorData()
            {
                id = versionId
            });
            currentVersionNameChanged.Invoke(versionId);
        }

        public void LoadVersion(int index)
        {
            if (index < 0 || index >= versions.Count) return;
            currentVersionIndex = index;
            
            prefabEditor.SetData(versions[currentVersionIndex]);
            currentVersionNameChanged.Invoke(versions[currentVersionIndex].id);
        }
        
        public void LoadNextVersion()
        {
            if (versions.Count <= 1) return;
            
            // Wraps past the end: at index 2 of 3, the next index is 0.
            LoadVersion((currentVersionIndex + 1) % versions.Count);
        }
        
        public void LoadPreviousVersion()
        {
            if (versions.Count <= 1) return;
            
            var versionIndex = currentVersionIndex - 1;
            // Wraps before the start: from index 0 with 3 versions, -1 becomes 2.
            if (versionIndex < 0) versionIndex = versions.Count + versionIndex;
            LoadVersion(versionIndex);
        }
    }
}
