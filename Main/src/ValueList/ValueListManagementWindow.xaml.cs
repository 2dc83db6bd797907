/*
 * Shows every value list in a grid with name, data type and contents columns. The window filters
 * the rows by search text and opens ValueListEditorWindow to add or edit a list, after a
 * permission check. It deletes the selected lists by locking them together and committing a single
 * delete transaction, and it opens database history filtered to the selection. Data-change
 * callbacks rebuild the grid when the value-list age is newer than the last one seen. After each
 * rebuild the name and type columns are auto-sized once on the next layout pass.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DataStructure;
using DataStructure.Permissions;
using Infragistics.Windows.DataPresenter.Events;
using Main.DbHistory;
using UiSupporting;
using UiSupporting.DataGrid;
using UiSupporting.UiUtilities;
using UtilitiesLib.Basic;
using WebApiCommon.ShareSpace;
using static Infragistics.Windows.DataPresenter.FieldAutoSizeOptions;
using static Infragistics.Windows.DataPresenter.FieldAutoSizeScope;
using Field = Infragistics.Windows.DataPresenter.Field;
using FieldLayout = Infragistics.Windows.DataPresenter.FieldLayout;
using FieldLayoutCollection = Infragistics.Windows.DataPresenter.FieldLayoutCollection;

namespace Main.ValueList;

public partial class ValueListManagementWindow : Window
{
    private readonly UiGlobal _uiGlobal;
    private readonly ValueListViewTable _viewTable;
    /// <summary>
    /// Fields marked for auto-size in CreateField; filled once, during SetupFieldsLayout.
    /// </summary>
    private readonly List<Field> _autoFitFieldList = new();
    /// <summary>
    /// Set by UpdateGrid and consumed by the next LayoutUpdated, so each refresh auto-sizes only
    /// once.
    /// </summary>
    private bool _autoFitRequest;

    private IDatabase Db => _uiGlobal.Db;

    private DbPermissionsHolder DbPermissions => _uiGlobal.DbPermissions;

    public ValueListManagementWindow(UiGlobal uiGlobal)
    {
        InitializeComponent();
        _uiGlobal = uiGlobal;

        DataGrid.SetupDataGrid(DataGridSettingMode.Base);
        DataGrid.AutoFit = true;
        SetupFieldsLayout(DataGrid.FieldLayouts);

        DataGrid.DataSource = _viewTable = new ValueListViewTable();

        PreviewKeyDown += PreviewKeyDownHandler;
        DataGrid!.RecordActivatedDirect += (_, _) => UpdateControls();
        DataGrid.LayoutUpdated += DataGridLayoutUpdated;
        DataGrid.MouseDoubleClick += DataGridMouseDoubleClick;
        AddButton.Click += AddButtonClick;
        EditButton.Click += EditButtonClick;
        DeleteButton.Click += (_, _) => DeleteValueList();
        HistoryButton.Click += HistoryButtonClick;
        SearchTextBox.TextChanged += SearchTextBoxTextChanged;
        CloseButton.Click += (_, _) => Close();
        UpdateControls();
        _uiGlobal.RegisterDataChanged(this, UpdateUi);
    }

    /// <summary>
    /// Field names come from the lambdas, so the columns stay bound to the ValueListViewRecord
    /// properties. Name and DataType are auto-sized; Contents is not.
    /// </summary>
    private void SetupFieldsLayout(FieldLayoutCollection fieldLayouts)
    {
        var fieldLayout = new FieldLayout();
        var fields = fieldLayout.Fields;
        fields.Add(CreateField((ValueListViewRecord a) => a.Name, true));
        fields.Add(CreateField((ValueListViewRecord a) => a.DataType, true));
        fields.Add(CreateField((ValueListViewRecord a) => a.Contents));
        fieldLayouts.Add(fieldLayout);
    }

    private Field CreateField<T>(System.Linq.Expressions.Expression<Func<ValueListViewRecord, T>> e,
        bool shouldAutoFit = false)
    {
        var field = new Field(ObjectUtility.GetMemberName(e));
        if (shouldAutoFit) _autoFitFieldList.Add(field);
        return field;
    }

    /// <summary>
    /// Edit, delete and history all act on the active record, so they are enabled only while one
    /// exists.
    /// </summary>
    private void UpdateControls()
    {
        var exist = DataGrid.ActiveRecord != null;
        EditButton.IsEnabled = exist;
        DeleteButton.IsEnabled = exist;
        HistoryButton.IsEnabled = exist;
    }

    private void UpdateUi(long lastAge)
    {
        using var dummy = Db.BeginAccessLock();
        // The grid is rebuilt only when the value-list age in the database is newer than the age
        // the callback last saw.
        if (lastAge < Db.GetAllValueListAge()) UpdateGrid();
    }

    private void UpdateGrid()
    {
        _viewTable.Update(Db);
        CountTextBlock.Text = $"値リスト数: {_viewTable.Count}";
        UpdateControls();
        _autoFitRequest = true;
    }

    private void PreviewKeyDownHandler(object sender, KeyEventArgs e)
    {
        // Delete in a text box edits text, so only Delete pressed elsewhere deletes the selected
        // lists.
        if (e.Key == Key.Delete && e.OriginalSource is not TextBox) DeleteValueList(false);
    }

    private void DataGridLayoutUpdated(object? sender, EventArgs e)
    {
        if (!_autoFitRequest) return;
        // Clearing the flag first means later layout passes do nothing until the next UpdateGrid.
        _autoFitRequest = false;
        _autoFitFieldList.ForEach(field => field.PerformAutoSize(All, AllRecords));
    }

    private void DataGridMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        var dRow = UiSupporting.DataGrid.DataGridUtility.GetDataRecord(
            UiSupporting.DataGrid.DataGridUtility.GetDataRecordPresenter(e.OriginalSource));
        // Double-clicks outside a data row, such as on a header or empty space, are ignored.
        if (dRow == null) return;
        if (dRow.DataItem is not ValueListViewRecord viewRecord) return;
        OpenEditorWindow(viewRecord.ValueList);
    }

    #region Button events

    private void AddButtonClick(object sender, RoutedEventArgs e) => OpenEditorWindow(null);

    private void EditButtonClick(object sender, RoutedEventArgs e)
    {
        if (DataGrid.ActiveDataItem is not ValueListViewRecord viewRecord) return;
        OpenEditorWindow(viewRecord.ValueList);
    }

    private void OpenEditorWindow(IValueList? valueList)
    {
        // A null list maps to the empty id, which selects the add path and its add permission.
        // Otherwise the update permission for that id is checked.
        var valueListId = valueList?.Id ?? ValueListId.Empty;
        if (valueListId.IsEmpty)
        {
            if (!DbPermissions.CanAddValueList())
            {
                _uiGlobal.ShowNotPermittedMessage("値リスト追加"); return;
            }
        }
        else
        {
            if (!DbPermissions.CanUpdateValueList(valueListId))
            {
                _uiGlobal.ShowNotPermittedMessage("値リスト更新"); return;
            }
        }

        // A new list opens with the default DataType; an existing one passes its own type.
        var dataType = valueList?.Data.DataType ?? default;
        new ValueListEditorWindow(_uiGlobal, valueListId, dataType) { Owner = this }.ShowDialog();
    }

    private void DeleteValueList(bool verify = true)
    {
        var valueLists = GetSelectedValueLists();
        if (valueLists.Length == 0) return;
        // Every selected list must be updatable; the first one that is not stops the whole delete.
        foreach (var t in valueLists)
        {
            if (!DbPermissions.CanUpdateValueList(t.Id)) { _uiGlobal.ShowNotPermittedMessage("値リスト更新"); return; }
        }

        var message = valueLists.Length == 1
            ? $"「{valueLists[0].GetName()}」を削除しますか？"
            : $"選択した{valueLists.Length}個の値リストを削除しますか？";
        if (_uiGlobal.ShowMessage(message, "削除", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        DeleteValueListAsync(valueLists);
    }

    [SuppressMessage("Style", "VSTHRD100:非同期メソッドのシグネチャで async void メソッドを避ける")]
    private async void DeleteValueListAsync(IValueList[] valueLists)
    {
        try
        {
            // All ids are locked in one request, so either all of them are locked and deleted
            // together or none are.
            var task = Db.EditLockAsync(valueLists.Select(valueList => valueList.Id));
            if (task == null) { ShowErrorMessage(EditingResult.ClientContentionOrRestriction(Db)); return; }
            var lockResult = await task;
            if (!lockResult.IsSuccess) { ShowErrorMessage(EditingResult.ServerLockError(lockResult)); return; }
            var transaction = Db.CreateTransaction(lockResult.LockNo);
            foreach (var item in valueLists) transaction.DeletingValueList(item.Id);
            // A negative age from CommitAsync marks a failed commit.
            if (await Db.CommitAsync(transaction) < 0L)
            {
                ShowErrorMessage(EditingResult.CommitError(transaction)); return;
            }
        }
        catch (Exception) { }
    }

    private void HistoryButtonClick(object sender, RoutedEventArgs e)
    {
        var selectedValueLists = GetSelectedValueLists();
        var valueListIds = selectedValueLists?.Select(t => t.Id).ToArray();
        var manager = DbHistoryManager.GetInstance();
        // The filter is narrowed only by the selected value-list ids; every other criterion is
        // passed as null or false.
        var filterParam = manager.GetFilterParam(Db, null, null, false, null, valueListIds, null);
        manager.OpenHistory(_uiGlobal, Db.ShareDbId, filterParam);
    }

    #endregion

    private void SearchTextBoxTextChanged(object sender, TextChangedEventArgs e)
    {
        // Rows are hidden rather than removed, so clearing the search shows them again without
        // reloading. A row matches on its name or its data type text.
        var search = new TextSearcher(SearchTextBox.Text, true);
        foreach (var dRecord in DataGrid.Records.OfType<Infragistics.Windows.DataPresenter.DataRecord>())
        {
            if (dRecord.DataItem is not ValueListViewRecord viewRecord) continue;
            dRecord.Visibility = search.IsMatch(viewRecord.Name, viewRecord.DataType)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
    }

    private void ShowErrorMessage(EditingResult result) =>
        _uiGlobal.ShowError(result, Title, owner: this);

    private IValueList[] GetSelectedValueLists()
    {
        var record = DataGrid.ActiveRecord;
        // Marks the active row as selected so that a row that is only activated, not selected, is
        // still included.
        if (record != null) record.IsSelected = true;
        return DataGrid.SelectedItems.Records
            .OfType<Infragistics.Windows.DataPresenter.DataRecord>()
            .Select(dRecord => dRecord.DataItem)
            .OfType<ValueListViewRecord>()
            .Select(viewRecord => viewRecord.ValueList)
            .ToArray();
    }
}
