/*
 * Provides a toolbar for a XamDataGrid with first/last navigation buttons, optional add/duplicate
 * buttons that only raise events, and a text line showing record counts. The navigation buttons
 * invoke whatever is in FirstButtonAction and LastButtonAction at click time, so callers can
 * replace the default grid commands. SetRecordCount caches the view and database counts so that
 * SetSelectedCount can later refresh just the selection part.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Infragistics.Windows.DataPresenter;
using UtilitiesLib.Basic;

namespace UiSupporting.DataGrid;

/// <summary>
/// DataGridControlBox.xaml の相互作用ロジック
/// </summary>
public partial class DataGridControlBox
{
    public event EventHandler? RecordAdded;
    public event EventHandler? RecordDuplicated;
    private readonly bool _addPermitted;

    public Action FirstButtonAction { get; set; }
    public Action LastButtonAction { get; set; }

    private int _oldViewRecordCount;
    private int _oldDbRecordCount;

    public DataGridControlBox(XamDataGrid dataGrid,bool addPermitted)
    {
        InitializeComponent();
        _addPermitted = addPermitted;

        FactorTextBlock.Visibility = Visibility.Collapsed;

        // These defaults run the grid's own first/last record commands; since the click handlers
        // read the properties on each click, assigning a new Action changes the button behavior.
        FirstButtonAction = () => DataPresenterCommands.RecordFirstOverall.Execute(null, dataGrid);
        LastButtonAction = () => DataPresenterCommands.RecordLastOverall.Execute(null, dataGrid);

        FirstButton.Click += (_, _) => { FirstButtonAction(); };
        LastButton.Click += (_, _) => { LastButtonAction(); };
        // Without permission no handlers are attached and the buttons are hidden, and
        // SetAddButtonVisibility leaves them hidden.
        if (addPermitted)
        {
            AddButton.Click += (_, _) => { RecordAdded?.Invoke(this, EventArgs.Empty); };
            DuplicateButton.Click += (_, _) => { RecordDuplicated?.Invoke(this, EventArgs.Empty); };
        }
        else
        {
            AddButton.Visibility = Visibility.Collapsed;
            DuplicateButton.Visibility = Visibility.Collapsed;
        }
    }

    public void SetAddButtonVisibility(Visibility visibility)
    {
        if (_addPermitted)
        {
            AddButton.Visibility = visibility;
            DuplicateButton.Visibility = visibility;
        }
    }

    /// <summary>
    /// Reuses the counts from the last SetRecordCount call, which are zero before any call.
    /// </summary>
    public void SetSelectedCount(int selectedCount)
    {
        SetRecordCountInternal(_oldViewRecordCount, _oldDbRecordCount, selectedCount);
    }

    public void SetRecordCount(int viewRecordCount, int dbRecordCount, int selectedCount)
    {
        SetRecordCountInternal(viewRecordCount, dbRecordCount, selectedCount);
        _oldViewRecordCount = viewRecordCount;
        _oldDbRecordCount = dbRecordCount;
    }

    private void SetRecordCountInternal(int viewRecordCount, int dbRecordCount, int selectedCount)
    {
        var dbRecord = dbRecordCount.ToCommaString() + " レコード";
        // The view count appears only when it is below the database count, for example 5 of 1200
        // records shown as view, then database count.
        var viewRecord = viewRecordCount < dbRecordCount ? viewRecordCount.ToCommaString() + " / " + dbRecord : dbRecord;
        // Null concatenates as empty, so a zero selection adds no suffix.
        var select = selectedCount == 0 ? null : " (選択:" + selectedCount.ToCommaString() + ")";
        CountTextBlock.Text = viewRecord + select;
    }
}
