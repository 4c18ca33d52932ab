using System.Collections.Generic;

namespace TelneMex {
    /// <summary>
    /// Buffer helpers for snapshots keyed by remote time.
    /// </summary>
    public static class SnapshotInterpolation {
        /// <summary>
        /// Adds the snapshot unless the buffer is full or already holds one for the same time.
        /// </summary>
        public static bool InsertIfNotExists<T>(SortedList<double, T> buffer, int bufferLimit, T snapshot) where T : Snapshot {
            if (buffer.Count >= bufferLimit) {
                return false;
            }
            if (buffer.ContainsKey(snapshot.remoteTime)) {
                return false;
            }
            buffer.Add(snapshot.remoteTime, snapshot);
            return true;
        }

        /// <summary>
        /// Finds the two snapshots around time and how far (0..1) time lies between them. Before the
        /// first or after the last snapshot both are that snapshot. Snapshots older than "from" are
        /// no longer needed and are removed.
        /// </summary>
        public static void StepInterpolation<T>(SortedList<double, T> buffer, double time, out T from, out T to, out double t) where T : Snapshot {
            IList<double> keys = buffer.Keys;
            if (time <= keys[0]) {
                from = to = buffer.Values[0];
                t = 0;
                return;
            }
            int last = buffer.Count - 1;
            if (time >= keys[last]) {
                from = to = buffer.Values[last];
                t = 0;
                while (buffer.Count > 1) {
                    buffer.RemoveAt(0);
                }
                return;
            }
            int i = 0;
            while (keys[i + 1] <= time) {
                i++;
            }
            from = buffer.Values[i];
            to = buffer.Values[i + 1];
            t = (time - keys[i]) / (keys[i + 1] - keys[i]);
            for (int k = 0; k < i; k++) {
                buffer.RemoveAt(0);
            }
        }
    }
}
