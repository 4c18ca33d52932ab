// Stand-in for UnityEngine.SystemInfo.deviceType and UnityEngine.DeviceType (Unity engine): the device kind the host sets (desktop by default).
namespace UnityEngine
{
    public enum DeviceType { Unknown = 0, Handheld = 1, Console = 2, Desktop = 3 }

    public static partial class SystemInfo
    {
        public static DeviceType deviceType { get; set; } = DeviceType.Desktop;
    }
}
