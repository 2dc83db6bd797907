/*
 * Collects the final settings for a new database (name, folder and options) and creates it. A
 * DbCreationData object is the window's binding source. OK validates the name and folder, and asks
 * for CTI fields when a table is being added. It then confirms any overwrite, checks the file
 * lock, and clears old data. After that it prepares the database file, points the data store at
 * the new folder, commits any pending transaction and builds the data. Finally it records the
 * startup file and hands control back to the transition stack. Back returns to the previous window
 * through the stack, and Cancel just closes.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DataStructure;
using DataStructure.Config;
using DataStructure.Serialization;
using Main.Data;
using UiSupporting;
using UiSupporting.UiUtilities;
using UiSupporting.UserControls;

namespace Main.DbCreation
{
    public partial class DbCreationFinalWindow : Window
    {
        private readonly UiGlobal _uiGlobal;
        private readonly WindowTransitionStack _windowTransitionStack;
        /// <summary>
        /// Null when the window is opened directly for an empty database. In that case Transaction
        /// and AddingTable are null and no CTI prompt is shown.
        /// </summary>
        private readonly ITransactionHolder? _transactionHolder;

        private readonly DbCreationData _data;

        private readonly UiLocker _uiLocker;

        private IDatabase Db => _uiGlobal.Db;

        private MainContainer Main => _uiGlobal.Container<MainContainer>();

        private ITransaction? Transaction => _transactionHolder?.Transaction;

        private ITable? AddingTable => _transactionHolder?.AddingTable;

        public DbCreationFinalWindow(UiGlobal uiGlobal, WindowTransitionStack windowTransitionStack,
            ITransactionHolder? transactionHolder = null, DbCreationData? creationData = null)
        {
            InitializeComponent();

            _uiGlobal = uiGlobal;
            _transactionHolder = transactionHolder;
            _windowTransitionStack = windowTransitionStack;

            // Locks the grid's controls while CreateDbData runs, so the user cannot edit settings
            // during creation.
            _uiLocker = new UiLocker(MainGrid);

            // Without supplied data, starts from the default local folder, the first free database
            // name and call-history saving turned on.
            var data = creationData ?? NewDbCreationData();
            DataContext = _data = data;

            CtiHelpLink.SetHelp("電話とパソコンを連動する機能です。電話着信時に着信番号でレコードを検索し、\n見つかったレコードの情報をポップアップで表示します。電話を取る前にお客様の\n情報が分かります。");
            SaveCallHistoryHelpLink.SetHelp("着信履歴テーブルを作成し、着信履歴を保存します。\n同じ電話番号で過去何回着信があったか、また、最後の着信からどのくらい\n期間が経っているかがポップアップに表示出来るようになります。");
            ImeAutoModeHelpLink.SetHelp("テーブル定義でIME制御「自動」を選択したときの動作を決定します。\nオンの場合はフィールドの定義内容に応じてIMEを自動制御します。\nオフの場合はIMEの自動制御を行いません。");
            ShareHelpLink.SetAction(() => uiGlobal.JumpWebPage("https://help.example/_share/"));

            Loaded += WindowLoaded;
            FolderButton.Click += FolderButtonClick;
            // Back goes through the stack rather than closing, so the previous wizard page is
            // shown again.
            BackButton.Click += (a, b) => windowTransitionStack.Back();
            OkButton.Click += OkButtonClick;
            CancelButton.Click += (a, b) => Close();
        }

        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribes so the checkbox setup and initial focus happen only on the first load.
            Loaded -= WindowLoaded;

            MainGrid.TraverseElement<CheckBox>(ControlUtility.SetupCheckBox);

            // Queues the select-all and focus on the dispatcher so they run after the Loaded
            // handling has finished.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                DbNameTextBox.SelectAll();
                Keyboard.Focus(DbNameTextBox);
            }));
        }

        private static DbCreationData NewDbCreationData()
        {
            var folder = DbCreator.GetOrCreateDefaultLocalDbFolder();
            return new DbCreationData
            {
                DbName = GetDbName(folder),
                BaseFolder = folder,
                SaveCallHistory = true
            };
        }

        /// <summary>
        /// Tries the base name first, then the base name followed by 2, 3 and so on. It returns the
        /// first name whose .ffdb file is absent from the folder. For example, if the base file and
        /// the file with suffix 2 exist, the name with suffix 3 is returned.
        /// </summary>
        private static string GetDbName(string folder)
        {
            var nameIndex = 1;
            while (true)
            {
                var name = nameIndex > 1 ? "データベース" + nameIndex : "データベース";
                if (!File.Exists(Path.Combine(folder, $"{name}.ffdb"))) return name;
                nameIndex += 1;
            }
        }

        private void FolderButtonClick(object sender, RoutedEventArgs e)
        {
            var folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = @"データベースを保存するフォルダを指定してください。",
                SelectedPath = _data.BaseFolder,
                ShowNewFolderButton = true
            };
            // The folder is only replaced when the dialog returns OK. Cancelling keeps the
            // previous BaseFolder.
            if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                _data.BaseFolder = folderBrowserDialog.SelectedPath;
                CheckBaseFolder(_data.BaseFolder);
            }
        }

        [SuppressMessage("Design", "CA1031: メソッドでは一般的な例外の種類 'Exception' または 'SystemException' をキャッチしないでください")]
        private void CheckBaseFolder(string baseFolder)
        {
            // Delegates to the shared check on DbCreationWindow, passing this window's title for
            // any message it shows.
            DbCreationWindow.CheckBaseFolder(_uiGlobal, baseFolder, Title);
        }

        /// <summary>
        /// Called after the final step to choose the table to open. It prefers the table the
        /// transaction is adding, then the customer table, then the call-history table. It returns
        /// null if none exists, and all lookups happen under the database access lock.
        /// </summary>
        public ITable? GetMainTable()
        {
            ITable? GetTable(CreationTable type)
            {
                var name = type.Name();
                return Db.FindTable(name);
            }

            using (Db.BeginAccessLock())
            {
                if (AddingTable != null) return AddingTable;

                return GetTable(CreationTable.Customer) ?? GetTable(CreationTable.CallHistory);
            }
        }

        private async void OkButtonClick(object sender, RoutedEventArgs e)
        {
            // The name is checked against the app's invalid file-name characters and the folder
            // against invalid path characters. The first failure shows a message and stops.
            if (!CheckName(_data.DbName, AppData.InvalidFileNameChars, "名前")) return;
            if (!CheckName(_data.BaseFolder, Path.GetInvalidPathChars(), "フォルダ")) return;

            // Cleared first so a setting from an earlier OK attempt does not carry over. A null
            // result from the selection window aborts OK, while a setting that is not valid is
            // dropped and creation continues without it.
            _data.CtiCustom = null;
            if (AddingTable != null && _data.UseCti)
            {
                var ctiCustom = GetCtiCustom(AddingTable);
                if (ctiCustom == null) return;

                if (ctiCustom.IsValid()) _data.CtiCustom = ctiCustom;
            }

            var baseFolder = _data.DbSubFolder;
            var dbSettingPath = _data.DbSettingPath;
            // An existing settings file needs a Yes answer before it is overwritten. Any other
            // answer abandons OK.
            if (File.Exists(dbSettingPath) &&
                _uiGlobal.ShowMessage("ファイルは既に存在します。上書きしますか？\nパス：" + dbSettingPath, Title,
                    MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;

            if (!DataFileLock.Check(dbSettingPath))
            {
                _uiGlobal.ShowMessage("データベースは使用中のため、上書き出来ません。", Title);
                return;
            }

            // Old data is deleted before the file is prepared. PrepareDbFile returns an error
            // message (or null on success) plus the file lock used below.
            DeleteDb();
            var shouldDelete = DbCreator.PrepareDbFile(baseFolder, dbSettingPath, out var fileLock);
            if (shouldDelete != null)
            {
                _uiGlobal.ShowMessage(shouldDelete, Title);
                return;
            }

            // The new lock is registered with the app and the main container, and the serializer
            // is switched to the new folder before any data is created, so the created data is
            // written there.
            App.SetSetupInfo(fileLock);

            Main.SetDataFileLock(fileLock);

            var serializer = MainContainer.CreateDataSerializer(baseFolder);
            Main.DataStore.SwitchSerializer(serializer);

            bool createDb;
            try
            {
                // A RestrictionException counts as a failed creation. It is logged only when no
                // transaction is involved, but the message is always shown.
                createDb = await CreateDbData();
            }
            catch (RestrictionException restrictionException)
            {
                createDb = false;
                if (Transaction == null) App.WriteErrorLog("CreateDbData error", restrictionException);
                _uiGlobal.ShowRestrictionMessage(restrictionException);
            }

            if (!createDb)
            {
                // On failure the partly created database is deleted and the wizard window closes.
                DeleteDb();
                Close();
                return;
            }

            // The lock's startup file becomes the current file and is added to the recent-files
            // list.
            var uniqueFilePath = fileLock.StartUpFilePath;
            AppData.SetCurrentStartUpFilePath(uniqueFilePath);
            AppData.RecentFileManager.Add(uniqueFilePath);

            // If the next action returns false, this window stays open.
            if (!_windowTransitionStack.RunNextAction(this)) return;
            Close();
        }

        /// <summary>
        /// Runs with the UI locked and the debug delay suspended. A pending transaction is
        /// committed first, and a negative commit id shows the error and returns false before
        /// anything else is created. Otherwise the data is built, the load is completed and the
        /// database is saved.
        /// </summary>
        private async Task<bool> CreateDbData()
        {
            using (_uiLocker.Lock())
            {
                using (DebugSetting.StopDbActionDelay())
                {
                    var transaction = Transaction;
                    if (transaction != null)
                    {
                        var commitId = await Db.CommitAsync(transaction);
                        if (commitId < 0)
                        {
                            _uiGlobal.ShowError(EditingResult.CommitError(transaction), Title, this);
                            return false;
                        }
                    }

                    DbCreator.CreateDbData(Main, _data, false, false);

                    Db.CompleteLoad();
                    Db.Save(true);
                }
            }

            return true;
        }

        /// <summary>
        /// Shows the field-selection dialog modally with this window as owner. Its CtiCustom,
        /// possibly null, is returned as is.
        /// </summary>
        private CtiCustomCreationSetting? GetCtiCustom(ITable table)
        {
            var window = new CtiFieldSelectionWindow(_uiGlobal, table)
            {
                Owner = this
            };
            window.ShowDialog();
            return window.CtiCustom;
        }

        private void DeleteDb()
        {
            DbCreator.DeleteDb(_data);
        }

        /// <summary>
        /// An empty value or one holding any of the invalid characters is refused with a message.
        /// </summary>
        private bool CheckName(string value, char[] invalidChars, string label)
        {
            // Null is treated like an empty value. The label is put at the start of the message.
            if (string.IsNullOrEmpty(value))
            {
                _uiGlobal.ShowMessage(label + "を入力して下さい。", Title);
                return false;
            }
            if (value.IndexOfAny(invalidChars) >= 0)
            {
                _uiGlobal.ShowMessage(label + "に使用できない文字が含まれています。", Title);
                return false;
            }
            return true;
        }
    }
}
