using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using UiSupporting;

namespace Main.TableManagement
{
    /// <summary>
    /// The tables of the database with their visible fields (<see cref="TableManagementViewTable"/>): opens a
    /// table's field definition (double click) or the new-table wizard.
    /// </summary>
    internal class TableManagementWindow : Window
    {
        /// <summary>
        /// Read on every refresh, so a database swapped on the shared global is picked up by the
        /// next update.
        /// </summary>
        private readonly UiGlobal _uiGlobal;
        private readonly TableManagementViewTable _viewTable;

        public TableManagementWindow(UiGlobal uiGlobal, TableManager tableManager)
        {
            _uiGlobal = uiGlobal;
            Title = "テーブル管理";
            Width = 600;
            Height = 400;
            ShowInTaskbar = false;

            // The rows come from the database permissions, so the grid lists only what those
            // permissions make visible.
            _viewTable = new TableManagementViewTable(uiGlobal.DbPermissions);
            var dataGrid = new DataGrid
            {
                AutoGenerateColumns = false,
                IsReadOnly = true,
                SelectionMode = DataGridSelectionMode.Single,
                ItemsSource = _viewTable,
                Margin = new Thickness(8, 8, 8, 0),
            };
            dataGrid.Columns.Add(new DataGridTextColumn {Header = "名前", Binding = new Binding(nameof(TableManagementViewRecord.Name))});
            dataGrid.Columns.Add(new DataGridTextColumn {Header = "フィールド", Binding = new Binding(nameof(TableManagementViewRecord.FieldNames))});
            // A double click on the header or empty space leaves no selected row;
            // OpenFieldDefinition then does nothing.
            dataGrid.MouseDoubleClick += (a, b) => OpenFieldDefinition(tableManager, dataGrid.SelectedItem as TableManagementViewRecord);

            var newButton = new Button {Content = "新規テーブル...", Width = 110, Margin = new Thickness(4)};
            // The callback's arguments are ignored; any added table just triggers a full refresh.
            newButton.Click += (a, b) => tableManager.NewTable(this, (newAge, table) => UpdateTables());
            var definitionButton = new Button {Content = "テーブル定義...", Width = 110, Margin = new Thickness(4)};
            definitionButton.Click += (a, b) => OpenFieldDefinition(tableManager, dataGrid.SelectedItem as TableManagementViewRecord);
            var closeButton = new Button {Content = "閉じる", IsCancel = true, Width = 80, Margin = new Thickness(4)};
            closeButton.Click += (a, b) => Close();

            var buttons = new StackPanel {Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(4)};
            buttons.Children.Add(newButton);
            buttons.Children.Add(definitionButton);
            buttons.Children.Add(closeButton);
            var panel = new DockPanel();
            DockPanel.SetDock(buttons, Dock.Bottom);
            panel.Children.Add(buttons);
            panel.Children.Add(dataGrid);
            Content = panel;

            UpdateTables();
            // Refreshing on each activation shows changes made in field definition windows or
            // elsewhere when the user returns here.
            Activated += (a, b) => UpdateTables();
        }

        private void UpdateTables()
        {
            var db = _uiGlobal.Db;
            // The lock is held only while the rows are rebuilt, not while the window waits for
            // input.
            using (db.BeginAccessLock())
            {
                _viewTable.Update(db);
            }
        }

        private static void OpenFieldDefinition(TableManager tableManager, TableManagementViewRecord record)
        {
            if (record == null)
                return;

            tableManager.OpenFieldDefinition(record.Id);
        }
    }
}
