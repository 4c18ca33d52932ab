/*
 * On enable, deactivates its own GameObject unless the local user's device type is HMD_STANDALONE,
 * HMD_TETHERED or AUTOMOTIVEDISPLAY. Unity calls OnEnable on every activation, so the check runs
 * again each time.
 */
using UnityEngine;
using IxsaRa.Core;

namespace IxsaRa {
    public class CheckForHMDSetup : MonoBehaviour {

        private void OnEnable() {
            if (
                UserManager.instance.GetLocalUser().GetDeviceType() != ViewingSetupModule.ViewingSetup.DeviceType.HMD_STANDALONE
                && UserManager.instance.GetLocalUser().GetDeviceType() != ViewingSetupModule.ViewingSetup.DeviceType.HMD_TETHERED
                && UserManager.instance.GetLocalUser().GetDeviceType() != ViewingSetupModule.ViewingSetup.DeviceType.AUTOMOTIVEDISPLAY
            ) {
                this.gameObject.SetActive(false);
            }
        }

    }

}
