/*
 * Keeps a list of the objects carrying a TaskTargetObj that are inside this object's trigger
 * collider, with no duplicates. Trigger entry adds an object and raises objEntered. Trigger exit
 * removes it, raises objExited and raises areaEmpty once the list is empty. Destroyed objects stay
 * in the list until CleanupList prunes them, and the count and list getters prune first.
 */
using UnityEngine;
using UnityEngine.Events;
using System.Collections.Generic;


namespace vBELTARIA
{
	public class EditorArea : MonoBehaviour
    {
        /** 
         * Unity Event Objekt(e), die beim Betreten und Verlassen des Bereichs ausgelöst werden.
         */
        public UnityEvent<GameObject> objEntered = new UnityEvent<GameObject>();
        public UnityEvent<GameObject> objExited = new UnityEvent<GameObject>();
        /// <summary>
        /// Raised only from OnTriggerExit, so it does not fire when the last object inside is
        /// destroyed rather than leaving.
        /// </summary>
        public UnityEvent areaEmpty = new UnityEvent();

        // Start is called before the first frame update
        void Start()
        {

        }

        // Update is called once per frame
        void Update()
        {
        }

        public int GetObjCount()
        {
            CleanupList();
            return objsInArea.Count;
        }

        public List<GameObject> GetObjsInArea()
        {
            CleanupList();
            // Returns the live list rather than a copy, so a caller that changes it changes this
            // area's state.
            return objsInArea;
        }   

        public void CleanupList()
        {
            // Walks backwards so RemoveAt does not shift entries that have not been checked yet.
            // Unity's == null is also true for destroyed objects.
            for (int i = objsInArea.Count - 1; i >= 0; i--)
            {
                if (objsInArea[i] == null)
                {
                    objsInArea.RemoveAt(i);
                }
            }
        }

        void OnTriggerEnter(Collider other)
        {
            if(other.gameObject.GetComponent<TaskTargetObj>() == null)
            {
                return;
            }
            // A second enter for an object already listed is ignored, so objEntered fires once per
            // stay.
            if (objsInArea.Contains(other.gameObject))
            {
                return;
            }

            objsInArea.Add(other.gameObject);
            objEntered.Invoke(other.gameObject);
        }
        void OnTriggerExit(Collider other)
        {
            if (other.gameObject.GetComponent<TaskTargetObj>() == null)
            {
                return;
            }
            if (objsInArea.Contains(other.gameObject))
            {
                objsInArea.Remove(other.gameObject);
            }

            // Fires for any TaskTargetObj that leaves, even if it was never listed.
            objExited.Invoke(other.gameObject);
            // Pruning before the count check stops destroyed entries from keeping the area
            // non-empty.
            CleanupList();
            if (objsInArea.Count == 0)
            {
                areaEmpty.Invoke();
            }
        }

        private List<GameObject> objsInArea = new List<GameObject>();
    }
}
