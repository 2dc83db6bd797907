/*
 * Holds the context shared by the operation modes: the operation canvas, the layouter and the
 * layout window. A mode adds its temporary visuals through AddUiElement or AddLines, which record
 * each element so Finalized can take them all off the canvas. Mouse capture belongs to the canvas.
 * Releasing it runs inside a non-reentrant guard, and IsMouseEventSuppressed reports while that
 * guard is active.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Main.Card.Item;
using Main.Card.Item.Layouter;
using CardItemLayouter = Main.Card.Item.Layouter.CardItemLayouter;
using UiSupporting;

namespace Main.Card.ItemLayout.Modes {
	//==============================================================================
	/// <summary>
	/// モードのパラメータ
	/// </summary>
	internal class ModeParam {
		/// <summary>
		/// Active only while ReleaseMouseCapture runs; IsMouseEventSuppressed exposes it.
		/// </summary>
		private readonly UiSupporting.UiUtilities.NonReentrantBlock _mouseEventBlock = new UiSupporting.UiUtilities.NonReentrantBlock();
		/// <summary>
		/// Every element this object has put on the canvas, so Finalized can remove them all.
		/// </summary>
		private readonly List<UIElement> _uiElementList = new List<UIElement>();
		//------------------------------------------------------------
		public ModeParam(Canvas operationCanvas, CardItemLayouter layouter, ItemLayoutWindow itemLayoutWindow) {
			OperationCanvas = operationCanvas;
			Layouter = layouter;
			ItemLayoutWindow = itemLayoutWindow;
		}
		//------------------------------------------------------------
		public Canvas OperationCanvas { get; }
		public CardItemLayouter Layouter { get; }
		public ItemLayoutWindow ItemLayoutWindow { get; }
		public ActiveBorderSet ActiveBorderSet => ItemLayoutWindow.ActiveBorderSet;
		
		public bool IsMouseEventSuppressed => _mouseEventBlock.IsRunning;

		/// <summary>
		/// Reads and writes the canvas cursor; modes use it to show their cursor or No.
		/// </summary>
		public Cursor Cursor {
			get { return OperationCanvas.Cursor; }
			set { OperationCanvas.Cursor = value; }
		}
		//------------------------------------------------------------
		public void ShowHoverBorder(ICardItem cardItem) {
			var navigator = Layouter.GetCardItemNavigator(cardItem.Group);
			// The border is placed on the item's logical slot as the group's navigator lays it
			// out.
			var rect = navigator.GetCardItemLocatedRect(cardItem.LayoutProperty.LogicalLocation);
			ItemLayoutWindow.ShowHoverBorder(rect);
		}

		public void ShowHoverBorder(Control editorElement) {
			var rect = CardItemLayouter.GetElementRect(OperationCanvas, editorElement);
			ItemLayoutWindow.ShowHoverBorder(rect);
		}

		public void CaptureMouse() {
			OperationCanvas.CaptureMouse();
		}

		public void ReleaseMouseCapture() {
			// Releasing capture can raise mouse events at once; the guard marks that time through
			// IsMouseEventSuppressed.
			using (_mouseEventBlock.Guard()) {
				// Capture is released only if the canvas holds it, so calling this twice, or after
				// another element took capture, does nothing.
				if (Equals(Mouse.Captured, OperationCanvas)) {
					OperationCanvas.ReleaseMouseCapture();
				}
			}
		}

		public void EndMode() {
			// The window clears the current mode.
			ItemLayoutWindow.ClearOperationMode();
		}

		public void Finalized() {
			ReleaseMouseCapture();
			var panel = OperationCanvas;
			// Only elements added through this object are removed; other canvas children stay.
			foreach (var element in _uiElementList) {
				panel.Children.Remove(element);
			}
			_uiElementList.Clear();
		}
		//------------------------------------------------------------
		public void AddLines<T>(IEnumerable<T> partitionLines, Brush brush, DoubleCollection dashArray = null) where T : IPartitionLine {
			foreach (var partitionLine in partitionLines) {
				var uiElement = partitionLine.Line;
				// Lines are drawn 1 pixel wide and snapped to device pixels; a dash pattern is set
				// only when one is given.
				uiElement.StrokeThickness = 1;
				uiElement.Stroke = brush;
				uiElement.SnapsToDevicePixels = true;
				if (dashArray != null) {
					uiElement.StrokeDashArray = dashArray;
				}
				AddUiElement(uiElement);
			}
		}

		public void AddUiElement(UIElement element) {
			OperationCanvas.Children.Add(element);
			_uiElementList.Add(element);
		}
	}
}
