/*
 * Shows a popup over a GridSplitterEx with a drag strip, open and close buttons, and a button that
 * swaps the grid cells on either side of the splitter. The constructor sizes the canvas from the
 * splitter's length and the button panel, and hooks the parent grid's mouse and layout events so
 * the popup stays aligned. ShowPopup sets button visibility and position, then opens the popup.
 * Until the pointer enters the canvas, grid mouse events close the popup once the cursor is
 * outside its bounds. After that, leaving the canvas closes it.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using UiSupporting.UiUtilities;


namespace UiSupporting.GridSplitter
{
	/// <summary>
	/// GridSplitterExPopup.xaml の相互作用ロジック
	/// </summary>
	public partial class GridSplitterExPopup : UserControl
	{
		private readonly GridSplitterEx _splitter;
		/// <summary>
		/// True from the popup opening until the pointer enters the canvas or the popup hides. Only
		/// then do the parent grid's mouse events decide whether to close.
		/// </summary>
		private bool _useGridMouseEvent;
		/// <summary>
		/// Set only while the splitter takes capture, so any HidePopup raised by that capture
		/// change is ignored.
		/// </summary>
		private bool _mouseCapturing;

		public Orientation Orientation => _splitter.Orientation;

		public GridSplitterExPopup(GridSplitterEx splitter)
		{
			InitializeComponent();
			_splitter = splitter;
			MainPopup.PlacementTarget = splitter;
			var isHorizontal = splitter.Orientation == Orientation.Horizontal;
			// Bindings use actual sizes, so the canvas follows the splitter's length and the
			// button panel's thickness. For a vertical splitter the panel is rotated by its layout
			// transform, so its untransformed height is its on-screen width.
			MainCanvas.SetBinding(
				WidthProperty,
				new Binding { Source = isHorizontal ? (object)splitter : ButtonPanel, Path = new PropertyPath(isHorizontal ? "ActualWidth" : "ActualHeight") });
			MainCanvas.SetBinding(
				HeightProperty,
				new Binding { Source = isHorizontal ? (object)ButtonPanel : splitter, Path = new PropertyPath("ActualHeight") });
			ColorCanvas.Cursor = isHorizontal ? Cursors.SizeNS : Cursors.SizeWE;
			ButtonPanel.LayoutTransform = GetTransform(isHorizontal, splitter.IsLargerSub);
			ChangeButton.ToolTip = (isHorizontal ? "上下" : "左右") + "入れ替え";
			MainCanvas.SizeChanged += (a, b) =>
			{
				UpdateButtonPanelLocation(isHorizontal);
				UpdatePopupLocation();
			};
			ButtonPanel.SizeChanged += (a, b) =>
			{
				UpdateButtonPanelLocation(isHorizontal);
			};
			var parentGrid = splitter.ParentGrid;
			parentGrid.MouseMove += GridMouseEvent;
			parentGrid.MouseLeave += GridMouseEvent;
			parentGrid.LayoutUpdated += (a, b) =>
			{
				UpdatePopupLocation();
			};
			// Closes the popup when a drag ends, unless the pointer is still over the canvas.
			splitter.LostMouseCapture += SplitterLostMouseCapture;
			MainCanvas.MouseEnter += (a, b) =>
			{
				_useGridMouseEvent = false;
			};
			MainCanvas.MouseLeave += (a, b) =>
			{
				HidePopup();
			};
			ColorCanvas.PreviewMouseLeftButtonDown += (a, b) =>
			{
				_mouseCapturing = true;
				splitter.CaptureMouse();
				_mouseCapturing = false;
			};
			MainPopup.Opened += (a, b) =>
			{
				_useGridMouseEvent = true;
			};
			// Neighbours are collected once here, so the swap button only moves elements that were
			// adjacent when the popup was built.
			var neighbors = GetNeighbors(parentGrid, splitter);
			ChangeButton.Click += (a, b) =>
			{
				ChangeLocation(neighbors);
			};
			OpenButton.Click += (a, b) =>
			{
				splitter.IsOpened = true;
			};
			CloseButton.Click += (a, b) =>
			{
				splitter.IsOpened = false;
			};
		}


		/// <summary>
		/// Horizontal: identity, or a vertical flip. Vertical: a -90 degree rotation, or the matrix
		/// mapping (x, y) to (-y, -x), a mirror across the diagonal.
		/// </summary>
		private static Transform GetTransform(bool isHorizontal, bool isLargerSub) =>
			isHorizontal ?
			isLargerSub ?
				new TranslateTransform() :
				new MatrixTransform(1, 0, 0, -1, 0, 0) :
			isLargerSub ?
				(Transform)new RotateTransform(-90) :
				new MatrixTransform(0, -1, -1, 0, 0, 0);

		/// <summary>
		/// Needs both lists non-empty, since each list's first element supplies the track index.
		/// Example: with the splitter in row 2, the row-1 group moves to row 3 and the row-3 group
		/// to row 1. A second click swaps them back, because the lists keep the same elements.
		/// </summary>
		private void ChangeLocation(List<UIElement>[] neighbors)
		{
			var prop = Orientation == Orientation.Horizontal ? Grid.RowProperty : Grid.ColumnProperty;
			var val0 = neighbors[0][0].GetValue(prop);
			var val1 = neighbors[1][0].GetValue(prop);
			neighbors[0].ForEach(element =>
			{
				element.SetValue(prop, val1);
			});
			neighbors[1].ForEach(element =>
			{
				element.SetValue(prop, val0);
			});
		}
		/// <summary>
		/// Index 0 collects children in the track just before the splitter, and index 1 those just
		/// after it. Children in any other track are ignored.
		/// </summary>
		private static List<UIElement>[] GetNeighbors(Grid grid, GridSplitterEx splitter)
		{
			var neighbors = new[] { new List<UIElement>(), new List<UIElement>() };
			if (splitter.Orientation == Orientation.Horizontal)
			{
				var row = splitter.GetRow();
				foreach (UIElement element in grid.Children)
				{
					var o = element.GetValue(Grid.RowProperty);
					if (o is int r)
					{
						if (r == row - 1)
						{
							neighbors[0].Add(element);
						}
						else if (r == row + 1)
						{
							neighbors[1].Add(element);
						}
					}
				}
			}
			else
			{
				var column = splitter.GetColumn();
				foreach (UIElement element in grid.Children)
				{
					var o = element.GetValue(Grid.ColumnProperty);
					if (o is int c)
					{
						if (c == column - 1)
						{
							neighbors[0].Add(element);
						}
						else if (c == column + 1)
						{
							neighbors[1].Add(element);
						}
					}
				}
			}
			return neighbors;
		}

		private void SplitterLostMouseCapture(object sender, MouseEventArgs e)
		{
			var point = e.MouseDevice.GetPosition(MainCanvas);
			// The canvas's own coordinates are used, so the bounds run from zero to its actual
			// size.
			if (0 <= point.X && point.X < MainCanvas.ActualWidth && 0 <= point.Y && point.Y < MainCanvas.ActualHeight)
			{
				return;
			}
			HidePopup();
		}

		private void UpdateButtonPanelLocation(bool isHorizontal)
		{
			if (isHorizontal)
			{
				// Right-aligns the panel in a horizontal canvas.
				ButtonPanel.SetValue(Canvas.LeftProperty, MainCanvas.ActualWidth - ButtonPanel.ActualWidth);
			}
			else
			{
				ButtonPanel.SetValue(Canvas.TopProperty, 0.0);
			}
		}
		private void GridMouseEvent(object sender, MouseEventArgs e)
		{
			if (!_useGridMouseEvent)
			{
				return;
			}
			var popupLeft = MainPopup.HorizontalOffset;
			var popupTop = MainPopup.VerticalOffset;
			var mousePosition = ControlUtility.GetMouseCursorPosition(MainCanvas);
			// Assumes the cursor position and the popup offsets share one coordinate space. The
			// popup's rectangle is its offsets plus the canvas size.
			if (popupLeft <= mousePosition.X && mousePosition.X < popupLeft + MainCanvas.ActualWidth && popupTop <= mousePosition.Y && mousePosition.Y < popupTop + MainCanvas.ActualHeight)
			{
				return;
			}
			HidePopup();
		}
		internal void ShowPopup()
		{
			var isOpened = _splitter.IsOpened;
			// The swap button appears only while the splitter is open and ShowChangeButton is set.
			ChangeButton.Visibility = isOpened && _splitter.ShowChangeButton ? Visibility.Visible : Visibility.Collapsed;
			OpenButton.Visibility = isOpened ? Visibility.Collapsed : Visibility.Visible;
			CloseButton.Visibility = isOpened ? Visibility.Visible : Visibility.Collapsed;
			UpdatePopupLocation();
			MainPopup.IsOpen = true;
		}
		private void HidePopup()
		{
			if (_mouseCapturing)
			{
				return;
			}
			_useGridMouseEvent = false;
			MainPopup.IsOpen = false;
		}
		private void UpdatePopupLocation()
		{
			// Skipped while the splitter is hidden.
			if (!_splitter.IsVisible)
				return;

			var visualFactor = ControlUtility.GetVisualFactor(_splitter, false);
			var splitterPosition = _splitter.PointToScreen(new Point(0, 0));
			var scale = new Point(splitterPosition.X * visualFactor.X, splitterPosition.Y * visualFactor.Y);
			var isHorizontal = _splitter.Orientation == Orientation.Horizontal;
			// Centres the canvas across the splitter's thickness. Example: a vertical splitter 10
			// wide with a canvas 30 wide gives (10 - 30) / 2 = -10, so the canvas overhangs 10 on
			// each side.
			var popupLeft = scale.X + (isHorizontal ? 0 : (_splitter.ActualWidth - MainCanvas.ActualWidth) / 2);
			var popupTop = scale.Y + (!isHorizontal ? 0 : (_splitter.ActualHeight - MainCanvas.ActualHeight) / 2);
			MainPopup.HorizontalOffset = popupLeft;
			MainPopup.VerticalOffset = popupTop;
		}
	}
}
