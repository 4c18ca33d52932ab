using System;
using UnityEngine;

namespace TelneMex {
    /// <summary>
    /// The shared room clock on this client. The first Time message sets renderTimeline to the
    /// server's time; afterwards it runs with the frame clock, a little faster or slower while it
    /// drifts from the server's samples, and jumps only when it is more than snapThreshold off.
    /// </summary>
    public class TimeInterpolation {
        public double renderTimeline;
        public double timescale = 1.0;
        /// <summary>
        /// Largest change of speed used to catch up, e.g. 0.05 runs at 95 % .. 105 %.
        /// </summary>
        public static double maxCatchup = 0.05;
        public static double snapThreshold = 1.0;

        bool haveTime = false;
        double lastRemoteTime;
        ExponentialMovingAverage drift = new ExponentialMovingAverage(10);

        public void InitTimeInterpolation() {
            renderTimeline = 0;
            timescale = 1.0;
            haveTime = false;
            drift.Reset();
        }

        public void AddTimeSnapshot(double remoteTime, double localTime) {
            // Samples that arrive out of order are older news than what we have.
            if (haveTime && remoteTime <= lastRemoteTime) {
                return;
            }
            lastRemoteTime = remoteTime;
            double offset = remoteTime - renderTimeline;
            if (!haveTime || Math.Abs(offset) > snapThreshold) {
                renderTimeline = remoteTime;
                haveTime = true;
                drift.Reset();
                timescale = 1.0;
                return;
            }
            drift.Add(offset);
            timescale = 1.0 + Math.Clamp(drift.Value, -maxCatchup, maxCatchup);
        }

        public void UpdateTimeInterpolation() {
            if (haveTime) {
                renderTimeline += Time.unscaledDeltaTime * timescale;
            }
        }
    }
}
