/*
 * A WPF control that shows one custom item part, either as the part's name or, for a newline part,
 * only the newline rectangle with the name hidden.
 */
using System.Windows.Controls;

namespace Main.Output.CustomItem {
	/// <summary>
	/// <see cref="CustomItemPart"/>用のコントロール。
	/// </summary>
	public partial class CustomItemPartControl : UserControl {
		/// <summary>
		/// 項目部品。
		/// </summary>
		public CustomItemPart CustomItemPart { get; }

		/// <summary>
		/// 項目部品を設定して、インスタンスを初期化する。
		/// </summary>
		/// <param name="customItemPart">項目部品。</param>
		public CustomItemPartControl(CustomItemPart customItemPart) {
			// Must run first so that NameTextBlock and NewLineRectangle exist before the branch
			// below changes them.
			InitializeComponent();
			CustomItemPart = customItemPart;

			if(customItemPart.IsNewLine) {
				// 改行の場合は名前を表示しない
				NameTextBlock.Visibility = System.Windows.Visibility.Collapsed;
			}
			else {
				// 改行以外の場合は改行用の表示を隠す
				NameTextBlock.Text = customItemPart.GetDisplayName(true);
				NewLineRectangle.Visibility = System.Windows.Visibility.Collapsed;
			}
		}
	}
}
