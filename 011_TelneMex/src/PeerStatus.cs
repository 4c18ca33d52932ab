/*
 * Ice states run from 0 to 5, IceClosed is pinned to 7 so no member takes 6, and the later members
 * continue from 8 to 12.
 */
namespace TelneMex
{
    public enum PeerStatus
    {
        IceNew,
        IceChecking,
        IceConnected,
        IceCompleted,
        IceFailed,
        IceDisconnected,
        IceClosed = 7,
        Unknown,
        NotStable,
        TimedOut,
        InvalidMessage,
        Self
    }
}
