/*
 * Inspector helper that moves the child named "CoordSys" under refObject, keeping the child's
 * local position, rotation and scale.
 */
using UnityEngine;
using IxsaRa.Utility;

namespace IxsaRa.Core
{
    public class DockingSettingsDefinitionHelper : MonoBehaviour
    {
        public GameObject refObject;
        /// <summary>
        /// Works as an inspector button: ticking it makes OnValidate apply refObject and untick it
        /// again.
        /// </summary>
        public bool applyRefObjectButton;
        [Header("Runtime Reference")]
        public GameObject coordSysGO;

        void Awake()
        {
            coordSysGO = IxsaRa.Utility.Utility.FindRecursive(gameObject, "CoordSys");
        }

        void OnValidate()
        {
            if (applyRefObjectButton)
            {
                ApplyRefObject();
                applyRefObjectButton = false;
            }
        }

        public void ApplyRefObject()
        {
            Debug.Log("ApplyDockingObject: " + refObject);
            
            if (refObject == null)
                return;

            // Awake does not run in edit mode, where OnValidate calls this, so the child is looked
            // up here when it is still missing.
            if (coordSysGO == null)
                coordSysGO = IxsaRa.Utility.Utility.FindRecursive(gameObject, "CoordSys");

            // worldPositionStays is false, so the child keeps its local values and takes on its
            // new position relative to refObject.
            coordSysGO.transform.SetParent(refObject.transform, false);
        }
    }
}
