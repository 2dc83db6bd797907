/*
 * Draws the layouter's partition lines on a canvas while visible. It remembers which lines it
 * added, so a redraw or hide removes only those and leaves the canvas's other children alone.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Main.Card.Item.Layouter;
using CardItemLayouter = Main.Card.Item.Layouter.CardItemLayouter;

namespace Main.Card.ItemLayout {
	internal class GridLineDrawer {
		private readonly Canvas _canvas;
		private readonly CardItemLayouter _layouter;
		private bool _isVisible;
		private readonly List<UIElement> _uiElementList = new List<UIElement>();

		private static readonly Brush GridLineBrush = Brushes.WhiteSmoke;

		public GridLineDrawer(Canvas canvas, CardItemLayouter layouter) {
			_canvas = canvas;
			_layouter = layouter;
		}

		public void SetVisible(bool isVisible) {
			_isVisible = isVisible;

			Update();
		}

		/// <summary>
		/// グリッド線を更新
		/// </summary>
		public void Update() {
			// Clearing first means repeated calls never stack duplicate lines.
			Clear();
			if (_isVisible) {
				Draw();
			}
		}

		private void Draw() {
			// The Line objects returned by the layouter are restyled and then added directly to
			// the canvas.
			var lineList = _layouter.GetItemPartitionLines(true);
			foreach (var lineInfo in lineList) {
				var line = lineInfo.Line;
				line.StrokeThickness = 1;
				line.Stroke = GridLineBrush;
				line.SnapsToDevicePixels = true;

				_canvas.Children.Add(line);
				_uiElementList.Add(line);
			}
		}

		private void Clear() {
			foreach (var item in _uiElementList) {
				_canvas.Children.Remove(item);
			}
			_uiElementList.Clear();
		}
	}
}
