/*
 * Declares an empty attribute, allowed once and not inherited, for classes, structs, enums,
 * interfaces and delegates.
 */
using System;

namespace Microsoft.CodeAnalysis
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Interface | AttributeTargets.Delegate, AllowMultiple = false, Inherited = false)]
    internal sealed class EmbeddedAttribute : Attribute
    {
    }
}
