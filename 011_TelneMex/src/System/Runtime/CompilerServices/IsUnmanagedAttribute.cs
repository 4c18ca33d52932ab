/*
 * Internal marker attribute with no members and no AttributeUsage restrictions.
 */
namespace System.Runtime.CompilerServices
{
    internal sealed class IsUnmanagedAttribute : System.Attribute
    {
    }
}
