/*
 * Shows a modal, read-only permissions grid built from a PermissionsViewInfo: a name column, one
 * checkbox column per cell of the first record, and an optional button column. All columns are
 * built once in the constructor from the first record, so each record is expected to have the same
 * number of cells. The child button opens another window of this type on a serialized clone of the
 * active record's ChildInfo. The clone replaces the original only when that nested dialog is
 * closed with OK.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using UiSupporting;
using UiSupporting.UiUtilities;

namespace Main.DbShare.Permissions {
    public partial class PermissionsSettingDetailWindow : Window {
        private readonly UiGlobal _uiGlobal;

        public PermissionsSettingDetailWindow(UiGlobal uiGlobal, PermissionsViewInfo viewInfo) {
            InitializeComponent();
            this._uiGlobal = uiGlobal;
            this.DataGrid.SetupDataGrid(DataGridSettingMode.View);
            this.SetupLayout(this.DataGrid.FieldLayouts, viewInfo);
            this.TitleTextBlock.Text = viewInfo.Title;
            this.DataGrid.DataSource = viewInfo.Records;
            this.OkButton.Click += this.OkButtonClick;
        }

        void SetupLayout(Infragistics.Windows.DataPresenter.FieldLayoutCollection layouts, PermissionsViewInfo viewInfo) {
            var layout = new Infragistics.Windows.DataPresenter.FieldLayout();

            var nameField = new Infragistics.Windows.DataPresenter.Field {
                Name = "Name",
                Label = viewInfo.Label,
                IsReadOnly = true,
                Settings = { AllowEdit = false },
            };
            layout.Fields.Add(nameField);

            var cellTemplate = (DataTemplate)this.DataGrid.Resources["CheckBoxFieldTemplate"];
            // Column headers come from the first record's cell texts, so Records must hold at
            // least one record; FirstOrDefault yields null when it is empty.
            var rec = viewInfo.Records.FirstOrDefault();
            for (int i = 0; i < rec.Cells.Length; i++) {
                // Each column binds one-way to the row's own cell at the same index; for example,
                // i = 2 gives field "check2", bound to Cells[2], with the header taken from the
                // first record's Cells[2].Text.
                var field = new Infragistics.Windows.DataPresenter.TemplateField {
                    Name = "check" + i,
                    Label = rec.Cells[i].Text,
                    BindingType = Infragistics.Windows.DataPresenter.BindingType.UseAlternateBinding,
                    AlternateBindingRetentionMode = Infragistics.Windows.DataPresenter.BindingRetentionMode.Retain,
                    AlternateBinding = new System.Windows.Data.Binding($"Cells[{i}]") {
                        Mode = System.Windows.Data.BindingMode.OneWay,
                    },
                    DataType = typeof(PermissionsViewCell),
                    AllowEdit = false,
                    DisplayTemplate = cellTemplate,
                    Width = new Infragistics.Windows.DataPresenter.FieldLength(Infragistics.Windows.DataPresenter.FieldLength.InitialAuto),
                };
                layout.Fields.Add(field);
            }
            var childLabel = rec.ChildLabel;
            // A null ChildLabel on the first record means the grid gets no button column at all.
            if (childLabel != null) {
                var field = new Infragistics.Windows.DataPresenter.TemplateField {
                    Name = "ChildLabel",
                    Label = childLabel,
                    AllowEdit = false,
                    DisplayTemplate = (DataTemplate)this.DataGrid.Resources["ButtonFieldTemplate"],
                    Width = new Infragistics.Windows.DataPresenter.FieldLength(Infragistics.Windows.DataPresenter.FieldLength.InitialAuto),
                };
                layout.Fields.Add(field);
            }

            layouts.Add(layout);
        }

        private void ChildOpenButtonClick(object sender, RoutedEventArgs e) {
            var rec = this.DataGrid.ActiveDataItem as PermissionsViewRecord;
            if (rec == null)
                return;

            // Working on a clone keeps rec.ChildInfo unchanged if the nested dialog is cancelled.
            var info = UtilitiesLib.Basic.JsonUtility.SerializingClone(rec.ChildInfo);
            var issue = info.GetError();
            // A non-null issue is shown as a message, and no nested window opens.
            if (issue != null) {
                this._uiGlobal.ShowMessage(issue, info.Title, MessageBoxButton.OK);
                return;
            }
            var window = new PermissionsSettingDetailWindow(_uiGlobal, info) {
                Owner = this,
            };
            // A null or false DialogResult both count as cancel, so nothing is written back.
            if (!(window.ShowDialog() ?? false))
                return;

            rec.ChildInfo = info;
        }

        void OkButtonClick(object sender, RoutedEventArgs e) {
            // Setting DialogResult to true makes the caller's ShowDialog return true, which is
            // what commits the edited clone.
            this.DialogResult = true;
            this.Close();
        }
    }
}
