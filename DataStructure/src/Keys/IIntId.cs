/*
 * Identifier contract exposing a single read-only int value as its key.
 */
namespace DataStructure.Keys
{
    public interface IIntId
    {
        //******************************
        // キープロパティ
        //******************************
        int Value { get; }
    }
}
