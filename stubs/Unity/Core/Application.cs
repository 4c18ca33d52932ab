// Stand-in for UnityEngine.Application (Unity engine): paths under a temp folder set by the host, platform, OpenURL recorded, deep links set or activated by the host.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17, VisionOS = 47 }

    public static partial class Application
    {
        static string root;

        /// <summary>Folder that holds the player's data folders; the host may set it before the first use.</summary>
        public static string DataRoot
        {
            get
            {
                if (root == null)
                {
                    root = Path.Combine(Path.GetTempPath(), "IxsaRa-StandIn-" + Environment.ProcessId);
                    Directory.CreateDirectory(root);
                }
                return root;
            }
            set { root = value; Directory.CreateDirectory(root); }
        }

        static string Sub(string name) { string p = Path.Combine(DataRoot, name); Directory.CreateDirectory(p); return p; }

        public static string persistentDataPath => Sub("persistent");
        public static string temporaryCachePath => Sub("cache");
        public static string dataPath => Sub("data");
        public static string streamingAssetsPath => Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxPlayer;
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static bool isMobilePlatform => platform == RuntimePlatform.Android || platform == RuntimePlatform.IPhonePlayer;
        public static string version { get; set; } = "1.0";
        public static string productName { get; set; } = "IxsaRa";
        public static string companyName { get; set; } = "IxsaRa";
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }

        /// <summary>URLs passed to OpenURL, in order (the stand-in opens no browser).</summary>
        public static readonly List<string> OpenedUrls = new List<string>();
        public static void OpenURL(string url) => OpenedUrls.Add(url);

        public static bool QuitRequested { get; private set; }
        public static void Quit() => QuitRequested = true;
        public static void Quit(int exitCode) => QuitRequested = true;

        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void RaiseLog(string text, LogType type) => logMessageReceived?.Invoke(text, "", type);

        internal static void ResetState()
        {
            OpenedUrls.Clear();
            QuitRequested = false;
        }

        /// <summary>The deep link the app was opened with (set by the host); "" when none.</summary>
        public static string absoluteURL { get; set; } = "";
        public static event Action<string> deepLinkActivated;

        /// <summary>Host side: opens a deep link while the app runs.</summary>
        public static void ActivateDeepLink(string url)
        {
            absoluteURL = url;
            deepLinkActivated?.Invoke(url);
        }
    }
}
