/*
 * Modal dialog that asks for one name, labelled with the given item name, with an optional message
 * that is hidden when empty. OK accepts only non-blank input and sets DialogResult to true, and
 * the caller then reads NameText.
 */
using JetBrains.Annotations;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using UiSupporting;

namespace Main.DbShare
{
	public partial class ShareNameWindow : Window
	{
        private readonly UiGlobal _uiGlobal;
        private readonly string _itemName;

        public string NameText {
            // Null counts as empty and the text is trimmed, so whitespace-only input is rejected
            // by OkButtonClick.
            get => (NameTextBox.Text ?? "").Trim();
            set => NameTextBox.Text = value;
        }

		/// <summary>
        /// ウインドウのコンストラクタ
        /// </summary>
        /// <param name="uiGlobal">グローバルクラス</param>
        /// <param name="itemName">変更する対象</param>
        public ShareNameWindow(UiGlobal uiGlobal, string itemName, [CanBeNull] string msg = null)
        {
            InitializeComponent();

			_uiGlobal = uiGlobal;
            _itemName = itemName;

			Title = itemName + "の指定";
			ItemNameTextBlock.Text = itemName + "：";
			
            if (string.IsNullOrEmpty(msg)) {
                MsgTextBlock.Visibility = Visibility.Collapsed;
            }
            else {
                MsgTextBlock.Text = msg;
            }

            OkButton.Click += OkButtonClick;
            Loaded += WindowLoaded;
        }

        /// <summary>
        /// ウィンドウロード時の作業
        /// </summary>
        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribes so the select-all and focus happen only on the first Loaded event.
            Loaded -= WindowLoaded;
            NameTextBox.SelectAll();
            Keyboard.Focus(NameTextBox);
        }

        /// <summary>
        /// OKボタン押下時の処理
        /// </summary>
        private void OkButtonClick(object sender, RoutedEventArgs e)
        {
            if (NameText.Length == 0) {
                // The dialog stays open so the user can enter a name.
                _uiGlobal.ShowMessage(_itemName + "を指定してください。");
                return;
            }
            DialogResult = true;
            Close();
        }
	}
}
