/*
 * Keeps the list of output template entries in memory and keeps it in step with a shared setting.
 * The constructor registers GetContent as the reader and UpdateShareSetting as the writer for that
 * setting. Every local add, edit, rename or delete goes through ProcessItemContent, which edits a
 * clone, sends it along with the current setting and database ages, and loops whenever the send
 * asks for a retry. Template workbooks are stored separately as binary data under one category,
 * and each list entry holds only the numeric id returned for that data. NewTemplate, EditTemplate,
 * RenameTemplate and OpenPreview each build a TemplateOperatingContext and drive its window; all
 * but preview wait for it to close and then save through AddOrUpdateTemplateData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Windows;
using DataStructure;
using DataStructure.Config;
using DataStructure.Net;
using DataStructure.Permissions;
using DataStructure.Util;
using Main.Data;
using Main.Output.Management;
using Main.Output.Preview;
using Main.Output.Starting;
using Main.Output.TemplateGenerating.LabelTemplate;
using Main.Tools;
using UiSupporting;
using UiSupporting.UiUtilities;
using UtilitiesLib.Basic;
using UtilitiesLib.IO;
using WebApiCommon.Db;

namespace Main.Output {
    /// <summary>
    /// 出力機能を管理するクラス。
    /// <para>出力テンプレートの追加・更新・削除や、出力画面の表示を行う。</para>
    /// </summary>
    public class OutputManager {
        /// <summary>
        /// Excelテンプレートファイルの最大サイズ(MB)。
        /// </summary>
        private const long ExcelTemplateFileSizeMaxMb = 5;

        /// <summary>
        /// 共有設定の名前。
        /// </summary>
        private const string ShareSettingName = "output-template.setting";

        /// <summary>
        /// テンプレートを保存するバイナリーデータのカテゴリー名。
        /// </summary>
        private const string DataCategoryName = "tmplex";

        private readonly MainContainer _mainContainer;
        /// <summary>
        /// Turns the int table number stored in each entry back into a TableId in
        /// GetOutputTemplateData.
        /// </summary>
        private readonly IdCreator _idCreator;
        /// <summary>
        /// Per-user settings held for the whole lifetime of this manager; the setters below change
        /// this same object in place.
        /// </summary>
        private readonly OutputSettingContent _settingContent;
        /// <summary>
        /// The current template list. Outside the constructor it is replaced only as a whole,
        /// through SetContent. GetContent hands out only serialized clones of it.
        /// </summary>
        private OutputTemplateContent _content;
        /// <summary>
        /// Non-null only while the start window is open; the Closed handler resets it, which lets
        /// OutputStart refuse a second start.
        /// </summary>
        private OutputStartingWindow _startingWindow;
        /// <summary>
        /// Non-null only while the management window is open; the Closed handler resets it, so a
        /// later OpenManager call creates a new window.
        /// </summary>
        private OutputTemplateManagementWindow _managementWindow;

        private IDatabase Db => _mainContainer.Db;

        private DbPermissionsHolder DbPermissions => _mainContainer.DbPermissions;

        /// <summary>
        /// 出力テンプレートが変更された時に発生する。
        /// </summary>
        public event EventHandler ItemChanged;

        /// <summary>
        /// Null arguments become empty objects, so later code only has to guard against a null
        /// Items array, never a null content.
        /// </summary>
        public OutputManager(MainContainer mainContainer, OutputTemplateContent content, OutputSettingContent settingContent) {
            _mainContainer = mainContainer;
            _idCreator = new IdCreator(mainContainer.Db);
            _content = content ?? new OutputTemplateContent();
            _settingContent = settingContent ?? new OutputSettingContent();
            mainContainer.RegisterShareSettingsAction<OutputTemplateContent>(ShareSettingName, GetContent, UpdateShareSetting);
        }

        /// <summary>
        /// 出力テンプレート管理画面を開く。
        /// </summary>
        /// <param name="uiGlobal">UI共通。</param>
        public void OpenManager(UiGlobal uiGlobal) {
            ExternalLibrary.SetAsposeCellsLicense();
            if (!DbPermissions.CanManageOutputTemplate()) {
                uiGlobal.ShowNotPermittedMessage("出力テンプレート管理");
                return;
            }
            // Only one management window exists at a time; a second call brings the open one
            // forward instead of creating another.
            if (_managementWindow != null) {
                _managementWindow.Activate();
                return;
            }
            _managementWindow = new OutputTemplateManagementWindow(uiGlobal);
            _managementWindow.Closed += (sender, e) => _managementWindow = null;
            _managementWindow.Show();
        }

        /// <summary>
        /// Excelテンプレートファイルを確認する。
        /// </summary>
        /// <param name="path">ファイルのパス。</param>
        /// <returns>問題があればエラーメッセージ。なければnull。</returns>
        public static string CheckExcelTemplateFile(string path) {
            if (string.IsNullOrEmpty(path)) {
                return "Excelファイルのパスを指定してください。";
            }
            if (!System.IO.File.Exists(path)) {
                return "指定のExcelファイルが見つかりません。";
            }
            // The limit is compared in bytes, computed as long: 5 * 1024 * 1024 = 5,242,880. A
            // file of exactly that size passes and one byte more fails. The checks run in order,
            // so the first failing check decides the message.
            if (FileUtility.GetFileSize(path) > ExcelTemplateFileSizeMaxMb * 1024 * 1024) {
                return string.Format("Excelファイルが大き過ぎます。(最大：{0}MB)", ExcelTemplateFileSizeMaxMb);
            }
            return null;
        }

        /// <summary>
        /// 登録されている出力テンプレートの数を取得する。
        /// </summary>
        /// <returns>出力テンプレートの数。</returns>
        public int GetTemplateCount() {
            // A null Items array counts as zero templates.
            return _content.Items?.Length ?? 0;
        }

        /// <summary>
        /// 同じ名前の出力テンプレートが存在するか判定する。
        /// </summary>
        /// <param name="dataId">変更のテンプレートデータID。</param>
        /// <param name="name">変更の名前。</param>
        /// <returns>存在するなら、true。</returns>
        public bool HasSameName(TemplateDataId dataId, string name) {
            // The entry with dataId itself is skipped, so keeping a template's own name is not
            // reported as a clash.
            return _content.HasSameName(dataId, name);
        }

        /// <summary>
        /// 出力テンプレートが利用しているバイナリーデータの情報を追加する。
        /// </summary>
        /// <param name="info">バイナリーデータ情報。</param>
        public void GetBinaryDataInfo(BinaryDataInfo info) {
            // Adds one entry per template, keyed by its stored binary id under the shared category
            // name; with no Items nothing is added.
            var items = _content.Items?.Select(item => new BinaryDataInfo.Item {
                CategoryName = DataCategoryName,
                Id = item.TemplateId
            });
            if (items != null) {
                info.ItemList.AddRange(items);
            }
        }

        /// <summary>
        /// 出力テンプレート名の一覧を取得する。
        /// </summary>
        /// <returns>出力テンプレート名の配列。</returns>
        public string[] GetTemplateNames() {
            return _content.Items?.Select(item => item.Name).ToArray() ?? ConstData.EmptyStrings;
        }

        /// <summary>
        /// 出力テンプレートコンテンツの複製を取得する。
        /// </summary>
        /// <param name="args">設定データ引数。</param>
        /// <returns>出力テンプレートコンテンツ。</returns>
        public OutputTemplateContent GetContent(SettingDataArgs args = null) {
            // Returns a deep copy made by serializing and deserializing, so callers, including the
            // shared-setting machinery, can change it without touching _content; args is not used.
            return JsonUtility.SerializingClone(_content);
        }

        /// <summary>
        /// Receives a list replaced from outside; it is saved and ItemChanged is raised exactly as
        /// for a local change.
        /// </summary>
        private void UpdateShareSetting(OutputTemplateContent content) {
            SetContent(content);
        }

        /// <summary>
        /// 出力テンプレートコンテンツを設定する。
        /// </summary>
        /// <param name="content">出力テンプレートコンテンツ。</param>
        /// <param name="saveLog">保存するなら、true。</param>
        public void SetContent(OutputTemplateContent content, bool saveLog = true) {
            // The object is kept as given, without copying. Subscribers hear ItemChanged after the
            // optional save.
            _content = content;
            if (saveLog) {
                _mainContainer.SaveContent();
            }
            ItemChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// 出力設定コンテンツを取得する。
        /// </summary>
        /// <returns>出力設定コンテンツ。</returns>
        public OutputSettingContent GetSettingContent() {
            return _settingContent;
        }

        /// <summary>
        /// 最後に選択したテンプレート名を設定する。
        /// </summary>
        /// <param name="templateName">テンプレート名。</param>
        public void SetSelectedTemplateName(string templateName) {
            _settingContent.LastSelectedTemplateName = templateName;
        }

        /// <summary>
        /// 最後に設定したラベル用紙情報を設定する。
        /// </summary>
        /// <param name="paperInfo">ラベル用紙情報。</param>
        public void SetPaperInfo(LabelPaperInfo paperInfo) {
            _settingContent.LastLabelPaper = paperInfo;
        }

        /// <summary>
        /// 出力開始設定コンテンツを設定する。
        /// </summary>
        /// <param name="content">出力開始設定コンテンツ。</param>
        /// <param name="tableId">テーブルID。</param>
        /// <param name="openFrom">開始元。</param>
        public void SetStartingSettingContent(OutputStartingSettingContent content, TableId tableId, OpenFrom openFrom) {
            // The needed dictionary is created on demand, so this also works on a freshly created
            // settings object.
            _settingContent.SetStartingContent(content, tableId, openFrom);
        }

        /// <summary>
        /// 出力開始画面を開く。
        /// </summary>
        /// <param name="uiGlobal">UI共通。</param>
        /// <param name="table">対象のテーブル。</param>
        /// <param name="properties">出力するテーブルの情報。</param>
        /// <param name="openFrom">開始元。</param>
        public void OutputStart(UiGlobal uiGlobal, ITable table, OutputProperties properties, OpenFrom openFrom) {
            ExternalLibrary.SetAsposeCellsLicense();
            // Only one output may be in progress: while the start window exists, the user is told
            // so and that window is brought forward.
            if (_startingWindow != null) {
                uiGlobal.ShowMessage("出力処理中です。", "出力", MessageBoxButton.OK, null);
                ControlUtility.ActivateWindow(_startingWindow);
                return;
            }
            // May be null when nothing was saved for this table and origin; the window receives it
            // as is.
            var startingContent = _settingContent.GetStartingContent(table.Id, openFrom);
            _startingWindow = new OutputStartingWindow(uiGlobal, table, properties, openFrom, startingContent);
            _startingWindow.Closed += (sender, e) => _startingWindow = null;
            _startingWindow.Show();
        }

        /// <summary>
        /// 出力テンプレートを新規作成する。
        /// </summary>
        /// <param name="uiGlobal">UI共通。</param>
        /// <param name="parentWindow">親ウィンドウ。</param>
        /// <param name="table">対象のテーブル。</param>
        /// <param name="getTargetRecordsFunc">対象のレコードを取得するFUNCTION。</param>
        /// <returns>作成した出力テンプレートデータ。中止した場合はnull。</returns>
        public async Task<OutputTemplateData> NewTemplate(UiGlobal uiGlobal, Window parentWindow, ITable table, Func<IList<IRootRecord>> getTargetRecordsFunc) {
            // Adding checks a database-wide function permission, while edit and rename check
            // permission for the individual template id.
            if (!DbPermissions.CanUseDbFunction(DbFunctionType.OutputTemplateAdd)) {
                uiGlobal.ShowNotPermittedMessage("出力テンプレート追加");
                return null;
            }
            // The new flow starts with the uninitialized data id; a real id is assigned only
            // inside UpdateLayoutContent when the entry is saved.
            var context = GetTemplateCreatingContext(uiGlobal, parentWindow, table, TemplateOperatingContext.ActionMode.Add, TemplateDataId.UninitializedId, getTargetRecordsFunc);
            context.OpenNewTemplateWindow();
            await context.WaitForClosed();
            if (!context.IsOk) {
                return null;
            }
            // A template left without a name is used once and not stored: it gets the unregistered
            // id and no binary data is uploaded.
            if (!context.HasTemplateName) {
                return context.GetTemplateData(TemplateDataId.UnregisteredId, null);
            }
            // A named new template has its workbook uploaded first; its entry is then added with
            // no previous content to compare against.
            return await AddOrUpdateTemplateData(uiGlobal, context, DbSettingEditType.Add, null);
        }

        /// <summary>
        /// 出力テンプレートを編集する。
        /// </summary>
        /// <param name="uiGlobal">UI共通。</param>
        /// <param name="parentWindow">親ウィンドウ。</param>
        /// <param name="templateData">編集する出力テンプレートデータ。</param>
        /// <param name="getTargetRecordsFunc">対象のレコードを取得するFUNCTION。</param>
        /// <returns>編集後の出力テンプレートデータ。中止した場合はnull。</returns>
        public async Task<OutputTemplateData> EditTemplate(UiGlobal uiGlobal, Window parentWindow, OutputTemplateData templateData, Func<IList<IRootRecord>> getTargetRecordsFunc) {
            if (!DbPermissions.CanUseOutputFunction(OutputFunctionType.OutputTemplateUpdate, templateData.Id)) {
                uiGlobal.ShowNotPermittedMessage("「" + templateData.DisplayName + "」テンプレート更新");
                return null;
            }
            // Keeps the entry as it was before editing, so ProcessItemContent can detect that
            // another user changed it in the meantime.
            var prevItemContent = templateData.GetContent();
            var table = templateData.TargetTable;
            var context = GetTemplateCreatingContext(uiGlobal, parentWindow, table, TemplateOperatingContext.ActionMode.Edit, templateData.Id, getTargetRecordsFunc);
            context.TemplateName = templateData.Name;
            context.CustomFileNameFormula = templateData.CustomFileNameFormula;

            // Loads the stored workbook and caches it on templateData; null means loading failed,
            // and a message was already shown.
            var template = await templateData.LoadTemplateData(uiGlobal, this);
            if (template == null) {
                return null;
            }
            // Copying happens under the database access lock, like the other reads of template and
            // table data in this class.
            using (Db.BeginAccessLock()) {
                // 編集中の変更が元のテンプレートに反映されないように複製する。
                var workbook = WorkbookManipulator.CopyWorkbook(template.Workbook);
                var mappingData = template.MappingData.Duplicate(table);
                context.SetTemplateData(new WorkbookData(workbook, template.ContainsMacro), mappingData);
            }

            context.OpenMappingWindow();
            await context.WaitForClosed();
            if (!context.IsOk) {
                return null;
            }
            // If the name was cleared while editing, the result is a one-off unregistered template
            // and the stored entry is left unchanged.
            if (!context.HasTemplateName) {
                return context.GetTemplateData(TemplateDataId.UnregisteredId, null);
            }
            // No template id is passed, so the edited workbook is uploaded as new binary data and
            // the entry is pointed at the new id.
            return await AddOrUpdateTemplateData(uiGlobal, context, DbSettingEditType.Update, prevItemContent);
        }

        /// <summary>
        /// 出力テンプレートの名前を変更する。
        /// </summary>
        /// <param name="uiGlobal">UI共通。</param>
        /// <param name="parentWindow">親ウィンドウ。</param>
        /// <param name="templateData">変更する出力テンプレートデータ。</param>
        /// <returns>変更後の出力テンプレートデータ。中止した場合はnull。</returns>
        public async Task<OutputTemplateData> RenameTemplate(UiGlobal uiGlobal, Window parentWindow, OutputTemplateData templateData) {
            if (!DbPermissions.CanUseOutputFunction(OutputFunctionType.OutputTemplateUpdate, templateData.Id)) {
                uiGlobal.ShowNotPermittedMessage("「" + templateData.DisplayName + "」テンプレート更新");
                return null;
            }
            var prevItemContent = templateData.GetContent();
            // A rename only asks for a name; no records function is given because no mapping or
            // preview window is opened.
            var context = GetTemplateCreatingContext(uiGlobal, parentWindow, templateData.TargetTable, TemplateOperatingContext.ActionMode.NameChange, templateData.Id, null);
            context.TemplateName = templateData.Name;
            context.CustomFileNameFormula = templateData.CustomFileNameFormula;
            context.OpenTemplateNamingWindow(templateData.MappingType);
            await context.WaitForClosed();
            if (!context.IsOk) {
                return null;
            }

            // The template is loaded only after the dialog is confirmed, so a cancelled rename
            // downloads nothing.
            var template = await templateData.LoadTemplateData(uiGlobal, this);
            if (template == null) {
                return null;
            }
            // Unlike EditTemplate, the loaded workbook and mapping are passed without copying.
            context.SetTemplateData(template.WorkbookData, template.MappingData);
            // テンプレート本体は変わらないので、既存のテンプレートIDをそのまま使う。
            return await AddOrUpdateTemplateData(uiGlobal, context, DbSettingEditType.Update, prevItemContent, templateData.TemplateId);
        }

        /// <summary>
        /// 出力プレビュー画面を開く。
        /// </summary>
        /// <param name="uiGlobal">UI共通。</param>
        /// <param name="parentWindow">親ウィンドウ。</param>
        /// <param name="table">対象のテーブル。</param>
        /// <param name="template">テンプレートデータ。</param>
        /// <param name="templateData">出力テンプレートデータ。</param>
        /// <param name="getTargetRecordsFunc">対象のレコードを取得するFUNCTION。</param>
        /// <param name="option">プレビューのオプション。</param>
        public void OpenPreview(UiGlobal uiGlobal, Window parentWindow, ITable table, OutputTemplateData.Template template, OutputTemplateData templateData, Func<IList<IRootRecord>> getTargetRecordsFunc, OutputPreviewOption option = null) {
            // Preview neither checks permissions nor waits for the window; it opens the window on
            // template data the caller has already loaded.
            var context = GetTemplateCreatingContext(uiGlobal, parentWindow, table, TemplateOperatingContext.ActionMode.Preview, templateData.Id, getTargetRecordsFunc);
            context.TemplateName = templateData.Name;
            context.CustomFileNameFormula = templateData.CustomFileNameFormula;
            context.SetTemplateData(template.WorkbookData, template.MappingData);
            context.OpenOutputPreviewWindow(option);
        }

        private static TemplateOperatingContext GetTemplateCreatingContext(UiGlobal uiGlobal, Window parentWindow, ITable table, TemplateOperatingContext.ActionMode mode, TemplateDataId dataId, Func<IList<IRootRecord>> getTargetRecordsFunc) {
            return new TemplateOperatingContext(uiGlobal, parentWindow, mode, dataId, getTargetRecordsFunc) {
                Table = table
            };
        }

        /// <summary>
        /// 出力テンプレートデータの一覧を名前順で取得する。
        /// </summary>
        /// <param name="targetTable">対象のテーブル。nullなら全てのテーブル。</param>
        /// <param name="dbPermissions">権限。nullなら権限で絞り込まない。</param>
        /// <returns>出力テンプレートデータのリスト。</returns>
        public List<OutputTemplateData> GetTemplateDataList(ITable targetTable = null, DbPermissionsHolder dbPermissions = null) {
            // GetOutputTemplateData drops entries for other tables by returning null. With
            // dbPermissions given, an entry also needs both a visible table and permission to use
            // the template; with null, every remaining entry passes.
            using (Db.BeginAccessLock()) {
                var list = _content.Items?
                    .Select(item => GetOutputTemplateData(item, targetTable))
                    .Where(data => data != null
                        && (dbPermissions?.IsTableVisible(data.TargetTable.Id, null) ?? true)
                        && (dbPermissions?.CanUseOutputTemplate(data.Id) ?? true))
                    .ToList() ?? new List<OutputTemplateData>();
                // Sorts in place by name with string.Compare, which uses the current culture.
                list.Sort(TemplateDataComparison);
                return list;
            }
        }

        private static int TemplateDataComparison(OutputTemplateData x, OutputTemplateData y) {
            return string.Compare(x.Name, y.Name);
        }

        /// <summary>
        /// Returns null when targetTable is given and the entry belongs to a different table.
        /// Otherwise it looks the table up in the database, so callers hold the access lock.
        /// </summary>
        private OutputTemplateData GetOutputTemplateData(OutputTemplateItemContent content, ITable targetTable) {
            var tableId = _idCreator.GetTableId(content.Table);
            if (targetTable != null && targetTable.Id != tableId) {
                return null;
            }
            var table = Db.GetTable(tableId);
            return new OutputTemplateData(content.GetTemplateDataId(), content.Name, table, content.MappingType, content.CustomFileNameFormula, content.TemplateId);
        }

        private async Task<OutputTemplateData> AddOrUpdateTemplateData(UiGlobal uiGlobal, TemplateOperatingContext context, DbSettingEditType editType, OutputTemplateItemContent prevItemContent, long templateId = OutputTemplateData.UninitializedTemplateId) {
            // New binary data is uploaded only when no existing id is passed, as in add and edit.
            // An upload failure shows its own message and returns null before the entry list is
            // touched.
            if (templateId == OutputTemplateData.UninitializedTemplateId) {
                var bytes = GetBytes(context.GetTemplate());
                templateId = await AddTemplateAsync(uiGlobal, bytes);
                if (templateId == OutputTemplateData.UninitializedTemplateId) {
                    return null;
                }
            }

            // New templates have no previous content and get the uninitialized id, which
            // UpdateLayoutContent replaces with the next free number.
            var dataId = prevItemContent?.GetTemplateDataId() ?? TemplateDataId.UninitializedId;
            var data = context.GetTemplateData(dataId, null);
            var itemContent = data.GetContent();
            // The entry built from the context is given the binary id that was just uploaded or
            // reused.
            itemContent.TemplateId = templateId;
            var param = new UpdateParam {
                ItemContent = itemContent,
                PrevItemContent = prevItemContent
            };
            // Name clashes and conflicts come back as message strings. Going over the template
            // count limit is thrown from inside the update and shown here instead.
            try {
                var errorMessage = await UpdateLayoutContent(param, editType);
                if (errorMessage != null) {
                    uiGlobal.ShowMessage(errorMessage, null, MessageBoxButton.OK, null);
                    return null;
                }
            }
            catch (RestrictionException ex) {
                uiGlobal.ShowRestrictionMessage(ex, null);
                return null;
            }

            using (Db.BeginAccessLock()) {
                // The returned data is built from the entry as actually stored, including its
                // final id.
                return GetOutputTemplateData(param.ResultContent, data.TargetTable);
            }
        }

        /// <summary>
        /// Serializing the workbook and mapping runs under the database access lock.
        /// </summary>
        private byte[] GetBytes(OutputTemplateData.Template template) {
            using (Db.BeginAccessLock()) {
                return template.GetBytes();
            }
        }

        /// <summary>
        /// Returns the id the database assigns to the uploaded bytes. On a serialization or network
        /// exception it logs the byte count, shows a message and returns UninitializedTemplateId,
        /// which callers treat as failure. Other exception types are not caught here.
        /// </summary>
        private async Task<long> AddTemplateAsync(UiGlobal uiGlobal, byte[] templateBytes) {
            Exception error;
            string message;
            try {
                return await Db.AddBinaryDataAsync(DataCategoryName, templateBytes);
            }
            catch (SerializationException ex) {
                error = ex;
                message = "テンプレートの保存に失敗しました。";
            }
            catch (NetworkException ex) {
                error = ex;
                message = "通信エラーでテンプレートを保存出来ませんでした。しばらくしてからやり直して下さい。";
            }
            App.WriteErrorLog(string.Format("AddTemplate error ({0} bytes)", templateBytes?.Length), error);
            uiGlobal.ShowMessage(message, null, MessageBoxButton.OK, null);
            return OutputTemplateData.UninitializedTemplateId;
        }

        /// <summary>
        /// テンプレートデータを読み込む。
        /// </summary>
        /// <param name="uiGlobal">UI共通。nullならエラーメッセージを表示しない。</param>
        /// <param name="templateId">テンプレートID。</param>
        /// <param name="targetTable">対象のテーブル。</param>
        /// <param name="mappingType">マッピングタイプ。</param>
        /// <returns>テンプレートデータ。失敗した場合はnull。</returns>
        public async Task<OutputTemplateData.Template> GetTemplate(UiGlobal uiGlobal, long templateId, ITable targetTable, MappingType mappingType) {
            Exception error;
            string message;
            try {
                // A missing binary is not an exception: null bytes lead to a not-found message,
                // and no exception is attached to the log entry.
                var bytes = await Db.GetBinaryDataAsync(DataCategoryName, templateId);
                if (bytes != null) {
                    return OutputTemplateData.Template.GetTemplate(bytes, targetTable, mappingType);
                }
                error = null;
                message = "テンプレートが見つかりません。";
            }
            catch (SerializationException ex) {
                error = ex;
                message = "テンプレートの読み込みに失敗しました。";
            }
            catch (NetworkException ex) {
                error = ex;
                message = "通信エラーでテンプレートを読み込み出来ませんでした。しばらくしてからやり直して下さい。";
            }
            // Only failure paths reach this line; error is null in the not-found case.
            App.WriteErrorLog(string.Format("GetTemplate error (id={0})", templateId), error);
            // With a null uiGlobal the failure is only logged, not shown.
            uiGlobal?.ShowMessage(message, null, MessageBoxButton.OK, null);
            return null;
        }

        /// <summary>
        /// 出力テンプレートを削除する。
        /// </summary>
        /// <param name="dataId">テンプレートデータID。</param>
        /// <returns>エラーメッセージ。成功した場合はnull。</returns>
        public async Task<string> DeleteLayoutContent(TemplateDataId dataId) {
            // Deletion passes prevCheck false and no previous content, so it goes ahead even if
            // another user edited the entry after it was read.
            return await ProcessItemContent(dataId, (content, settingSub) => {
                var name = content.GetTemplateName(dataId);
                // No entry with that id means it was already removed, so an error is returned and
                // nothing is sent.
                if (!content.Delete(dataId)) {
                    return "既に削除済みです。";
                }
                // The name was read before deletion, so the setting record can still name the
                // removed entry.
                settingSub.Edit = DbSettingEditType.Delete;
                settingSub.SubName = name;
                return null;
            }, null, false);
        }

        private async Task<string> UpdateLayoutContent(UpdateParam param, DbSettingEditType editType) {
            // The callback gets the fresh clone made in each pass of ProcessItemContent and runs
            // again whenever a send has to be retried.
            return await ProcessItemContent(param.ItemContent.GetTemplateDataId(), (content, settingSub) => {
                // Cloned in each pass so the id assigned below never lands in param.ItemContent; a
                // retry then takes a fresh number from the newer content.
                var item = JsonUtility.SerializingClone(param.ItemContent);
                if (item.GetTemplateDataId() == TemplateDataId.UninitializedId) {
                    // For example, with LastItemId 7 the new entry gets 8, and Update raises
                    // LastItemId to 8. Delete never lowers it, so numbers are not handed out
                    // again.
                    item.Id = content.LastItemId + 1;
                }
                // Checked against the latest clone, so a clash with an entry another user added is
                // also caught.
                if (content.HasSameName(item)) {
                    return "名前が重複します。別の名前でやり直して下さい。";
                }
                content.Update(item);
                // The count limit is checked after adding. Throwing leaves the loop without
                // sending, and AddOrUpdateTemplateData turns the exception into a message.
                var restrictionException = CheckRestriction(Db.Restriction, content);
                if (restrictionException != null) {
                    throw restrictionException;
                }
                settingSub.Edit = editType;
                settingSub.SubName = item.Name;
                // The stored entry goes back through param because the callback can only return an
                // error string.
                param.ResultContent = item;
                return null;
            }, param.PrevItemContent);
        }

        /// <summary>
        /// 出力テンプレートコンテンツを変更して共有設定に送信する。
        /// <para>他のユーザーと競合した場合はやり直す。</para>
        /// </summary>
        private async Task<string> ProcessItemContent(TemplateDataId dataId, Func<OutputTemplateContent, DbSettingSubContent, string> func, OutputTemplateItemContent prevItemContent, bool prevCheck = true) {
            // Each pass records both ages before cloning, so the send can tell whether the shared
            // setting or the database changed after this snapshot.
            while (true) {
                var shareSettingAge = Db.ShareSettingAge;
                var age = Db.Age;
                var content = JsonUtility.SerializingClone(_content);
                var currentItem = content.FindItem(dataId);
                // With prevCheck, the stored entry must still serialize the same as the caller's
                // earlier copy. Any difference stops the operation with a message, without
                // retrying.
                if (prevCheck && !JsonUtility.SerializingCompare(prevItemContent, currentItem)) {
                    return "別のユーザーによって更新されています。再度実行して下さい。";
                }

                var settingSub = new DbSettingSubContent();
                var errorMessage = func(content, settingSub);
                if (errorMessage != null) {
                    return errorMessage;
                }

                // ShouldRetry starts a new pass from a fresh snapshot, and any other error is
                // returned as text. On success the edited clone becomes the local list and is
                // saved through SetContent.
                using (var result = await _mainContainer.SendShareSettingAsync(ShareSettingName, content, shareSettingAge, age, settingSub)) {
                    if (result.ShouldRetry) {
                        continue;
                    }
                    if (result.HasError) {
                        return result.GetErrorMessage();
                    }
                    SetContent(content);
                    return null;
                }
            }
        }

        /// <summary>
        /// 出力テンプレート数の制限を確認する。
        /// </summary>
        /// <param name="restriction">制限。</param>
        /// <param name="content">確認する出力テンプレートコンテンツ。nullなら現在のコンテンツ。</param>
        /// <returns>制限を超えていれば例外。超えていなければnull。</returns>
        public RestrictionException CheckRestriction(Restriction restriction, OutputTemplateContent content = null) {
            // A null content means the current list is checked.
            if (content == null) {
                content = _content;
            }
            // Only going over the limit fails: with a limit of 10, 10 entries pass and 11 fail.
            if ((content.Items?.Length ?? 0) > restriction.OutputTemplateCount) {
                return new RestrictionException(restriction, Restriction.Type.OutputTemplateCount);
            }
            return null;
        }

        /// <summary>
        /// 更新処理の受け渡し情報。
        /// </summary>
        private class UpdateParam {
            public OutputTemplateItemContent ItemContent { get; set; }

            public OutputTemplateItemContent PrevItemContent { get; set; }

            /// <summary>
            /// Set by the update callback to the entry as stored, with its final id; stays null
            /// when the update returns an error.
            /// </summary>
            public OutputTemplateItemContent ResultContent { get; set; }
        }

        /// <summary>
        /// 出力の開始元。
        /// </summary>
        public enum OpenFrom {
            /// <summary>
            /// Card and Table each select their own per-table dictionary in OutputSettingContent,
            /// so one table keeps separate start settings for each origin.
            /// </summary>
            Card = 0,
            Table = 1,
        }
    }
}
