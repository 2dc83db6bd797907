using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.Editors;

namespace UiSupporting.DataGrid {
	/// <summary>
	/// Helpers for XamDataGrid: finding the record/cell of an element, discarding edits, common
	/// styles and key handling.
	/// </summary>
	public static class DataGridUtility {
		/// <summary>Left margin of a child record per indent level.</summary>
		private const double IndentWidth = 20;

		private static readonly HashSet<DataPresenterBase> DiscardRunningSet = new HashSet<DataPresenterBase>();

		/// <summary>
		/// How the cells of a grid are generated (pre-loaded or virtualized).
		/// </summary>
		public static readonly DependencyProperty FieldVisualPreLoadModeProperty = DependencyProperty.RegisterAttached(
			"FieldVisualPreLoadMode", typeof(CellContainerGenerationMode), typeof(DataGridUtility),
			new PropertyMetadata(CellContainerGenerationMode.PreLoad));

		public static CellContainerGenerationMode GetFieldVisualPreLoadMode(DependencyObject element) =>
			(CellContainerGenerationMode)element.GetValue(FieldVisualPreLoadModeProperty);

		public static void SetFieldVisualPreLoadMode(DependencyObject element, CellContainerGenerationMode value) =>
			element.SetValue(FieldVisualPreLoadModeProperty, value);

		public static void CopyFieldVisualPreLoadMode(DataPresenterBase source, DataPresenterBase dest) {
			SetFieldVisualPreLoadMode(dest, GetFieldVisualPreLoadMode(source));
		}

		private static T FindAncestor<T>(object source) where T : DependencyObject {
			var element = source as DependencyObject;
			while (element != null) {
				if (element is T found) {
					return found;
				}
				element = element is Visual || element is System.Windows.Media.Media3D.Visual3D
					? VisualTreeHelper.GetParent(element) ?? LogicalTreeHelper.GetParent(element)
					: LogicalTreeHelper.GetParent(element);
			}
			return null;
		}

		/// <summary>The cell presenter that holds the element (or is it), or null.</summary>
		public static CellValuePresenter GetCellValuePresenter(this object source) {
			return FindAncestor<CellValuePresenter>(source);
		}

		/// <summary>The record presenter that holds the element (or is it), or null.</summary>
		public static DataRecordPresenter GetDataRecordPresenter(this object source) {
			return FindAncestor<DataRecordPresenter>(source);
		}

		public static DataRecord GetDataRecord(this DataRecordPresenter presenter) {
			return presenter?.Record as DataRecord;
		}

		/// <summary>
		/// Leaves the cell's edit mode accepting the edited value; false when the cell is still in
		/// edit mode (the value was refused).
		/// </summary>
		public static bool EndEditMode(this Cell cell) {
			if (!cell.IsInEditMode) {
				return true;
			}
			DataPresenterCommands.EndEditModeAndAcceptChanges.Execute(null, cell.Record.DataPresenter);
			return !cell.IsInEditMode;
		}

		public static RecordSelector GetRecordSelector(this DependencyObject source) {
			return FindAncestor<RecordSelector>(source);
		}

		public static T GetDataItem<T>(this Record record) where T : class {
			return (record as DataRecord)?.DataItem as T;
		}

		/// <summary>
		/// Leaves edit mode dropping the edited value; IsDiscardRunning is true meanwhile, so change
		/// handlers can tell the roll-back from a user edit.
		/// </summary>
		public static void EndEditModeAndDiscardChanges(DataPresenterBase dataPresenter) {
			if (!DiscardRunningSet.Add(dataPresenter)) {
				return;
			}
			try {
				dataPresenter.EndEditModeAndDiscardChanges();
			}
			finally {
				DiscardRunningSet.Remove(dataPresenter);
			}
		}

		public static bool IsDiscardRunning(DataPresenterBase dataPresenter) {
			return DiscardRunningSet.Contains(dataPresenter);
		}

		/// <summary>
		/// Deactivates the active cell when the keyboard focus leaves the grid, unless keepActive
		/// says to keep it (e.g. while an edit dialog of the grid opens).
		/// </summary>
		public static void SetInactiveWhenLostFocus(this XamDataGrid dataGrid, Func<bool> keepActive) {
			dataGrid.LostKeyboardFocus += (sender, e) => {
				if (dataGrid.IsKeyboardFocusWithin) return;
				if (keepActive?.Invoke() == true) return;
				if (dataGrid.ActiveCell?.IsInEditMode == true) return;
				dataGrid.ActiveCell = null;
			};
		}

		/// <summary>
		/// Cell area without the hover and selection decoration.
		/// </summary>
		public static void SetNonDecorationCellAreaStyle(XamDataGrid dataGrid) {
			var style = new Style(typeof(DataRecordCellArea));
			style.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
			style.Setters.Add(new Setter(Control.BorderBrushProperty, Brushes.Transparent));
			dataGrid.FieldLayoutSettings.DataRecordCellAreaStyle = style;
		}

		/// <summary>
		/// Boolean cells are edited with a check editor.
		/// </summary>
		public static void SetupCheckEditor(XamDataGrid dataGrid) {
			foreach (FieldLayout layout in dataGrid.FieldLayouts) {
				foreach (Field field in layout.Fields) {
					if (field.DataType == typeof(bool) || field.DataType == typeof(bool?)) {
						field.Settings.EditorType = typeof(XamCheckEditor);
					}
				}
			}
		}

		/// <summary>
		/// Enter ends the cell edit accepting the value; Escape discards it.
		/// </summary>
		public static void SetupKey(XamDataGrid dataGrid) {
			dataGrid.PreviewKeyDown += (sender, e) => {
				if (dataGrid.ActiveCell?.IsInEditMode != true) return;
				if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None) {
					DataPresenterCommands.EndEditModeAndAcceptChanges.Execute(null, dataGrid);
					e.Handled = true;
				} else if (e.Key == Key.Escape) {
					EndEditModeAndDiscardChanges(dataGrid);
					e.Handled = true;
				}
			};
		}

		/// <summary>
		/// Whether the right edge of the element lies inside the visible area of its grid.
		/// </summary>
		public static bool IsCellRightEdgeShown(UIElement element) {
			var dataPresenter = FindAncestor<DataPresenterBase>(element);
			if (dataPresenter == null || !element.IsVisible) {
				return false;
			}
			try {
				Point rightEdge = element.TranslatePoint(new Point(element.RenderSize.Width, 0), dataPresenter);
				return rightEdge.X >= 0 && rightEdge.X <= dataPresenter.ActualWidth
					&& rightEdge.Y >= 0 && rightEdge.Y <= dataPresenter.ActualHeight;
			}
			catch (InvalidOperationException) {
				return false;
			}
		}

		public static FieldLayout FindFieldLayout(XamDataGrid dataGrid, Field uiField) {
			return uiField.Owner ?? dataGrid.FieldLayouts.FirstOrDefault(layout => layout.Fields.Contains(uiField));
		}

		/// <summary>
		/// How the field's width was set: an explicit pixel width, the initial automatic width, or
		/// an automatic width chosen explicitly.
		/// </summary>
		public static LocalItemSizeType GetItemSizeType(Field uiField) {
			FieldLength width = uiField.Width;
			if (width.IsAbsolute) return LocalItemSizeType.Explicit;
			if (width.IsInitialAuto) return LocalItemSizeType.AutoMode;
			if (width.IsAuto) return LocalItemSizeType.ExplicitAutoSize;
			return LocalItemSizeType.Unknown;
		}

		/// <summary>
		/// Record presenter style that indents child records by indent levels.
		/// </summary>
		public static Style CreateRecordIndentStyle(double indent) {
			var style = new Style(typeof(DataRecordPresenter));
			style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(indent * IndentWidth, 0, 0, 0)));
			return style;
		}
	}
}
