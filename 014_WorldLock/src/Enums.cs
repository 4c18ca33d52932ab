namespace WorldLock
{
    public enum SimpleTracking { Unknown, Limited, Tracking, None = Unknown }
    public enum InitializationStatus 
    { 
        NotStarted,
        Initializing,
        Success,
        /// <summary>
        /// Some anchors restored, but not all of them.
        /// </summary>
        PartialRestore,      // Some anchors restored, but not all
        NoAnchorsAvailable
    }
}
