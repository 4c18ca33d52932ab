// Stand-in for UnityEngine.XR.Management.XRLoader (XR Plug-in Management): the subsystems of a stand-in device the host attaches (none without a device).
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.XR.Management
{
    public partial class XRLoader
    {
        readonly List<object> subsystems = new List<object>();

        /// <summary>Host side: the loader carries this subsystem (e.g. an XRHandSubsystem whose joint poses the host sets).</summary>
        public XRLoader With(object subsystem) { subsystems.Add(subsystem); return this; }

        /// <summary>The subsystem of type T the host's stand-in device carries (none without a device).</summary>
        public T GetLoadedSubsystem<T>() where T : class => subsystems.OfType<T>().FirstOrDefault();
    }
}
