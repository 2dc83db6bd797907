/*
 * Non-editable combo editor for a cell holding a FieldIdsValue, which uses a FieldSelectionPopup
 * in place of its own drop-down. Opening the drop-down is cancelled, and the popup is toggled
 * instead. The popup is created on first use and stored on the value's container, so later
 * openings through that container reuse it. While the popup is open, each selection change
 * rebuilds the value through the container and refreshes the one-item list; closing the popup
 * detaches both handlers.
 */
using DataStructure;
using Infragistics.Windows.Controls;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.Editors;
using Infragistics.Windows.Editors.Events;
using System.Windows;
using UiSupporting.UiUtilities;
using UtilitiesLib.Log;

namespace UiSupporting.DataGrid.FieldIdSelection
{
	public class FieldIdsComboEditor : XamComboEditor
	{
		//
		// 静的コンストラクタ
		//
		static FieldIdsComboEditor()
		{
		}

		//
		// 変数群
		//
		internal FieldIdsValue RealValue => Value as FieldIdsValue;

		//
		// コンストラクタ
		//
		public FieldIdsComboEditor()
		{
			IsEditable = false;

			EditModeStarting += EditModeStartingHandler;
			DropDownOpened += DropDownOpenedHandler;
		}

		//
		// プライベートメソッド群
		//
		private void EditModeStartingHandler(object sender, EditModeStartingEventArgs e)
		{
			UpdateItemsSource();
		}

		private void UpdateItemsSource()
		{
			// The items list holds only the current value, so the combo has exactly that item to
			// display.
			ItemsSource = new object[] { Value };
		}

		private void DropDownOpenedHandler(object sender, RoutedEventArgs e)
		{
			IsDropDownOpen = false;
			e.Handled = true;

			OpenClosePopup();
		}

		private void OpenClosePopup()
		{
			FieldIdsValue realValue = RealValue;
			if (realValue == null) { return; }
			IFieldIdSelectionContainer container = realValue.Container;

			FieldSelectionPopup popup = container.Popup;
			if (popup == null)
			{
				container.Popup = popup = new FieldSelectionPopup();
			}

			if (popup.IsOpen)
			{
				popup.Hide();
				return;
			}

			// Handlers are attached on each showing and removed in PopupClosed, so they do not
			// pile up across openings.
			popup.SelectedRecordsChanged += PopupSelectedRecordsChanged;
			popup.Closed += PopupClosed;

			popup.Show(this, realValue.Table, realValue.FieldIds, ActualWidth);
		}

		private void PopupSelectedRecordsChanged(object sender, System.EventArgs e)
		{
			FieldSelectionPopup popup = sender as FieldSelectionPopup;
			FieldIdsValue realValue = RealValue;
			if (realValue == null) { return; }
			IFieldIdSelectionContainer container = realValue.Container;

			ITable table = realValue.Table;
			FieldId[] fieldIds = popup.GetSelectedFieldIds();

			Value = container.GetValue(table, fieldIds);
			UpdateItemsSource();
		}

		private void PopupClosed(object sender, System.EventArgs e)
		{
			(sender as FieldSelectionPopup).SelectedRecordsChanged -= PopupSelectedRecordsChanged;
			(sender as FieldSelectionPopup).Closed -= PopupClosed;
		}

	}
}
