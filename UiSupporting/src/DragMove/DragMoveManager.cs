/*
 * Makes elements reorderable by dragging a border around them. Hovering the border itself shows a
 * highlight and a move cursor, and pressing on it opens a DraggingItemPopup that moves the element
 * within its parent panel. The type passed in limits which siblings count as drop positions.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace UiSupporting.DragMove
{
	public class DragMoveManager
	{
		private static readonly Cursor MouseOverCursor = Cursors.SizeAll;
		private static readonly Brush MouseOverBrush = Brushes.DodgerBlue;

		private readonly Type _elementType;

		public DragMoveManager(Type elementType)
		{
			_elementType = elementType;
		}
		
		public void AddElement(FrameworkElement element, Border elementBorder)
		{
			// WPF does not hit-test a null background, so the transparent brush lets the border
			// get mouse events over its whole area.
			if (elementBorder.Background == null)
			{
				elementBorder.Background = Brushes.Transparent;
			}
			
			elementBorder.MouseEnter += (sender, args) => { UpdateElementBorder(elementBorder, args.Source); };
			elementBorder.MouseLeave += (sender, args) => { UpdateElementBorder(elementBorder, null); };
			elementBorder.PreviewMouseMove += (sender, args) => { UpdateElementBorder(elementBorder, args.Source); };
			elementBorder.PreviewMouseLeftButtonDown += 
				(sender, args) => { StartDrag(element, elementBorder, args.Source, _elementType); };
		}

		private static void UpdateElementBorder(Border elementBorder, object source)
		{
			// Only the border itself counts, not a child inside it, so hovering the content shows
			// no highlight.
			var isOver = Equals(elementBorder, source);
			elementBorder.BorderBrush = isOver ? MouseOverBrush : Brushes.Transparent;
			elementBorder.Cursor = isOver ? MouseOverCursor : null;
		}

		private static void StartDrag(FrameworkElement element, Border elementBorder, object source, Type elementType)
		{
			// Dragging needs a Panel parent whose Children can be reordered.
			var parent = element.Parent as Panel;
			if (parent == null)
			{
				return;
			}
			
			if (!Equals(elementBorder, source))
			{
				return;
			}

			var popup = new DraggingItemPopup(parent, element, elementBorder, elementType);
			popup.Open();
		}
	}
}
