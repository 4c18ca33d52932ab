/*
 * Keeps one manager per scene, which builds the viewing rig for a device type from a prefab in
 * Resources, tags the rig with that type and announces it through viewingSetupInitializedEvent.
 * The last rig built is kept so that GetViewingSetup and DestroyViewingSetup act on it.
 */
using UnityEngine;
using IxsaRa.Navigation;
using UnityEngine.Events;

namespace IxsaRa.ViewingSetupModule
{

    public class ViewingSetupManager : MonoBehaviour
    {
        /// <summary>
        /// Set by the first Awake; later instances remove their own component and leave this value
        /// unchanged.
        /// </summary>
        public static ViewingSetupManager instance { get; private set; }

        /// <summary>
        /// Fired only when the instantiated prefab carries a ViewingSetup component, which is
        /// passed as the argument.
        /// </summary>
        public UnityEvent<ViewingSetup> viewingSetupInitializedEvent = new UnityEvent<ViewingSetup>();
     
        private ViewingSetup localViewingSetup;

        private void Awake()
        {
            if (instance != null && instance != this)
            {
                // Destroy(this) removes only this component and leaves the duplicate's GameObject
                // in place.
                Destroy(this);
                return;
            }

            instance = this;

        }

        // Start is called before the first frame update
        void Start()
        {
        }

        /// <summary>
        /// Initializes the viewing setup for the given device type by instantiating the matching prefab.
        /// </summary>
        /// <param name="deviceType">The device type for the viewing setup.</param>
        /// <returns>Returns a ViewingSetup instance after initializing it with the appropriate prefab based on the device type.</returns>
        public ViewingSetup InitViewingSetup(ViewingSetup.DeviceType deviceType)
        {
            GameObject go = null;

            Debug.Log("InitViewingSetup for device: "+ deviceType);

            if (deviceType == ViewingSetup.DeviceType.DESKTOP)
            {
                go = Instantiate(Resources.Load("ViewingSetup/ViewingSetupDesktop", typeof(GameObject))) as GameObject;
            }
            else if (deviceType == ViewingSetup.DeviceType.MOBILE)
            {
                go = Instantiate(Resources.Load("ViewingSetup/ViewingSetupMobile", typeof(GameObject))) as GameObject;
            }
            else if (deviceType == ViewingSetup.DeviceType.QUEST)
            {
                go = Instantiate(Resources.Load("ViewingSetup/ViewingSetupHMD", typeof(GameObject))) as GameObject;
                // The Quest rig also gets the OVRSetup prefab, instantiated as a child of the HMD
                // rig.
                Object.Instantiate(Resources.Load("ViewingSetup/OVRSetup", typeof(GameObject)), go.transform);
            }
            else if (deviceType == ViewingSetup.DeviceType.VIVE)
            {
                go = Instantiate(Resources.Load("ViewingSetupHMD", typeof(GameObject))) as GameObject;
            }
            else if (deviceType == ViewingSetup.DeviceType.WEBGL)
            {
                // WEBGL reuses the desktop prefab, and VISIONPRO reuses the HMD prefab.
                go = Instantiate(Resources.Load("ViewingSetup/ViewingSetupDesktop", typeof(GameObject))) as GameObject;
            }
            else if (deviceType == ViewingSetup.DeviceType.VISIONPRO)
            {
                go = Instantiate(Resources.Load("ViewingSetup/ViewingSetupHMD", typeof(GameObject))) as GameObject;
            }
            else if (deviceType == ViewingSetup.DeviceType.STEREO_PROJECTION)
            {
                go = Instantiate(Resources.Load("ViewingSetup/ViewingSetupStereoProjection", typeof(GameObject))) as GameObject;
            }

            // Each call replaces the kept reference; an earlier rig is not destroyed here.
            localViewingSetup = go.GetComponent<ViewingSetup>();
            if (localViewingSetup != null)
            {
                // The device type is written onto the component before listeners are notified, so
                // they see the requested type rather than the prefab's serialized value.
                localViewingSetup.deviceType = deviceType;

                viewingSetupInitializedEvent.Invoke(localViewingSetup);
            }

            return localViewingSetup;
        }

        public ViewingSetup GetViewingSetup()
        {
            return localViewingSetup;
        }

        public void DestroyViewingSetup()
        {
            if (localViewingSetup != null)
            {
                // DestroyImmediate removes the rig at once; the field keeps its reference, which
                // Unity's overloaded null check then reports as null.
                DestroyImmediate(localViewingSetup.gameObject);
            }
        }
    }
}
