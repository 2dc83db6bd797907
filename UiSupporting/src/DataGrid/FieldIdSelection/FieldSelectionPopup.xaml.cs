/*
 * Popup list of a table's root fields with check boxes, shown under a target element to pick field
 * ids. Show fills the list, hooks the owning window and opens the popup; Hide reverses this.
 * Clicking, resizing or moving the window, pressing Escape, or moving focus out of the popup all
 * call Hide. While the popup is open, each change to the list raises SelectedRecordsChanged so the
 * owner can read GetSelectedFieldIds, and closing it raises Closed. After each load the columns
 * are auto-sized once.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using DataStructure;
using Infragistics.Windows.Controls;
using Infragistics.Windows.DataPresenter;
using UiSupporting.DataGrid.Sort;
using UiSupporting.UiUtilities;
using UtilitiesLib;
using UtilitiesLib.Log;

namespace UiSupporting.DataGrid.FieldIdSelection
{
	public partial class FieldSelectionPopup : UserControl
	{
		//
		// 変数群
		//
		private static readonly Logger Log = Logger.Get("FieldSelectionPopup", false);
		private readonly FieldViewList _viewList = new FieldViewList();
		private readonly List<Field> _autoFitFieldList = new List<Field>();
		/// <summary>
		/// Element the popup is shown for; null means hidden, which makes Hide do nothing and stops
		/// the focus handler from queuing a Hide.
		/// </summary>
		private UIElement _targetElement;
		private Window _window;
		/// <summary>
		/// Set by SetupData and cleared on the next layout update, so auto-sizing runs once per
		/// load rather than on every layout pass.
		/// </summary>
		private bool _autoFitRequest;
		private double _minWidth;
		public bool IsOpen => MainPopup.IsOpen;

		//
		// イベント群
		//
		public event System.EventHandler SelectedRecordsChanged = delegate { };
		public event System.EventHandler Closed = delegate { };

		//
		// コンストラクタ
		//
		public FieldSelectionPopup()
		{
			InitializeComponent();

			UiUtilities.ControlUtility.SetupDataGrid(
				ListDataGrid, DataGridSettingMode.Select);
			InitDataGrid(ListDataGrid);

			_viewList.DataChanged += ViewListDataChanged;
			_viewList.CollectionChanged += ViewListDataChanged;

			ListDataGrid.LayoutUpdated += DataGridLayoutUpdated;
			ListDataGrid.PreviewMouseLeftButtonDown += ListDataGridPreviewMouseLeftButtonDown;

			MainPopup.Closed += (a, b) =>
			{
				Closed(this, System.EventArgs.Empty);
			};
			PreviewKeyDown += (sender, args) =>
			{
				if (args.Key == Key.Escape)
				{
					Hide();
				}
			};
			MainPopup.LostKeyboardFocus += LostKeyboardFocusHandler;
		}

		//
		// プライベートメソッド群
		//
		private void InitDataGrid(XamDataGrid dataGrid)
		{
			new SortHelper(dataGrid, true, true, false);
			SetFieldLayout(dataGrid.FieldLayoutSettings);

			FieldLayout layout = new FieldLayout();
			DataGridFieldSet<FieldViewItem> set =
				new DataGridFieldSet<FieldViewItem>(layout.Fields, false);

			// The check column and the name column, which is at least 100 wide, are the columns
			// auto-sized after each load.
			_autoFitFieldList.Add(set.CreateField(a => a.IsChecked, true));
			Field nameField = set.CreateField(a => a.Name, false);
			nameField.Settings.LabelMinWidth = 100;
			_autoFitFieldList.Add(nameField);
			dataGrid.FieldLayouts.Add(layout);
		}

		private static void SetFieldLayout(FieldLayoutSettings fieldLayoutSettings)
		{
			fieldLayoutSettings.SelectionTypeRecord = SelectionType.Single;
		}

		private void ViewListDataChanged(object sender, System.EventArgs e)
		{
			// Changes made while closed, such as the reload in SetupData before MainPopup opens,
			// do not raise SelectedRecordsChanged.
			if (!MainPopup.IsOpen) { return; }
			SelectedRecordsChanged(this, System.EventArgs.Empty);
		}

		private void ListDataGridPreviewMouseLeftButtonDown(
			object sender, MouseButtonEventArgs e)
		{
			DependencyObject origin = e.OriginalSource as DependencyObject;
			if (origin == null) { return; }

			CellValuePresenter cellValuePresenter =
				Infragistics.Windows.Utilities.GetAncestorFromType(
					origin, typeof(CellValuePresenter), true) as CellValuePresenter;
			if (cellValuePresenter == null) { return; }

			DataRecord record =
				cellValuePresenter.Record.UltimateParentRecord as DataRecord;
			if (record == null) { return; }

			FieldViewItem item = record.DataItem as FieldViewItem;
			// A left click in any cell of a row toggles that row's check box, through its
			// top-level record.
			item.IsChecked = !item.IsChecked;
		}

		public FieldId[] GetSelectedFieldIds()
		{
			return _viewList.GetSelectedFieldIds();
		}

		private void LostKeyboardFocusHandler(object sender, KeyboardFocusChangedEventArgs e)
		{
			DependencyObject ancestorDObject =
				Infragistics.Windows.Utilities.GetAncestorFromType(
					e.NewFocus as DependencyObject, typeof(FieldSelectionPopup), true);
			// Focus moving to an element inside this popup keeps it open; otherwise Hide is queued
			// at Loaded priority instead of being called during the focus change.
			if (Equals(ancestorDObject))
			{
				return;
			}

			if (_targetElement == null) { return; }
			_targetElement.Dispatcher.BeginInvoke((System.Action)(Hide),
				DispatcherPriority.Loaded);
		}

		private void WindowPreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			Hide();
			// A mouse down in the owning window hides the popup and marks the event handled, so
			// that click does nothing else.
			e.Handled = true;
		}

		private void WindowSizeChanged(object sender, SizeChangedEventArgs e)
		{
			Hide();
		}

		private void WindowLocationChanged(object sender, System.EventArgs e)
		{
			Hide();
		}

		//
		// パブリック関数群
		//
		public void Show(
			UIElement uiElement, ITable table, FieldId[] selectedFieldIds,
			double minWidth)
		{
			_targetElement = uiElement;
			_window = ControlUtility.FindWindow(uiElement);
			// Window handlers are attached only when a window is found; Hide detaches them and
			// drops the reference.
			if (_window != null)
			{
				_window.PreviewMouseDown += WindowPreviewMouseDown;
				_window.SizeChanged += WindowSizeChanged;
				_window.LocationChanged += WindowLocationChanged;
			}

			_minWidth = minWidth;
			SetupData(table, selectedFieldIds);

			MainPopup.PlacementTarget = uiElement;
			MainPopup.IsOpen = true;
		}

		public void Hide()
		{
			// Repeated calls are harmless, because only the first call after Show clears the
			// state.
			if (_targetElement == null) { return; }

			_targetElement = null;
			MainPopup.IsOpen = false;
			MainPopup.PlacementTarget = null;

			if (_window != null)
			{
				_window.PreviewMouseDown -= WindowPreviewMouseDown;
				_window.SizeChanged -= WindowSizeChanged;
				_window.LocationChanged -= WindowLocationChanged;
				_window = null;
			}

			ListDataGrid.DataSource = null;
		}

		private void SetupData(ITable table, FieldId[] selectedFieldIds)
		{
			// The grid is detached while the list is rebuilt inside Begin, and reattached
			// afterwards.
			ListDataGrid.DataSource = null;

			using (_viewList.Begin())
			{
				_viewList.ResetItems(table, selectedFieldIds);
			}
			ListDataGrid.DataSource = _viewList;

			_autoFitRequest = true;
		}

		private void DataGridLayoutUpdated(object sender, System.EventArgs e)
		{
			if ((_autoFitRequest) && (_autoFitFieldList.Count > 0))
			{
				_autoFitRequest = false;
				_autoFitFieldList.ForEach(field => field.PerformAutoSize(FieldAutoSizeOptions.All,
					FieldAutoSizeScope.AllRecords));
			}
		}
	}
}
