/*
 * Shows a modal notice, opened through the static Show, with a message and a help link. The link
 * opens a fixed web page through UiGlobal. Pressing Ctrl+C copies the title, message, link text
 * and an "OK" label through SetClipboardForMessageDialog.
 */
using System.Windows;
using System.Windows.Input;
using UiSupporting;

namespace Main.DbShare
{
    /// <summary>
    /// 課金スペースのリンク付きメッセージを表示するメッセージボックス
    /// </summary>
    public partial class PaySpaceLinkMessageBox : Window
    {
        private readonly UiGlobal _uiGlobal;

        public PaySpaceLinkMessageBox(UiGlobal uiGlobal)
        {
            InitializeComponent();
            _uiGlobal = uiGlobal;
            PaySpaceHelpLink.SetAction(() => uiGlobal.JumpWebPage("https://www.dbsoft.example/free/#share"));
            KeyDown += WindowKeyDown;
        }

        private void WindowKeyDown(object sender, KeyEventArgs e)
        {
            // Fires only when Control is the sole modifier, so Ctrl+Shift+C does nothing.
            if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control)
            {
                _uiGlobal.SetClipboardForMessageDialog(Title, MessageTextBlock.Text, PaySpaceHelpLink.Text, "OK");
            }
        }
        
        public static void Show(UiGlobal uiGlobal, string msg, Window ownerWindow)
        {
            new PaySpaceLinkMessageBox(uiGlobal)
            {
                // The title and the owner's centring are fixed here. ShowDialog blocks until the
                // box is closed.
                Title = "無料スペース制限オーバー",
                MessageTextBlock = { Text = msg },
                Owner = ownerWindow,
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            }.ShowDialog();
        }
    }
}
