using System;
using System.Collections;
using System.Threading.Tasks;
using UnityEngine;

namespace Galdatec.RalbeTorNexus
{
    /// <summary>
    /// Licence check of the RalbeTor modules: asks the Galdatec licence server whether the licence
    /// ID and key unlock the module and reports the answer once, on the main thread.
    /// </summary>
    public static class RalbeTorLicenseCheck
    {
        public static IEnumerator CheckLicense(string licenseID, string licenseKey, string moduleKey, string moduleName, Action<bool> callback)
        {
            if (string.IsNullOrEmpty(licenseID) || string.IsNullOrEmpty(licenseKey))
            {
                callback(false);
                yield break;
            }

            Task<bool> answer = Galdatec.Licensing.LicenseServer.Validate(licenseID, licenseKey, moduleKey, moduleName);
            while (!answer.IsCompleted)
                yield return null;

            bool granted = answer.Status == TaskStatus.RanToCompletion && answer.Result;
            if (!granted)
                Debug.LogWarning("RalbeTorLicenseCheck: licence for " + moduleName + " refused");
            callback(granted);
        }
    }
}
