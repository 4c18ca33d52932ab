using UnityEngine;
using ViewingDeviceType = IxsaRa.ViewingSetupModule.ViewingSetup.DeviceType;

namespace IxsaRa.UISlots
{
    public class InstantiateUISlotsFromViewing : MonoBehaviour
    {
        public void OnViewingSetupInitialized(IxsaRa.ViewingSetupModule.ViewingSetup viewingSetup)
        {
            if (viewingSetup == null)
            {
                Debug.LogWarning("[InstantiateUISlotsWhenViewingSetupInitialized] ViewingSetup is null, cannot initialize UISlots");
                return;
            }
        
            Debug.Log("InstantiateUISlotsWhenViewingSetupInitialized.OnViewingSetupInitialized - " + viewingSetup.deviceType);

            // Mobile splits into phone or tablet by screen size; unlisted device types fall back
            // to desktop layout.
            UI.UICanvasMode mode = viewingSetup.deviceType switch
            {
                ViewingDeviceType.Mobile => DeviceFormFactor.IsPhone() ? UI.UICanvasMode.Phone : UI.UICanvasMode.Tablet,
                ViewingDeviceType.Desktop => UI.UICanvasMode.Desktop,
                ViewingDeviceType.HMD => UI.UICanvasMode.HMD,
                _ => UI.UICanvasMode.Desktop // fallback
            };
            UISlots.Instance.Initialize(mode);
        }
    }
}
