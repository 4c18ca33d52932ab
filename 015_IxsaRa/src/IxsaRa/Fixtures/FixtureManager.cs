using System.Collections.Generic;

using UnityEngine;

using Galdatec.RalbeTorNexus;
using IxsaRa.GLoD;
using IxsaRa.Behavior;

namespace IxsaRa.Fixtures
{
    /// <summary>
    /// Responsible for init and clear all Fixtures.
    /// </summary>
    public class FixtureManager : MonoBehaviour
    {
        private RalbeTorNexusObjectLoader nol;
        private GLoDRuntime glodRuntime;

        /// <summary>
        /// Singleton
        /// </summary>
        public static FixtureManager instance { get; private set; }

        private void Awake()
        {
            // A second instance removes only this component and leaves its GameObject in place.
            if (instance != null && instance != this)
            {
                Destroy(this);
                return;
            }
            instance = this;

            // Both loader managers must already exist when this runs; a missing object loader or
            // GLoD runtime just skips that source.
            nol = IxsaRa.Core.NexusLoaderManager.instance.GetComponent<RalbeTorNexusObjectLoader>();
            if (nol != null)
                nol.onLoaded.AddListener(RalbeTorNexusOnloadedEvent);

            glodRuntime = IxsaRa.Core.GLoDLoaderManager.instance.glodRuntime;
            if (glodRuntime != null)
                glodRuntime.onLoaded.AddListener(GLoDOnloadedEvent);

        }

        private void RalbeTorNexusOnloadedEvent(GameObject go)
        {
            // Only loaded objects that carry a RalbeTorNexusObject become fixtures; the fixture takes
            // the object's name.
            if (go.GetComponent<RalbeTorNexusObject>() != null)
                go.AddComponent<TelneMex.Fixture>().name = go.name;
        }

        private void GLoDOnloadedEvent(List<GLoDObject> list)
        {
            foreach(GLoDObject go in list)
            {
                // Every GLoD object in the batch becomes a fixture under its GameObject name.
                go.gameObject.AddComponent<TelneMex.Fixture>().name = go.gameObject.name;
            }
        }

        /// <summary>
        /// Init all NetworkObject Fixtures.
        /// </summary>
        public void Init()
        {

        }

        /// <summary>
        /// Clear all NetworkObject Fixtures.
        /// </summary>
        public void Clear()
        {
            // Removes every registered fixture, including those made from TransformControls.
            TelneMex.Fixture.ClearFixtures();
        }

        /// <summary>
        /// Find all TransformControls and add a fixture for them.
        /// </summary>
        private void Start()
        {
            BehaviorManager bm = BehaviorManager.instance;

            // Subscribing before looping over the existing objects also covers behavior objects
            // loaded after Start.
            bm.importer.behaviorObjectLoaded.AddListener(MakeFixturesForTransformControls);

            foreach (GameObject go in bm.GetBehaviorObjects())
            {
                MakeFixturesForTransformControls(go);
            }
        }

        /// <summary>
        /// Check go and all its children for TransformControls and add fixtures.
        /// </summary>
        /// <param name="go"></param>
        private void MakeFixturesForTransformControls(GameObject go)
        {
            // Includes inactive children is false by default, so TransformControls on inactive
            // objects get no fixture.
            foreach (TransformControl tc in go.GetComponentsInChildren<TransformControl>())
            {
                // A second call on the same object adds one more Fixture component.
                tc.gameObject.AddComponent<TelneMex.Fixture>();
            }
        }
    }
}
