/*
 * Empty internal attribute class usable on any kind of code element.
 */
using System.Diagnostics.CodeAnalysis;

namespace Microsoft.CodeAnalysis
{
    [ExcludeFromCodeCoverage, System.AttributeUsage(System.AttributeTargets.All)]
    internal sealed class EmbeddedAttribute : System.Attribute
    {
    }
}
