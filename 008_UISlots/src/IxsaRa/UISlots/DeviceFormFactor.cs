using UnityEngine;

namespace IxsaRa.UISlots
{
    public static class DeviceFormFactor
    {
        public enum Kind { Phone, Tablet, DesktopOrTV, Unknown }

        static Kind? _cached;

        /// <summary>
        /// Detected on first access and cached for the process lifetime; later rotation or resizing
        /// is ignored.
        /// </summary>
        public static Kind Current => _cached ??= Detect();

        public static bool IsTablet() => Current == Kind.Tablet;
        public static bool IsPhone()  => Current == Kind.Phone;

        static Kind Detect()
        {
            // Quick desktop/TV bypass (keeps code robust if you ever run on non-mobile)
            if (SystemInfo.deviceType == DeviceType.Desktop || SystemInfo.deviceType == DeviceType.Console)
                return Kind.DesktopOrTV;

            // Prefer DPI-based dp: smallest screen dimension in dp
            float dpi = Screen.dpi; // pixels per inch; 0 if unknown
            if (dpi > 0f)
            {
                // Converts pixels to density-independent units at 160 dpi per dp; 1080 px at 480
                // dpi gives 360 dp, a phone.
                float smallestDp = Mathf.Min(Screen.width, Screen.height) * 160f / dpi;

                Debug.Log("+++ smallestDp: " + smallestDp.ToString());

                // Use 600 dp breakpoint
                return smallestDp >= 600f ? Kind.Tablet : Kind.Phone;
            }

            // Fallback when DPI unknown: compare the shortest side in pixels
            int smallestPx = Mathf.Min(Screen.width, Screen.height);
            Debug.Log("+++ smallestPx: " + smallestPx.ToString());
            // Pixel fallback for unknown DPI uses a 900 px shortest side as the tablet threshold.
            return smallestPx >= 900 ? Kind.Tablet : Kind.Phone; // conservative guess
        }
    }
}
