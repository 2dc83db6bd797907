/*
 * Turns a conditional-formatting set into answers for one field, choosing font style, weight,
 * foreground and background for a given view record. The constructor flattens enabled items into
 * three ordered lists of predicate and format pairs. It takes common high items first, then the
 * items of the field's own table, then common low items. Each query returns the first match in its
 * list, so list order is priority order. Queries for any other field get the default answer.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DataStructure;
using DataStructure.Permissions;
using UiSupporting.DataGrid;

namespace UiSupporting.ConditionalFormatting {
	/// <summary>
	/// 条件付書式設定値を元に、わかりやすく書式を提供するクラス
	/// </summary>
	public class FormattingRunner {
		#region defines

		private delegate bool IsMatchCondition(IField field, IViewRecord viewRecord);

		#endregion

		#region variables

		private readonly IField _field;

		/// <summary>
		/// Entries in the three lists are added in constructor order and searched front to back, so
		/// an earlier entry wins over any later match.
		/// </summary>
		private readonly List<FontFormatConditionPack> _fontStyleConditionList =
			new List<FontFormatConditionPack>();

		private readonly List<BrushConditionPack>
			_foregroundConditionList = new List<BrushConditionPack>();

		private readonly List<BrushConditionPack> _backgroundConditionList =
			new List<BrushConditionPack>();
		#endregion

		/// <summary>
		/// Example: if a common high item and a table item both set a background and both match a
		/// record, the common item's brush is used, because it was added first.
		/// </summary>
		public FormattingRunner(ConditionalFormattingSet set, IField field) {
			_field = field;
			GetListFromCommon(set.CommonItemHighList, field);
			var fieldTable = field.GetTable();
			// Table items are used only when the set holds a list for this field's table id.
			if (set.TableItemListDic.TryGetValue(fieldTable.Id, out var itemList)) {
				GetListFromTableItems(itemList, field);
			}

			GetListFromCommon(set.CommonItemLowList, field);
		}

		#region 内部メソッド

		private void GetListFromTableItems(
			ConditionalFormattingTableItemList itemList, IField field) {
			foreach (ConditionalFormattingTableItem item in itemList) {
				var format = item.Format;
				if (item.IsEnabled == false || format == null) {
					continue;
				}

				// A negative layer means the item does not reach this field. Otherwise it is the
				// number of parent steps IsMatchRecord takes.
				int layer = item.FindMatchLayer(field);
				if (layer < 0) {
					continue;
				}

				var condition = item.Condition;
				AddConditionItem(format, IsMatch);
				continue;

				// Each loop iteration has its own layer and condition variables, so every added
				// predicate keeps the values of its own item.
				bool IsMatch(IField f, IViewRecord viewRecord)
					=> IsMatchRecord(viewRecord.Record, layer, condition);
			}
		}

		/// <summary>
		/// Walks up layer parents before testing, so with layer 2 the condition is checked against
		/// the grandparent record. Comparing with true makes any other result count as no match.
		/// </summary>
		private static bool IsMatchRecord(
			IRecord record, int layer, ConditionFormula.ConditionBundle condition)
		{
			for (int i = 0; i < layer; i++) {
				record = record.GetParentRecord();
			}

			return condition.IsConditionMatch(record) == true;
		}

		private void GetListFromCommon(
			IList<ConditionalFormattingCommonItem> commonItemList, IField field) {
			foreach (ConditionalFormattingCommonItem item in commonItemList) {
				var format = item.Format;
				if (item.IsEnabled == false || format == null) {
					continue;
				}

				IsMatchCondition isMatch;
				// Condition types that cannot apply to this field give no predicate and are
				// dropped here, so per-cell checks never see them.
				if ((isMatch = GetCommonMatchFunc(item.ConditionType, field)) != null) {
					AddConditionItem(format, isMatch);
				}
			}
		}

		/// <summary>
		/// Splits one item into up to three entries that share its predicate, so each aspect is
		/// resolved separately. If item 1 sets only a background and item 2 sets font and
		/// background, a record matching both takes item 1's background and item 2's font.
		/// </summary>
		private void AddConditionItem(CellFormat format, IsMatchCondition matchFunc) {
			if (format.Font != null) {
				var condition = new FontFormatConditionPack {
					IsMatchFunc = matchFunc, FontFormat = format.Font
				};
				_fontStyleConditionList.Add(condition);
			}

			var foreground = format.GetForegroundBrush();
			if (foreground != null) {
				var condition = new BrushConditionPack {
					IsMatchFunc = matchFunc, Brush = foreground
				};
				_foregroundConditionList.Add(condition);
			}

			var background = format.GetBackgroundBrush();
			if (background != null) {
				var condition = new BrushConditionPack {
					IsMatchFunc = matchFunc, Brush = background
				};
				_backgroundConditionList.Add(condition);
			}
		}

		private class FontFormatConditionPack {
			public IsMatchCondition IsMatchFunc { get; set; }
			public FontFormat FontFormat { get; set; }
		}

		private class BrushConditionPack {
			public IsMatchCondition IsMatchFunc { get; set; }
			public Brush Brush { get; set; }
		}

		#endregion

		#region 公開メソッド

		/// <summary>
		/// The first matching font entry ends the search. If that entry is neither bold nor italic,
		/// the result is an empty Style, not null.
		/// </summary>
		public Style GetFontStyle(IField field, IViewRecord viewRecord) {
			if (field != _field) {
				return null;
			}

			foreach (FontFormatConditionPack condition in _fontStyleConditionList) {
				if (condition.IsMatchFunc(field, viewRecord) == false) {
					continue;
				}

				var format = condition.FontFormat;

				var style = new Style();
				if (format.IsBold) {
					style.Setters.Add(
						new Setter(Control.FontWeightProperty, FontWeights.Bold));
				}

				if (format.IsItalic) {
					style.Setters.Add(
						new Setter(Control.FontStyleProperty, FontStyles.Italic));
				}

				return style;
			}

			return null;
		}

		/// <summary>
		/// Weight and italic both come from the same first match: if that entry is bold but not
		/// italic, Normal is returned even when a later matching entry is italic.
		/// </summary>
		public FontStyle GetFontStyleValue(IField field, IViewRecord viewRecord) {
			if (field != _field) {
				return FontStyles.Normal;
			}

			foreach (FontFormatConditionPack condition in _fontStyleConditionList) {
				if (condition.IsMatchFunc(field, viewRecord) == false) {
					continue;
				}

				return condition.FontFormat.IsItalic
					? FontStyles.Italic
					: FontStyles.Normal;
			}

			return FontStyles.Normal;
		}

		public FontWeight GetFontWeightValue(IField field, IViewRecord viewRecord) {
			if (field != _field) {
				return FontWeights.Normal;
			}

			foreach (FontFormatConditionPack condition in _fontStyleConditionList) {
				if (condition.IsMatchFunc(field, viewRecord) == false) {
					continue;
				}

				return condition.FontFormat.IsBold
					? FontWeights.Bold
					: FontWeights.Normal;
			}

			return FontWeights.Normal;
		}

		public Brush GetForeground(IField field, IViewRecord viewRecord)
			=> FindBrush(field, viewRecord, _foregroundConditionList);

		public Brush GetBackground(IField field, IViewRecord viewRecord)
			=> FindBrush(field, viewRecord, _backgroundConditionList);

		/// <summary>
		/// Fields are compared by reference. A different field instance gets null, and so does a
		/// record with no match.
		/// </summary>
		private Brush FindBrush
			(IField field, IViewRecord viewRecord, List<BrushConditionPack> packList)
		{
			if (field != _field) {
				return null;
			}

			foreach (BrushConditionPack condition in packList) {
				if (condition.IsMatchFunc(field, viewRecord) == false) {
					continue;
				}

				return condition.Brush;
			}

			return null;
		}
		#endregion


		#region BaseSettingによる強制設定

		/// <summary>
		/// Returns null when the type cannot apply to the field, for example AutoNumberMark on a
		/// field that is not auto-numbered. Deleted and NotAllowManualInput apply to every field,
		/// Reference on a calculated field always matches, and an unknown type throws.
		/// </summary>
		private static IsMatchCondition GetCommonMatchFunc(
			DataConditionType conditionType, IField field) {
			switch (conditionType) {
			case DataConditionType.Deleted:
				return IsDeletedRecord;
			case DataConditionType.AutoNumberMark:
				if (field.IsAutoNumber) {
					return IsAutoNumberMark;
				}

				break;
			case DataConditionType.CalculationAutoInputting:
				if (field.IsCalculationAutoInput()) {
					return IsAutoInputting;
				}

				break;
			case DataConditionType.LinkError:
				if (field.IsLink()) {
					return IsLinkError;
				}

				break;
			case DataConditionType.CalculationError:
				if (field.DataType == DataType.Calculation) {
					return IsCalculationError;
				}

				break;
			case DataConditionType.Reference:
				if (field.IsCalculated()) {
					return True;
				}

				break;
			case DataConditionType.NotAllowManualInput:
				return IsReadOnly;
			default:
				throw new System.ArgumentOutOfRangeException(
					nameof(conditionType), conditionType, null);
			}

			return null;
		}

		private static bool IsDeletedRecord(IField field, IViewRecord viewRecord) {
			// Deletion is read from the record that GetRootRecord returns, not from the row
			// itself.
			var record = viewRecord.Record.GetRootRecord(true);
			return record.IsDeleted;
		}

		private static bool IsAutoNumberMark(IField field, IViewRecord viewRecord) {
			object value = viewRecord.Record.GetCell(field.Id, false);
			return CellValueDefines.IsAutoNumberValue(field.DataType, value);
		}

		private static bool IsAutoInputting(IField field, IViewRecord viewRecord) {
			ViewRootRecord viewRoot = viewRecord.ViewRoot;
			// When the view root is not editing, nothing counts as auto-inputting.
			if (viewRoot.IsEditing == false) {
				return false;
			}

			var record = viewRecord.Record;
			EditingRecordCellState state = viewRoot.GetEditingRecordCellState(false);
			return DataGridHelper.IsCalculationAutoInputOn(field, record, state, viewRoot);
		}

		private static bool IsLinkError(IField field, IViewRecord viewRecord)
			=> viewRecord.Record.HasCellLinkError(field);

		private static bool IsCalculationError(IField field, IViewRecord viewRecord)
			 => viewRecord.Record.HasCellCalculationError(field);

		private static bool IsReadOnly(IField field, IViewRecord viewRecord) {
			var viewRoot = viewRecord.ViewRoot;
			bool isNew = viewRoot.IsNewRecord;
			DbPermissionsHolder dbPermissions = viewRoot.UiGlobal.DbPermissions;
			// The answer depends on whether the view root holds a new record and on the database
			// permissions.
			return field.IsReadOnly(isNew, dbPermissions);
		}


		private static bool True(IField field, IViewRecord viewRecord) => true;

		#endregion
	}
}
