// gameObject timing utilities
using System.Runtime.CompilerServices;

namespace TelneMex {
/// <summary>Useful Utility to check intervals accurately over time.</summary>
public static class AccurateInterval {
      /// <summary>Returns true if time has passed interval since last time. Updates lastTime automatically</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool Elapsed(double time, double interval, ref double lastTime) {
        // reset if we go back in time
        // this is necessary for e.g. always executed timelines that
        // are rewound.
        // (if this was for a server only setting, we could send a Reset()
        //  message. but it can also happen for a client's custom timeline,
        //  so let's do it seamlessly here.)
        if (time < lastTime) {
            // Going back in time counts as elapsed and starts again from that time.
            lastTime = time;
            return true;
        }

        // not enough time passed yet?
        if (time < lastTime + interval) {
            return false;
        }

        // Calculate how many intervals have passed since the last check
        // Eg if _lastTime = 1.0f, Time.time = 2.1f, tickRate = 20/sec (0.05f)
        // then multiple = 42.  If Time.time == 2.2f then multiple = 44
        long multiple = (long) (time / interval);

        // set last timestamp as exact multiple of interval
        // this will be used for the next check, so the exact intervals are kept
        // if this was called at-interval, nothing will change.
        // if this was called too-late (lag etc), then this will skip the lost time
        lastTime = multiple * interval;
        return true;
    }
}
}
