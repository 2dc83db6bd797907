/*
 * Shows an IHistoryItemSelectionViewTable in an Infragistics grid as a popup next to a target
 * element. The user checks rows by clicking and narrows them with a search text and a show-deleted
 * check box. ShowPopup binds the table, filters and places the window; HidePopup hides it, unbinds
 * the grid and closes the table. HidePopup runs on losing focus, on Escape and on Closing, which
 * is cancelled while IsAlive so the window is reused. Filtering writes each row's IsHidden, and a
 * grid record filter drops rows where it is true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

using Main.Parts.ItemSelection;
using UiSupporting.DataGrid;
using UiSupporting.UiUtilities;
using UiSupporting.UserControls;

namespace Main.DbHistory {
	/// <summary>
	/// Row members the window uses: Name for search, IsDeleted for the show-deleted filter,
	/// IsHidden as filter output, IsChecked toggled by clicks.
	/// </summary>
	public interface IHistoryItemSelectionViewRecord {
		string Name { get; }
		bool IsChecked { get; set; }
		bool IsDeleted { get; }
		bool IsHidden { get; set; }
	}

	/// <summary>
	/// Table bound as the grid's DataSource; GetList supplies rows to filter, and
	/// NotifyAllMembersAreCheckedChanged refreshes the all-checked state after IsHidden changes.
	/// </summary>
	public interface IHistoryItemSelectionViewTable:System.Collections.IList,
		System.ComponentModel.INotifyPropertyChanged {
		HelpMessageItem HelpMessageItem { get; set; }
		void Close();
		IList<IHistoryItemSelectionViewRecord> GetList();
		void NotifyAllMembersAreCheckedChanged();
	}

	/// <summary>
	/// HistoryItemSelectionWindow.xaml の相互作用ロジック
	/// </summary>
	public partial class HistoryItemSelectionWindow:Window {
		public UIElement TargetElement { get; private set; }

		/// <summary>
		/// Set when a placement request arrives while one is running, so the running loop places
		/// the window once more.
		/// </summary>
		bool _retrySetWindowLocation;

		readonly NonReentrantBlock _windowLocationBlock = new NonReentrantBlock();


		/// <summary>
		/// True from ShowPopup until 500 ms after the window becomes visible or the next filter
		/// update; SetWindowLocation passes its inverse as useTrace.
		/// </summary>
		bool _locationInitializing = true;

		public bool IsAlive { get; private set; } = true;


		public HistoryItemSelectionWindow(HistoryItemSelectionManager.ItemType itemType) {
			InitializeComponent();

			this.ShowInTaskbar = false;

			this.ListDataGrid.SetupDataGrid(DataGridSettingMode.Select);
			this.ListDataGrid.AutoFit = true;
			var name = CommonData.NameAttribute.GetName(itemType);
			SetupLayout(ListDataGrid.FieldLayouts, name);
			// Deleted items start shown, and the check box is collapsed for item types that cannot
			// be deleted, so such lists never hide rows as deleted.
			this.ShowDeletedItemCheckBox.IsChecked = true;

			if(!HistoryItemSelectionManager.CanDeleteItem(itemType)) {
				ShowDeletedItemCheckBox.Visibility = Visibility.Collapsed;
			}

			this.IsVisibleChanged += WindowIsVisibleChanged;
			this.LostKeyboardFocus += WindowKeyLostKeyboardFocus;
			this.KeyDown += WindowKeyDown;
			this.Closing += WindowClosing;

			this.SearchTextBox.TextChanged += (obj, arg) => {
				UpdateFilter();
			};
			this.ShowDeletedItemCheckBox.Checked += (obj, arg) => {
				UpdateFilter();
			};
			this.ShowDeletedItemCheckBox.Unchecked += (obj, arg) => {
				UpdateFilter();
			};
			this.BaseGrid.SizeChanged += BaseGridSizeChanged;
			this.ListDataGrid.PreviewMouseLeftButtonDown += ListDataGridPreviewMouseLeftButtonDown;
		}

		/// <summary>
		/// One layout with a Name column labelled by item type and a collapsed IsHidden field that
		/// UpdateRecordFilter filters on.
		/// </summary>
		static void SetupLayout(Infragistics.Windows.DataPresenter.FieldLayoutCollection fieldLayouts, string name) {
			var fieldLayout = new Infragistics.Windows.DataPresenter.FieldLayout();
			var fieldSet = new DataGridFieldSet<IHistoryItemSelectionViewRecord>(fieldLayout.Fields);
			var field = fieldSet.CreateField(nameof(IHistoryItemSelectionViewRecord.Name));
			field.Label = name;

			var isHiddenField = fieldSet.CreateField(nameof(IHistoryItemSelectionViewRecord.IsHidden));
			isHiddenField.Visibility = Visibility.Collapsed;
			fieldLayouts.Add(fieldLayout);
		}

		/// <summary>
		/// The popup stays open while focus is inside it or on an element within a ContextMenu or
		/// Popup. Otherwise hiding is queued on the dispatcher at Loaded priority rather than run
		/// inline.
		/// </summary>
		void WindowKeyLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) {
			if(this.IsKeyboardFocusWithin) {
				return;
			}

			var dp = Keyboard.FocusedElement as DependencyObject;
			if(dp != null) {
				if(ControlUtility.GetAncestorFromType<ContextMenu>(dp, false) != null) {
					return;
				}

				if(ControlUtility.GetAncestorFromType<Popup>(dp, false) != null) {
					return;
				}
			}

			Action action = new Action(this.HidePopup);
			this.Dispatcher.BeginInvoke(action, DispatcherPriority.Loaded);
		}

		void BaseGridSizeChanged(object sender, SizeChangedEventArgs e) {
			SetWindowLocation();
		}

		/// <summary>
		/// A left press anywhere inside a row's cell toggles that row; the event is left unhandled
		/// for the grid.
		/// </summary>
		void ListDataGridPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
			var record = GetViewRecord(e.OriginalSource as DependencyObject);
			if(record == null) {
				return;
			}
			record.IsChecked = !record.IsChecked;
		}

		/// <summary>
		/// Walks up from the clicked element to a CellValuePresenter, then to its top-level data
		/// record, and returns the bound row. It returns null when the click is not inside a cell.
		/// </summary>
		static IHistoryItemSelectionViewRecord GetViewRecord(DependencyObject source) {
			if(source == null) {
				return null;
			}

			var cellValuePresenter =
				Infragistics.Windows.Utilities.GetAncestorFromType(
					source,
					typeof(Infragistics.Windows.DataPresenter.CellValuePresenter),
					true
				) as
					Infragistics.Windows.DataPresenter.CellValuePresenter;
			if(cellValuePresenter == null) {
				return null;
			}

			var ultimateParentRecord = cellValuePresenter.Record.UltimateParentRecord;
			var record = ultimateParentRecord as Infragistics.Windows.DataPresenter.DataRecord;
			if(record == null) {
				return null;
			}
			return record.DataItem as IHistoryItemSelectionViewRecord;
		}

		void UpdateFilter() {
			var viewTable = GetViewTable();
			if(viewTable == null) {
				return;
			}

			// Any filter change ends the initial placement phase early.
			TopFixedLocationMode();

			var searchText = SearchTextBox.Text;
			var isSeachTextUnuseed = string.IsNullOrEmpty(searchText);

			var isShowDeletedItem = this.ShowDeletedItemCheckBox.IsChecked == true;
			foreach(var viewRecord in viewTable.GetList()) {
				var hidden = false;
				// When deleted rows are not shown, they are hidden first. Otherwise a non-empty
				// search hides rows whose Name lacks it as an ordinal, case-sensitive substring;
				// e.g. "ab" hides "Abc" but keeps "cab".
				if(!isShowDeletedItem && viewRecord.IsDeleted) {
					hidden = true;
				} else if(!isSeachTextUnuseed && !viewRecord.Name.Contains(searchText)) {
					hidden = true;
				}
				viewRecord.IsHidden = hidden;
			}

			// Relies on SetupLayout having added the only layout at index 0.
			var fieldLayout = this.ListDataGrid.FieldLayouts[0];
			UpdateRecordFilter(fieldLayout);

			// The visible set changed, so the tri-state all-checked value must be recomputed.
			viewTable.NotifyAllMembersAreCheckedChanged();
		}

		/// <summary>
		/// Replaces any existing filters with one that keeps records whose IsHidden is not true.
		/// </summary>
		void UpdateRecordFilter(Infragistics.Windows.DataPresenter.FieldLayout fieldLayout) {
			var filters = fieldLayout.RecordFilters;
			filters.Clear();
			var recordFilter = new Infragistics.Windows.DataPresenter.RecordFilter { FieldName = nameof(
				IHistoryItemSelectionViewRecord.IsHidden) };
			recordFilter.Conditions.Add(new Infragistics.Windows.Controls.ComparisonCondition(
				Infragistics.Windows.Controls.ComparisonOperator.NotEquals,
				true
			));
			filters.Add(recordFilter);
		}

		IHistoryItemSelectionViewTable GetViewTable() {
			return this.ListDataGrid.DataSource as IHistoryItemSelectionViewTable;
		}

		void SetupHelp(HelpMessageItem helpItem) {
			if(helpItem == null) {
				FootHelpLink.Visibility = Visibility.Collapsed;
				return;
			}

			FootHelpLink.Text = helpItem.Label;
			FootHelpLink.SetHelp(helpItem.Message);
			FootHelpLink.Visibility = Visibility.Visible;
		}

		public void ShowPopup(
			DbHistoryWindow historyWindow,
			UIElement targetElement,
			IHistoryItemSelectionViewTable viewTable
		) {
			// While the popup is visible the call is ignored, and the current table stays bound.
			if(this.Visibility == Visibility.Visible) {
				return;
			}

			SetupHelp(viewTable.HelpMessageItem);
			var dataGrid = this.ListDataGrid;
			dataGrid.DataSource = viewTable;
			UpdateFilter();

			this.TargetElement = targetElement;
			// Set after UpdateFilter because UpdateFilter clears this flag.
			_locationInitializing = true;
			SetWindowLocation();
			this.Visibility = Visibility.Visible;
		}

		/// <summary>
		/// Clearing TargetElement stops a pending SetWindowLocation at its next check. The grid is
		/// unbound before Close clears the table's rows.
		/// </summary>
		void HidePopup() {
			this.Visibility = Visibility.Hidden;
			this.TargetElement = null;

			var dataGrid = this.ListDataGrid;
			var viewTable = GetViewTable();
			dataGrid.DataSource = null;
			if(viewTable == null) {
				return;
			}
			viewTable.Close();
		}

		async void WindowIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
			if(!this.IsVisible) {
				return;
			}

			// マウスの移動を見つつ位置スライドさせていくため時間を待って
			// 固定位置モードにする
			await Task.Delay(500);
			TopFixedLocationMode();
		}

		void TopFixedLocationMode() {
			_locationInitializing = false;
		}

		/// <summary>
		/// Placement runs one at a time. A call made during a running one only sets
		/// _retrySetWindowLocation, and the running call repeats ControlUtility.SetWindowLocation
		/// until no retry is pending. It first waits in 100 ms steps while any element holds mouse
		/// capture, and gives up if the popup was hidden meanwhile.
		/// </summary>
		async void SetWindowLocation() {
			var targetElement = this.TargetElement;
			if(targetElement == null) {
				return;
			}

			if(_windowLocationBlock.IsRunning) {
				_retrySetWindowLocation = true;
				return;
			}

			using(_windowLocationBlock.Guard()) {
				// マウスキャプチャーされてると
				// 例えばコンボで選択すると消えなくなったりする
				while(Mouse.Captured != null) {
					await Task.Delay(100);
					if(this.TargetElement == null) {
						return;
					}
				}

				// Read once after the capture wait, so every retry in the loop uses the same
				// value.
				var useTrace = !_locationInitializing;
				do {
					_retrySetWindowLocation = false;
					ControlUtility.SetWindowLocation(this, this.TargetElement, true, true, useTrace, false);
				} while(_retrySetWindowLocation);
			}
		}

		/// <summary>
		/// Escape goes through Close, which WindowClosing turns into a hide.
		/// </summary>
		void WindowKeyDown(object sender, KeyEventArgs e) {
			if(e.Key == Key.Escape) {
				Close();
			}
		}

		/// <summary>
		/// IsAlive is only ever true here, so every close request is cancelled and becomes
		/// HidePopup.
		/// </summary>
		void WindowClosing(object sender, System.ComponentModel.CancelEventArgs e) {
			if(!this.IsAlive) {
				return;
			}
			e.Cancel = true;
			this.HidePopup();
		}
	}
}
