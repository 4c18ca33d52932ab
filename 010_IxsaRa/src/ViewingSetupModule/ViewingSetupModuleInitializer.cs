using UnityEngine;
using UnityEngine.Events;
using IxsaRa.Navigation;

namespace IxsaRa.ViewingSetupModule
{

    /// <summary>
    /// Initializes ViewingSetup with settings for VR, AR, simulation, etc. and initializes NavigationPlatform with interaction modalities.
    /// </summary>
    public class ViewingSetupModuleInitializer : MonoBehaviour
    {

        public static ViewingSetupModuleInitializer instance { get; private set; }

        public ViewingSetupManager viewingSetupManager;
        public NavigationInitializer navigationInitializer;

        public UnityEvent viewingAndNavigationSetupInitializedEvent = new UnityEvent();

        /// <summary>
        /// Start runs Init only if this is set and both references are assigned.
        /// </summary>
        public bool intitOnStart;

        //also displayed in ViewingSetup and visualized in the viewingSetupModuleInitializerEditor
        public ViewingSetup.DeviceType deviceType;
        public NavigationSetupType.Type navigationSetupType;

        private void Awake()
        {
            if (instance != null && instance != this)
            {
                // A duplicate removes only this component and keeps its GameObject.
                Destroy(this);
                return;
            }

            instance = this;
        }

        void Start()
        {
            if(intitOnStart && viewingSetupManager != null && navigationInitializer != null)
            {
                Init(deviceType, navigationSetupType);
            }
        }


        void Update()
        {

        }

        public void Init(ViewingSetup.DeviceType deviceType, NavigationSetupType.Type navigationSetupType)
        {
            // Returns when either reference is missing, so neither call below runs without it.
            if (viewingSetupManager == null || navigationInitializer == null)
                return;

            this.deviceType = deviceType;
            this.navigationSetupType = navigationSetupType;

            var viewingSetup = viewingSetupManager.InitViewingSetup(deviceType);

            if(viewingSetup != null)
            {
                // Uses the static instance, not the assigned navigationInitializer field.
                NavigationInitializer.instance.InitNavigationSetup(viewingSetup, navigationSetupType);
            }

            // Raised even when no viewing setup was created.
            viewingAndNavigationSetupInitializedEvent.Invoke();
        }
    }
}
