/*
 * Shows the export settings: a tree of band nodes and a grid of export field items, where each
 * item's Output flag decides whether it is exported. SetModel binds the grid once to the root
 * band's field list and hides the tree column when there is no model or the root has no child
 * bands. Activating a tree node does not rebind the grid; it collapses the records whose item does
 * not belong to that node's band, and GetSettingFieldItems applies the same band test to the whole
 * list. Every HasBand call runs inside the database access lock.
 */
using Aspose.Cells;
using DataStructure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using UiSupporting.DataGrid;
using UiSupporting.DataGrid.Sort;
using Infragistics.Windows.DataPresenter;
using UiSupporting.UiUtilities;
using System.Windows.Input;
using Infragistics.Controls.Menus;

namespace Main.FileExchange.Export
{
    /// <summary>
    /// ExportSettingPane.xaml の相互作用ロジック
    /// </summary>
    public partial class ExportSettingPane : UserControl
    {
        private readonly UiSupporting.UiGlobal _uiGlobal;
        /// <summary>
        /// Current model; null means nothing is bound, and SetVisibility returns early in that
        /// case.
        /// </summary>
        private BandNodeModel[] _rootBandModel;
        private bool _treeAreaHidden;
        /// <summary>
        /// Tree column width saved just before hiding. For example, 200 is saved, the column is set
        /// to 0, and 200 is restored when a later model has child bands.
        /// </summary>
        private GridLength _treeAreaWidth;
        private IDatabase Db { get { return _uiGlobal.Db; } }

        public ExportSettingPane(UiSupporting.UiGlobal uiGlobal)
        {
            // Must run first, because the named controls used below are created here.
            this.InitializeComponent();

            _uiGlobal = uiGlobal;

            this.SetupDataGrid(this.DataGrid);
            UiSupporting.DataGrid.DataGridUtility.SetNonDecorationCellAreaStyle(this.DataGrid);

            this.DataTree.SelectionSettings.NodeSelection = Infragistics.Controls.Menus.TreeSelectionType.Single;

            this.SelectedRecordsHelpLink.SetHelp("レコードを選択している場合のみ有効になります。(複数選択可)\n" +
                 "【複数選択の方法】\n" +
                 " ・連続選択 → レコード選択領域をドラッグ\n" +
                 " ・個別指定 → レコード選択領域をCTRL＋クリック");
            this.UseViewFormatHelpLink.SetHelp("オンの場合は表示書式を適用して出力します。\n" +
                 "オフの場合は編集時のデータが出力されます。");

            // Each node expands as soon as it is initialized, so the whole band hierarchy is
            // visible without clicking.
            DataTree.InitializeNode += (sender, args) => { args.Node.IsExpanded = true; };
            DataTree.ActiveNodeChanged += TreeActiveNodeChanged;

            DataGrid.PreviewMouseLeftButtonDown += DataGridMouseLeftButtonDown;
            AllOnButton.Click += AllOnButtonClick;
            AllOffButton.Click += AllOffButtonClick;
        }

        public void SetModel(BandNodeModel[] rootBandModel)
        {
            // Passing the same array reference again keeps the current active node and grid state.
            if (_rootBandModel == rootBandModel) return;
            // A root band with no children gives nothing to choose between, so the tree column is
            // hidden.
            bool treeHidden = rootBandModel == null || !rootBandModel[0].Children.Any();
            if (_treeAreaHidden != treeHidden)
            {
                // The width is saved only while the tree is visible, so a hidden width of 0 never
                // overwrites it.
                if (!_treeAreaHidden)
                    _treeAreaWidth = ContentGrid.ColumnDefinitions[0].Width;
                _treeAreaHidden = treeHidden;
                if (treeHidden)
                {
                    ContentGrid.ColumnDefinitions[0].Width = new GridLength(0);
                }
                else
                {
                    ContentGrid.ColumnDefinitions[0].Width = _treeAreaWidth;
                }
            }
            // The model field is set before the active item changes, so SetVisibility sees the new
            // model rather than null.
            DataTree.ItemsSource = _rootBandModel = rootBandModel;
            if (rootBandModel != null)
            {
                var band = rootBandModel[0];
                // The grid always holds the root band's full list; other bands are shown by
                // filtering record visibility.
                DataGrid.DataSource = band.GetFieldItemList();
                DataTree.ActiveDataItem = band;
                return;
            }
            DataGrid.DataSource = null;
        }

        public ExportFieldItem[] GetSettingFieldItems()
        {
            var node = DataTree.ActiveNode;
            // The caller gets null, not an empty array, when no node is active.
            if (node == null)
                return null;
            var model = node.Data as BandNodeModel;
            var band = model.Band;
            var list = DataGrid.DataSource as IList<ExportFieldItem>;
            using (Db.BeginAccessLock())
            {
                // Filters the grid's source list rather than its records, so collapsed records do
                // not affect the result.
                return list.Where(item => item.HasBand(band)).ToArray();
            }
        }

        private void TreeActiveNodeChanged(object sender, Infragistics.Controls.Menus.ActiveNodeChangedEventArgs e)
        {
            XamDataTreeNode node = e.NewActiveTreeNode;
            if (node == null)
            {
                SetVisibility(DataGrid.Records, null);
                return;
            }
            // Forces the new node to be both active and selected, so the single-selection
            // highlight follows activation.
            node.IsActive = true;
            node.IsSelected = true;
            var model = node.Data as BandNodeModel;
            SetVisibility(DataGrid.Records, model.Band);
        }

        private void SetVisibility(RecordCollectionBase records, IBand band)
        {
            if (_rootBandModel == null)
                return;
            using (Db.BeginAccessLock())
            {
                // Only top-level records are visited. Hidden records are collapsed, not removed.
                foreach (var rec in records.OfType<DataRecord>())
                {
                    if (rec.IsDataRecord)
                    {
                        bool b = (rec.DataItem as ExportFieldItem).HasBand(band);
                        rec.Visibility = b ? Visibility.Visible : Visibility.Collapsed;
                    }
                }
            }
        }

        private void SetupDataGrid(XamDataGrid dataGrid)
        {
            // If the grid has no field layout settings, selection and sorting setup is skipped,
            // but the layouts below are still added.
            if (dataGrid.FieldLayoutSettings != null)
            {
                dataGrid.SetupDataGrid(DataGridSettingMode.Select);
                // Records and cells are generated up front rather than on demand.
                dataGrid.RecordContainerGenerationMode = Infragistics.Windows.Controls.ItemContainerGenerationMode.PreLoad;
                dataGrid.CellContainerGenerationMode = CellContainerGenerationMode.PreLoad;
                new SortHelper(dataGrid, sortableOnlyDisplayField: true, resetSortByRepopulate: true);
                var settings = dataGrid.FieldLayoutSettings;
                settings.SelectionTypeRecord = Infragistics.Windows.DataPresenter.SelectionType.Single;
                settings.RecordSelectorLocation = RecordSelectorLocation.AboveCellArea;
                settings.ExpansionIndicatorDisplayMode = ExpansionIndicatorDisplayMode.CheckOnExpand;
            }
            SetupLayout(dataGrid.FieldLayouts);
        }

        //ラベル幅によらず出力列はいつも見えていてほしいので、 ただ項目列にManual指定で決めておいて対応
        private void SetupLayout(FieldLayoutCollection fieldLayouts)
        {
            var layout1 = new FieldLayout()
            {
                Key = "ParentLayout"
            };
            // Parent layout: output flag, DB field, multi-value count and the expandable linked
            // items.
            var fieldSet1 = new DataGridFieldSet<ExportFieldItem>(layout1.Fields);
            fieldSet1.CreateField(i => i.Output).Width = FieldLength.Auto;
            fieldSet1.CreateField(i => i.DbField).Width = new FieldLength(120);
            var createTemplateField = fieldSet1.CreateTemplateField<string>(p => p.MultiValueCountString);
            createTemplateField.Width = new FieldLength(120);
            createTemplateField.DisplayTemplate = (DataTemplate)DataGrid.Resources["MultiValueFieldTemplate"];
            var f = fieldSet1.CreateField(i => i.LinkFieldItems);
            // The linked items become child rows, laid out by ChildLayout through ParentFieldName.
            f.IsExpandable = true;
            fieldLayouts.Add(layout1);
            var layout2 = new FieldLayout()
            {
                Key = "ChildLayout",
                ParentFieldName = f.Name,
                ParentFieldLayoutKey = "ParentLayout",
                Settings =
                {
                    LabelLocation = LabelLocation.SeparateHeader,
                    DataRecordPresenterStyle = DataGridUtility.CreateRecordIndentStyle(0.5),
                },
            };
            // The child layout repeats the first three parent fields in the same order.
            // MatchFieldWidth depends on this, because it pairs fields by index.
            var fieldSet2 = new DataGridFieldSet<ExportFieldItem>(layout2.Fields);
            fieldSet2.CreateField(i => i.Output).Width = FieldLength.Auto;
            fieldSet2.CreateField(i => i.DbField).Width = new FieldLength(120);
            var template = fieldSet2.CreateTemplateField<string>(p => p.MultiValueCountString);
            template.Width = new FieldLength(120);
            template.DisplayTemplate = (DataTemplate)DataGrid.Resources["MultiValueFieldTemplate"];
            fieldLayouts.Add(layout2);
        }

        //各項目列の幅が自身のラベル幅によって決まる仕組み上、子は親と同じ文言にしないとずれる
        private void LabelPresenterSizeChanged(object sender, SizeChangedEventArgs e)
        {
            var labelPresenter = sender as LabelPresenter;
            if (labelPresenter == null)
                return;
            // Changing a width in the other layout can raise this event again; the block stops
            // that from re-entering.
            _fieldWidthBlock.Run(() => MatchFieldWidth(labelPresenter));
        }

        private readonly UiSupporting.UiUtilities.NonReentrantBlock _fieldWidthBlock = new UiSupporting.UiUtilities.NonReentrantBlock();

        private void MatchFieldWidth(LabelPresenter labelPresenter)
        {
            var layouts = DataGrid.FieldLayouts;
            // With two layouts, (i + 1) % c sends parent widths to the child and child widths to
            // the parent. For example, a parent field 0 resolved at 48 sets child field 0 to 48.
            for (int i = 0, c = layouts.Count; i < c; i++)
            {
                if (layouts[i].Fields.Contains(labelPresenter.Field))
                {
                    layouts[(i + 1) % c].Fields[labelPresenter.Field.Index].Width =
                        new FieldLength(labelPresenter.Field.CellWidthResolved);
                }
            }
        }

        private void DataGridMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var c = DataGridUtility.GetCellValuePresenter(e.OriginalSource);
            if (c == null)
                return;
            // The output column is recognised by its label text, so renaming that label stops
            // clicks from toggling.
            if (object.Equals(c.Field.Label, "出力"))
            {
                var rec = c.Record;
                if (rec.IsDataRecord)
                {
                    var item = rec.DataItem as ExportFieldItem;
                    // Toggles in the preview handler, before the grid's own handling; the event is
                    // left unhandled.
                    item.Output = !item.Output;
                }
            }
        }
        private void MultiValueFieldButtonClick(object sender, RoutedEventArgs e)
        {
            // Takes the item from the active record, not from the clicked button's data context.
            var rec = DataGrid.ActiveRecord as DataRecord;
            if (rec == null || !rec.IsDataRecord)
                return;
            var item = rec.DataItem as ExportFieldItem;
            if (item == null)
                return;
            var owner = this.FindWindow();

            var w = new MultiValueCountWindow(_uiGlobal) { Owner = owner, Count = item.MultiValueCount };
            var targetElement = (sender as DependencyObject).GetAncestorFromType<CellValuePresenter>();
            SetStartupLocation(w, targetElement);
            // The dialog starts at the current count; the new count is written back only when the
            // dialog returns true.
            if (!w.ShowDialog().GetValueOrDefault())
                return;

            item.MultiValueCount = w.Count;
        }

        private static void SetStartupLocation(Window window, UIElement baseElement)
        {
            if (baseElement == null)
            {
                // Without an enclosing cell to anchor to, the dialog is centered over its owner.
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                return;
            }

            window.WindowStartupLocation = WindowStartupLocation.Manual;
            // Positioning waits for Loaded, after the window has been laid out.
            window.Loaded += (a, b) =>
            {
                window.SetWindowLocation(baseElement);
            };
        }

        private void AllOnButtonClick(object sender, RoutedEventArgs e)
        {
            ProcessFieldItems(item => item.Output = true);
        }

        private void AllOffButtonClick(object sender, RoutedEventArgs e)
        {
            // Unlike the on button, this passes the setter to each item's ProcessAllItem instead
            // of setting Output directly.
            ProcessFieldItems(item => item.ProcessAllItem(i => i.Output = false));
        }

        private void ProcessFieldItems(Action<ExportFieldItem> action)
        {
            // Walks all top-level records, including ones collapsed for other bands, so they are
            // changed as well.
            foreach (var rec in DataGrid.Records.OfType<DataRecord>())
            {
                if (rec.IsDataRecord)
                {
                    var item = rec.DataItem as ExportFieldItem;
                    action(item);
                }
            }
        }
    }
}
