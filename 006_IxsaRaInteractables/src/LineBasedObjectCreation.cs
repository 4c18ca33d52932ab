/*
 * Fills the segment between start and end with prefab instances spaced distance apart and centered
 * along it. The whole set is rebuilt whenever the required count changes. Update re-runs the
 * evaluation only when the segment length or distance moves by more than 0.001 from the last
 * evaluated values. Subscribers get objectCreated for each new instance and
 * objectAboutToBeDestroyed before each one is removed.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using VALTEZA.Core.Utility;

namespace IxsaRa.Interactables
{
    public class LineBasedObjectCreation : MonoBehaviour
    {
        public GameObject prefab;

        public Transform parent;
        public Transform start;
        public Transform end;

        public float distance = 1f;
        public float margin = 0.05f;

        public List<GameObject> instances = new List<GameObject>();

        public UnityEvent<GameObject> objectCreated = new UnityEvent<GameObject>();
        public UnityEvent<GameObject> objectAboutToBeDestroyed = new UnityEvent<GameObject>();

        private float lastDistance;
        private float lastLength;

        private void Start()
        {
            EvaluateCreation();
        }

        private void Update()
        {
            if (!UtilityFunctions.Equals(Vector3.Distance(start.position, end.position), lastLength, 0.001f) ||
                !UtilityFunctions.Equals(lastDistance, distance, 0.001f))
            {
                EvaluateCreation();
            }
        }

        public void EvaluateCreation()
        {
            Vector3 dif = end.position - start.position;
            float length = dif.magnitude;
            // Example: length 3.1, margin 0.05 and distance 1 give (3.1 - 0.1) / 1 = 3.0, so the
            // count is 3. A length of 3.2 gives 3.1, which rounds up to 4.
            int correctAmount = Mathf.CeilToInt((length - 2 * margin) / distance);

            // Only a change in count triggers a rebuild; when the length changes but the count
            // stays the same, the existing instances are left where they are.
            if (correctAmount != instances.Count)
            {
                ClearInstances();
                if (correctAmount == 1)
                {
                    // A single instance goes at the parent's position rather than on the line.
                    CreateInstance(parent.position);
                    return;
                }

                // The length not used by the gaps is split equally between both ends. Example:
                // with length 3.1, 3 objects and distance 1, 1.1 is left over, so objects sit at
                // 0.55, 1.55 and 2.55 from start, leaving 0.55 at the end.
                float correctTotalDistance = length - distance * (correctAmount - 1);
                Vector3 currentPosition = start.position + 0.5f * correctTotalDistance * dif.normalized;

                // Place objects based on start and end pos
                for (int i = 0; i < correctAmount; i++)
                {
                    CreateInstance(currentPosition);
                    currentPosition += dif.normalized * distance;
                }
            }

            // Recorded even when nothing was rebuilt, so Update stops re-evaluating until the
            // length or distance moves again.
            lastDistance = distance;
            lastLength = length;
        }

        private void CreateInstance(Vector3 position)
        {
            GameObject instance = Instantiate(prefab, position, Quaternion.identity, parent);
            instances.Add(instance);
            objectCreated.Invoke(instance);
        }

        private void ClearInstances()
        {
            while (instances.Count > 0)
            {
                GameObject go = instances[0];
                instances.RemoveAt(0);

                // Invoked before Destroy so listeners receive the object while it still exists;
                // Unity defers the actual destruction to the end of the frame.
                objectAboutToBeDestroyed.Invoke(go);

                GameObject.Destroy(go);
            }
        }
    }
}
