/*
 * Internal attribute that keeps nullability flags as a byte array on classes, members, parameters,
 * return values and generic parameters. It is marked Embedded and is neither repeatable nor
 * inherited. Warning CS1591 is silenced around it.
 */
#pragma warning disable CS1591
#nullable enable
namespace System.Runtime.CompilerServices
{
    [AttributeUsage(
        AttributeTargets.Class
        | AttributeTargets.Property
        | AttributeTargets.Field
        | AttributeTargets.Event
        | AttributeTargets.Parameter
        | AttributeTargets.ReturnValue
        | AttributeTargets.GenericParameter, AllowMultiple = false, Inherited = false)]
    [Microsoft.CodeAnalysis.Embedded]
    internal sealed class NullableAttribute : Attribute
    {
        public readonly byte[]? NullableFlags;

        /// <summary>
        /// A single byte is wrapped in a one-element array, so this constructor and the array one
        /// both leave an array in NullableFlags.
        /// </summary>
        public NullableAttribute(byte a)
        {
            NullableFlags = new[] { a };
        }

        public NullableAttribute(byte[] a)
        {
            NullableFlags = a;
        }
    }
}
#pragma warning restore CS1591
#nullable restore
