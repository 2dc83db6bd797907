/*
 * Window that exports the table shown in a record list to a CSV or TSV file. It has two modes
 * sharing one content grid: a setting pane where fields and options are chosen, and a confirm pane
 * that holds a preview export. OK in setting mode writes directly from the database. OK in confirm
 * mode writes the previewed records. Options are loaded from the user profile when the window
 * opens and saved back after a successful write. A data-change subscription rebuilds the band tree
 * and closes the window if the table is deleted. Both write paths go through WriteInternal, which
 * opens the file, sets the delimiter and turns file errors into message text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using CsvHelper;
using DataStructure;
using Main.Data;
using Main.DbCreation;
using Main.MainPanes.RecordList;
using Microsoft.Win32;
using UiSupporting;
using UiSupporting.Dialogs;
using UtilitiesLib.IO;

namespace Main.FileExchange.Export
{
    /// <summary>
    /// data エクスポート ウィンドウ
    /// </summary>
    public partial class ExportWindow
    {
        /// <summary>
        /// uiGlobal
        /// </summary>
        private readonly UiGlobal _uiGlobal;

        /// <summary>
        /// データベース
        /// </summary>
        private IDatabase Db => _uiGlobal.Db;

        /// <summary>
        /// 参照データベース
        /// </summary>
        private MainContainer Main => _uiGlobal.Container<MainContainer>();

        /// <summary>
        /// 表示データ
        /// </summary>
        private readonly ExportSettingModel _dataModel;

        /// <summary>
        /// 設定ペイン
        /// </summary>
        private readonly ExportSettingPane _settingPane;

        /// <summary>
        /// 確認ペイン
        /// </summary>
        private readonly ExportConfirmPane _confirmPane;

        /// <summary>
        /// 一覧ペイン
        /// </summary>
        private readonly RecordListPane _recordListPane;

        /// <summary>
        /// 対象テーブル
        /// </summary>
        private readonly ITable _table;

        /// <summary>
        /// 設定状態であるか
        /// </summary>
        private bool _isSettingMode;

        /// <summary>
        /// 初期化
        /// </summary>
        /// <param name="uiGlobal"></param>
        /// <param name="recordListPane"></param>
        public ExportWindow(UiGlobal uiGlobal, RecordListPane recordListPane)
        {
            // InitializeComponent must run first because the constructor uses the named controls
            // right away.
            InitializeComponent();

            // とっておき
            _uiGlobal = uiGlobal;
            _recordListPane = recordListPane;
            // The table is fixed when the window opens. Schema changes to it arrive later through
            // UpdateUi.
            _table = recordListPane.Table;
            TableTextBox.Text = _table.Name;

            _settingPane = new ExportSettingPane(uiGlobal);
            _confirmPane = new ExportConfirmPane();
            // The preview uses the same zoom level as the record list it came from.
            _confirmPane.SetZoom(recordListPane.Zoom);
            ContentGrid.Children.Add(_settingPane);
            // Both panes live in the same grid cell. UpdateMode decides which one is visible.
            ContentGrid.Children.Add(_confirmPane);

            // 初存モード
            UpdateMode(isSettingMode: true);

            PathButton.Click += PathButtonClick;

            // 使い方
            HelpHyperlink.Click += (a, b) => uiGlobal.JumpWebPage("https://www.vendor.example/_export/");

            // 確認
            ConfirmButton.Click += ConfirmButtonClick;
            BackButton.Click += BackButtonClick;

            OkButton.Click += OkButtonClick;

            // データ
            _dataModel = new ExportSettingModel();
            // The default path has to exist before LoadLastSetting runs, because that method keeps
            // its file name and replaces only the folder and extension.
            _dataModel.Path = GetDefaultPath(_table.Name, _dataModel.GetExt());

            LoadLastSetting(_dataModel);

            // The export target is chosen from the current selection on every open, not restored
            // from the profile.
            SetExportTarget();

            // UpdateUi is called with the last seen age whenever data changes, so the band tree
            // follows schema edits made while the window is open.
            _uiGlobal.RegisterDataChanged(this, UpdateUi);

            // DataContext is set last, after the model has its path, options and target, so
            // bindings pick up the final values.
            DataContext = _dataModel;
        }

        /// <summary>
        /// 前回の設定を読み込む
        /// </summary>
        /// <param name="dataModel"></param>
        private static void LoadLastSetting(ExportSettingModel dataModel)
        {
            // With no saved export section, the model keeps its defaults and the default path.
            var lastSetting = AppData.GetUserProfile().Export;
            if (lastSetting == null)
            {
                return;
            }

            dataModel.Format = lastSetting.Format;
            dataModel.CharCode = lastSetting.CharCode;
            dataModel.FirstLineIsItemName = lastSetting.FirstLineIsItemName;

            // フォルダと拡張子は前回のもの、ファイル名は既定のもの
            var folder = Path.GetDirectoryName(lastSetting.Path);
            // The file name comes from the default path, so it is based on the current table name
            // rather than the previously exported file.
            var fileName = Path.GetFileNameWithoutExtension(dataModel.Path);
            var ext = Path.GetExtension(lastSetting.Path);
            if (string.IsNullOrEmpty(folder) || string.IsNullOrEmpty(fileName))
            {
                return;
            }

            dataModel.Path = Path.Combine(folder, fileName + ext);
        }

        /// <summary>
        /// 設定を保存する
        /// </summary>
        /// <param name="dataModel"></param>
        private static void SaveSetting(ExportSettingModel dataModel)
        {
            // The whole Export section of the profile is replaced with the values used for this
            // export.
            AppData.UpdateUserProfile(profile =>
            {
                profile.Export = new ExportSetting
                {
                    Path = dataModel.Path,
                    Format = dataModel.Format,
                    CharCode = dataModel.CharCode,
                    FirstLineIsItemName = dataModel.FirstLineIsItemName,
                };
                return true;
            });
        }

        /// <summary>
        /// 既定のエクスポートパスを取得する
        /// </summary>
        /// <param name="name"></param>
        /// <param name="ext"></param>
        /// <returns></returns>
        private static string GetDefaultPath(string name, string ext)
        {
            var defaultFolder = DbCreator.GetOrCreateDefaultDocumentFolder();
            // The table name is passed through GetSafeFileName before being combined with the
            // folder and extension.
            var safeFileName = FileUtility.GetSafeFileName(name);
            return Path.Combine(defaultFolder, safeFileName + ext);
        }

        /// <summary>
        /// 出力対象を設定する
        /// </summary>
        private void SetExportTarget()
        {
            // 選択レコード
            if (_recordListPane.GetSelectedRecordIds().Length != 0)
            {
                // Priority is selected records, then shown records, then all records. The first
                // non-empty option wins.
                _dataModel.ExportTarget = ExportTarget.SelectedRecords;
                return;
            }
            // Reached only when nothing is selected, so the selected-records choice is disabled.
            _settingPane.SelectedRecordsButton.IsEnabled = false;

            // 表示レコード
            if (_recordListPane.GetViewOrderedRecordIds().Length != 0)
            {
                _dataModel.ExportTarget = ExportTarget.ShownRecords;
                return;
            }
            // Reached only when the list shows no records either, so only the all-records choice
            // stays available.
            _settingPane.ShownRecordsButton.IsEnabled = false;

            // 全レコード
            _dataModel.ExportTarget = ExportTarget.AllRecords;
        }

        /// <summary>
        /// ボタンなどを表示・非表示モードに更新する
        /// </summary>
        /// <param name="isSettingMode"></param>
        private void UpdateMode(bool isSettingMode)
        {
            // _isSettingMode is what OkButtonClick checks to choose between direct export and
            // writing the preview.
            _isSettingMode = isSettingMode;

            var settingVisibility = isSettingMode ? Visibility.Visible : Visibility.Collapsed;
            var confirmVisibility = isSettingMode ? Visibility.Collapsed : Visibility.Visible;

            // 初存
            _settingPane.Visibility = settingVisibility;
            // The confirm button shows only in setting mode and the back button only in confirm
            // mode. The OK button is not touched, so it is available in both modes.
            ConfirmButton.Visibility = settingVisibility;

            // 確認
            _confirmPane.Visibility = confirmVisibility;
            BackButton.Visibility = confirmVisibility;
        }

        /// <summary>
        /// ルートバンドツリーを更新する
        /// </summary>
        /// <param name="lastAge"></param>
        private void UpdateUi(long lastAge)
        {
            // The deletion flag is set inside the access lock. The message box and Close run after
            // the lock is released.
            bool isTableDeleted = false;

            using (Db.BeginAccessLock())
            {
                // データが更新されているか
                var allSchemaAge = Db.GetAllSchemaAge();
                // The work is skipped unless some schema changed after lastAge. Inside that, the
                // band tree is rebuilt only when this table's link age is also newer.
                if (lastAge < allSchemaAge)
                {
                    // テーブル情報が更新されているか
                    if (lastAge < _table.GetLinkAge())
                    {
                        // テーブルが削除されているか
                        if (_table.IsDeleted)
                        {
                            isTableDeleted = true;
                        }
                        // This runs even for a deleted table, and UpdateRootBandModel then clears
                        // the pane's model.
                        UpdateRootBandModel(_table);
                    }
                    // The model's age is updated whenever any schema changed, even if this table
                    // did not.
                    _dataModel.AllSchemaAge = allSchemaAge;
                }
            }

            // 後処理
            if (isTableDeleted)
            {
                _uiGlobal.ShowMessage("エクスポート対象のテーブルは削除されています。");
                Close();
            }
        }

        /// <summary>
        /// ルートバンドを更新する。
        /// </summary>
        /// <param name="table"></param>
        private void UpdateRootBandModel(ITable table)
        {
            var fieldLayouts = _recordListPane.DataGrid.FieldLayouts;

            // A deleted table gives a null model, and SetModel receives null instead of a
            // one-element array.
            var bandModel = table.IsDeleted ? null : new BandNodeModel(table.Name, table.GetRootBand(), fieldLayouts);
            _settingPane.SetModel(bandModel == null ? null : new[] { bandModel });
        }

        #region 項目の設定

        /// <summary>
        /// レコードを取得する
        /// </summary>
        /// <returns></returns>
        private RecordId[] GetRecordIds(ExportTarget exportTarget)
        {
            // AllRecords is represented as null rather than as an id list, and the callers pass
            // that value straight on.
            switch (exportTarget)
            {
                case ExportTarget.AllRecords:
                    return null;

                case ExportTarget.ShownRecords:
                    return _recordListPane.GetViewOrderedRecordIds();

                case ExportTarget.SelectedRecords:
                    return _recordListPane.GetSelectedRecordIds();

                default:
                    // An unknown target value throws instead of exporting an unexpected set of
                    // records.
                    throw new ArgumentOutOfRangeException(nameof(exportTarget), exportTarget, null);
            }
        }

        #endregion

        #region 保存先パス

        /// <summary>
        /// パス参照
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PathButtonClick(object sender, RoutedEventArgs e)
        {
            var helper = new SaveFileDialogHelper(_uiGlobal, "エクスポートするファイルの指定");
            var dialog = helper.Dialog;
            dialog.Filter = _dataModel.GetFilterString();
            // Overwrite prompting is turned off here because CheckOverwrite asks when OK is
            // pressed.
            dialog.OverwritePrompt = false;

            helper.SetPath(_dataModel.Path);
            // Cancelling the dialog leaves the current path unchanged.
            if (helper.ShowDialog() == false)
            {
                return;
            }

            _dataModel.Path = dialog.FileName;
        }


        #endregion

        #region ボタン

        /// <summary>
        /// 設定を確認し、問題なければ true を返す
        /// </summary>
        /// <param name="items"></param>
        /// <returns></returns>
        private bool CheckSetting(ExportFieldItem[] items)
        {
            // At least one field, at any depth of link fields, must have output turned on.
            if (!HasOutput(items))
            {
                _uiGlobal.ShowMessage("最低一つは出力を ON にしてください。");
                return false;
            }

            return true;
        }

        /// <summary>
        /// チェックの入ったリンクフィールドが存在するか
        /// </summary>
        /// <param name="itemList"></param>
        /// <returns></returns>
        private static bool HasOutput(IList<ExportFieldItem> itemList)
        {
            if (itemList == null) return false;
            // An item counts if it is on, or if any item in its link list is on, checked
            // recursively. Example: a top item that is off, with one linked child that is on,
            // gives true. A null list gives false.
            return itemList.Any(item => item.Output || HasOutput(item.LinkFieldItems));
        }

        /// <summary>
        /// 確認ボタンクリック
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ConfirmButtonClick(object sender, RoutedEventArgs e)
        {
            // The field items are read fresh from the setting pane each time, so the latest edits
            // are used.
            var items = _settingPane.GetSettingFieldItems();
            if (!CheckSetting(items))
            {
                return;
            }

            var recordIds = GetRecordIds(_dataModel.ExportTarget);
            // The preview export fills the confirm pane. The window switches to confirm mode only
            // after the check passes.
            _confirmPane.Export(_table, items, _dataModel.FirstLineIsItemName, recordIds, _dataModel);
            UpdateMode(isSettingMode: false);
        }

        /// <summary>
        /// 戻るボタンのクリック
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BackButtonClick(object sender, RoutedEventArgs e)
        {
            UpdateMode(isSettingMode: true);

            // The preview is cleared on the way back, so stale preview data is not left in the
            // pane.
            _confirmPane.ClearData();
        }

        /// <summary>
        /// OK ボタンのクリック
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OkButtonClick(object sender, RoutedEventArgs e)
        {
            // 設定状態-直接エクスポート
            if (_isSettingMode)
            {
                // The direct path reads and checks the settings itself, because no preview was
                // made.
                var items = _settingPane.GetSettingFieldItems();
                if (!CheckSetting(items))
                {
                    return;
                }

                // Answering No to the overwrite prompt returns without writing, and the window
                // stays open.
                if (!CheckOverwrite(_dataModel.Path))
                {
                    return;
                }

                var recordIds = GetRecordIds(_dataModel.ExportTarget);
                // WriteDirect returns null on success or error text on failure. On failure the
                // window stays open.
                var errorInfo = WriteDirect(_table, items, _dataModel.FirstLineIsItemName, recordIds);
                if (errorInfo != null)
                {
                    var msg = "エクスポートに失敗しました。\n" + errorInfo;
                    _uiGlobal.ShowMessage(msg, caption: "エラー");
                    return;
                }
            }
            // 確認状態-確認内容からエクスポート
            else
            {
                if (!CheckOverwrite(_dataModel.Path))
                {
                    return;
                }

                // This writes the records captured when the preview was made, not a new read of
                // the database.
                var errorInfo = WriteConfirmData();
                if (errorInfo != null)
                {
                    var msg = "ファイルの保存に失敗しました。\n" + errorInfo;
                    _uiGlobal.ShowMessage(msg, caption: "エラー");
                    return;
                }
            }

            // The window closes before the settings are saved and the completion prompt is shown.
            // Both of those steps run only after a successful write.
            Close();

            SaveSetting(_dataModel);
            Complete(_dataModel.Path);
        }

        /// <summary>
        /// 完了
        /// </summary>
        private void Complete(string path)
        {
            // The prompt offers to open the file; OK opens it and Cancel just ends.
            var msg = $"\"{path}\" にエクスポートしました。\n拡張子に関連づけされたプログラムで開きますか？";
            var message = _uiGlobal.ShowMessage(msg, "エクスポート完了", MessageBoxButton.OKCancel);
            if (message != MessageBoxResult.OK)
            {
                return;
            }

            try
            {
                // Process.Start with a file path opens the file with the program associated with
                // its extension. A failure to open raises Win32Exception, which is reported here
                // instead of being thrown.
                Process.Start(path);
            }
            catch (Win32Exception)
            {
                var m = $"\"{path}\" のオープンに失敗しました。";
                _uiGlobal.ShowMessage(m);
            }
            catch (IOException ex)
            {
                _uiGlobal.ShowMessage("エラーです。\n" + ex.Message);
            }
        }
        #endregion

        /// <summary>
        /// ファイルがすでに存在するか確認し、存在する場合は上書きを確認する
        /// </summary>
        /// <returns></returns>
        private bool CheckOverwrite(string path)
        {
            // A file that does not exist needs no confirmation; an existing one is overwritten
            // only when the user answers Yes.
            if (File.Exists(path))
            {
                var msg = $"\"{path}\" は存在します。\n上書きしますか？";
                return _uiGlobal.ShowMessage(msg, caption: "上書き確認", button: MessageBoxButton.YesNo) == MessageBoxResult.Yes;
            }

            return true;
        }


        /// <summary>
        /// Writes straight from the database under one access lock. It makes two passes over the
        /// same records. The first pass, inside the MultiValueOutputCountCalcurating scope, works
        /// out the multi-value column counts. The second pass writes the rows.
        /// </summary>
        private string WriteDirect(ITable table, ExportFieldItem[] fieldItems, bool firstLineIsItemName, RecordId[] recordIds)
        {
            Action<CsvWriter> proc = csvWriter =>
            {
                using (Db.BeginAccessLock())
                {
                    var exporter = new Exporter(_dataModel, table, fieldItems);

                    // 多重出力の再帰計算を行う
                    using (exporter.MultiValueOutputCountCalcurating())
                    {
                        // The first pass only gathers counts and writes nothing.
                        foreach (var rootRecord in table.GetRecords(recordIds))
                        {
                            exporter.CalcurateMultiValueOutputCount(rootRecord);
                        }
                    }

                    // Row numbers start at 1 and include the label row. Example: a label row plus
                    // two root records that produce one row each are numbered 1, 2 and 3.
                    int recordNo = 0;

                    // 項目名行
                    if (firstLineIsItemName)
                    {
                        var record = exporter.GetLabelRecord();
                        // The label row takes number 1 when it is written.
                        record.RecordNo = ++recordNo;

                        record.Write(csvWriter);
                    }

                    // レコード行
                    foreach (var rootRecord in table.GetRecords(recordIds))
                    {
                        // One root record can produce several output rows, and each row gets the
                        // next number.
                        foreach (var record in exporter.Convert(rootRecord))
                        {
                            record.RecordNo = ++recordNo;
                            record.Write(csvWriter);
                        }
                    }
                }
            };

            return WriteInternal(proc);
        }

        /// <summary>
        /// 確認内容にもとづき、出力を行う
        /// </summary>
        /// <returns></returns>
        private string WriteConfirmData()
        {
            // No database lock is taken here because the rows come from the preview already held
            // by the confirm pane.
            Action<CsvWriter> proc = csvWriter =>
            {
                foreach (var rec in _confirmPane.GetExportRecords())
                {
                    rec.Write(csvWriter);
                }
            };

            return WriteInternal(proc);
        }

        /// <summary>
        /// 実際の出力を行う
        /// </summary>
        /// <param name="writeAction"></param>
        /// <returns></returns>
        private string WriteInternal(Action<CsvWriter> writeAction)
        {
            try
            {
                string path = _dataModel.Path;

                // The encoding comes from the model's character-code setting.
                var encoding = _dataModel.GetEncoding();
                using (var tw = FileUtility.OpenTextWriter(path, encoding))
                using (var cw = new CsvWriter(tw))
                {
                    // CSV keeps CsvHelper's default comma delimiter, and TSV switches to a tab.
                    // Any other format throws ArgumentOutOfRangeException. That is an
                    // ArgumentException, so the handler below turns it into error text.
                    switch (_dataModel.Format)
                    {
                        case ExportFormat.Csv:
                            break;
                        case ExportFormat.Tsv:
                            cw.Configuration.Delimiter = "\t";
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }

                    // No header record is written because the optional label row is produced by
                    // the writer actions themselves.
                    cw.Configuration.HasHeaderRecord = false;
                    cw.Configuration.AllowComments = false;

                    // The action runs while both writers are open. Leaving the using blocks
                    // disposes them, which flushes the output.
                    writeAction(cw);
                }
            }
            catch (ArgumentException ex)
            {
                // OpenTextWriter で発生しうる
                return string.Format("{0}", ex.Message);
            }
            catch (IOException ex)
            {
                // OpenTextWriter で発生しうる
                return string.Format("{0}", ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                // OpenTextWriter で発生しうる
                return string.Format("{0}", ex.Message);
            }

            // Null signals success; both callers treat any non-null value as an error message to
            // show.
            return null;
        }
    }
}
