/*
 * Pairs a remote time with a local time, both settable doubles.
 */
namespace TelneMex
{
    public interface Snapshot
    {
        double remoteTime { get; set; }
        double localTime { get; set; }
    }
}
