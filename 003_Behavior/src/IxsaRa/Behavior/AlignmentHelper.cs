using UnityEngine;

namespace IxsaRa.Behavior
{
    /// <summary>
    /// Editor helper: its context-menu items can be run from the inspector without entering play
    /// mode.
    /// </summary>
    [ExecuteInEditMode]
    public class AlignmentHelper : MonoBehaviour
    {
        public GameObject target;

        // Start is called before the first frame update
        void Start()
        {
        
        }

        // Update is called once per frame
        void Update()
        {
        
        }

        [ContextMenu("Align")]
        void Align()
        {
            // Throws if target is unassigned. Passing the object's own up keeps its roll close to
            // the current one.
            transform.LookAt(target.transform, transform.up);
        }

        [ContextMenu("LocalDistance")]
        void LocalDistance()
        {
            Debug.Log(transform.name + " distance " + transform.localPosition.magnitude);
        }

    }
}
