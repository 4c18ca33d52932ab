/*
 * Bundles one load-balancing config with a list of per-object configs, and both are created when
 * the container is constructed.
 */
using System;
using System.Collections.Generic;

namespace Galdatec.RalbeTorNexus
{
    [Serializable]
    public class RalbeTorNexusConfigContainer
    {
        public RalbeTorNexusLoadBalancingConfig nexusLoadBalancingConfig = new RalbeTorNexusLoadBalancingConfig();
        public List<RalbeTorNexusObjectConfig> nexusObjectConfigs = new List<RalbeTorNexusObjectConfig>();
    }
}
