/*
 * Shows a read-only preview of export output in a data grid, rebuilding the grid's columns from
 * the exporter's label record on each Export call. Export converts the selected records through an
 * Exporter under the database's access lock, numbers the resulting rows and binds them.
 * GetExportRecords hands the bound rows back. The control box shows the row count, and the zoom
 * box is hooked up once the grid has loaded.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using DataStructure;
using Infragistics.Windows.DataPresenter;
using Main.Parts;
using UiSupporting.DataGrid;
using UiSupporting.UiUtilities;
using UtilitiesLib.Basic;

namespace Main.FileExchange.Export
{
    public partial class ExportConfirmPane
    {
        private readonly SimpleGridControlBox _controlBox;
        private readonly DataGridZoomBox _zoomBox;

        public ExportConfirmPane()
        {
            InitializeComponent();
            _controlBox = new SimpleGridControlBox(DataGrid, false);
            _zoomBox = new DataGridZoomBox(null);
            ControlUtility.SetupDataGrid(DataGrid, DataGridSettingMode.View);
            SetSetting(DataGrid.FieldSettings, DataGrid.FieldLayoutSettings);
            DataGrid.Loaded += DataGridLoaded;
        }

        private void DataGridLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // The handler detaches only after InitializeControlBox succeeds, so a failed attempt
            // is retried on the next Loaded event.
            if (!DataGridHelper.InitializeControlBox(DataGrid, _controlBox, _zoomBox)) {
                return;
            }
            _zoomBox.DataGridLoaded(DataGrid);
            DataGrid.Loaded -= DataGridLoaded;
        }

        public void SetZoom(int zoom)
        {
            _zoomBox.SetZoom(zoom);
        }

        private void SetSetting(FieldSettings fieldSettings, FieldLayoutSettings fieldLayoutSettings)
        {
            fieldLayoutSettings.RecordSelectorLocation = RecordSelectorLocation.AboveCellArea;
            fieldLayoutSettings.RecordSelectorStyle = (System.Windows.Style)DataGrid.Resources["RecordSelectorStyle"];
        }

        public void Export(ITable table, ExportFieldItem[] fieldItems, bool firstLineIsItemName,
            RecordId[] recordIds, ExportSettingModel setting)
        {
            using (table.Db.BeginAccessLock()) {
                var exporter = new Exporter(setting, table, fieldItems);
                // A non-null disposable means multi-value counts must be gathered: every selected
                // record goes through CalcurateMultiValueOutputCount, and disposing ends the
                // counting pass before the label record and rows are produced.
                using (var disposable = exporter.MultiValueOutputCountCalcurating()) {
                    if (disposable != null) {
                        foreach (var record in table.GetRecords(recordIds)) {
                            exporter.CalcurateMultiValueOutputCount(record);
                        }
                    }
                }
                // The old rows are detached before SetupLayout clears and replaces the field
                // layouts they were bound to.
                DataGrid.DataSource = null;
                _controlBox.ClearCountText();
                var labelRecord = exporter.GetLabelRecord();
                SetupLayout(DataGrid.FieldLayouts, labelRecord);
                var list = new List<ExportViewRecord>();
                if (firstLineIsItemName) {
                    list.Add(labelRecord);
                }
                foreach (var record in table.GetRecords(recordIds)) {
                    // Convert can yield several rows for one record, so the row count need not
                    // match recordIds.Length.
                    var models = exporter.Convert(record);
                    list.AddRange(models);
                }
                // Row numbers are 1-based and include the label row when it is present: a label
                // plus three one-row records gives 1 to 4 and the count text 4 行.
                for (var i = 0; i < list.Count; i++) {
                    list[i].RecordNo = i + 1;
                }
                DataGrid.DataSource = list;
                _controlBox.SetCountText($"{list.Count.ToCommaString()} 行");
            }
        }

        private static void SetupLayout(FieldLayoutCollection fieldLayouts, ExportViewRecord labelRecord)
        {
            // One string column per label item, named col0, col1 and so on, bound one-time to the
            // record property that GetItemName gives for that index, with the label text as its
            // header.
            fieldLayouts.Clear();
            var layout = new FieldLayout();
            var count = labelRecord.ItemCount;
            for (var i = 0; i < count; i++) {
                var field = new Field {
                    Name = "col" + i.ToString(),
                    Label = labelRecord[i],
                    AlternateBinding = new System.Windows.Data.Binding(ExportViewRecord.GetItemName(i)) {
                        Mode = System.Windows.Data.BindingMode.OneTime
                    },
                    DataType = typeof(string)
                };
                layout.Fields.Add(field);
            }
            fieldLayouts.Add(layout);
        }

        public IEnumerable<ExportViewRecord> GetExportRecords()
        {
            // Only a List bound by Export is returned; when nothing is bound, such as after
            // ClearData, an empty sequence comes back.
            return (DataGrid.DataSource as List<ExportViewRecord>) ?? (IEnumerable<ExportViewRecord>)new ExportViewRecord[0];
        }

        public void ClearData()
        {
            DataGrid.DataSource = null;
            DataGrid.FieldLayouts.Clear();
            _controlBox.ClearCountText();
        }
    }
}
