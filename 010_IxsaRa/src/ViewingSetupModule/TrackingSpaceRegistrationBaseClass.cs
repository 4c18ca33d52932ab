/*
 * Aligns the tracking space and the navigation platform to a registered pose and shows a marker on
 * the platform. TrackingSpaceReset writes the given offset into trackingSpaceOffsetGO, moves the
 * platform, creates the marker on first use and sets the viewing setup's registered flag. SetColor
 * keeps the marker's tint, and a color event or subclasses can change it.
 */
using UnityEngine;

namespace IxsaRa.ViewingSetupModule
{
    public class TrackingSpaceRegistrationBaseClass : MonoBehaviour
    {
        Color color = new Color(0, 1, 0, 0.5f); // default color green, can be changed via SetColor


        public GameObject trackingSpaceOffsetGO;
        public ViewingSetup viewingSetup;

        /// <summary>
        /// Created lazily by the first TrackingSpaceReset and reused afterwards.
        /// </summary>
        NetworkGeometryPrefab platformRegistrationAnchorNGP = null;


        void Start()
        {
        }

        void Update()
        {
        }

        /// <summary>
        /// Returns with no change when trackingSpaceOffsetGO is missing. Otherwise only position
        /// and rotation are taken from each matrix, so any scale in them is ignored. absTargetMat
        /// is written to the platform's local pose.
        /// </summary>
        public void TrackingSpaceReset( Matrix4x4 trackingOffsetMat,  Matrix4x4 absTargetMat)
        {
            if (trackingSpaceOffsetGO == null)
            {
                return;
            }
            trackingSpaceOffsetGO.transform.localPosition = trackingOffsetMat.GetPosition();
            trackingSpaceOffsetGO.transform.localRotation = trackingOffsetMat.rotation;

            // move platform in tracking space
            GameObject navigationPlatform = viewingSetup.GetNavigationPlatformGO();
            navigationPlatform.transform.localPosition = absTargetMat.GetPosition();
            navigationPlatform.transform.localRotation = absTargetMat.rotation;

            if (platformRegistrationAnchorNGP == null)
            {
                var colliderGO = Instantiate(Resources.Load("Prefabs/NetworkGeometryPrefab", typeof(GameObject))) as GameObject;
                colliderGO.name += "_PlatformAnchorVis";
                // Parented with worldPositionStays false so that the local pose set below is
                // relative to the platform.
                colliderGO.transform.SetParent(navigationPlatform.transform, false);
                platformRegistrationAnchorNGP = colliderGO.GetComponent<NetworkGeometryPrefab>();
                platformRegistrationAnchorNGP.SetPrefabPath(@"ViewingSetup/SpatialAnchor/DockingSlotVis");
                platformRegistrationAnchorNGP.SetLayerMask("Ignore Raycast");
                platformRegistrationAnchorNGP.SetEnableFlag(true);
                platformRegistrationAnchorNGP.SetColor(color);
                platformRegistrationAnchorNGP.transform.localPosition = Vector3.zero;
                platformRegistrationAnchorNGP.transform.localRotation = Quaternion.Euler(0, 180, 0);
                platformRegistrationAnchorNGP.transform.localScale = new Vector3(0.15f, 0.15f, 0.15f);
            }

            viewingSetup.SetRegisteredInTrackingSpaceFlag(true);
        }
        public void RegisterUserColorHasChangedEvent(UnityEngine.Events.UnityEvent<Color> userColorHasChangedEvent)
        {
            userColorHasChangedEvent.AddListener(SetColor); 
        }
        /// <summary>
        /// The color is stored even before the marker exists, so a later TrackingSpaceReset tints
        /// the marker with it. Alpha is always forced to 0.5: opaque red becomes (1, 0, 0, 0.5).
        /// </summary>
        public void SetColor(Color color)
        {
            this.color = color;
            this.color.a = 0.5f;
            if (platformRegistrationAnchorNGP != null)
            {
                platformRegistrationAnchorNGP.SetColor(this.color);
            }
            
        }
    }
}
