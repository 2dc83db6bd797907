using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Infragistics.Windows.DataPresenter;
using UiSupporting.Managers;

namespace UiSupporting.DataGrid
{
	/// <summary>
	/// The zoom of a data grid: a small box beside the grid's horizontal scroll bar shows the
	/// percentage and opens the zoom choices; the zoom scales the grid and is kept by the keeper.
	/// </summary>
	public class DataGridZoomBox : UserControl
	{
		private static readonly int[] ZoomChoices = { 50, 75, 90, 100, 110, 125, 150, 175, 200 };

		private readonly IZoomValueKeeper _zoomValueKeeper;
		private readonly Button _button;
		private XamDataGrid _dataGrid;

		public int Zoom { get; private set; } = ZoomHelper.NormalZoom;

		public event EventHandler ZoomChanged;

		public DataGridZoomBox(IZoomValueKeeper zoomValueKeeper = null)
		{
			_zoomValueKeeper = zoomValueKeeper;
			Zoom = zoomValueKeeper?.GetZoom() ?? ZoomHelper.NormalZoom;
			_button = new Button { Padding = new Thickness(4, 0, 4, 0), Focusable = false };
			_button.Click += (_, __) => ShowZoomWindow();
			Content = _button;
			UpdateText();
		}

		/// <summary>Applies the zoom to the grid once it is loaded.</summary>
		public void DataGridLoaded(XamDataGrid dataGrid)
		{
			_dataGrid = dataGrid;
			ApplyZoom();
		}

		public void SetZoom(int zoom)
		{
			if (zoom <= 0 || zoom == Zoom)
				return;
			Zoom = zoom;
			_zoomValueKeeper?.SetZoom(zoom);
			ApplyZoom();
			UpdateText();
			ZoomChanged?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>Opens the zoom choices (and, where the keeper allows, "apply to all").</summary>
		public void ShowZoomWindow()
		{
			var menu = new ContextMenu { PlacementTarget = _button };
			if (_zoomValueKeeper?.ZoomTitle != null)
				menu.Items.Add(new MenuItem { Header = _zoomValueKeeper.ZoomTitle, IsEnabled = false });
			foreach (var zoom in ZoomChoices)
			{
				var value = zoom;
				var item = new MenuItem { Header = value + "%", IsCheckable = true, IsChecked = value == Zoom };
				item.Click += (_, __) => SetZoom(value);
				menu.Items.Add(item);
			}
			if (_zoomValueKeeper?.SupportsSetAll == true)
			{
				menu.Items.Add(new Separator());
				var all = new MenuItem { Header = "すべてのテーブルに適用" };
				all.Click += (_, __) => _zoomValueKeeper.SetZoomAll(Zoom);
				menu.Items.Add(all);
			}
			menu.IsOpen = true;
		}

		private void ApplyZoom()
		{
			if (_dataGrid == null)
				return;
			var scale = Zoom / (double)ZoomHelper.NormalZoom;
			_dataGrid.LayoutTransform = Zoom == ZoomHelper.NormalZoom ? null : new ScaleTransform(scale, scale);
		}

		private void UpdateText()
		{
			_button.Content = Zoom + "%";
		}
	}
}
