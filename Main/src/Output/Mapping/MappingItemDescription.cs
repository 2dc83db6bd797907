/*
 * Declares an empty mapping item description class.
 */
namespace Main.Output.Mapping
{
    public class MappingItemDescription
    {
    }
}
