/*
 * Maps a ViewingSetup device type to a UICanvasMode and initializes the UISlots singleton with it.
 * A null setup is logged and ignored.
 */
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

            // Mobile is split by DeviceFormFactor's screen-size check, so any mobile device not
            // detected as a phone becomes Tablet. Headsets map to HMD, and any other type falls
            // back to Desktop.
            UICanvasMode mode = viewingSetup.deviceType switch
            {
                ViewingDeviceType.MOBILE => DeviceFormFactor.IsPhone() ? UICanvasMode.Phone : UICanvasMode.Tablet,
                ViewingDeviceType.DESKTOP => UICanvasMode.Desktop,
                ViewingDeviceType.QUEST or ViewingDeviceType.VIVE or ViewingDeviceType.VISIONPRO => UICanvasMode.HMD,
                _ => UICanvasMode.Desktop // fallback
            };
            UISlots.Instance.Initialize(mode);
        }
    }
}
