using UnityEngine;
using UnityEngine.Events;
using IxsaRa.Database;

namespace IxsaRa.Core
{
    /// <summary>
    /// Singleton that asks the backend for the newest release of this app once the user is signed
    /// in, and announces it when its version differs from the running one.
    /// </summary>
    public class VersionManager : MonoBehaviour
    {
        public static VersionManager instance { get; private set; }

        public Database.Database database;
        public string appName = "IxsaRa";
        public string platform = "windows";

        public UnityEvent<AppRelease> newVersionAvailableEvent = new UnityEvent<AppRelease>();

        private void Awake()
        {
            if (instance != null && instance != this)
            {
                Destroy(this);
                return;
            }
            instance = this;
        }

        private void Start()
        {
            if (database != null)
            {
                database.AddAuthorizedListener(CheckForNewVersion);
            }
        }

        public void CheckForNewVersion()
        {
            database.GetAppRelease(appName, platform, (AppRelease release, string error) =>
            {
                if (error != null || release == null || string.IsNullOrWhiteSpace(release.version))
                {
                    return;
                }
                if (release.version != ApplicationManager.APP_VERSION)
                {
                    newVersionAvailableEvent.Invoke(release);
                }
            });
        }
    }
}
