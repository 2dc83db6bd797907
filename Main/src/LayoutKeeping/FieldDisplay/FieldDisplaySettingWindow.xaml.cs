/*
 * Presents the field display tree and grid. The tree lists the nodes built by a helper; picking
 * one shows its field records, where the user toggles visibility and freezing, filters by name and
 * chooses database or custom field order. Edits go to the node and record objects. On OK each
 * top-level node's UpdateContent runs before DialogResult is set; nothing is written on cancel.
 * With alwaysCustomOrder the order choice is hidden and the record selector is always shown.
 */
using System.Windows;

using UiSupporting.UiUtilities;
using UserControls = UiSupporting.UserControls;
using Infragistics.Windows.DataPresenter;
using Infragistics.Controls.Menus;

// フィールド表示設定ウィンドウのビューモデルとプレゼンターとなります。

namespace Main.LayoutKeeping.FieldDisplay;

using System.Collections.Generic;
using System.Linq;
using UiSupporting;
using System;
using System.Windows.Controls;
using System.Windows.Threading;
using UiSupporting.DataGrid;
using MessageBoxButton = System.Windows.MessageBoxButton;
using DataGridSetting=UiSupporting.UiUtilities.ControlUtility;
using UiSupporting.DataGrid.Sort;
using UtilitiesLib.Basic;
using Main.PcSetting;

/// <summary>
/// LayoutKeeping.FieldDisplay.FieldDisplaySettingWindow は各表示形式で共通に利用するフィールド表示制御ウィンドウを表します。
/// 可視性状態カスタムツリーコントロール 表示／非表示制御のフィールドに利用します。
/// </summary>
public partial class FieldDisplaySettingWindow
{
    /// <summary>
    /// Static, so the custom order notice appears at most once per process across all windows of
    /// this type.
    /// </summary>
    private static bool _hasShownCustomOrderMessage;

    private readonly UiGlobal                _uiGlobal;
    /// <summary>
    /// Wraps the order radio buttons' Checked handlers, so checks made inside its guard do not
    /// reach them.
    /// </summary>
    private readonly NonReentrantBlock _eventBlock = new NonReentrantBlock();
    private          bool                    _alwaysCustomOrder;
    /// <summary>
    /// Node shown in the grid; null when no node is active, which makes SetKeepFieldOrder do
    /// nothing.
    /// </summary>
    private          FieldDisplayViewNode    _currentViewNode;
        
    public FieldDisplaySettingWindow(
        UiGlobal       uiGlobal,
        string               title,
        string               treeHeader,
        bool                 alwaysCustomOrder,
        IList<FieldDisplayViewNode> nodes,
        string               activeNodeName = null)
    {
        InitializeComponent();
        _uiGlobal                                 = uiGlobal;
        _alwaysCustomOrder                 = alwaysCustomOrder;
            
        TitleTextBlock.Text      = title;
        TreeHeaderTextBlock.Text = treeHeader;
        UsageHelpLink.SetAction(() => _uiGlobal.JumpWebPage("https://www.help.example/_field_display/#field_display"));

        OrderHelpLink.SetContent(new OrderHelpPane());
        if (alwaysCustomOrder)
        {
            FieldOrderGroupBox.Visibility = Visibility.Collapsed;
        }

        SetLayout(DataTree.GlobalNodeLayouts);
        DataTree.CheckBoxSettings.CheckBoxMode        = TreeCheckBoxMode.Auto;
        DataTree.CheckBoxSettings.IsCheckBoxThreeState = false;

        ControlUtility.SetupDataGrid(DataGrid, DataGridSettingMode.View);
        DataGrid.FieldSettings.LabelClickAction         = LabelClickAction.Nothing;
        DataGrid.AutoFit                                = true;
        SetupLayout(DataGrid.FieldLayouts);
        ShowRecordSelector(false);
        var sortHelper = new SortHelper(DataGrid, true, false, false, null, false);
        sortHelper.OrderChanging += SortHelperOrderChanging;

        // A new array is handed to the tree, so it does not hold the caller's list; that list is
        // still the one passed to UpdateContent on OK.
        DataTree.ItemsSource = nodes.Select(n => n).ToArray();
        Loaded += (_, _) => { ActivateNode(activeNodeName); };

        DataTree.ActiveNodeChanged += DataTreeActiveNodeChanged;
        SearchTextBox.TextChanged += SearchTextBoxTextChanged;
        VisibleButton.Click += (_, _) => SetRecordsVisible(true);
        InvisibleButton.Click += (_, _) => SetRecordsVisible(false);
        // With always-custom order the radio buttons are hidden and never wired, so KeepFieldOrder
        // is not changed from this window.
        if (!alwaysCustomOrder)
        {
            DbOrderRadioButton.Checked += NonReentrant.GetRouted(DbOrderRadioButtonChecked, _eventBlock);
            CustomOrderRadioButton.Checked += NonReentrant.GetRouted(CustomOrderRadioButtonChecked, _eventBlock);
        }
        OkButton.Click += (_, _) =>
        {
            // UpdateContent runs before DialogResult is set, because setting DialogResult closes
            // the dialog and ShowSetting then runs the apply actions.
            UpdateContent(nodes);
            DialogResult = true;
        };
    }

    // 選択ノードを最初に見せたノードに更新します。
    // Loaded イベントハンドラでバインディングに反映するとアクティブと選択が
    // 正しく反映されます。
    private void ActivateNode(string viewNodeName)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            var activeNode = FindDataTreeNode(viewNodeName);
            if (activeNode == null)
                return;
            activeNode.IsActive = true;
            activeNode.IsSelected = true;
        }), DispatcherPriority.Loaded);
    }

    // 指定した名のノードを見つけて返します。指定がない時は先頭のノードを返します。
    private XamDataTreeNode FindDataTreeNode(string viewNodeName)
    {
        if (string.IsNullOrEmpty(viewNodeName))
            return DataTree.Nodes.FirstOrDefault();
        return DataTree.FindNode<FieldDisplayViewNode>(node => node.Name == viewNodeName, true);
    }

    private static void SetLayout(GlobalNodeLayoutCollection layouts)
    {
        AddNodeLayout<FieldDisplayViewNodeCheck>(layouts, true);
        AddNodeLayout<FieldDisplayViewNodeNoCheck>(layouts, false);
    }

    /// <summary>
    /// Key and target type name are both the node class name, so each node class gets its own
    /// layout: check nodes bind a checkbox to IsChecked, no-check nodes hide it.
    /// </summary>
    private static NodeLayout AddNodeLayout<T>(GlobalNodeLayoutCollection layouts, bool hasCheck)
    {
        string key = typeof(T).Name;
        var layout = new NodeLayout
        {
            Key                 = key,
            DisplayMemberPath   = nameof(FieldDisplayViewNode.Name),
            TargetTypeName      = key,
            IsExpandedMemberPath= nameof(FieldDisplayViewNode.IsExpanded),
            IsDraggable         = false,
            IsDropTarget        = false
        };
        if (hasCheck)
        {
            layout.CheckBoxMemberPath                       = nameof(FieldDisplayViewNodeCheck.IsChecked);
            layout.CheckBoxSettings.CheckBoxVisibility      = Visibility.Visible;
        }
        else
        {
            layout.CheckBoxSettings.CheckBoxVisibility      = Visibility.Collapsed;
        }
        layouts.Add(layout);
        return layout;
    }

    private static void SetupLayout(FieldLayoutCollection fieldLayouts)
    {
        var layout = new FieldLayout();
            
        // Only the name column is read-only; IsVisible and IsFixed stay editable in the grid.
        var fieldSet = new DataGridFieldSet<FieldDisplayViewRecord>(layout.Fields, false);
        fieldSet.CreateField("IsVisible").Width = FieldLength.Auto;
        fieldSet.CreateField("IsFixed").Width = FieldLength.Auto;
        fieldSet.CreateField("Name").AllowEdit = false;
        fieldLayouts.Add(layout);
    }
        
    private void SortHelperOrderChanging(object sender, SortHelperCancelEventArgs e)
    {
        // Reordering is refused while any record is hidden by the search; for example after a
        // search that hides 2 of 8 rows, the change is cancelled and the message asks to clear the
        // search.
        foreach (DataRecord record in DataGrid.Records.OfType<DataRecord>())
        {
            if (record.Visibility != Visibility.Visible)
            {
                e.Cancel = true;
                _uiGlobal.ShowMessage("並び替えるには検索を解除して下さい。", "並び替え", MessageBoxButton.OK, null);
                return;
            }
        }
    }

    // フィールド表示をワーク上の FieldDisplayViewNode に保持しておきます。
    private void DataTreeActiveNodeChanged(object sender, ActiveNodeChangedEventArgs e)
    {
        var node = e.NewActiveTreeNode?.Data as FieldDisplayViewNode;
        _currentViewNode = node;
        // The radio buttons are set inside the guard so that switching nodes only reflects the new
        // node's order and does not run SetKeepFieldOrder, re-sort records or show the custom
        // order notice.
        using (_eventBlock.Guard())
        {
            SearchTextBox.Text = "";
            if (node == null)
            {
                DbOrderRadioButton.IsChecked = false;
                CustomOrderRadioButton.IsChecked = false;
                ShowRecordSelector(false);
                DataGrid.DataSource = null;
                return;
            }

            if (node.KeepFieldOrder)
                CustomOrderRadioButton.IsChecked = true;
            else
                DbOrderRadioButton.IsChecked = true;
            ShowRecordSelector(node.KeepFieldOrder);
            DataGrid.DataSource = node.GetRecords();
        }
    }

    private void SearchTextBoxTextChanged(object sender, TextChangedEventArgs e)
    {
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        var searcher = new TextSearcher(SearchTextBox.Text, true);
        foreach (DataRecord record in DataGrid.Records.OfType<DataRecord>())
        {
            if (record.DataItem is FieldDisplayViewRecord fieldRecord)
            {
                // Rows are collapsed, not removed, so they keep their edits, and SetRecordsVisible
                // and the reorder check can tell them apart by visibility.
                record.Visibility = searcher.IsMatch(fieldRecord.Name)
                    ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }

    // 検索で見えているレコードのフィールド表示状態を設定します。
    private void SetRecordsVisible(bool isVisible)
    {
        foreach (DataRecord record in DataGrid.Records.OfType<DataRecord>())
        {
            // For example, a search leaving 3 of 10 rows visible makes the button change IsVisible
            // on those 3 only; collapsed rows keep their state.
            if (record.Visibility == Visibility.Visible
                && record.DataItem is FieldDisplayViewRecord fieldRecord)
                fieldRecord.IsVisible = isVisible;
        }
    }

    private void DbOrderRadioButtonChecked(object sender, RoutedEventArgs e)
    {
        SetKeepFieldOrder(false);
    }
        
    private void CustomOrderRadioButtonChecked(object sender, RoutedEventArgs e)
    {
        SetKeepFieldOrder(true);
        if (_hasShownCustomOrderMessage)
            return;
        _hasShownCustomOrderMessage = true;
        // Runs after SetKeepFieldOrder, so the order has already switched when the notice appears.
        SuppressibleMessageWindow.Show(_uiGlobal, UsageMessageType.FieldDisplaySettingCustomOrder, "カスタム順", this);
    }
        
    private void SetKeepFieldOrder(bool keep)
    {
        if (_currentViewNode == null)
            return;
        _currentViewNode.KeepFieldOrder = keep;
        ShowRecordSelector(keep);
        // Only database order re-sorts here; switching to custom order keeps the current row order
        // as its starting order.
        if (!keep)
            _currentViewNode.SortRecordsByDbOrder();
        // The search is reapplied afterwards so the current filter still holds for the records in
        // their new order.
        ApplyFilter();
    }

    private void ShowRecordSelector(bool b)
    {
        // Always-custom windows always show the record selector; otherwise it appears only for
        // custom order.
        if (_alwaysCustomOrder)
            b = true;
        DataGrid.FieldLayoutSettings.RecordSelectorLocation = b ? RecordSelectorLocation.Default : RecordSelectorLocation.None;
    }
        
    private static void UpdateContent(IList<FieldDisplayViewNode> nodes)
    {
        foreach (var node in nodes)
            node.UpdateContent();
    }
}
