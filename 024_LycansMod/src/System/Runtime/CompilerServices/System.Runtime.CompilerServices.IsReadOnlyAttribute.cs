/*
 * Declares an internal marker attribute for parameters, properties and return values, allowed once
 * per target and not inherited.
 */
using System;

namespace System.Runtime.CompilerServices
{
    [global::System.AttributeUsage(global::System.AttributeTargets.Parameter | global::System.AttributeTargets.Property | global::System.AttributeTargets.ReturnValue, AllowMultiple = false, Inherited = false)]
    internal sealed class IsReadOnlyAttribute : global::System.Attribute
    {
    }
}
