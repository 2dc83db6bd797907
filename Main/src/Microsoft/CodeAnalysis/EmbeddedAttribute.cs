using System;
using System.Diagnostics.CodeAnalysis;

namespace Microsoft.CodeAnalysis
{
    /// <summary>
    /// A copy of CodeAnalysis' EmbeddedAttribute
    /// 
    /// Indicates that a type has been duplicated locally in the project to avoid version conflicts when Nuget packages are not redirecting properly.
    /// 
    /// Example usage: <code>[Embedded] internal class MyTypeIWantHere () { }</code> 
    /// </summary>
    [ExcludeFromCodeCoverage]
    [AttributeUsage(AttributeTargets.All)]
    internal sealed class EmbeddedAttribute : Attribute
    {
    }
}
