/*
 * Converts stored link values, either a single RecordId or a RecordId array, into
 * TableLinkFieldValue objects for display and editing, and converts them back. It also acts as the
 * container of each value, giving the editor the link table, the multi-value and non-empty flags,
 * the read-only check and an optional root-record getter. Display text is built from the caption
 * names of the linked records under the database access lock.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using DataStructure;
using DataStructure.Permissions;
using UtilitiesLib.Basic;
using UiSupporting.ValueList;

namespace UiSupporting.DataGrid.TableLink
{
	public class TableLinkFieldConverter : IValueConverter, IFieldElementContainer
	{
		/// <summary>
		/// リンク先テーブル
		/// </summary>
		public ITable LinkTable { get; }
		public bool IsMultiValue { get; }
		public bool IsNotEmpty { get; }

		public IDatabase Db { get; }

		public ValueListItemsManager ValueListItemsManager { get; }
		public UiGlobal UiGlobal => ValueListItemsManager.UiGlobal;

		#region フィールド

		private readonly IField _field;
		private readonly Func<ViewRootRecord> _getViewRootRecordFunc;

		#endregion

		/// <summary>
		/// GetViewRootRecord may only be called when this is true.
		/// </summary>
		public bool HasViewRootRecordGetter => _getViewRootRecordFunc != null;

        public TableLinkFieldConverter(ValueListItemsManager valueListItemsManager, IField field, Func<ViewRootRecord> getViewRootRecordFunc)
        {
            _field = field;
            _getViewRootRecordFunc = getViewRootRecordFunc;
            IsMultiValue = ((ICellValueType)field).IsMultiValue;
            IsNotEmpty = field.IsNotEmpty;

            Db = field.GetDatabase();
			// リンク先テーブルを保持
			LinkTable = Db.GetTable(field.LinkInfo.LinkTableId);

            ValueListItemsManager = valueListItemsManager;
		}

		/// <summary>
		/// レコードの値（RecordId または RecordId[]）を表示・編集用の TableLinkFieldValue に変換する。
		/// </summary>
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Any other input, including null, gives null ids and so a value with empty text.
			var ids = GetRecordIds(value);

			return GetValue(ids);
		}

		/// <summary>
		/// 値の種類はテキストボックスにセットされた値をレコード通りのオブジェクトに型変換する。(UpdateLowerValue 時に呼ばれる)
        /// EditAsType で設定した型で渡される。
		/// </summary>
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var ids = (value as TableLinkFieldValue).RecordIds;

            // A single-id target gets the first id, or null when there are none; the value has
            // already turned an empty id list into null.
            if (targetType == typeof(RecordId))
            {
                if (ids == null || ids.Length == 0) return null;
                return ids[0];
            }
            if (targetType == typeof(RecordId[]))
            {
                return ids;
            }

            // Target types other than RecordId and RecordId[] are not supported.
            throw new NotSupportedException();
        }

        private static RecordId[] GetRecordIds(object value)
        {
            if (value is RecordId id) return new[] { id };
            return value as RecordId[];
        }

        public TableLinkFieldValue GetValue(RecordId[] ids)
        {
            return new TableLinkFieldValue(ids, GetText(ids), this);
        }

        private string GetText(RecordId[] ids)
        {
            if (ids == null || ids.Length == 0 || LinkTable == null) return "";

            using (Db.BeginAccessLock())
            {
                // At most 30 captions are shown; with 45 ids the text is 30 names followed by
                // "...".
                var texts = LinkTable.GetCaptionNames(ids.Take(30)).ToList();
                if (ids.Length > 30) texts.Add("...");
                return string.Join(", ", texts);
            }
        }

        public bool IsReadOnly(bool isAdding)
        {
            return _field.IsReadOnly(isAdding, UiGlobal.DbPermissions);
        }

        public ViewRootRecord GetViewRootRecord()
        {
            return _getViewRootRecordFunc.Invoke();
        }
    }
}
