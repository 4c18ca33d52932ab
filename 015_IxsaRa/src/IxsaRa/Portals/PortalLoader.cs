using System.Collections.Generic;
using UnityEngine;

namespace IxsaRa.Portals
{
    /// <summary>
    /// Makes the portals of a scene under one parent and finds them again by name; a portal made again
    /// under a name already used replaces the old one.
    /// </summary>
    public class PortalLoader
    {
        readonly Transform parent;
        readonly Dictionary<string, PortalObject> portals = new Dictionary<string, PortalObject>();

        public PortalLoader(Transform parent)
        {
            this.parent = parent;
        }

        public PortalObject CreatePortalObject(PortalConfig config)
        {
            if (portals.TryGetValue(config.name, out PortalObject old) && old.root != null)
            {
                Object.Destroy(old.root);
            }
            PortalObject portal = new PortalObject(config, parent);
            portals[config.name] = portal;
            return portal;
        }

        /// <summary>The portal of that name, or null when there is none (or it was cleared).</summary>
        public PortalObject GetPortalObject(string name)
        {
            return portals.TryGetValue(name, out PortalObject portal) && portal.root != null ? portal : null;
        }
    }
}
