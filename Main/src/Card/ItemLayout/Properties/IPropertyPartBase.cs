/*
 * Declares the members a property part shares: its owning pane, a background brush, and adding its
 * label text blocks to a caller's list.
 */
using System.Collections.Generic;
using System.Windows.Media;

namespace Main.Card.ItemLayout.Properties
{
    internal interface IPropertyPartBase
    {
        /// <summary>
        /// このパートを親に持つプロパティペインを取得または設定します。
        /// </summary>
        NodePropertyPane ParentPane { get; set; }

        /// <summary>
        /// GridのRow7に置く背景色を取得または設定します。
        /// </summary>
        Brush Background { get; set; }

        void GetLabelTextBlock(IList<System.Windows.Controls.TextBlock> list);
    }
}
