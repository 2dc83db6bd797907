/*
 * Declares three property-part contracts for the item layout editor, each pairing an UpdateControl
 * method with an update method taking the same target: a CardViewNode, an EditorParam, or a view
 * node with a grid column definition.
 */
using System.Collections.Generic;
using System.Windows.Media;
using Main.Card.Item;
using Main.Card.ItemLayout;
using Main.Card.ItemLayout.Modes;
using Main.Card.ItemLayout.Properties;
using UiSupporting;

namespace Main.Card.ItemLayout.Properties
{
    /// <summary>
    /// アイテムに共通のプロパティのパートです。
    /// </summary>
    internal interface IViewNodePropertyPart : IPropertyPartBase
    {
        void UpdateControl(CardViewNode viewNode);
        void UpdateViewNodeProperty(CardViewNode viewNode);
    }

    internal interface IEditorPropertyPart : IPropertyPartBase
    {
        void UpdateControl(EditorParam param);
        void UpdateEditorProperty(EditorParam param);
    }

    internal interface IGridColumnPropertyPart : IPropertyPartBase
    {
        /// <summary>
        /// The column definition type is written in full to pin it to Main.Card.Item.
        /// </summary>
        void UpdateControl(CardViewNode viewNode, Main.Card.Item.GridColumnDefinition definition);
        void UpdateColumnProperty(CardViewNode viewNode, Main.Card.Item.GridColumnDefinition definition);
    }


}
