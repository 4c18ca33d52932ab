/*
 * Holds one shared set of evaluation settings and, in Start, copies it onto each assigned head and
 * controller HMDTrackingSlotMonitor, so those slots use the same timeframe and thresholds.
 * Unassigned monitors are skipped. The values are copied once, so changing these fields after
 * Start does not reach the monitors through this code.
 */
using UnityEngine;

namespace IxsaRa
{
    namespace ViewingSetupModule
    {
        public class HMDTrackingDataMonitor : MonoBehaviour
        {
            public HMDTrackingSlotMonitor headTrackingMonitor;
            public HMDTrackingSlotMonitor rightControllerTrackingMonitor;
            public HMDTrackingSlotMonitor leftControllerTrackingMonitor;

            /// <summary>
            /// Copied into each monitor's movementHistoryTimerange.
            /// </summary>
            public float evaluationTimeframe = 10;
            /// <summary>
            /// Thresholds come in passive and active pairs. By default each passive value is ten
            /// times smaller than its active one: 0.0001 against 0.001 for translation, and 0.001
            /// against 0.01 for rotation.
            /// </summary>
            public float transJitterPassiveStateThreshold = 0.0001f;
            public float transJitterActiveStateThreshold = 0.001f;
            public float rotJitterPassiveStateThreshold = 0.001f;
            public float rotJitterActiveStateThreshold = 0.01f;

            /// <summary>
            /// Difference thresholds are copied as they are: 0.1 for translation and 10 for
            /// rotation by default.
            /// </summary>
            public float transDiffThreshold = 0.1f;
            public float rotDiffThreshold = 10f;

            /// <summary>
            /// The three blocks are identical, so a new setting must be added to each block to
            /// reach every slot.
            /// </summary>
            private void Start()
            {
                // The per-slot null check lets a scene assign only some of the monitors, for
                // example just the head.
                if (headTrackingMonitor != null)
                {
                    headTrackingMonitor.movementHistoryTimerange = evaluationTimeframe;
                    headTrackingMonitor.transJitterPassiveStateThreshold = transJitterPassiveStateThreshold;
                    headTrackingMonitor.transJitterActiveStateThreshold = transJitterActiveStateThreshold;
                    headTrackingMonitor.rotJitterPassiveStateThreshold = rotJitterPassiveStateThreshold;
                    headTrackingMonitor.rotJitterActiveStateThreshold = rotJitterActiveStateThreshold;
                    headTrackingMonitor.transDiffThreshold = transDiffThreshold;
                    headTrackingMonitor.rotDiffThreshold = rotDiffThreshold;
                }

                if (leftControllerTrackingMonitor != null)
                {
                    leftControllerTrackingMonitor.movementHistoryTimerange = evaluationTimeframe;
                    leftControllerTrackingMonitor.transJitterPassiveStateThreshold = transJitterPassiveStateThreshold;
                    leftControllerTrackingMonitor.transJitterActiveStateThreshold = transJitterActiveStateThreshold;
                    leftControllerTrackingMonitor.rotJitterPassiveStateThreshold = rotJitterPassiveStateThreshold;
                    leftControllerTrackingMonitor.rotJitterActiveStateThreshold = rotJitterActiveStateThreshold;
                    leftControllerTrackingMonitor.transDiffThreshold = transDiffThreshold;
                    leftControllerTrackingMonitor.rotDiffThreshold = rotDiffThreshold;
                }


                if (rightControllerTrackingMonitor != null)
                {
                    rightControllerTrackingMonitor.movementHistoryTimerange = evaluationTimeframe;
                    rightControllerTrackingMonitor.transJitterPassiveStateThreshold = transJitterPassiveStateThreshold;
                    rightControllerTrackingMonitor.transJitterActiveStateThreshold = transJitterActiveStateThreshold;
                    rightControllerTrackingMonitor.rotJitterPassiveStateThreshold = rotJitterPassiveStateThreshold;
                    rightControllerTrackingMonitor.rotJitterActiveStateThreshold = rotJitterActiveStateThreshold;
                    rightControllerTrackingMonitor.transDiffThreshold = transDiffThreshold;
                    rightControllerTrackingMonitor.rotDiffThreshold = rotDiffThreshold;
                }
            }
        }
    }
}
