// Stand-in for UnityEngine.XR.Management.XRLoader (XR Plug-in Management): the subsystems of a stand-in device the host attaches.
using System.Collections.Generic;

namespace UnityEngine.XR.Management
{
    public partial class XRLoader
    {
        readonly List<object> subsystems = new List<object>();

        /// <summary>Host side: the loader carries this subsystem (e.g. an XRHandSubsystem whose joint poses the host sets).</summary>
        public XRLoader With(object subsystem) { subsystems.Add(subsystem); return this; }
    }
}
