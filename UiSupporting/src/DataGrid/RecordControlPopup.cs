/*
 * Shows a hover popup with Open and Delete buttons beside a XamDataGrid row while the mouse is
 * over that row's expansion indicator or record selector. Mouse enter and move events hit-test the
 * source element. OpenFor then picks the visible buttons from Param and from whether the row is a
 * data record, and opens the popup on the row's CardPanel. While the grid is loaded this object is
 * registered with the shared HoverPopupKeyState, and KeyStateChanged force-closes the popup while
 * the hide key is on and re-checks the spot under the mouse once it is off.
 */
using System.Windows;
using UiSupporting.UiUtilities;
using UiSupporting.UserControls;

namespace UiSupporting.DataGrid
{
	using System.Windows.Input;
	using Infragistics.Windows.Controls;
	using Infragistics.Windows.DataPresenter;
	using Infragistics.Windows.DataPresenter.Events;
	using Infragistics.Windows.Ribbon;

	/// <summary>
	/// キーが押されているかどうかをXamDataGrid上のポップアップに伝えるクラス
	/// </summary>
	public class RecordControlPopup : IHoverPopupKeyStateListener
	{
		private readonly XamDataGrid _dataGrid;
		private readonly HoverPopupKeyState _keyState;
		private readonly bool _allowOpen;
		private readonly HoverPopup _hoverPopup = new HoverPopup(PopupArrow.Right);
		/// <summary>
		/// Assigned only when the popup actually opens in OpenFor and never reset by closing, so
		/// after a close it still names the last row the popup was shown for.
		/// </summary>
		private RecordPresenter _recordPresenter;
		public ButtonTool OpenButton { get; }
		public ButtonTool DeleteButton { get; }
		/// <summary>
		/// When null, OpenFor leaves both buttons with whatever visibility they last had.
		/// </summary>
		public RecordControlParam Param { get; set; }
		public bool IsDataRecord => IsDataRecordInPresenter(_recordPresenter);
		public RecordPresenter RecordPresenter => _recordPresenter;

		public RecordControlPopup(XamDataGrid dataGrid, HoverPopupKeyState keyState, bool allowOpen = true)
		{
			_dataGrid = dataGrid;
			_keyState = keyState;
			_allowOpen = allowOpen;

			var openIconStyle = ControlUtility.FindStyle(dataGrid, "OpenIconStyle");
			var deleteIconStyle = ControlUtility.FindStyle(dataGrid, "DeleteIconStyle");
			OpenButton = _hoverPopup.AddButtonTool(openIconStyle, null, tip: "開く");
			DeleteButton = _hoverPopup.AddButtonTool(deleteIconStyle, null, tip: "削除");

			dataGrid.Loaded += (_, _) => keyState.SetPopup(this);
			dataGrid.Unloaded += (_, _) => keyState.UnsetPopup(this);

			dataGrid.MouseEnter += DataGridMouseEnter;
			dataGrid.MouseMove += DataGridMouseMove;
			dataGrid.MouseLeave += DataGridMouseLeave;
			dataGrid.RecordActivatedDirect += DataGridRecordActivated;
		}

		public DataRecord GetTargetRecord()
		{
			var recordPresenter = _recordPresenter;
			if (recordPresenter == null) return null;
			return recordPresenter.Record as DataRecord;
		}

		// ● データグリッド上

		private void DataGridMouseEnter(object sender, MouseEventArgs e)
		{
			OpenOrClose(e.OriginalSource);
		}

		private void DataGridMouseMove(object sender, MouseEventArgs e)
		{
			OpenOrClose(e.OriginalSource);
		}

		private void DataGridMouseLeave(object sender, MouseEventArgs e)
		{
			_hoverPopup.Close(forced: false);
		}

		/// <summary>
		/// 
		/// エディットモードにはならない＝ただのMouseEnterには反応しない。
		/// </summary>
		/// <remarks>
		/// 表示しないときは reject() して処理を呼ばないようにしたいところだが、遅延処理を挟むと、
		/// ボタンクリックのプロセスが変わってしまった。
		/// </remarks>
		private void DataGridRecordActivated(object sender, RecordActivatedEventArgs e)
		{
			// The popup moves to a newly activated record only if it is already open and the left
			// button is down at that moment.
			if(!_hoverPopup.IsOpen || Mouse.LeftButton != MouseButtonState.Pressed)return;
			if (RecordPresenter.FromRecord(e.Record) is not DataRecordPresenter recordPresenter) return;
			OpenFor(recordPresenter);
		}

		public void KeyStateChanged(bool isHideKeyOn)
		{
			if (isHideKeyOn)
			{
				_hoverPopup.Close(forced: true);
			}
			else
			{
				// When the hide key is released, the element now under the mouse is hit-tested, so
				// the popup can reappear without waiting for the next mouse move.
				var pos = Mouse.GetPosition(_dataGrid);
				var current = _dataGrid.InputHitTest(pos);
				if (current != null)
				{
					OpenOrClose(current);
				}
			}
		}

		private void OpenOrClose(object originalSource)
		{
			// Anything outside a row's expansion indicator or record selector yields null and
			// closes the popup.
			var si = GetTargetPresenter(originalSource as DependencyObject);
			if (si == null)
			{
				_hoverPopup.Close(forced: false);
				return;
			}
			OpenFor(si);
		}

		public void OpenFor(RecordPresenter recordPresenter)
		{
			UIElement GetTargetElement()
			{
				return Infragistics.Windows.Utilities.GetDescendantFromType(recordPresenter, typeof(CardPanel), true) as UIElement;
			}

			Visibility GetVisibility(bool visible)
			{
				return visible ? Visibility.Visible : Visibility.Collapsed;
			}

			var targetElement = GetTargetElement();
			// When opening is disallowed or the hide key is on, the call returns at once and
			// leaves any open popup as it is.
			if (!_allowOpen)
				return;
			if (_keyState.IsHideKeyOn)
				return;

			var isVisible = (Param != null);
			if (isVisible)
			{
				var record = recordPresenter.Record;
				OpenButton.Visibility = GetVisibility(Param.CanOpenRecord(record));
				DeleteButton.Visibility = GetVisibility(Param.CanDeleteRecord(record));
			}

			// Delete counts only on data records, so with Open collapsed and a nested record under
			// the mouse no usable button remains and the popup closes.
			var isDataRecord = IsDataRecordInPresenter(recordPresenter);
			if (!HasValidButton(deleteButtonIsEnabled: isDataRecord))
			{
				_hoverPopup.Close(forced: false);
				return;
			}

			DeleteButton.IsEnabled = isDataRecord;

			// If Open does not succeed, _recordPresenter keeps the previous row.
			if (_hoverPopup.Open(targetElement))
				_recordPresenter = recordPresenter;
		}

		private bool HasValidButton(bool deleteButtonIsEnabled)
		{
			return (OpenButton.Visibility == Visibility.Visible ||
			 (DeleteButton.Visibility == Visibility.Visible && deleteButtonIsEnabled));
		}

		private static bool IsDataRecordInPresenter(RecordPresenter recordPresenter)
		{
			if (recordPresenter == null)return false;
			return (recordPresenter.Record != null 
			        && recordPresenter.Record.IsDataRecord);		// Nest Record is not DataRecord
		}

		/// <summary>
		/// マウスが DataRecordPresenter 上なら、その DataRecordPresenter を出力する。
		/// データレコードでないなら null を出力する。
		/// </summary>
		private static DataRecordPresenter GetTargetPresenter(DependencyObject source)
		{
			if (source == null) return null;

			// A DataRecordPresenter is returned only when the source sits inside an
			// ExpansionIndicator or RecordSelector, so hovering over the row's cells gives null.
			if (Infragistics.Windows.Utilities.GetAncestorFromType(source, typeof(ExpansionIndicator), true) == null &&
				Infragistics.Windows.Utilities.GetAncestorFromType(source, typeof(RecordSelector), true) == null) return null;

			return Infragistics.Windows.Utilities.GetAncestorFromType(source, typeof(DataRecordPresenter), true) as DataRecordPresenter;
		}

		public void Close()
		{
			_hoverPopup.Close(forced: true);
		}

		public void SetZoom(int zoom)
		{
			_hoverPopup.SetZoom(zoom);
		}
	}
}
