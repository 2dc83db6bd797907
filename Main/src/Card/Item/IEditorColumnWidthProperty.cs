/*
 * An inheritable card property carrying the editor column width setting.
 */
using System.Xml.Serialization;
using DataStructure;

namespace Main.Card.Item
{
    public interface IEditorColumnWidthProperty : IInheritableCardProperty
    {
        EditorColumnWidthData EditorColumnWidthData { get; set; }
    }
}
