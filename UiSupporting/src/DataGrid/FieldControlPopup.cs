using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Infragistics.Windows.DataPresenter;
using UiSupporting.UiUtilities;
using UiSupporting.UserControls;

namespace UiSupporting.DataGrid
{
	/// <summary>
	/// Shows a hover popup with a field-actions menu button over a field label of the grid, and
	/// opens the same menu on right-click there.
	/// </summary>
	public class FieldControlPopup : IHoverPopupKeyStateListener
	{
		private readonly XamDataGrid _dataGrid;
		private readonly HoverPopupKeyState _keyState;
		private readonly Action<ContextMenu, LabelPresenter> _createMenuAction;
		private readonly HoverPopup _hoverPopup;
		private LabelPresenter _labelPresenter;

		/// <summary>Raised when a field was hidden from the menu.</summary>
		public event EventHandler FieldHidden;

		public FieldControlPopup(XamDataGrid dataGrid, HoverPopupKeyState keyState,
			Action<ContextMenu, LabelPresenter> createMenuAction, DataGridFieldManager fieldManager)
		{
			_dataGrid = dataGrid;
			_keyState = keyState;
			_createMenuAction = createMenuAction;
			_hoverPopup = new HoverPopup(PopupArrow.Right);
			// The menu is built from _labelPresenter at click time, so it acts on the label last
			// hovered, not on one fixed here.
			_hoverPopup.AddMenuButton(menu => _createMenuAction(menu, _labelPresenter), "フィールド操作");
			// A label being resized moves under the pointer, so the popup is closed then.
			if (fieldManager != null)
				fieldManager.UiLabelWidthChanged += (_, __) => Close();

			// The popup is known to the key state only while the grid is loaded, so hide-key
			// changes never reach it after unloading.
			dataGrid.Loaded += (_, __) => keyState.SetPopup(this);
			dataGrid.Unloaded += (_, __) => keyState.UnsetPopup(this);
			dataGrid.MouseEnter += (_, e) => OpenOrClose(e.OriginalSource);
			dataGrid.MouseMove += (_, e) => OpenOrClose(e.OriginalSource);
			dataGrid.MouseLeave += (_, __) => _hoverPopup.Close();
			dataGrid.MouseRightButtonUp += DataGridMouseRightButtonUp;
		}

		private static LabelPresenter GetTargetPresenter(object source)
		{
			return (source as DependencyObject).GetAncestorFromType<LabelPresenter>(false);
		}

		private void OpenOrClose(object originalSource)
		{
			var presenter = GetTargetPresenter(originalSource);
			// While the hide key is held, the popup stays closed even over a label.
			if (presenter == null || _keyState.IsHideKeyOn)
			{
				_hoverPopup.Close();
				return;
			}
			// The label is kept after the pointer leaves; closing never clears it.
			_labelPresenter = presenter;
			_hoverPopup.Open(presenter);
		}

		private void DataGridMouseRightButtonUp(object sender, MouseButtonEventArgs e)
		{
			var presenter = GetTargetPresenter(e.OriginalSource);
			if (presenter == null)
				return;
			// Right-click builds a fresh menu for the clicked label and never goes through the
			// hover popup or _labelPresenter.
			var menu = new ContextMenu();
			_createMenuAction(menu, presenter);
			menu.IsOpen = true;
			// Marked handled so handlers later in the route skip this right-click.
			e.Handled = true;
		}

		public void KeyStateChanged(bool isHideKeyOn)
		{
			if (isHideKeyOn)
				_hoverPopup.Close(forced: true);
		}

		public void Close()
		{
			_hoverPopup.Close(forced: true);
		}

		public void InvokeFieldHidden()
		{
			FieldHidden?.Invoke(this, EventArgs.Empty);
		}

		public void SetZoom(int zoom) => _hoverPopup.SetZoom(zoom);
	}
}
