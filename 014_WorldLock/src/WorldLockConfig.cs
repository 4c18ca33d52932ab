using UnityEngine;

namespace WorldLock
{
    /// <summary>
    /// WorldLock settings: whether anchors are persisted on the device, and the score thresholds of
    /// the fusion quality tiers (acceptable &lt;= good &lt;= perfect).
    /// </summary>
    [CreateAssetMenu(fileName = "WorldLockConfig", menuName = "WorldLock/Config")]
    public class WorldLockConfig : ScriptableObject
    {
        public bool enableMetaPersistence = true;

        [Range(0f, 1f)] public float acceptableQualityThreshold = 0.3f;
        [Range(0f, 1f)] public float goodQualityThreshold = 0.6f;
        [Range(0f, 1f)] public float perfectQualityThreshold = 0.9f;

        /// <summary>Speed (m/s) at which an anchor's score is halved; anchors should stand still.</summary>
        public float velocityHalfScore = 0.05f;
    }
}
