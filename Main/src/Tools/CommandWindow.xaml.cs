/*
 * Dialog that reads one typed command line, splits it into space-separated words and acts on the
 * first word. ctilog and siplog set log paths on the shared closed-command object and are refused
 * once a container is open. recert passes the second word to the network helper while the grid is
 * locked, and debuginfo opens a reduced debug window. An empty, incomplete, refused or unknown
 * command shows a message and keeps the dialog open; every other path closes it.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using UiSupporting;

namespace Main.Tools
{
    /// <summary>
    /// システムコマンドウィンドウです。
    /// </summary>
    public partial class CommandWindow : Window
    {
        #region フィールド

        private readonly UiGlobal _uiGlobal;
        /// <summary>
        /// Built over MainGrid; its Lock() result is disposed by a using block, so the lock lasts
        /// exactly as long as the awaited re-certification.
        /// </summary>
        private readonly UiSupporting.UiUtilities.UiLocker _uiLocker;

        #endregion

        #region ファサードプロパティ

        private bool HasContainer => _uiGlobal.HasContainer;
        /// <summary>
        /// Setting CtiLogPath or SipLogPath on this shared object is the whole effect of the log
        /// commands.
        /// </summary>
        private UiSupporting.Debuging.ClosedCommand Command => _uiGlobal.ClosedCommand;

        #endregion

        #region 生成と破棄

        /// <summary>
        /// ウィンドウを初期化します。
        /// </summary>
        /// <param name="uiGlobal"></param>
        public CommandWindow(UiGlobal uiGlobal)
        {
            InitializeComponent();

            _uiGlobal = uiGlobal;
            _uiLocker = new UiSupporting.UiUtilities.UiLocker(MainGrid); // 画面ロック用

            OkButton.Click += OkButtonClick;
            CancelButton.Click += delegate { Close() ; };

            // Focus moves in Loaded, once the text box is part of the shown window, so typing
            // starts in the command box.
            Loaded += delegate
            {
                Keyboard.Focus(CommandTextBox);
            };
        }

        #endregion

        #region イベントハンドラ

        /// <summary>
        /// OKボタンがクリックされた時の処理です。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void OkButtonClick(object sender, RoutedEventArgs e)
        {
            // Null text is treated as empty, so an empty box ends up in the "no command" branch
            // rather than failing.
            var commandLine = (CommandTextBox.Text ?? "").Trim();
            var items = GetCommandItems(commandLine);
            if (items.Length == 0)
            {
                _uiGlobal.ShowMessage("コマンドを指定してください。");
                return;
            }

            var command = items[0];
            // Matching is exact and case-sensitive, so "CtiLog" falls through to the
            // unsupported-command message.
            switch (command)
            {
                case "ctilog":
                    if (HasContainer)
                    {
                        _uiGlobal.ShowMessage("データベースを開く前に実行してください。");
                        return;
                    }
                    Command.CtiLogPath = GetDefaultLogPath("_cti.log");
                    break;

                case "siplog":
                    if (HasContainer)
                    {
                        _uiGlobal.ShowMessage("データベースを開く前に実行してください。");
                        return;
                    }
                    Command.SipLogPath = GetDefaultLogPath("_sip.log");
                    break;

                case "recert":
                    if (items.Length < 2)
                    {
                        _uiGlobal.ShowMessage("再認証コードを指定してください。");
                        return;
                    }
                    using (_uiLocker.Lock())
                    {
                        await ReCertifyTerminal(items[1]);
                    }
                    break;

                case "debuginfo":
                    // The cast expects UiGlobal's main window to be a MainWindow; passing false
                    // hides the control panel of the debug window.
                    var window = (MainWindow)_uiGlobal.MainWindow;
                    var debugWindow = new DebugWindow(_uiGlobal, window, false) { Owner = window };
                    debugWindow.Show();
                    break;

                default:
                    _uiGlobal.ShowMessage($"未対応のコマンドです：{command}");
                    return;
            }
            Close();
        }

        /// <summary>
        /// On success the application quits through Quit(false) after the message; on failure the
        /// server's error text is placed before the failure message and the dialog still closes.
        /// </summary>
        private async Task ReCertifyTerminal(string reCertCode)
        {
            var netHelper = new Net.NetHelper();
            var result = await netHelper.ReCertifyTerminal(reCertCode);
            if (result.IsSuccess)
            {
                _uiGlobal.ShowMessage("再認証が完了しました。Brirarel を再起動して下さい。");
                _uiGlobal.MainWindow.Quit(false);
            }
            else
            {
                _uiGlobal.ShowMessage($"{result.ErrorMessage}再認証が失敗しました。");
            }
        }
        #endregion

        #region 実装

        private static string[] GetCommandItems(string commandLine)
        {
            // Only single spaces separate words, and empty pieces are dropped, so "recert  X"
            // gives ["recert", "X"]; tabs stay inside a word.
            return commandLine.Split(' ').Where(item => item.Length > 0).ToArray();
        }

        private static string GetDefaultLogPath(string fileName)
        {
            // Each log file goes into the folder returned by DbCreator, e.g. "_cti.log" inside it.
            return System.IO.Path.Combine(DbCreation.DbCreator.GetOrCreateDefaultDocumentFolder(), fileName);
        }

        #endregion
    }
}
