/*
 * Drives a highlight drawn on a canvas around a TargetItem: a border, a move mark at its top-left,
 * a vertical helper line, and right and bottom knob ellipses. Show passes the rectangle to
 * ItemLayoutWindow.SetRectOfCanvasElement for the border, then positions the other shapes from the
 * border's Canvas.Left, Canvas.Top, Width and Height. GetStatus and SetStatus snapshot and restore
 * the shown rectangle, helper line info and target. SetBorderSize and SetSubLinePosition let an
 * ongoing drag resize the border or move the helper line while the knobs follow.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Main.Card.ItemLayout {
	/// <summary>
	/// 一連のActiveBorderを扱う
	/// </summary>
	internal class ActiveBorderSet {
		/// <summary>
		/// ステータスを保持して復元するためのクラス
		/// </summary>
		public class Status {
			public Rect Rect { get; set; }
			public Item.Layouter.RectSubInfo SubInfo { get; set; }
			public TargetItem TargetItem { get; set; }
		}

		private readonly Border _border;
		private readonly Brush _borderDefaultBrush;
		private readonly Border _moveMark;
		private readonly Line _subLine;
		private readonly Ellipse _rightEllipse;
		private readonly Ellipse _bottomEllipse;

		private Item.Layouter.RectSubInfo _subInfo;
		public TargetItem TargetItem { get; private set; }

		public ActiveBorderSet(Border border, Border moveMark, Line subLine, Ellipse rightEllipse, Ellipse bottomEllipse) {
			_border = border;
			// Kept so Show can restore the border's colour after drawing it in the move mark's
			// colour.
			_borderDefaultBrush = border.BorderBrush;
			_moveMark = moveMark;
			_subLine = subLine;
			_rightEllipse = rightEllipse;
			_bottomEllipse = bottomEllipse;

			// Only the border and the right knob are hidden here; the other shapes keep their
			// initial visibility until Show or Hide.
			border.Visibility = Visibility.Hidden;
			rightEllipse.Visibility = Visibility.Hidden;
		}

		/// <summary>
		/// The rectangle is read from the border even while it is hidden.
		/// </summary>
		public Status GetStatus() => new Status {
			Rect = GetBorderRect(),
			SubInfo = _subInfo,
			TargetItem = TargetItem,
		};

		public void SetStatus(Status status) {
			if (status == null) {
				return;
			}
			// A status without a target means nothing was shown, so restoring it hides everything.
			if (status.TargetItem != null) {
				Show(status.Rect, status.SubInfo, status.TargetItem);
			}
			else {
				Hide();
			}
		}

		public void Show(Rect rect, Item.Layouter.RectSubInfo subInfo, TargetItem targetItem) {
			TargetItem = targetItem;
			ItemLayoutWindow.SetRectOfCanvasElement(_border, rect);
			_border.Visibility = Visibility.Visible;

			// Movable targets borrow the move mark's background as the border brush.
			if (CanMove(targetItem)) {
				_border.BorderBrush = _moveMark.Background;
				UpdateMoveMarkLocation();
				_moveMark.Visibility = Visibility.Visible;
			}
			else {
				_border.BorderBrush = _borderDefaultBrush;
				_moveMark.Visibility = Visibility.Hidden;
			}

			// Only sub info with a non-negative Offset is kept. Otherwise the helper line is
			// hidden and the right knob falls back to the border's right edge.
			var subLineVisible = subInfo?.IsValid == true;
			_subInfo = subLineVisible ? subInfo : null;
			UpdateSubLineDisplay(_subInfo?.Length);

			// The right knob is placed after the helper line is updated, because its x is read
			// from the line's X1.
			if (HasRightKnob(targetItem)) {
				UpdateRightEllipseLocation();
				_rightEllipse.Visibility = Visibility.Visible;
			}
			else {
				_rightEllipse.Visibility = Visibility.Hidden;
			}

			if (HasBottomKnob(targetItem)) {
				UpdateBottomEllipseLocation();
				_bottomEllipse.Visibility = Visibility.Visible;
			}
			else {
				_bottomEllipse.Visibility = Visibility.Hidden;
			}
		}

		private static bool CanMove(TargetItem targetItem) => targetItem?.CardItem != null && !targetItem.IsEditorElement;

		/// <summary>
		/// The right knob is offered for a horizontal grid header block or for any card item.
		/// </summary>
		private static bool HasRightKnob(TargetItem targetItem) => targetItem?.GridHeaderBlock?.IsHorizontal == true || targetItem?.CardItem != null;

		private static bool HasBottomKnob(TargetItem targetItem) => targetItem?.CardItem is { } cardItem && Item.CardItemExtensions.IsHeightVariable(cardItem);

		private void UpdateSubLineDisplay(double? width) {
			//解放された直後のCardItemがここにくることがある
			var subInfo = _subInfo;
			var hasWidth = width.HasValue && !double.IsNaN(width.Value);
			if (subInfo != null && hasWidth) {
				var borderRect = GetBorderRect();
				// The line runs vertically across the border's height at left + Offset + width;
				// e.g. left 10, Offset 40 and width 30 put it at 80. Within 0.1 of the border's
				// right edge it would lie on the border, so it is hidden.
				_subLine.X1 = _subLine.X2 = borderRect.Left + subInfo.Offset + width.Value;
				_subLine.Y1 = borderRect.Top;
				_subLine.Y2 = borderRect.Bottom;
				_subLine.Visibility = System.Math.Abs(_subLine.X1 - borderRect.Right) < 0.1 ? Visibility.Hidden : Visibility.Visible;
			}
			else {
				_subLine.Visibility = Visibility.Hidden;
			}
		}

		private void UpdateMoveMarkLocation() {
			var left = GetLeft(_border);
			var top = GetTop(_border);
			SetLeft(_moveMark, left);
			SetTop(_moveMark, top);
		}

		private void UpdateRightEllipseLocation() {
			var left = GetLeft(_border);
			var top = GetTop(_border);
			// The sub line's X is used whenever the line is not Collapsed and sub info is set,
			// even while it is Hidden.
			var x = _subLine.Visibility == Visibility.Collapsed || _subInfo == null ? _border.Width : _subLine.X1 - left;
			// The knob is centred on that x and vertically centred on the border.
			SetLeft(_rightEllipse, left + x - _rightEllipse.Width / 2);
			SetTop(_rightEllipse, top + (_border.Height - _rightEllipse.Height) / 2);
		}

		private void UpdateBottomEllipseLocation() {
			var left = GetLeft(_border);
			var top = GetTop(_border);
			SetLeft(_bottomEllipse, left + (_border.Width - _bottomEllipse.Width) / 2);
			// The bottom knob is centred horizontally and straddles the border's bottom edge.
			SetTop(_bottomEllipse, top + _border.Height - _bottomEllipse.Height / 2);
		}

		public void Hide() {
			// Clearing TargetItem makes a later GetStatus snapshot restore to the hidden state.
			_subInfo = null;
			TargetItem = null;
			_border.Visibility = Visibility.Hidden;
			_moveMark.Visibility = Visibility.Hidden;
			_subLine.Visibility = Visibility.Hidden;
			_rightEllipse.Visibility = Visibility.Hidden;
			_bottomEllipse.Visibility = Visibility.Hidden;
		}

		public bool IsMouseOverRightKnob() => IsMouseOver(_rightEllipse);

		public bool IsMouseOverBottomKnob() => IsMouseOver(_bottomEllipse);

		/// <summary>
		/// Tests against the element's rectangular bounds in its own coordinates, not the ellipse
		/// outline; an element that is not visible never counts.
		/// </summary>
		private static bool IsMouseOver(FrameworkElement element) {
			if (!element.IsVisible) {
				return false;
			}

			var position = Mouse.GetPosition(element);
			return 0 <= position.X && position.X < element.ActualWidth && 0 <= position.Y && position.Y < element.ActualHeight;
		}

		/// <summary>
		/// Uses the Width and Height that were set, not the laid-out size.
		/// </summary>
		public Rect GetBorderRect() => new Rect(new Point(GetLeft(_border), GetTop(_border)), new Size(_border.Width, _border.Height));

		/// <summary>
		/// 外部からサイズ変更に追従する場合
		/// </summary>
		/// <param name="size"></param>
		public void SetBorderSize(Size size) {
			_border.Width = size.Width;
			_border.Height = size.Height;

			// The dependent shapes are refreshed in the same order Show uses, so the right knob
			// reads the updated line position.
			UpdateMoveMarkLocation();
			UpdateSubLineDisplay(_subInfo?.Length);
			UpdateRightEllipseLocation();
			UpdateBottomEllipseLocation();
		}

		/// <summary>
		/// 外部から補助線を移動させる場合
		/// </summary>
		/// <param name="lineX"></param>
		/// <returns></returns>
		public double SetSubLinePosition(double lineX) {//ここに来たときは補助線の起点より右にドラッグしてると思ってる
			var left = GetLeft(_border);
			// _subInfo must already be set, as after Show with valid sub info. The length is
			// measured from the line's start and clamped at 0: left 10, Offset 40 and lineX 90
			// give 40.
			var subLength = System.Math.Max(0, lineX - left - _subInfo.Offset);

			// This class never sets Collapsed itself. In that mode the border's right edge follows
			// the drag instead of the line and never gets narrower than Offset, e.g. width max(40,
			// 80) = 80.
			if (_subLine.Visibility == Visibility.Collapsed) {
				_border.Width = System.Math.Max(_subInfo.Offset, lineX - left);
				UpdateMoveMarkLocation();
			}
			else {
				UpdateSubLineDisplay(subLength);
			}
			// The right knob follows either the new line or the new border edge. _subInfo.Length
			// is left unchanged; the new length is only returned.
			UpdateRightEllipseLocation();
			return subLength;
		}

		private static double GetLeft(DependencyObject obj) => (double) obj.GetValue(Canvas.LeftProperty);

		private static double GetTop(DependencyObject obj) => (double) obj.GetValue(Canvas.TopProperty);

		private static void SetLeft(DependencyObject obj, double value) => obj.SetValue(Canvas.LeftProperty, value);

		private static void SetTop(DependencyObject obj, double value) => obj.SetValue(Canvas.TopProperty, value);
	}
}
