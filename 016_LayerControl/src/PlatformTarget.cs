namespace LayerControl
{
    /// <summary>
    /// Specifies the target platform for camera fade/curtain effects.
    /// </summary>
    public enum PlatformTarget
    {
        /// <summary>
        /// Auto-detect platform and use appropriate controller
        /// </summary>
        AutoDetect,
        
        /// <summary>
        /// Force use of Meta OVR HMD controller (CurtainControllerHMD)
        /// </summary>
        MetaOVR,
        
        /// <summary>
        /// Force use of OpenXR HMD controller (CurtainControllerHMD)
        /// </summary>
        OpenXR,
        
        /// <summary>
        /// Force use of Vision Pro HMD controller (CurtainControllerHMD)
        /// </summary>
        VisionPro,
        
        /// <summary>
        /// Force use of standard camera controller (CurtainControllerFallback)
        /// </summary>
        Fallback
    }
}
