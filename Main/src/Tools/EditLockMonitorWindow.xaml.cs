/*
 * Monitor window for the database edit lock: it shows the lock manager's dump text and the last
 * lock result, takes and releases a lock of its own through a toggle button, and sets debug flags
 * that make the next lock or commit fail, be delayed or lose the lock. Lock-change events are
 * subscribed only while auto update is checked; Loaded checks the box, and closing unsubscribes
 * and releases any lock still held. The database age display refreshes through UiGlobal's
 * data-changed registration.
 */
using DataStructure.EditLock;
using System.Threading.Tasks;
using Main.DbShare;
using UiSupporting;
using System.Windows;
using System.Windows.Controls;
using DataStructure;
using Main.Data;
using UtilitiesLib.Basic;

namespace Main.Tools
{
    /// <summary>
    /// EditLockMonitorWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class EditLockMonitorWindow : Window
    {
        private readonly UiGlobal _uiGlobal;
        private readonly ILockManager _lockManager;
        /// <summary>
        /// Empty while this window holds no lock; set from a successful EditLockAsync and reset
        /// after unlocking, it decides whether the toggle locks or unlocks.
        /// </summary>
        private EditLockNo _lockNo;

        #region ファサードプロパティ

        private IDatabase Db => _uiGlobal.Db;

        #endregion

        public EditLockMonitorWindow(UiGlobal uiGlobal)
        {
            InitializeComponent();

            _uiGlobal = uiGlobal;
            _lockManager = uiGlobal.Db.GetLockManager();

            // Applies the XAML starting state. When the box starts checked, the later Loaded
            // assignment changes nothing and raises no Checked event, so the handler is added only
            // once.
            RegisterHandler(AutoUpdateCheckBox.IsChecked.GetValueOrDefault());

            UpdateButton.Click += UpdateButtonClick;
            AutoUpdateCheckBox.Checked += (a, b) => RegisterHandler(true);
            AutoUpdateCheckBox.Unchecked += (a, b) => RegisterHandler(false);
            DbLockButton.Click += DbLockButtonClick;

            RequestToFailNextEditLockButton.Click += (a, b) => DebugSetting.RequestToFailNextEditLock = true;
            RequestToFailNextCommitButton.Click += (a, b) => DebugSetting.RequestToFailNextCommit = true;
            RequestToLostEditLockButton.Click += (a, b) => Db.DebugLostEditLock();
            RequestToDelayEditLockButton.Click += RequestToDelayEditLockButtonClick;
            RequestToDelayCommitButton.Click += RequestToDelayCommitButtonClick;

            Loaded += (a, b) => AutoUpdateCheckBox.IsChecked = true;
            Closed += WindowClosed;

            // The handler ignores the age it is passed and reads Db.Age directly.
            uiGlobal.RegisterDataChanged(this, UpdateUi);
        }

        private void UpdateUi(long lastAge)
        {
            DbAgeTextBox.Text = Db.Age.ToString();
        }

        #region イベントハンドラ

        /// <summary>
        /// 最新化ボタンがクリックされた時の処理です。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UpdateButtonClick(object sender, RoutedEventArgs e)
        {
            UpdateContent();
        }

        /// <summary>
        /// True subscribes and refreshes the dump at once; false unsubscribes and disables and
        /// clears the status box. Calls come in alternating pairs from the Checked and Unchecked
        /// events, plus the one from WindowClosed.
        /// </summary>
        private void RegisterHandler(bool register)
        {
            if (register)
            {
                _lockManager.LockChanged += LockChangedHandler;

                StatusTextBox.IsEnabled = true;
                UpdateContent();
            }
            else
            {
                _lockManager.LockChanged -= LockChangedHandler;

                StatusTextBox.IsEnabled = false;
                StatusTextBox.Clear();
            }
        }

        /// <summary>
        /// BeginInvoke queues the update on this window's dispatcher without blocking the code that
        /// raised the event; a null result still refreshes the dump.
        /// </summary>
        private void LockChangedHandler(object sender, LockResult result)
        {
            void Action()
            {
                if (result != null)
                    UpdateLastStatus(result);
                UpdateContent();
            }
            Dispatcher.BeginInvoke((System.Action) Action);
        }

        private void UpdateLastStatus(LockResult result)
        {
            // Produces text such as "LockNo: <lock-number string> (Fail)".
            StatusTextBox.Text = $"LockNo: {result.GetLockNoString(_lockManager)} ({(result.IsSuccess ? "Success" : "Fail")})";
        }

        private void UpdateContent()
        {
            ContentTextBox.Text = _lockManager.GetDumpString();
        }

        private async void DbLockButtonClick(object sender, RoutedEventArgs e)
        {
            // The button stays disabled while the lock or unlock is awaited, so a second click
            // cannot start an overlapping request.
            DbLockButton.IsEnabled = false;
            await DbLockInternal();
            DbLockButton.IsEnabled = true;
        }

        private async Task DbLockInternal()
        {
            // A null task means the lock was refused on the client side (contention or
            // restriction): the button is reset and an error is shown. A failed server result
            // resets the button as well. In the unlock branch _lockNo is cleared after the awaited
            // unlock, whatever its outcome.
            if (_lockNo.IsEmpty)
            {
                var lockTask = Db.EditLockAsync();
                if (lockTask == null)
                {
                    DbLockButton.IsChecked = false;
                    ShowErrorMessage(EditingResult.ClientContentionOrRestriction(Db));
                    return;
                }
                var result = await lockTask;
                if (result.IsSuccess)
                {
                    DbLockButton.IsChecked = true;
                    _lockNo = result.LockNo;
                }
                else
                {
                    DbLockButton.IsChecked = false;
                    ShowErrorMessage(EditingResult.ServerLockError(result));
                }
            }
            else
            {
                await Db.EditUnlockAsync(_lockNo);
                _lockNo = EditLockNo.Empty;
            }
        }

        private void RequestToDelayEditLockButtonClick(object sender, RoutedEventArgs e)
        {
            // Seconds are converted to milliseconds, e.g. 3 becomes 3000; zero or negative values
            // are rejected with a message.
            var time = StringUtility.GetInt(EditLockDelayTextBox.Text);
            if (time <= 0)
            {
                _uiGlobal.ShowMessage("遅延時間(秒)が不正です。", Title);
                return;
            }
            DebugSetting.RequestToDelayEditLockMs = time * 1000;
        }

        private void RequestToDelayCommitButtonClick(object sender, RoutedEventArgs e)
        {
            var time = StringUtility.GetInt(CommitDelayTextBox.Text);
            if (time <= 0)
            {
                _uiGlobal.ShowMessage("遅延時間(秒)が不正です。", Title);
                return;
            }
            DebugSetting.RequestToDelayCommitMs = time * 1000;
        }

        #endregion

        #region 実装

        private void ShowErrorMessage(EditingResult result)
        {
            _uiGlobal.ShowError(result, Title, this);
        }

        /// <summary>
        /// The unlock is started without being awaited, so the handler returns as soon as the
        /// request is made.
        /// </summary>
        private void WindowClosed(object sender, System.EventArgs e)
        {
            RegisterHandler(false);
            if (_lockNo.IsValid)
                Db.EditUnlockAsync(_lockNo);
        }

        #endregion
    }
}
