/*
 * Lets the user choose a template, a set of target records and an output type, then runs the
 * output with progress shown in a waiting dialog. The constructor wires the controls, fills the
 * template combo and restores the saved template; the output-type radio buttons and their option
 * panes are built only when the window has loaded. Every change of template, target or output type
 * goes through UpdateControlsAndOptionPane, which shows the matching pane and refreshes the
 * buttons. Done checks the selection, permission and pane input, saves the settings, gathers the
 * records and builds the extractor and runner before output starts. The template list, the kept
 * unregistered template, the label arguments and the option data shared with the panes are the
 * state these steps share.
 */
using CommonData;
using DataStructure;
using DataStructure.Keys;
using DataStructure.Permissions;
using Infragistics.Controls.Editors;
using Infragistics.Windows.Ribbon;
using Main.Data;
using Main.Output.Preview;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using UiSupporting;
using UiSupporting.Dialogs;
using UiSupporting.UiUtilities;
using UtilitiesLib.Basic;
using UtilitiesLib.IO;
using WebApiCommon.VerInfo;

namespace Main.Output.Starting
{
    public partial class OutputStartingWindow
    {
        /// <summary>
        /// These pass-through properties read _uiGlobal on each access, so OutputManager is looked
        /// up through the main container every time it is used.
        /// </summary>
        internal UiGlobal UiGlobal => _uiGlobal;
        internal IDatabase Db => _uiGlobal.Db;
        private MainContainer Main => _uiGlobal.Container<MainContainer>();
        private DbPermissionsHolder DbPermissions => _uiGlobal.DbPermissions;
        internal OutputManager OutputManager => Main.OutputManager;

        /// <summary>
        /// These prefixes become the target radio button captions, with the record count appended
        /// by SetupTargetRadioButton.
        /// </summary>
        private const string AllRecordsButtonName = "DB登録レコード";
        private const string ShownRecordsButtonName = "表示レコード";
        private const string SelectedRecordsButtonName = "選択レコード";

        private readonly UiGlobal _uiGlobal;
        private readonly ITable _table;
        private readonly OutputProperties _properties;
        private readonly OutputManager.OpenFrom _openFrom;
        /// <summary>
        /// Filled only by InitializeControls after Loaded. Until then GetSelectedOutputType finds
        /// no checked button and returns the default OutputType value.
        /// </summary>
        private readonly List<RadioButton> _outputTypeRadioButtonList = new List<RadioButton>();
        private readonly OutputOptionData _optionData;
        /// <summary>
        /// Holds panes only for output types that have one. None has no entry, so selecting None
        /// disables the option group box.
        /// </summary>
        private readonly Dictionary<OutputType, IOptionPane> _optionPaneDic = new Dictionary<OutputType, IOptionPane>();
        /// <summary>
        /// Disables MainGrid while awaited template, delete and output operations run.
        /// </summary>
        private readonly UiSupporting.UiUtilities.UiLocker _uiLocker;
        private IList<OutputTemplateData> _templateDataList;
        /// <summary>
        /// A template returned by New or Edit that is flagged unregistered. The manager's list does
        /// not include it, so UpdateTemplateComboItems appends it again on every refresh.
        /// </summary>
        private OutputTemplateData _unregisteredTemplateData;
        /// <summary>
        /// Label arguments passed to preview and output. They are replaced only when the label
        /// option dialog is accepted.
        /// </summary>
        private CellDataExtractor.LabelArgs _labelArgs = new CellDataExtractor.LabelArgs();

        public OutputStartingWindow(
            UiGlobal uiGlobal, ITable table, OutputProperties properties, OutputManager.OpenFrom openFrom,
            OutputStartingSettingContent settingContent)
        {
            // Runs first because the steps below use the named controls it creates.
            InitializeComponent();

            _uiGlobal = uiGlobal;
            _table = table;
            _properties = properties;
            _openFrom = openFrom;
            // settingContent may be null. The null-conditional passes a null option to
            // OutputOptionData in that case.
            _optionData = new OutputOptionData(settingContent?.Option);

            _uiLocker = new UiSupporting.UiUtilities.UiLocker(MainGrid);

            if (!DbPermissions.CanAddOutputTemplate())
            {
                NewTemplateButton.Visibility = Visibility.Collapsed;
            }

            {
                // The check covers the ids of every template listed for this table and hides Edit
                // and Delete for the whole window. Delete repeats the check per template.
                var templateIds = OutputManager.GetTemplateDataList(_table, DbPermissions).Select(t => t.Id).ToArray();
                if (!DbPermissions.IsVisibleOutputFunction(templateIds, OutputFunctionType.OutputTemplateUpdate))
                {
                    EditTemplateButton.Visibility = Visibility.Collapsed;
                    DeleteTemplateButton.Visibility = Visibility.Collapsed;
                }
            }

            HeadTextBlock.Text = $"{table.Name} レコードを出力します。";

            // The combo shows DisplayName and uses the template Id as its selected value.
            ControlUtility.SetupSelectComboEditor(TemplateComboEditor);
            TemplateComboEditor.DisplayMemberPath = nameof(OutputTemplateData.DisplayName);
            TemplateComboEditor.SelectedValuePath = nameof(OutputTemplateData.Id);
            TemplateComboEditor.CustomValueEnteredAction = CustomValueEnteredActions.RaiseEventOnly;

            SelectedRecordsHelpLink.SetHelp("表形式にてレコードを選択している場合のみ有効になります。(複数選択可)\n【複数選択の方法】\n ・連続選択 → レコード選択領域をドラッグ\n ・個別指定 → レコード選択領域をCTRL＋クリック");

            // Runs before the template list is set, so the target buttons and their counts are
            // ready for the first UpdateControlsAndOptionPane call.
            SetupTargetRadioButtons();

            HelpHyperlink.Click += (a, b) => uiGlobal.JumpWebPage("https://www.help.example/_output/");

            // The output-type buttons are found by name inside OutputTypeGroupBox only after
            // loading. The saved output type is restored, or None when there are no saved
            // settings.
            Loaded += (a, b) => InitializeControls(settingContent?.OutputType ?? OutputType.None);

            // The window subscribes to the manager's ItemChanged event. The Closed handler below
            // removes the subscription, so the manager keeps no reference to a closed window.
            OutputManager.ItemChanged += OutputManagerItemChanged;
            TemplateComboEditor.SelectionChanged += (a, b) => UpdateControlsAndOptionPane();
            NewTemplateButton.Click += NewTemplateButtonClick;
            EditTemplateButton.Click += EditTemplateButtonClick;
            DeleteTemplateButton.Click += DeleteTemplateButtonClick;
            TemplateOptionButton.Click += TemplateOptionButtonClick;
            PreviewButton.Click += PreviewButtonClick;
            OkButton.Click += OkButtonClick;
            CancelButton.Click += (a, b) => Close();
            Closed += (a, b) => OutputManager.ItemChanged -= OutputManagerItemChanged;

            UpdateTemplateComboItems();
            // A missing saved id maps to UninitializedId. No listed template is expected to match
            // it, so the first template is chosen instead, or nothing if the list is empty.
            var templateId = settingContent?.TemplateId != null ? new TemplateDataId(settingContent.TemplateId.Value) : TemplateDataId.UninitializedId;
            TemplateComboEditor.SelectedItem = _templateDataList.FirstOrDefault(data => data.Id == templateId) ?? _templateDataList.FirstOrDefault();

            // The output-type list is still empty at this point, so the option box starts disabled
            // and hidden until Loaded fills it.
            UpdateControlsAndOptionPane();
        }

        /// <summary>
        /// Builds the snapshot that Done stores through SetStartingSettingContent. The constructor
        /// reads the same three values back through settingContent.
        /// </summary>
        private OutputStartingSettingContent GetSettingContent()
        {
            var ret = new OutputStartingSettingContent();
            ret.TemplateId = GetSelectedTemplateData()?.Id.Value;
            ret.OutputType = GetSelectedOutputType();
            ret.Option = _optionData.GetContent();
            return ret;
        }

        private void SetupTargetRadioButtons()
        {
            // The three counts are read under one database access lock.
            using (Db.BeginAccessLock())
            {
                SetupTargetRadioButton(AllRecordsButton, AllRecordsButtonName, _table.GetRecordCount());
                SetupTargetRadioButton(ShownRecordsButton, ShownRecordsButtonName, _properties.GetShownRecordCount());
                SetupTargetRadioButton(
                    SelectedRecordsButton, SelectedRecordsButtonName, _properties.GetSelectedRecordCount());
            }
        }

        private void SetupTargetRadioButton(RadioButton radioButton, string label, int count)
        {
            // The count is formatted with separators, so 1234 records appear as "1,234" in the
            // caption.
            radioButton.Content = $"{label} ({StringUtility.ToCommaString(count)} レコード)";
            radioButton.IsEnabled = count > 0;
            // Each enabled button is checked in turn: all, then shown, then selected. When they
            // form one group, the last enabled one stays checked; for example, Selected stays
            // checked when any records are selected.
            radioButton.IsChecked = radioButton.IsEnabled;

            // The handler is attached after the initial check, so the setup above does not trigger
            // an update.
            radioButton.Checked += (a, b) => UpdateControlsAndOptionPane();
        }

        private void InitializeControls(OutputType selectedOutputType)
        {
            foreach (OutputType type in Enum.GetValues(typeof(OutputType)))
            {
                if (type == OutputType.None)
                    continue;

                // Each non-None value expects a button named from the enum value; for example,
                // Excel gives TypeExcelRadioButton. If the button is missing, the cast gives null
                // and setting Tag throws.
                var name = $"Type{type}RadioButton";
                var radioButton = Infragistics.Windows.Utilities.GetDescendantFromName(OutputTypeGroupBox, name) as RadioButton;
                radioButton.Tag = type;
                // Only the saved type is checked. With None, no output type is selected.
                radioButton.IsChecked = type == selectedOutputType;
                radioButton.Checked += (a, b) => UpdateControlsAndOptionPane();
                _outputTypeRadioButtonList.Add(radioButton);

                // The Printer pane receives Done as a callback. Each file type gets its own
                // FileOptionPane, but all panes share _optionData.
                var optionPane = GetOptionPane(type);
                if (optionPane != null)
                {
                    // Every pane is stacked in OptionGrid. Visibility, switched in
                    // UpdateControlsAndOptionPane, decides which one shows.
                    var obj = (UserControl)optionPane;
                    obj.VerticalAlignment = VerticalAlignment.Top;
                    OptionGrid.Children.Add(obj);
                    _optionPaneDic[type] = optionPane;
                }
            }

            UpdateControlsAndOptionPane();
        }

        private IOptionPane GetOptionPane(OutputType type)
        {
            switch (type)
            {
                case OutputType.None:
                    return null;

                case OutputType.Printer:
                    return new PrinterOptionPane(_optionData, Done);

                case OutputType.Excel:
                case OutputType.Pdf:
                case OutputType.Html:
                    return new FileOptionPane(_optionData, this);

                default:
                    // Values this switch does not cover throw, which also makes InitializeControls
                    // throw while it loops over the enum.
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
        }

        /// <summary>
        /// Uses the same grouping as GetOptionPane. Done uses it to decide whether the
        /// folder-recreation step applies.
        /// </summary>
        internal static bool IsFileOutput(OutputType type)
        {
            switch (type)
            {
                case OutputType.None:
                    return false;

                case OutputType.Printer:
                    return false;

                case OutputType.Excel:
                case OutputType.Pdf:
                case OutputType.Html:
                    return true;

                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
        }

        internal OutputType GetSelectedOutputType()
        {
            // Reads the Tag of the first checked button. When none is checked, the nullable
            // default gives default(OutputType).
            return (_outputTypeRadioButtonList.FirstOrDefault(r => r.IsChecked.GetValueOrDefault())?.Tag as OutputType?)
                .GetValueOrDefault();
        }

        /// <summary>
        /// Rebuilds the combo when the manager reports a change, keeping the current selection by
        /// Id.
        /// </summary>
        private void OutputManagerItemChanged(object sender, EventArgs e)
        {
            UpdateTemplateComboItems();
        }

        private void UpdateControlsAndOptionPane()
        {
            var outputType = GetSelectedOutputType();
            // The header shows the type's display name, or a generic caption when no type is
            // selected.
            var name = outputType == OutputType.None ? null : NameAttribute.GetName(outputType);
            OptionGroupBox.Header = name == null ? "出力詳細" : $"{name} 出力詳細";
            // TryGetValue leaves optionPane null when the type has no pane, so only the group box
            // is disabled and no pane is shown.
            OptionGroupBox.IsEnabled = _optionPaneDic.TryGetValue(outputType, out var optionPane);
            foreach (var pane in _optionPaneDic.Values)
            {
                pane.Visibility = Visibility.Collapsed;
            }

            if (optionPane != null)
            {
                optionPane.Visibility = Visibility.Visible;
                // The returned task is not awaited, so the pane finishes updating after this
                // method returns.
                optionPane.UpdateControlsAsync();
            }

            UpdateControls();
        }

        private void UpdateControls()
        {
            // Edit and Delete stay enabled only while a template is selected.
            var selected = TemplateComboEditor.SelectedItem != null;
            EditTemplateButton.IsEnabled = selected;
            DeleteTemplateButton.IsEnabled = selected;
            UpdateTemplateOption();

            // The option group is hidden when no pane is visible, which happens when no output
            // type with a pane is selected.
            var anyOption = _optionPaneDic.Values.Any(pane => pane.Visibility == Visibility.Visible);
            OptionGroupBox.Visibility = anyOption ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateTemplateComboItems()
        {
            // The selection is read before ItemsSource is replaced, because the new source may
            // drop it.
            var selectedData = GetSelectedTemplateData();

            var list = OutputManager.GetTemplateDataList(_table, DbPermissions);
            if (_unregisteredTemplateData != null)
            {
                // The kept unregistered template is appended last, after the templates from the
                // manager.
                list.Add(_unregisteredTemplateData);
            }

            TemplateComboEditor.ItemsSource = _templateDataList = list;
            // The previous selection is restored through the matching item in the new list.
            TemplateComboEditor.SelectedItem = FindFromDataList(selectedData);
        }

        internal OutputTemplateData GetSelectedTemplateData()
        {
            return TemplateComboEditor.SelectedItem as OutputTemplateData;
        }

        private OutputTemplateData FindFromDataList(OutputTemplateData data)
        {
            if (data == null)
            {
                return null;
            }

            // Matches by Id so the new list's instance is selected. If there is no match, the old
            // object itself is returned and selected.
            return _templateDataList.FirstOrDefault(d => d.Id == data.Id) ?? data;
        }

        private async void NewTemplateButtonClick(object sender, RoutedEventArgs e)
        {
            // Without a target choice, GetTargetRecordsFunc shows a message and returns null, so
            // no template dialog opens.
            var getRecords = GetTargetRecordsFunc();
            if (getRecords == null)
            {
                return;
            }

            using (_uiLocker.Lock())
            {
                // A null result from NewTemplate leaves the combo unchanged (see
                // UpdateTargetTemplateData).
                UpdateTargetTemplateData(await OutputManager.NewTemplate(_uiGlobal, this, _table, getRecords));
            }
        }

        private async void EditTemplateButtonClick(object sender, RoutedEventArgs e)
        {
            var getRecords = GetTargetRecordsFunc();
            if (getRecords == null)
            {
                return;
            }

            var data = GetSelectedTemplateData();
            if (data == null)
            {
                _uiGlobal.ShowMessage("テンプレートを選択してください。", "テンプレート編集");
                return;
            }

            using (_uiLocker.Lock())
            {
                UpdateTargetTemplateData(await OutputManager.EditTemplate(_uiGlobal, this, data, getRecords));
            }
        }

        private void UpdateTargetTemplateData(OutputTemplateData data)
        {
            if (data == null)
            {
                return;
            }

            // Only the most recent unregistered template is kept; a newer one replaces it.
            if (data.IsUnregistered)
            {
                _unregisteredTemplateData = data;
            }

            UpdateTemplateComboItems();
            // Selects the returned template, matched by Id, after the refresh has put it in the
            // list.
            TemplateComboEditor.SelectedItem = FindFromDataList(data);
        }

        private async void DeleteTemplateButtonClick(object sender, RoutedEventArgs e)
        {
            var data = GetSelectedTemplateData();
            if (data == null)
            {
                _uiGlobal.ShowMessage("テンプレートを選択してください。", "テンプレート削除");
                return;
            }

            // Checks the permission for this template, because the window-level hiding covered all
            // templates together.
            if (!DbPermissions.CanUseOutputFunction(OutputFunctionType.OutputTemplateUpdate, data.Id))
            {
                _uiGlobal.ShowNotPermittedMessage($"「{data.DisplayName}」テンプレート更新");
                return;
            }

            var msg = $"「{data.Name}」を削除しますか？";
            if (_uiGlobal.ShowMessage(msg, "テンプレート削除", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            {
                return;
            }

            using (_uiLocker.Lock())
            {
                // The combo is not updated here. Its list is refreshed only through
                // OutputManagerItemChanged.
                var error = await OutputManager.DeleteLayoutContent(data.Id);
                if (error != null)
                {
                    _uiGlobal.ShowMessage(error, "テンプレート削除");
                }
            }
        }

        private async void TemplateOptionButtonClick(object sender, RoutedEventArgs e)
        {
            var data = GetSelectedTemplateData();
            if (data == null)
            {
                _uiGlobal.ShowMessage("テンプレートを選択してください。", Title);
                return;
            }

            var template = await data.LoadTemplateData(_uiGlobal, OutputManager);
            if (template == null)
                return;

            // Only label mapping has options. Other mapping types get an informational message.
            if (data.MappingType == MappingType.Label)
            {
                ProcessLabelOption(template);
            }
            else
            {
                _uiGlobal.ShowMessage("オプションはありません。", Title);
            }
        }

        private void ProcessLabelOption(OutputTemplateData.Template template)
        {
            // The current arguments seed the dialog. Cancelling keeps them unchanged.
            var w = new LabelOutputOptionWindow(_uiGlobal, template, _labelArgs) { Owner = this };

            var result = w.ShowDialog();
            if (result.GetValueOrDefault())
            {
                _labelArgs = w.GetLabelArgs();
                UpdateTemplateOption();
            }
        }

        private void UpdateTemplateOption()
        {
            var mappingType = GetSelectedTemplateData()?.MappingType;
            // A label template enables the option area and shows the arguments' text, with null
            // shown as empty.
            if (mappingType != null && mappingType.GetValueOrDefault() == MappingType.Label)
            {
                TemplateOptionGrid.IsEnabled = true;
                TemplateOptionTextBox.Text = _labelArgs.GetText() ?? "";
                return;
            }

            TemplateOptionGrid.IsEnabled = false;
            TemplateOptionTextBox.Text = "";
        }

        private async void PreviewButtonClick(object sender, RoutedEventArgs e)
        {
            var data = GetSelectedTemplateData();
            if (data == null)
            {
                _uiGlobal.ShowMessage("テンプレートを選択してください。", "出力のプレビュー");
                return;
            }

            // Preview checks in order: selection, run permission, target records, then template
            // loading. Any failure stops it.
            if (!DbPermissions.CanUseOutputFunction(OutputFunctionType.OutputRun, data.Id))
            {
                _uiGlobal.ShowNotPermittedMessage("出力実行");
                return;
            }

            var getRecords = GetTargetRecordsFunc();
            if (getRecords == null)
                return;

            var template = await data.LoadTemplateData(_uiGlobal, OutputManager);
            if (template == null)
                return;

            var option = new OutputPreviewOption
            {
                LabelArgs = _labelArgs,
            };

            // Base positions from the option data are passed on only for printer output.
            if (GetSelectedOutputType() == OutputType.Printer)
            {
                option.BasePositionX = _optionData.BasePositionX;
                option.BasePositionY = _optionData.BasePositionY;
            }

            OutputManager.OpenPreview(_uiGlobal, this, _table, template, data, getRecords, option);
        }

        /// <summary>
        /// Returns a function instead of records, so records are read when it is called. For All,
        /// the table is copied to an array at that moment. Passing showError as false lets callers
        /// check for a target silently.
        /// </summary>
        private Func<IList<IRootRecord>> GetTargetRecordsFunc(bool showError = true)
        {
            if (AllRecordsButton.IsChecked.GetValueOrDefault())
            {
                return () => _table.ToArray();
            }

            if (ShownRecordsButton.IsChecked.GetValueOrDefault())
            {
                return _properties.GetShownRecordsFunc;
            }

            if (SelectedRecordsButton.IsChecked.GetValueOrDefault())
            {
                return _properties.GetSelectedRecordsFunc;
            }

            if (showError)
            {
                // A disabled All button means the table had no records, so the message asks the
                // user to add records instead of choosing a target.
                string msg = AllRecordsButton.IsEnabled
                    ? "出力対象を選択してください。"
                    : "出力対象がありません。まず、レコードを追加して下さい。";
                _uiGlobal.ShowMessage(msg, Title);
            }

            return null;
        }

        /// <summary>
        /// Done is also passed to the printer pane as a callback, so output can start from that
        /// pane too.
        /// </summary>
        private async void OkButtonClick(object sender, RoutedEventArgs e)
        {
            await Done();
        }

        private async Task Done()
        {
            var data = GetSelectedTemplateData();
            if (data == null)
            {
                _uiGlobal.ShowMessage("テンプレートを選択してください。", Title);
                return;
            }

            if (!DbPermissions.CanUseOutputFunction(OutputFunctionType.OutputRun, data.Id))
            {
                _uiGlobal.ShowNotPermittedMessage("出力実行");
                return;
            }

            var outputType = GetSelectedOutputType();
            if (outputType == OutputType.None)
            {
                _uiGlobal.ShowMessage("出力先を選択してください。", Title);
                return;
            }

            if (_optionPaneDic.TryGetValue(outputType, out var optionPane))
            {
                try
                {
                    // The pane reports invalid input through InvalidOperationException; its
                    // message is shown and output stops.
                    optionPane.Validate();
                }
                catch (InvalidOperationException ex)
                {
                    _uiGlobal.ShowMessage(ex.Message, Title);
                    return;
                }
            }

            // Settings are saved before the folder, record and extractor steps, so they are kept
            // even if a later step stops the output.
            OutputManager.SetStartingSettingContent(GetSettingContent(), _table.Id, _openFrom);

            // The output folder is recreated only for Excel, PDF and HTML output, and only when
            // the option data asks for it.
            if (IsFileOutput(outputType) && _optionData.RemakeFolder)
            {
                var folder = _optionData.FolderReal;
                if (!RemakeFolder(folder))
                {
                    _uiGlobal.ShowMessage($"フォルダが再作成できません。\n{folder}", Title);
                    return;
                }
            }

            // A target with zero records shows a message and stops here.
            var records = GetTargetRecords();
            if (records == null)
            {
                return;
            }

            // The UI stays locked across extractor creation, runner setup and the whole waiting
            // dialog.
            using (_uiLocker.Lock())
            {
                var extractor = await CreateExtractor(data);
                if (extractor == null)
                {
                    return;
                }

                var runner = new RecordOutputRunner
                {
                    OutputType = outputType,
                    UiGlobal = _uiGlobal,
                    Db = Db,
                    TemplateData = data,
                    OptionData = _optionData,
                    Extractor = extractor,
                };

                if (!runner.Setup())
                {
                    return;
                }

                // Non-Excel output hides unneeded sheets and adjusts the paper size; Excel output
                // leaves the workbook's sheets and paper size as they are.
                var args = new CellDataExtractor.ExtractorArgs
                {
                    HideUnnecessarySheets = outputType != OutputType.Excel,
                    AdjustPaperSize = outputType != OutputType.Excel,
                };

                var helper = new RecordOutputHelper(Db, records, args, runner)
                {
                    LabelArgs = _labelArgs,
                };

                // The dialog runs the helper's progress function for the extractor's mapping type
                // as a task and allows cancelling.
                var dialog = new WaitingDialog
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Title = "出力中...",
                    RunWithTask = true,
                    CanCancel = true,
                    ProgressFunc = helper.GetProcessFunc(extractor.MappingType),
                };

                dialog.ShowDialog();

                // A helper error is shown before the cancel check, so it is reported even when the
                // run was cancelled or failed.
                if (helper.Error != null)
                {
                    _uiGlobal.ShowMessage(helper.Error, Title);
                }

                if (dialog.IsCanceled || Equals(dialog.Result, false))
                {
                    return;
                }

                // The window closes before the runner's final operation runs. The UI lock is
                // released only after that operation.
                Close();

                runner.RunFinalOperation();
            }

            // Reached only when output completes; each early return inside the using block skips
            // the statistics update.
            UpdateStatisticsData();
        }

        private static bool RemakeFolder(string folder)
        {
            // Deletes the folder and creates it again empty. IO and access errors give false;
            // other exceptions propagate to Done.
            try
            {
                FileUtility.Delete(folder);
                System.IO.Directory.CreateDirectory(folder);
                return true;
            }
            catch (Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException)
            {
                return false;
            }
        }

        private static void UpdateStatisticsData()
        {
            // Demo mode skips counting. Otherwise the output count is incremented through the
            // UpdateSData callback.
            if (AppData.IsDemo)
            {
                return;
            }

            AppData.UpdateSData(data =>
            {
                data.OutputCountUp();
                return true;
            }, saveNew: false);
        }

        private async Task<CellDataExtractor> CreateExtractor(OutputTemplateData data)
        {
            var template = await data.LoadTemplateData(_uiGlobal, OutputManager);
            if (template == null)
            {
                return null;
            }

            using (Db.BeginAccessLock())
            {
                // The extractor is built from the loaded workbook and mapping data under the
                // database access lock.
                return new CellDataExtractor(template.Workbook, template.MappingData, _table, data.Name);
            }
        }

        internal IList<IRootRecord> GetTargetRecords(bool showError = true)
        {
            // The target function is chosen and invoked under one access lock, so the records are
            // read while the lock is held.
            using (Db.BeginAccessLock())
            {
                var getRecords = GetTargetRecordsFunc(showError);
                if (getRecords == null)
                {
                    return null;
                }

                var records = getRecords.Invoke();
                // Zero records give a message and null only when showError is true. With showError
                // false, the empty list is returned.
                if (records.Count == 0 && showError)
                {
                    _uiGlobal.ShowMessage("出力対象がありません。", Title);
                    return null;
                }

                return records;
            }
        }
    }
}
