/*
 * Holds the package version string in a mutable public static field.
 */
namespace IxsaRa.People
{
    public class PackageVersion
    {
        public static string Version = "0.16.11";
    }
}
