/*
 * On enable, deactivates its own GameObject unless the local user's device type is
 * HMD_ASSISTED_MOBILE or WORKSTATION, so CAVE and other types hide it as well.
 */
using UnityEngine;

using IxsaRa.Core;

namespace IxsaRa {
    public class CheckForDesktopSetup : MonoBehaviour {

        private void OnEnable() {
            if (
                UserManager.instance.GetLocalUser().GetDeviceType() != ViewingSetupModule.ViewingSetup.DeviceType.HMD_ASSISTED_MOBILE
                && UserManager.instance.GetLocalUser().GetDeviceType() != ViewingSetupModule.ViewingSetup.DeviceType.WORKSTATION
            ) {
                this.gameObject.SetActive(false);
            }
        }

    }

}
