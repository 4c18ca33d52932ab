using System;
using System.Threading.Tasks;
using UnityEngine;

namespace IxsaRa.CameraRaycast
{
    /// <summary>
    /// Licence check of the camera raycast module: the registered licence (ID and key, or a local
    /// licence string) is sent to the Galdatec licence server; queries run only once it is granted.
    /// </summary>
    public class CameraRaycastLoader : MonoBehaviour
    {
        private const string moduleKey = "CameraRaycast";
        private const string moduleName = "RalbeTorCameraRaycast";

        private string licenseId;
        private string licenseKey;
        private bool licensed;
        private Task<bool> validation;

        public void RegisterLicense(string licenseId, string licenseKey)
        {
            this.licenseId = licenseId;
            this.licenseKey = licenseKey;
            licensed = false;
        }

        public void RegisterLocalLicense(string license)
        {
            licenseId = "local";
            licenseKey = license;
            licensed = false;
        }

        /// <summary>
        /// Asks the licence server; the answer arrives asynchronously and is kept for IsLicensed.
        /// Without an ID and key nothing is asked and the module stays unlicensed.
        /// </summary>
        public void Initialize()
        {
            licensed = false;
            if (string.IsNullOrEmpty(licenseId) || string.IsNullOrEmpty(licenseKey))
            {
                Debug.LogWarning("CameraRaycastLoader: no licence registered");
                return;
            }
            validation = Galdatec.Licensing.LicenseServer.Validate(licenseId, licenseKey, moduleKey, moduleName);
            validation.ContinueWith(t =>
            {
                licensed = t.Status == TaskStatus.RanToCompletion && t.Result;
                if (!licensed)
                    Debug.LogWarning("CameraRaycastLoader: licence for " + moduleName + " refused");
            });
        }

        public bool IsLicensed()
        {
            return licensed;
        }
    }
}
