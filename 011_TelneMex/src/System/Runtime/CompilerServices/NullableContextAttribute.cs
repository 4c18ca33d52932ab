/*
 * Internal Embedded attribute holding a single byte, Flag, for classes, structs, methods,
 * interfaces and delegates. Unlike NullableAttribute it stores one value for a whole type or
 * method, not per member.
 */
#pragma warning disable CS1591
#nullable enable
namespace System.Runtime.CompilerServices
{
    [AttributeUsage(
        AttributeTargets.Class
        | AttributeTargets.Struct
        | AttributeTargets.Method
        | AttributeTargets.Interface
        | AttributeTargets.Delegate, AllowMultiple = false, Inherited = false)]
    [Microsoft.CodeAnalysis.Embedded]
    internal sealed class NullableContextAttribute : Attribute
    {
        public readonly byte Flag;

        public NullableContextAttribute(byte a)
        {
            Flag = a;
        }
    }
}
#pragma warning restore CS1591
#nullable restore
