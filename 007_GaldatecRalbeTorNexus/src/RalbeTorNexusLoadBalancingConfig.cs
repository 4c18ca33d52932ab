/*
 * Serializable record of load-balancing settings with defaults. Fields without an initializer
 * (cache size and both triangle budgets) start at zero. nonLinearErrorBase starts at 1, with an
 * increase factor of 1.005 and a decrease factor of 0.995.
 */
using System;

namespace Galdatec.RalbeTorNexus
{
    [Serializable]
    public class RalbeTorNexusLoadBalancingConfig
    {
        public int debugVerbose = 0;
        public int maxRequests = 1;
        public int visibilityRadiusVersion = 4;
        public ulong maxCacheSizeByte;
        public uint traversalInfluencedTriangleBudget;
        public uint errorInfluencedTriangleBudget;
        public float rootErrorScale = 1000f;
        public float nonLinearErrorBase = 1.0f;
        public float nonLinearErrorBaseInc = 1.005f;
        public float nonLinearErrorBaseDec = 0.995f;
        public float decThresholdMultiplier = 0.75f;
        public float nonLinearErrorBaseMax = 1000f;
    }
}
