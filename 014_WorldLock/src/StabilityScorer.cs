namespace WorldLock
{
    /// <summary>
    /// Rates how far an anchor can be trusted as a world reference, from 0 (not at all) to 1: the
    /// tracking confidence, lowered the faster the anchor moves. An untracked anchor scores 0.
    /// </summary>
    public class StabilityScorer
    {
        private readonly WorldLockConfig config;

        public StabilityScorer(WorldLockConfig config)
        {
            this.config = config;
        }

        public float Score(SimpleTracking tracking, float confidence, float poseAge, float velocity)
        {
            if (tracking != SimpleTracking.Tracking && tracking != SimpleTracking.Limited)
                return 0f;
            float halfScoreSpeed = config != null && config.velocityHalfScore > 0f ? config.velocityHalfScore : 0.05f;
            float motionFactor = 1f / (1f + System.Math.Max(0f, velocity) / halfScoreSpeed);
            return System.Math.Clamp(confidence, 0f, 1f) * motionFactor;
        }
    }
}
