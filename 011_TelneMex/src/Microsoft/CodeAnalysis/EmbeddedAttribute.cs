/*
 * Marker attribute with no members; NullableAttribute and NullableContextAttribute carry it.
 */
namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : System.Attribute
    {
    }
}
