// Stand-in for OVRManager passthrough flag (Meta OVR SDK): held value; no headset or camera feed.
public partial class OVRManager
{
    public bool isInsightPassthroughEnabled;
}
