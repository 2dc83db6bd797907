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
	/// percentage and opens the zoom dialog; the zoom scales the grid and is kept by the keeper.
	/// </summary>
	public class DataGridZoomBox : UserControl
	{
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

		/// <summary>
		/// Opens the zoom dialog; the zoom follows it at once and stays on OK (for all tables too
		/// when chosen and the keeper allows it).
		/// </summary>
		public void ShowZoomWindow()
		{
			var window = new DataGridZoomWindow(Zoom, SetZoom, _zoomValueKeeper?.ZoomTitle, _zoomValueKeeper?.SupportsSetAll == true)
			{
				Owner = Window.GetWindow(_dataGrid ?? (DependencyObject)this),
			};
			if (window.ShowDialog() == true && window.IsAll)
				_zoomValueKeeper?.SetZoomAll(window.Zoom);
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
