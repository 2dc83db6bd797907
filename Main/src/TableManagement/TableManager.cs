using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using DataStructure;
using Main.FieldDefinition;
using UiSupporting;
using UiSupporting.Managers;

namespace Main.TableManagement
{
    /// <summary>
    /// Opens the table windows of the database: the table management window, the new-table wizard and one field
    /// definition window per table, whose uncommitted edits it reports and commits.
    /// </summary>
    public class TableManager : ITableManager
    {
        private readonly UiGlobal _uiGlobal;
        private readonly List<FieldDefinitionWindow> _fieldDefinitionWindows = new List<FieldDefinitionWindow>();
        private TableManagementWindow _managementWindow;

        private IDatabase Db => _uiGlobal.Db;

        public TableManager(UiGlobal uiGlobal)
        {
            _uiGlobal = uiGlobal;
        }

        public void OpenManager()
        {
            // Only one management window exists at a time; a second request brings it to the
            // front.
            if (_managementWindow != null)
            {
                _managementWindow.Activate();
                return;
            }

            _managementWindow = new TableManagementWindow(_uiGlobal, this) {Owner = _uiGlobal.MainWindow as Window};
            // Clearing the field on close makes the next OpenManager build a new window.
            _managementWindow.Closed += (a, b) => _managementWindow = null;
            _managementWindow.Show();
        }

        public void NewTable(Window ownerWindow, Action<long, ITable> tableAddedAction = null)
        {
            new TableCreationManager(_uiGlobal, this, tableAddedAction).Start(ownerWindow);
        }

        public void OpenFieldDefinition(TableId tableId, FieldId? fieldId = null)
        {
            var window = GetFieldDefinitionWindow(tableId);
            // Without a field id the window is only opened or brought forward.
            if (window != null && fieldId.HasValue)
                window.ActivateField(fieldId.Value);
        }

        public void OpenFieldDefinition(TableId tableId, FieldId? fieldId, DefViewField.Property? property)
        {
            var window = GetFieldDefinitionWindow(tableId);
            if (window != null && fieldId.HasValue)
                window.ActivateField(fieldId.Value, property);
        }

        public void OpenFieldDefinitionAndAddField(TableId tableId, BandId bandId)
        {
            GetFieldDefinitionWindow(tableId)?.NewField(bandId);
        }

        internal void FieldDefinitionWindowAdded(FieldDefinitionWindow window)
        {
            _fieldDefinitionWindows.Add(window);
        }

        internal void FieldDefinitionWindowRemoved(FieldDefinitionWindow window)
        {
            _fieldDefinitionWindows.Remove(window);
        }

        /// <summary>
        /// The open window of the table, brought to the front, or a new one; null when the table is gone.
        /// </summary>
        private FieldDefinitionWindow GetFieldDefinitionWindow(TableId tableId)
        {
            // At most one window per table id; it is removed from the list when it closes.
            var window = _fieldDefinitionWindows.FirstOrDefault(w => w.Table.Id == tableId);
            if (window != null)
            {
                window.Activate();
                return window;
            }

            ITable table;
            // The lock covers only the lookup and is released before the window is created and
            // shown.
            using (Db.BeginAccessLock())
            {
                table = Db.GetTable(tableId);
            }
            // A table deleted meanwhile yields null, which the callers skip.
            if (table == null)
                return null;

            window = new FieldDefinitionWindow(_uiGlobal, table) {Owner = _uiGlobal.MainWindow as Window};
            window.Closed += (a, b) => FieldDefinitionWindowRemoved(window);
            // Registered before Show so HasDataToCommit and CloseAll see the window at once.
            FieldDefinitionWindowAdded(window);
            window.Show();
            return window;
        }

        #region ITableManager

        public bool HasDataToCommit() => _fieldDefinitionWindows.Any(window => window.HasDataToCommit());

        public async Task<EditingResult> CommitDataAsync()
        {
            // A copy is iterated because windows may close during the awaits, and their Closed
            // handlers change the list. The loop stops at the first failure and leaves later
            // windows uncommitted.
            foreach (var window in _fieldDefinitionWindows.ToArray())
            {
                var result = await window.CommitDataAsync();
                if (!result.IsSuccess)
                    return result;
            }
            return EditingResult.Success();
        }

        public void LostEditLock()
        {
            foreach (var window in _fieldDefinitionWindows.ToArray())
                window.LostEditLock();
        }

        public void CloseAll()
        {
            // Each Close fires Closed, which removes the window from the list, hence the copy.
            foreach (var window in _fieldDefinitionWindows.ToArray())
                window.Close();
            // The management window is closed after all field definition windows.
            _managementWindow?.Close();
        }

        #endregion
    }
}
