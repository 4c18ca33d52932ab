// Stand-in for the Galdatec licence server (vendor online service): refuses every licence.
using System.Threading.Tasks;

namespace Galdatec.Licensing
{
    public static class LicenseServer
    {
        public static Task<bool> Validate(string licenseID, string licenseKey, string moduleKey, string moduleName)
        {
            return Task.FromResult(false);
        }
    }
}
