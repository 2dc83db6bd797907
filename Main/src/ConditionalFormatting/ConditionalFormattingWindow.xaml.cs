/*
 * Edits the conditional formatting of one table through two grids: conditions that belong to the
 * table, and database-wide common formats (the high list, then the low list). Both grids are
 * filled from the set returned by Duplicate(Db), and the snapshot in _prevData is taken from that
 * same set when the window opens. Rows are changed through modal edit windows, and the enabled
 * flag is flipped by clicking the IsEnabled cell of the active row. On OK, or when a close with
 * changes is confirmed, the rows are rebuilt into UpdatingFormatData and passed with the snapshot
 * to the manager. An error message from the manager keeps the window open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using Infragistics.Windows.Controls;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.DataPresenter.Events;
using UiSupporting;
using UiSupporting.ConditionalFormatting;
using UiSupporting.DataGrid;
using UiSupporting.DataGrid.Sort;
using UiSupporting.UiUtilities;
using UiSupporting.UserControls;
using ControlUtility = UiSupporting.UiUtilities.ControlUtility;
using Infragistics.Collections;

namespace Main.ConditionalFormatting;

/// <summary>
///     条件付き書式設定のウィンドウ
/// </summary>
public partial class ConditionalFormattingWindow
{
    /// <summary>
    /// Supplies the database, message boxes and web page jumps used by this window and by the edit
    /// windows it opens.
    /// </summary>
    private readonly UiGlobal _uiGlobal;

    /// <summary>
    ///     設定情報を変更・保存・復帰するための管理オブジェクト
    /// </summary>
    private readonly ConditionalFormattingManager _manager;

    /// <summary>
    ///     対象テーブル
    /// </summary>
    private readonly DataStructure.ITable _table;

    /// <summary>
    ///     開いたときの条件付き書式の情報
    /// </summary>
    private readonly UpdatingFormatData _prevData;

    /// <summary>
    /// Locks MainGrid while the asynchronous save runs, so the user cannot edit rows during the
    /// save.
    /// </summary>
    private readonly UiLocker _uiLocker;
    /// <summary>
    /// Data source of TableDataGrid and the only input to the table item list at save time, so its
    /// contents when saving define the table's conditions.
    /// </summary>
    private readonly ObservableCollectionExtended<ConditionViewRecord> _conditionRecords;
    /// <summary>
    /// Data source of DbDataGrid; rows are only edited here, never added or removed.
    /// </summary>
    private readonly ObservableCollectionExtended<FormatViewRecord> _formatRecords;
    private DataStructure.IDatabase Db => _uiGlobal.Db;

    /// <summary>
    /// ウィンドウのコンストラクタ
    /// </summary>
    public ConditionalFormattingWindow(UiGlobal uiGlobal, ConditionalFormattingManager manager, DataStructure.ITable table)
    {
        // Must run first, because every named control used below is created by it.
        InitializeComponent();

        _uiGlobal = uiGlobal;
        _manager = manager;
        _table = table;

        // The opening snapshot is compared against by both the close check and the manager's
        // update.
        var set = manager.ConditionalFormattingSet.Duplicate(Db);
        _prevData = manager.GetUpdatingFormatData(table.Id, set);

        _uiLocker = new UiLocker(MainGrid);

        DescriptionTextBlock.Text = "「" + table.Name + "」テーブルの条件付き書式を設定します。";

        UsageHelpLink.SetAction(() =>
        {
            uiGlobal.JumpWebPage("https://www.vendor.example/_conditional_formatting/");
        });

        OrderHelpLink.SetContent(new OrderHelpPane());

        // The table grid allows a single selected record and deletion. SortHelper is created for
        // its effect on the grid, and no reference to it is kept.
        ControlUtility.SetupDataGrid(TableDataGrid, DataGridSettingMode.Base);
        TableDataGrid.FieldLayoutSettings.SelectionTypeRecord = SelectionType.Single;
        TableDataGrid.FieldLayoutSettings.AllowDelete = true;
        TableDataGrid.FieldLayoutSettings.AutoFitMode = AutoFitMode.OnlyWithVisibleDefaultFieldLayout;
        SetupTableFieldsLayout(TableDataGrid.FieldLayouts);
        new SortHelper(TableDataGrid);

        // Handled at window level, so Delete removes the active condition whenever the table grid
        // is visible, wherever focus is.
        PreviewKeyDown += PreviewKeyDownHandler;

        // Keeps the Edit and Delete buttons in step with whether a record is active.
        TableDataGrid.RecordActivatedDirect += (_, _) =>
        {
            TableUpdateControls();
        };

        TableDataGrid.PreviewMouseLeftButtonUp += TableDataGridMouseLeftButtonUp;
        TableDataGrid.MouseDoubleClick += TableDataGridMouseDoubleClick;

        AddButton.Click += AddButtonClick;
        EditButton.Click += EditButtonClick;
        DeleteButton.Click += (_, _) =>
        {
            DeleteRecord();
        };

        // Wrapped in an observable collection so records added later by AddButtonClick appear in
        // the grid.
        var conditionRecords = GetConditionViewRecords(set, table);
        TableDataGrid.DataSource = (_conditionRecords = new(conditionRecords));

        // Unlike the table grid, the database grid allows no deletion, no sorting on label click
        // and no SortHelper.
        ControlUtility.SetupDataGrid(DbDataGrid, DataGridSettingMode.Base);
        DbDataGrid.FieldLayoutSettings.SelectionTypeRecord = SelectionType.Single;
        DbDataGrid.FieldLayoutSettings.RecordSelectorLocation = RecordSelectorLocation.None; //未使用レコードなしで力技の選択
        DbDataGrid.FieldSettings.LabelClickAction = LabelClickAction.Nothing;
        DbDataGrid.FieldLayoutSettings.AutoFitMode = AutoFitMode.OnlyWithVisibleDefaultFieldLayout;
        SetupDbFieldsLayout(DbDataGrid.FieldLayouts);

        DbDataGrid.RecordActivatedDirect += (_, _) =>
        {
            DbUpdateControls();
        };

        DbDataGrid.PreviewMouseLeftButtonUp += DbDataGridMouseLeftButtonUp;
        DbDataGrid.MouseDoubleClick += DbDataGridMouseDoubleClick;

        DbEditButton.Click += DbEditButtonClick;

        var formatRecords = GetFormatViewRecords(set);
        DbDataGrid.DataSource = (_formatRecords = new(formatRecords));

        // WindowClosing decides whether to ask about unsaved changes.
        Closing += WindowClosing;

        OkButton.Click += OkButtonClick;

        // Sets the initial button state; with no active record, Edit, Delete and DbEdit start
        // disabled.
        TableUpdateControls();
        DbUpdateControls();
    }

    /// <summary>
    /// テーブルで使用される設定ビューレコードのリストを作成する
    /// </summary>
    private static List<ConditionViewRecord> GetConditionViewRecords(ConditionalFormattingSet set, DataStructure.ITable table)
    {
        // A table with no entry in the set starts with an empty grid; AddButtonClick creates its
        // first condition.
        if (!set.TableItemListDic.TryGetValue(table.Id, out var itemList))
            return new List<ConditionViewRecord>();
        return itemList.Select(i => new ConditionViewRecord(table, i)).ToList();
    }

    private static List<FormatViewRecord> GetFormatViewRecords(ConditionalFormattingSet set)
    {
        var result = new List<FormatViewRecord>();

        // High items come before low items, and GetUpdatingFormatData turns the rows back into one
        // list in this same order.
        result.AddRange(set.CommonItemHighList.Select(i => new FormatViewRecord(i)));
        result.AddRange(set.CommonItemLowList.Select(i => new FormatViewRecord(i)));

        return result;
    }

    /// <summary>
    /// テーブルのDataGridのフィールドレイアウトの設定
    /// </summary>
    private static void SetupTableFieldsLayout(FieldLayoutCollection fieldLayouts)
    {
        var fl = new FieldLayout();

        var fieldSet = new DataGridFieldSet<ConditionViewRecord>(fl);

        // The enabled column is matched by field name in the mouse-up handlers, which toggle it.
        fieldSet.CreateField(r => r.IsEnabled).Width = FieldLength.Auto;

        fieldSet.CreateField(r => r.Target);
        fieldSet.CreateField(r => r.Condition);
        var format = fieldSet.CreateField(r => r.Format);
        format.Width = FieldLength.Auto;
        format.Settings.LabelMinWidth = 60;

        // Makes the Format cell show the record's own font and colours as a preview.
        AddFormatBindings(format);

        fieldLayouts.Add(fl);
    }

    /// <summary>
    /// データベースのDataGridのフィールドレイアウトの設定
    /// </summary>
    private static void SetupDbFieldsLayout(FieldLayoutCollection fieldLayouts)
    {
        var fl = new FieldLayout();

        var fieldSet = new DataGridFieldSet<FormatViewRecord>(fl);

        fieldSet.CreateField(r => r.IsEnabled).Width = FieldLength.Auto;

        fieldSet.CreateField(r => r.Status);
        var format = fieldSet.CreateField(r => r.Format);
        format.Width = FieldLength.Auto;
        format.Settings.LabelMinWidth = 60;

        AddFormatBindings(format);

        fieldLayouts.Add(fl);
    }

    /// <summary>
    /// 書式フィールドのセルに、ビューレコードの書式をバインドする
    /// </summary>
    public static void AddFormatBindings(Field formatField)
    {
        // Each binding reads a property of the row's DataItem by name. Both grids use these paths,
        // so they resolve on whichever record type the row holds. OneWay means the cell only
        // displays the format and never writes back.
        formatField.CellBindings.Add(new()
        {
            Target = CellBindingTarget.CellValuePresenter,
            Property = nameof(FontStyle),
            Binding = new Binding("DataItem." + nameof(FormatViewRecord.FormatFontStyle))
            {
                Mode = BindingMode.OneWay
            }
        });
        formatField.CellBindings.Add(new()
        {
            Target = CellBindingTarget.CellValuePresenter,
            Property = nameof(FontWeight),
            Binding = new Binding("DataItem." + nameof(FormatViewRecord.FormatFontWeight))
            {
                Mode = BindingMode.OneWay
            }
        });
        formatField.CellBindings.Add(new()
        {
            Target = CellBindingTarget.CellValuePresenter,
            Property = nameof(UiStyledDataGridCellValuePresenter.Foreground),
            Binding = new Binding("DataItem." + nameof(FormatViewRecord.FormatForeground))
            {
                Mode = BindingMode.OneWay
            }
        });
        formatField.CellBindings.Add(new()
        {
            Target = CellBindingTarget.CellValuePresenter,
            Property = nameof(UiStyledDataGridCellValuePresenter.ForegroundStyle),
            Binding = new Binding("DataItem." + nameof(FormatViewRecord.FormatForegroundStyle))
            {
                Mode = BindingMode.OneWay
            }
        });
        // Hover uses the same foreground style as the normal state, so the preview does not change
        // when the pointer is over the cell.
        formatField.CellBindings.Add(new()
        {
            Target = CellBindingTarget.CellValuePresenter,
            Property = nameof(UiStyledDataGridCellValuePresenter.ForegroundHoverStyle),
            Binding = new Binding("DataItem." + nameof(FormatViewRecord.FormatForegroundStyle))
            {
                Mode = BindingMode.OneWay
            }
        });
        formatField.CellBindings.Add(new()
        {
            Target = CellBindingTarget.CellValuePresenter,
            Property = nameof(UiStyledDataGridCellValuePresenter.Background),
            Binding = new Binding("DataItem." + nameof(FormatViewRecord.FormatBackground))
            {
                Mode = BindingMode.OneWay
            }
        });
    }

    private void TableUpdateControls()
    {
        // Edit and Delete act on the active record, so they are disabled when no record is active.
        var has = TableDataGrid.ActiveRecord != null;
        EditButton.IsEnabled = has;
        DeleteButton.IsEnabled = has;
    }

    private void DbUpdateControls()
    {
        var has = DbDataGrid.ActiveRecord != null;
        DbEditButton.IsEnabled = has;
    }

    private void PreviewKeyDownHandler(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Delete && TableDataGrid.IsVisible)
            DeleteRecord();
    }

    /// <summary>
    /// アクティブレコードを削除する
    /// </summary>
    private void DeleteRecord()
    {
        // The delete command removes selected records rather than the active one. The active
        // record is therefore selected first; without an active condition nothing happens.
        if (GetTableActiveViewRecord() == null)
            return;
        TableDataGrid.ActiveRecord.IsSelected = true;

        DataPresenterCommands.DeleteSelectedDataRecords.Execute(null, TableDataGrid);
    }

    /// <summary>
    /// テーブルのDataGridマウス左ボタンの上
    /// </summary>
    private void TableDataGridMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // The toggle happens only on a click that lands on a cell of the already active record and
        // in the IsEnabled field. Any other click leaves the flag unchanged.
        if (ControlUtility.FindMousePointVisual<CellValuePresenter>(TableDataGrid, e) is not { } cell)
            return;

        if (cell.Record.IsActive == false)
            return;

        if (cell.Field.Name != nameof(ConditionViewRecord.IsEnabled))
            return;

        if (cell.Record.DataItem is ConditionViewRecord record)
            record.SetEnabled(!record.IsEnabled);
    }

    /// <summary>
    /// データベースのDataGridマウス左ボタンの上
    /// </summary>
    private void DbDataGridMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Same rule as the table grid, applied to common format rows.
        if (ControlUtility.FindMousePointVisual<CellValuePresenter>(DbDataGrid, e) is not { } cell)
            return;

        if (cell.Record.IsActive == false)
            return;

        if (cell.Field.Name != nameof(FormatViewRecord.IsEnabled))
            return;

        if (cell.Record.DataItem is FormatViewRecord record)
            record.SetEnabled(!record.IsEnabled);
    }

    /// <summary>
    /// テーブルのDataGrid ダブルクリック
    /// </summary>
    private void TableDataGridMouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Clicks on labels or empty space resolve to no record and are ignored.
        var record = DataGridUtility.GetDataRecord(DataGridUtility.GetDataRecordPresenter(e.OriginalSource))?.DataItem as ConditionViewRecord;

        if (record != null)
            OpenEditWindow(record);
    }

    /// <summary>
    /// データベースのDataGrid ダブルクリック
    /// </summary>
    private void DbDataGridMouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Clicks outside a format row resolve to null and open nothing.
        var record = DataGridUtility.GetDataRecord(DataGridUtility.GetDataRecordPresenter(e.OriginalSource))?.DataItem as FormatViewRecord;

        if (record != null)
            OpenEditWindow(record);
    }

    private void AddButtonClick(object sender, RoutedEventArgs e)
    {
        // The new record starts with no item. It is added to the grid only if the edit window
        // returns true, so a cancelled add leaves nothing behind.
        var record = new ConditionViewRecord(_table, null);
        if (OpenEditWindow(record))
        {
            _conditionRecords.Add(record);

            // The new row is activated and selected so Edit and Delete apply to it at once; if no
            // grid record is found, only the add takes effect.
            var dataRecord = TableDataGrid.GetRecordFromDataItem(record, false);
            if (dataRecord != null)
            {
                dataRecord.IsActive = true;
                dataRecord.IsSelected = true;
            }
        }
    }

    private void EditButtonClick(object sender, RoutedEventArgs e)
    {
        var record = GetTableActiveViewRecord();
        if (record == null)
            return;
        // The dialog result is not used here, and the record stays in the grid either way.
        OpenEditWindow(record);
    }

    private void DbEditButtonClick(object sender, RoutedEventArgs e)
    {
        var record = GetDbActiveViewRecord();
        if (record == null)
            return;
        OpenEditWindow(record);
    }

    private ConditionViewRecord? GetTableActiveViewRecord()
    {
        return (TableDataGrid.ActiveRecord as DataRecord)?.DataItem as ConditionViewRecord;
    }

    private FormatViewRecord? GetDbActiveViewRecord()
    {
        return (DbDataGrid.ActiveRecord as DataRecord)?.DataItem as FormatViewRecord;
    }

    private bool OpenEditWindow(ConditionViewRecord record)
    {
        // Modal and centred on this window. The result is true only when the edit window set
        // DialogResult to true; closing it another way gives null, which becomes false.
        var w = new ConditionEditWindow(_uiGlobal, _table, record)
        {
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        w.ShowDialog();

        return w.DialogResult.GetValueOrDefault();
    }

    private bool OpenEditWindow(FormatViewRecord record)
    {
        var w = new FormatEditWindow(_uiGlobal, record)
        {
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        w.ShowDialog();

        return w.DialogResult.GetValueOrDefault();
    }

    /// <summary>
    /// メインWindowの閉じるボタン押下
    /// </summary>
    private void WindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // DialogResult is true only after a successful save in UpdateSetAndClose, and its Close
        // call comes back here. Returning early lets that close finish without a prompt.
        if (DialogResult.GetValueOrDefault())
        {
            return;
        }

        var data = GetUpdatingFormatData();

        // With no difference from the opening snapshot, the window closes without asking.
        if (data.Compare(_prevData, Db))
        {
            return;
        } 

        // Yes cancels this close and saves later on the dispatcher; a successful save closes the
        // window again. No lets the close go ahead and drops the changes. Cancel, or any other
        // result, keeps the window open.
        switch (_uiGlobal.ShowMessage("内容が変更されています。設定を保存しますか？", Title, MessageBoxButton.YesNoCancel, null))
        {
        case MessageBoxResult.Yes:

            e.Cancel = true;

            // Window閉じる場合のScreenTipsの例外対策（リリースノートID:1073参照）
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                await UpdateSetAndClose();
            }));

            break;
        case MessageBoxResult.No:
            break;

        default:
            e.Cancel = true;
            break;
        }
    }

    /// <summary>
    /// OKボタン押下
    /// </summary>
    private async void OkButtonClick(object sender, RoutedEventArgs e)
    {
        // Async void because it is an event handler; the save itself is awaited inside
        // UpdateSetAndClose.
        await UpdateSetAndClose();
    }

    private async Task UpdateSetAndClose()
    {
        // The lock is held across the await and released when the method leaves this block, both
        // after an error message and after Close.
        using (_uiLocker.Lock())
        {
            var data = GetUpdatingFormatData();

            // A non-null result is a message shown to the user, and the window stays open for
            // correction.
            var f = await _manager.UpdateConditionalFormattingSet(data, _prevData);

            if (f != null)
            {
                _uiGlobal.ShowMessage(f, Title, MessageBoxButton.OK, null);

                return;
            }

            // DialogResult is set to true before closing so that WindowClosing skips its prompt.
            DialogResult = true;
            Close();
        }
    }

    private UpdatingFormatData GetUpdatingFormatData()
    {
        // Built from the grid's current rows, so added, edited and deleted conditions are all
        // reflected.
        var tableItemList = GetTableItemList(_conditionRecords);

        // Every format row is expected to yield an item; the list keeps the grid's order, high
        // items then low.
        var commonItemList = _formatRecords.Select(r => r.GetItem()!).ToList();

        return new UpdatingFormatData(_table.Id, tableItemList, commonItemList);
    }

    private static ConditionalFormattingTableItemList GetTableItemList(IEnumerable<ConditionViewRecord> records)
    {
        var result = new ConditionalFormattingTableItemList();
        // Records whose GetTableItem returns null are left out of the saved list.
        result.AddRange(records.Select(record => record.GetTableItem()).Where(item => item != null)!);
        return result;
    }
}
