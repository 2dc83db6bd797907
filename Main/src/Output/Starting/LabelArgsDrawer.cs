/*
 * Draws a diagram of a sheet of labels on a WPF Canvas: the paper, a grid of label cells, a fill
 * on the cells from the start position onward, and each cell's order number when it fits. Draw
 * first clears the canvas, then Setup computes an offset and scale that fit the paper's aspect
 * ratio inside the canvas minus a 10-unit margin. The Add helpers take coordinates in a 0..1 paper
 * space and map them through those fields, so Setup must succeed before any of them run. When the
 * canvas has no usable size, Draw leaves it empty.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Main.Output.Starting
{
	/// <summary>
	/// ラベルの抽出位置・向きを表す図の描画。
	/// </summary>
	class LabelArgsDrawer
	{
		/// <summary>
		/// Clear removes every child of this canvas, so anything else placed on it is also lost on
		/// each redraw.
		/// </summary>
		private readonly Canvas _canvas;
		private readonly int _horizontalCount;
		private readonly int _verticalCount;
		/// <summary>
		/// Paper width divided by height, for example 210/297 ≈ 0.707; Setup compares it with the
		/// canvas ratio to choose the limiting side.
		/// </summary>
		private readonly double _paperAspect;
		/// <summary>
		/// _baseX/_baseY are the canvas position of the paper's top-left corner, and
		/// _factorX/_factorY are the paper's drawn size, so a paper coordinate v maps to base + v *
		/// factor.
		/// </summary>
		private double _baseX;
		private double _baseY;
		private double _factorX;
		private double _factorY;

		private static readonly Thickness Margin = new Thickness(10);
		private static readonly Property PaperProperty = new Property { Stroke = Brushes.DimGray, StrokeThickness = 1, Fill = Brushes.White };
		private static readonly Property LabelProperty = new Property { Fill = Brushes.LightYellow };
		private static readonly Brush FontBrush = Brushes.Black;

		public LabelArgsDrawer(Canvas canvas, double paperWidth, double paperHeight, Mapping.LabelSettingData labelSetting)
		{
			_canvas = canvas;
			_paperAspect = paperWidth / paperHeight;
			_horizontalCount = labelSetting.HorizontalCount;
			_verticalCount = labelSetting.VerticalCount;
		}

		/// <summary>
		/// ラベルの抽出位置を表す図を描画する。
		/// </summary>
		public void Draw(CellDataExtractor.LabelArgs labelArgs)
		{
			Clear();

			if (!Setup()) return;

			// The whole paper is the unit square in paper space.
			AddRectangle(0, 0, 1, 1, PaperProperty); // 用紙
			var widthUnit = 1d / _horizontalCount;
			var heightUnit = 1d / _verticalCount;
			for (var ci = 0; ci < _horizontalCount; ci++) {
				for (var ri = 0; ri < _verticalCount; ri++) {
					// With N the numbering runs down each column first, otherwise along each row;
					// for 3 columns × 2 rows, cell ci=1, ri=0 gets 1*2+0=2 under N and 0*3+1=1
					// otherwise.
					var index = labelArgs.Orientation == CellDataExtractor.ExtractingOrientation.N ?
						ci * _verticalCount + ri : ri * _horizontalCount + ci;
					// LabelStartPosition is zero-based, so 0 fills every cell and larger values
					// leave the earlier cells white.
					if (labelArgs.LabelStartPosition <= index) {
						AddRectangle(ci * widthUnit, ri * heightUnit, widthUnit, heightUnit, LabelProperty); // 使用可能なラベル	
					}
				}
			}
			// Using <= draws count+1 lines so both outer edges appear, and drawing them after the
			// fills keeps them on top.
			for (var i = 0; i <= _horizontalCount; i++) {
				AddLine(i * widthUnit, 0, 0, 1, PaperProperty); // 縦線
			}
			for (var i = 0; i <= _verticalCount; i++) {
				AddLine(0, i * heightUnit, 1, 0, PaperProperty); // 横線
			}

			// Font size is 90% of the smaller cell side in canvas units; for paper drawn at
			// 200×280 with 4×10 cells the cells are 50×28, giving 25.2, and sizes of 3 or less
			// skip the numbers.
			var fontSize = Math.Min(widthUnit * _factorX, heightUnit * _factorY) * 0.9;
			if (fontSize > 3) {
				var grid = AddGrid();
				for (var ci = 0; ci < _horizontalCount; ci++) {
					for (var ri = 0; ri < _verticalCount; ri++) {
						var index = labelArgs.Orientation == CellDataExtractor.ExtractingOrientation.N ?
							ci * _verticalCount + ri : ri * _horizontalCount + ci;
						// Numbers are shown 1-based to match the start-position combo labels.
						AddText(grid, ci, ri, $"{(index + 1)}", fontSize);
					}
				}
			}
		}

		/// <summary>
		/// 表を作る。
		/// </summary>
		private Grid AddGrid()
		{
			// Default row and column definitions share space equally, and the grid covers exactly
			// the paper area, so each grid cell lines up with a drawn label cell and text can be
			// centered by alignment.
			var grid = new Grid();
			for (var i = 0; i < _horizontalCount; i++) {
				grid.ColumnDefinitions.Add(new ColumnDefinition());
			}
			for (var i = 0; i < _verticalCount; i++) {
				grid.RowDefinitions.Add(new RowDefinition());
			}
			grid.SetValue(Canvas.LeftProperty, _baseX);
			grid.SetValue(Canvas.TopProperty, _baseY);
			grid.Width = _factorX;
			grid.Height = _factorY;
			_canvas.Children.Add(grid);
			return grid;
		}

		/// <summary>
		/// 文字を描く。
		/// </summary>
		private static void AddText(Grid grid, int col, int row, string text, double fontSize)
		{
			var textBlock = new TextBlock {
				Text = text,
				FontSize = fontSize,
				Foreground = FontBrush,
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Center
			};
			textBlock.SetValue(Grid.ColumnProperty, col);
			textBlock.SetValue(Grid.RowProperty, row);
			grid.Children.Add(textBlock);
		}

		/// <summary>
		/// 線を加える。
		/// </summary>
		private void AddLine(double x, double y, double width, double height, Property property)
		{
			// The line runs from (x, y) to (x+width, y+height) in paper space, so a zero width
			// gives a vertical line and a zero height a horizontal one.
			var rectangle = new System.Windows.Shapes.Line {
				X1 = _baseX + x * _factorX,
				Y1 = _baseY + y * _factorY,
				X2 = _baseX + (x + width) * _factorX,
				Y2 = _baseY + (y + height) * _factorY,
				Stroke = property.Stroke,
				StrokeThickness = property.StrokeThickness
			};
			_canvas.Children.Add(rectangle);
		}

		/// <summary>
		/// 四角形を加える。
		/// </summary>
		private void AddRectangle(double x, double y, double width, double height, Property property)
		{
			var rectangle = new System.Windows.Shapes.Rectangle {
				Width = width * _factorX,
				Height = height * _factorY,
				Stroke = property.Stroke,
				StrokeThickness = property.StrokeThickness,
				Fill = property.Fill
			};
			rectangle.SetValue(Canvas.LeftProperty, _baseX + x * _factorX);
			rectangle.SetValue(Canvas.TopProperty, _baseY + y * _factorY);
			_canvas.Children.Add(rectangle);
		}

		/// <summary>
		/// 描画位置の基準などを計算する。
		/// </summary>
		private bool Setup()
		{
			// 余白を除いたキャンバスサイズ
			var width = _canvas.ActualWidth - Margin.Left - Margin.Right;
			var height = _canvas.ActualHeight - Margin.Top - Margin.Bottom;
			// A canvas that has not been laid out yet has an ActualWidth of 0, and a canvas no
			// larger than the margins also ends up here.
			if (width <= 0 || height <= 0) return false; // 未描画

			// Example: a 400×200 area with aspect 0.707 gives 2 > 0.707, so _factorY=200,
			// _factorX≈141.4 and _baseX≈10+(400-141.4)/2≈139.3.
			if (width / height > _paperAspect) {
				// 高さで合わせる
				_factorY = height;
				_factorX = _factorY * _paperAspect;
				_baseX = Margin.Left + (width - _factorX) / 2;
				_baseY = Margin.Top;

			} else {
				// 幅で合わせる
				_factorX = width;
				_factorY = _factorX / _paperAspect;
				_baseX = Margin.Left;
				_baseY = Margin.Top + (height - _factorY) / 2;
			}

			return true;
		}

		/// <summary>
		/// 描画されたものを削除する。
		/// </summary>
		private void Clear()
		{
			_canvas.Children.Clear();
		}

		/// <summary>
		/// 描画見た目種別。
		/// </summary>
		private class Property
		{
			/// <summary>
			/// Members left unset stay null or 0, so LabelProperty rectangles get a fill but no
			/// outline.
			/// </summary>
			public Brush Stroke { get; set; }
			public double StrokeThickness { get; set; }
			public Brush Fill { get; set; }
		}
	}
}
