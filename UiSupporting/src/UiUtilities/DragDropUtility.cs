using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using DataStructure;

namespace UiSupporting.UiUtilities {
	/// <summary>
	/// Helpers for routed (drag, key, text) events: marking them handled, choosing the drag effect
	/// and taking the dropped value for a field.
	/// </summary>
	public static class DragDropUtility {
		public static void SetHandled(this RoutedEventArgs e) {
			e.Handled = true;
		}

		/// <summary>
		/// The first of the effects that the drag source allows, or None.
		/// </summary>
		public static void SetDragEffects(this DragEventArgs e, params DragDropEffects[] effects) {
			e.Effects = effects.FirstOrDefault(effect => (e.AllowedEffects & effect) == effect && effect != DragDropEffects.None);
			e.Handled = true;
		}

		/// <summary>
		/// Copy when the dragged data gives a value for the writable field, otherwise None.
		/// </summary>
		public static void SetDragEffects(this DragEventArgs e, IField field, bool isReadOnly) {
			var canDrop = field != null && !isReadOnly && e.GetDragObject(field, out _);
			e.Effects = canDrop ? DragDropEffects.Copy : DragDropEffects.None;
			e.Handled = true;
		}

		/// <summary>
		/// The dragged data as a cell value of the field: records (copied ids, or a caption) for a
		/// link field, else the dragged text or file path converted to the field's type. False when
		/// the data gives no such value.
		/// </summary>
		public static bool GetDragObject(this DragEventArgs e, IField field, out object value) {
			value = null;
			if (field == null || e.Data == null) {
				return false;
			}
			Type cellType;
			try {
				cellType = field.GetCellType();
			}
			catch (InvalidOperationException) {
				// a calculated field takes no input
				return false;
			}

			if (cellType == typeof(RecordId)) {
				RecordId[] recordIds;
				try {
					recordIds = CopyAndPaste.GetRecordIds(e.Data, field.GetLinkTable(), field.IsMultiValue);
				}
				catch (CopyAndPasteException) {
					return false;
				}
				if (recordIds == null) {
					return false;
				}
				value = field.IsMultiValue ? (object)recordIds : recordIds.FirstOrDefault();
				return true;
			}

			string text = GetDraggedText(e.Data);
			if (text == null) {
				return false;
			}
			object single;
			if (cellType == typeof(string)) {
				single = text;
			} else if (cellType == typeof(double)) {
				if (!double.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out var number)) return false;
				single = number;
			} else if (cellType == typeof(DateTime)) {
				if (!DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out var dateTime)) return false;
				single = dateTime;
			} else if (cellType == typeof(bool)) {
				if (!bool.TryParse(text, out var flag)) return false;
				single = flag;
			} else {
				return false;
			}
			if (field.IsMultiValue) {
				var array = Array.CreateInstance(cellType, 1);
				array.SetValue(single, 0);
				value = array;
			} else {
				value = single;
			}
			return true;
		}

		private static string GetDraggedText(IDataObject data) {
			if (data.GetDataPresent(DataFormats.UnicodeText) && data.GetData(DataFormats.UnicodeText) is string text) {
				return text;
			}
			if (data.GetDataPresent(DataFormats.FileDrop) && data.GetData(DataFormats.FileDrop) is string[] paths && paths.Length > 0) {
				return paths[0];
			}
			return null;
		}
	}
}
