/*
 * Runs a dialog for choosing the call-history table and, within it, the date-time, phone-number
 * and optional destination-group fields. A table is offered only if it is outside the excluded set
 * and its root fields include a date-time field and a phone-history field. The field combos list
 * the matching root fields of the selected table. The constructor wires the combos to observable
 * item lists, subscribes to events and data changes, then applies the initial setting. Choosing a
 * table rebuilds the field lists and resets them to defaults. OK validates through CheckSetting
 * and sets IsOk only on success before closing, after which the caller reads GetSetting.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using DataStructure;
using DataStructure.Permissions;
using Infragistics.Collections;
using Infragistics.Controls.Editors;
using UiSupporting;
using UiSupporting.ComboEditor;
using UiSupporting.UiUtilities;

namespace Main.Cti.Setting.Popup.History
{
    public partial class HistorySettingWindow
    {
        #region 定数

        /// <summary>
        /// Label of the entry that stands for FieldId.Empty; only the destination-group list gets
        /// this entry.
        /// </summary>
        private const string EmptyItemLabel = "(指定なし)";

        #endregion

        #region フィールド

        private readonly UiGlobal _uiGlobal;

        /// <summary>
        /// Tables in this set are never offered, even when they qualify as history tables.
        /// </summary>
        private readonly HashSet<TableId> _excludedTableIdSet;
  
        /// <summary>
        /// Item sources of the four combos; their contents are cleared and refilled in place, so
        /// the ItemsSource bindings set in the constructor stay valid.
        /// </summary>
        private readonly ObservableCollectionExtended<ComboEditorItem<TableId>> _historyTableItems =
            new ObservableCollectionExtended<ComboEditorItem<TableId>>();
        private readonly ObservableCollectionExtended<ComboEditorItem<FieldId>> _dateTimeFieldItems =
            new ObservableCollectionExtended<ComboEditorItem<FieldId>>();
 
        private readonly ObservableCollectionExtended<ComboEditorItem<FieldId>> _telFieldItems =
            new ObservableCollectionExtended<ComboEditorItem<FieldId>>();

        private readonly ObservableCollectionExtended<ComboEditorItem<FieldId>> _destGroupFieldItems =
            new ObservableCollectionExtended<ComboEditorItem<FieldId>>();
        #endregion

        #region プロパティ

        /// <summary>
        /// True only after the settings pass validation; Cancel and Escape leave it false.
        /// </summary>
        public bool IsOk { get; private set; }

        private IDatabase Db { get { return _uiGlobal.Db; } }

        private TableId HistoryTableId
        {
            get
            {
                var item = HistoryTableCombo.SelectedItem as ComboEditorItem<TableId>;
                return item != null ? item.Value : TableId.Empty;
            }
            // Builds a fresh item from the table's name under the database lock instead of taking
            // it from _historyTableItems, so this works even while that list is empty.
            set
            {
                using (Db.BeginAccessLock())
                {
                    var table = Db.GetTable(value);
                    HistoryTableCombo.SelectedItem = new ComboEditorItem<TableId>(value, table.Name);
                }
            }
        }

        private FieldId DateTimeFieldId
        {
            get
            {
                var item = DateTimeCombo.SelectedItem as ComboEditorItem<FieldId>;
                return item != null ? item.Value : FieldId.Empty;
            }
            set
            {
                // Field setters resolve names in the table currently selected in
                // HistoryTableCombo, so that table must be selected first.
                DateTimeCombo.SelectedItem = GetComboEditorFieldItem(HistoryTableId, value);
            }
        }

        private FieldId TelFieldId
        {
            get
            {
                var item = TelCombo.SelectedItem as ComboEditorItem<FieldId>;
                return item != null ? item.Value : FieldId.Empty;
            }
            set
            {
                TelCombo.SelectedItem = GetComboEditorFieldItem(HistoryTableId, value);
            }
        }

        private FieldId DestGroupInputFieldId
        {
            get
            {
                var item = DestGroupCombo.SelectedItem as ComboEditorItem<FieldId>;
                return item != null ? item.Value : FieldId.Empty;
            }
            set
            {
                // Passing true lets an empty ID become the "(指定なし)" entry without a database
                // lookup.
                DestGroupCombo.SelectedItem = GetComboEditorFieldItem(HistoryTableId, value, true);
            }
        }

        #endregion

        #region public

        /// <param name="uiGlobal"></param>
        /// <param name="historySetting">ウィンドウ起動時に指定しておくIDを指定する。</param>
        /// <param name="excludedTableIdSet">表示対象から除外するテーブルID</param>
        /// <param name="useMultiTelNo"></param>
        public HistorySettingWindow(UiGlobal uiGlobal, HistorySetting historySetting, 
            HashSet<TableId> excludedTableIdSet, bool useMultiTelNo)
        {
            InitializeComponent();
            _uiGlobal = uiGlobal;
            _excludedTableIdSet = excludedTableIdSet;

            HistoryTableCombo.ItemsSource = _historyTableItems;
            DateTimeCombo.ItemsSource = _dateTimeFieldItems;
            TelCombo.ItemsSource = _telFieldItems;
            DestGroupCombo.ItemsSource = _destGroupFieldItems;

            // Without multiple phone numbers, the destination-group label and combo are hidden,
            // but GetSetting still reads and returns that combo's value.
            if (!useMultiTelNo)
            {
                DestGroupTextBlock.Visibility = Visibility.Collapsed;
                DestGroupCombo.Visibility = Visibility.Collapsed;
            }

            HistoryTableCombo.SelectionChanged += HistoryTableComboSelectionChanged;
            HistoryTableCombo.DropDownOpening += HistoryTableComboDropDownOpening;
            PreviewKeyDown += WindowKeyDown;
            OkButton.Click += OkButtonClick;
            CancelButton.Click += (a, b) => Close();
            // UpdateUi rebuilds the lists only when a data change reports a schema age newer than
            // the one passed to it.
            _uiGlobal.RegisterDataChanged(this, UpdateUi);

            //バインド
            HistoryTableId = historySetting.HistoryTableId;
            // If assigning the table raises SelectionChanged, its handler resets the field combos
            // to defaults, so the saved field IDs must be assigned after the table.
            DateTimeFieldId = historySetting.DateTimeFieldId;
            TelFieldId = historySetting.TelFieldId;
            DestGroupInputFieldId = historySetting.DestGroupInputFieldId;
        }
        #endregion

        #region ウィンドウ

        private void HistoryTableComboSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            using (Db.BeginAccessLock())
            {
                // Field lists are rebuilt from scratch for the new table, and the field combos are
                // then enabled or disabled to match.
                UpdateFieldComboItems(true);
                UpdateEnable();

                // Selections are cleared and then set to defaults: the first date-time and phone
                // fields, and the last destination-group item. UpdateFieldItems always makes that
                // last item the empty entry, so no group field is chosen by default.
                DateTimeCombo.SelectedItem = null;
                TelCombo.SelectedItem = null;
                DestGroupCombo.SelectedItem = null;
                DateTimeCombo.SelectedItem = _dateTimeFieldItems.FirstOrDefault();
                TelCombo.SelectedItem = _telFieldItems.FirstOrDefault();
                DestGroupCombo.SelectedItem = _destGroupFieldItems.LastOrDefault();
            }
        }

        private void HistoryTableComboDropDownOpening(object sender, CancelEventArgs e)
        {
            // With no candidate tables, the drop-down is cancelled and a message says a table with
            // date and phone fields is needed.
            if (_historyTableItems.Count != 0) return;
            e.Cancel = true;
            _uiGlobal.ShowMessage("着信履歴に指定出来るテーブルがありません。日付と電話番号のフィールドを持つテーブルが必要です。");
        }

        private void UpdateUi(long lastAge)
        {
            using (Db.BeginAccessLock())
            {
                // Example: lastAge 7 with schema age 7 skips the rebuild, while schema age 8
                // rebuilds both the table and field lists.
                if (lastAge >= Db.GetAllSchemaAge()) return;
                UpdateComboItems();
                UpdateEnable();
            }
        }

        private void UpdateComboItems()
        {
            using (ControlUtility.BeginUpdate(_historyTableItems))
            {
                // Existing items are reused by table ID, so their objects survive a rebuild and
                // only their display text is refreshed to the current table name.
                var itemTable = _historyTableItems.ToDictionary(item => item.Value);
                var itemList = new List<ComboEditorItem<TableId>>();
                foreach (var table in Db.GetTablesBySort())
                {
                    if (_excludedTableIdSet.Contains(table.Id) || !CanBeHistory(table)) continue;
                    ComboEditorItem<TableId> comboItem;
                    if (!itemTable.TryGetValue(table.Id, out comboItem))
                    {
                        comboItem = new ComboEditorItem<TableId>(table.Id);
                    }
                    comboItem.DisplayText = table.Name;
                    itemList.Add(comboItem);
                }
                _historyTableItems.Clear();
                _historyTableItems.AddRange(itemList);
            }

            // Field lists come after the table list and follow the table currently selected.
            UpdateFieldComboItems(true);
        }

        /// <summary>
        /// 着信履歴に指定できるテーブルか否かを返す。
        /// </summary>
        /// <param name="table"></param>
        private static bool CanBeHistory(ITable table)
        {
            //日付フィールドがルートテーブルに存在するか否か。
            if (!table.GetRootFields().Any(IsDateTime))
            {
                return false;
            }

            //電話番号フィールドがルートテーブル存在するか否か。
            if (!table.GetRootFields().Any(CanBeTelHistory))
            {
                return false;
            }

            // The two Any checks are separate, so a single field that is both a date-time and a
            // phone-history field satisfies both.
            return true;
        }

        private static bool IsDateTime(IField field)
        {
            return CtiUtility.IsDateTimeField(field);
        }

        private static bool CanBeTelHistory(IField field)
        {
            return CtiUtility.CanBeTelHistory(field);
        }

        private static bool CanBeDestGroupInput(IField field)
        {
            return CtiUtility.CanBeDestGroupInput(field);
        }

        /// <summary>
        /// フィールドのコンボボックスのアイテム一覧を作り直す。
        /// 既存のアイテムを残すか、完全に作り直すかを指定できる。
        /// </summary>
        private void UpdateFieldComboItems(bool renew)
        {
            // Both callers hold the database access lock around this method.
            var table = Db.GetTable(HistoryTableId);
            using (ControlUtility.BeginUpdate(_dateTimeFieldItems))
            {
                UpdateFieldItems(_dateTimeFieldItems,
                    table.GetRootFields().Where(IsDateTime), renew);
            }

            using (ControlUtility.BeginUpdate(_telFieldItems))
            {
                UpdateFieldItems(_telFieldItems,
                    table.GetRootFields().Where(CanBeTelHistory), renew);
            }

            using (ControlUtility.BeginUpdate(_destGroupFieldItems))
            {
                // Only the destination-group list gets the trailing empty entry.
                UpdateFieldItems(_destGroupFieldItems,
                    table.GetRootFields().Where(CanBeDestGroupInput), renew, hasEmpty: true);
            }
        }

        private static void UpdateFieldItems(
            ObservableCollectionExtended<ComboEditorItem<FieldId>> fieldItems,
            IEnumerable<IField> fields, bool renew, bool hasEmpty = false)
        {
            // With renew true nothing is reused and every item is new. With false, items whose
            // FieldId is still present keep their object and get the current field name.
            var oldFieldItemTable = renew
                ? new Dictionary<FieldId, ComboEditorItem<FieldId>>()
                : fieldItems.ToDictionary(item => item.Value);
            var newFieldItems = new List<ComboEditorItem<FieldId>>();
            foreach (var field in fields)
            {
                ComboEditorItem<FieldId> item;
                if (!oldFieldItemTable.TryGetValue(field.Id, out item))
                {
                    item = new ComboEditorItem<FieldId>(field.Id);
                }
                item.DisplayText = field.Name;
                newFieldItems.Add(item);
            }
            // The empty entry goes after all real fields; for example, fields A and B yield A, B,
            // then the empty entry.
            if (hasEmpty)
            {
                var item = new ComboEditorItem<FieldId>(FieldId.Empty, EmptyItemLabel);
                newFieldItems.Add(item);
            }
            fieldItems.Clear();
            fieldItems.AddRange(newFieldItems);
        }

        private ComboEditorItem<FieldId> GetComboEditorFieldItem(TableId tableId, FieldId fieldId, bool hasEmpty = false)
        {
            // An empty ID with hasEmpty returns the empty entry without touching the database.
            if (hasEmpty && fieldId.IsEmpty)
            {
                return new ComboEditorItem<FieldId>(FieldId.Empty, EmptyItemLabel);
            }
            using (Db.BeginAccessLock())
            {
                var field = Db.GetTable(tableId).GetField(fieldId);
                // A field missing from the table still yields an item with its ID and an empty
                // label.
                return new ComboEditorItem<FieldId>(fieldId, field == null ? "" : field.Name);
            }
        }

        private void UpdateEnable()
        {
            var item = HistoryTableCombo.SelectedItem as ComboEditorItem<TableId>;
            // Field combos are usable only while an item with a non-empty table ID is selected.
            var enable = item != null && !item.Value.IsEmpty;
            DateTimeCombo.IsEnabled = enable;
            TelCombo.IsEnabled = enable;
            DestGroupCombo.IsEnabled = enable;
        }

        private void WindowKeyDown(object sender, KeyEventArgs e)
        {
            // Runs on PreviewKeyDown, so Return acts as OK and Escape as Cancel before the focused
            // control gets the key.
            switch (e.Key)
            {
                case Key.Return:
                    e.Handled = true;
                    ProcessOk();
                    break;
                case Key.Escape:
                    e.Handled = true;
                    Close();
                    break;
            }
        }

        private void OkButtonClick(object sender, RoutedEventArgs e)
        {
            ProcessOk();
        }

        private void ProcessOk()
        {
            try
            {
                CheckSetting();
            }
            catch (CtiSettingErrorException exception)
            {
                // The window stays open with IsOk false after the error is reported.
                exception.Process(_uiGlobal);
                return;
            }
            IsOk = true;
            Close();
        }

        private static void ThrowException(System.Windows.Controls.TextBlock textBlock, IInputElement errorElement, bool invalid)
        {
            // Always throws. With invalid false the message asks for the setting, with true it
            // says the setting is invalid; either way it is prefixed by the label's text and tied
            // to the given element.
            throw new CtiSettingErrorException(textBlock.Text + (invalid ? "の設定が不正です。" : "を設定して下さい。"), CtiSettingTab.None, errorElement);
        }

        public void CheckSetting()
        {
            // Validates the current combo selections, which are read before taking the lock.
            var setting = GetSetting();

            using (Db.BeginAccessLock())
            {
                var historyTable = Db.GetTable(setting.HistoryTableId);

                if (historyTable.IsDeleted)
                {
                    ThrowException(HistoryTableTextBlock, HistoryTableCombo, false);
                }

                var dateTimeField = historyTable.GetField(setting.DateTimeFieldId);
                if (dateTimeField == null)
                {
                    ThrowException(DateTimeTextBlock, DateTimeCombo, false);
                }
                // Reached only with a non-null field, since ThrowException never returns.
                if (!IsDateTime(dateTimeField))
                {
                    ThrowException(DateTimeTextBlock, DateTimeCombo, true);
                }

                // Only the table and the date-time and phone fields are validated here.
                var telField = historyTable.GetField(setting.TelFieldId);
                if (telField == null)
                {
                    ThrowException(TelTextBlock, TelCombo, false);
                }
                if (!CanBeTelHistory(telField))
                {
                    ThrowException(TelTextBlock, TelCombo, true);
                }
            }
        }

        public HistorySetting GetSetting()
        {
            // Snapshot of the current selections; a combo with no selection gives an empty ID.
            return new HistorySetting
            {
                HistoryTableId = HistoryTableId,
                DateTimeFieldId = DateTimeFieldId,
                TelFieldId = TelFieldId,
                DestGroupInputFieldId = DestGroupInputFieldId
            };
        }

        /// <summary>
        /// Calls to this method take effect only when DEBUG is defined.
        /// </summary>
        [Conditional("DEBUG")]
        private void VerifyFieldId(FieldId fieldId)
        {
            if (fieldId.IsEmpty) return;
            using (Db.BeginAccessLock())
            {
                Db.GetTable(HistoryTableId).GetField(fieldId);
            }
        }

        #endregion
    }
}
