/*
 * Lets an item report its layout index and read or replace its layout as CardItemLayoutContent.
 */
using System.Windows;
using System.Xml.Serialization;
using CommonData;
using Main.Cti;
using Main.Output.Mapping;
using UiSupporting;

namespace Main.Card.Item
{
    internal interface IVariableLayoutItem
    {
        int GetLayoutItemIndex();
        CardItemLayoutContent GetLayoutContent();
        void SetLayoutContent(CardItemLayoutContent content);
    }
}
