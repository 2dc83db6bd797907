/*
 * Defines a card item as a WPF name label, element and editor placed in a CardItemGroup, with
 * layout property, content, height and dump hooks; ICardElement adds the shared CardItemManager
 * link, a typed property lookup and control refresh.
 */
using System.Windows;
using System.Windows.Controls;
using CommonData;
using UiSupporting;

namespace Main.Card.Item
{
    internal interface ICardItem : ICardElement
    {
        CardItemType ItemType { get; }
        CardItemGroup Group { get; set; }
        string ItemName { get; }

        TextBlock Name { get; }
        FrameworkElement Element { get; }
        Control EditorElement { get; }

        ILayoutProperty LayoutProperty { get; }

        CardItemContent GetContent();

        bool IsHeightExpandable();

        void Rearranged();

        void SetMinHeight(int locatedRowSpan);
        void SetHeight(double heightWithMargin);

        string GetDumpInfo();
    }

    internal interface ICardElement
    {
        CardItemManager CardItemManager { get; }

        T GetProperty<T>() where T : class;

        void UpdateControl();
    }
}
