/*
 * Shows a popup the size of the dragged border that follows the mouse, while a DropPositionPopup
 * marks where the element would land. Its border captures the mouse once loaded. Releasing the
 * button closes it and moves the element in the parent panel, and Escape on the window also closes
 * it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using UiSupporting.UiUtilities;

namespace UiSupporting.DragMove
{
	/// <summary>
	/// Interaction logic for DraggingItemPopup.xaml
	/// </summary>
	public partial class DraggingItemPopup : UserControl
	{
		public DraggingItemPopup(
			Panel parent, FrameworkElement element, Border elementBorder, Type elementType)
		{
			InitializeComponent();

			MainBorder.Width = elementBorder.ActualWidth;
			MainBorder.Height = elementBorder.ActualHeight;

			var popup = MainPopup;
			popup.Placement = System.Windows.Controls.Primitives.PlacementMode.Relative;
			popup.PlacementTarget = elementBorder;
			popup.HorizontalOffset = 0;
			popup.VerticalOffset = 0;

			// The grab point inside the border keeps the popup under the cursor at the same spot:
			// grabbed at (10, 5) and moved to (50, 5) gives offsets (40, 0).
			var clickPoint = Mouse.GetPosition(elementBorder);

			var positionPopup = new DropPositionPopup(parent, element, elementType);
			popup.PreviewMouseMove += (o, args) =>
			{
				var point = args.GetPosition(elementBorder);

				popup.HorizontalOffset = point.X - clickPoint.X;
				popup.VerticalOffset = point.Y - clickPoint.Y;

				var parentPoint = args.GetPosition(parent);
				positionPopup.UpdatePosition(parentPoint);
			};
			popup.PreviewMouseLeftButtonUp += (a, b) =>
			{
				Close();

				if (positionPopup.HasInsertionPosition == true)
				{
					// Removing first means IndexOf gives the target's index after removal, so
					// inserting there puts the element just before the target.
					parent.Children.Remove(element);
					var after = positionPopup.InsertionPositionElement;
					if (after == null)
					{parent.Children.Add(element);
						return;
					}
					var index = parent.Children.IndexOf(after);
					parent.Children.Insert(index, element);
				}
			};

			MainBorder.Loaded += (a, b) => { MainBorder.CaptureMouse(); };
			popup.Closed += (a, b) => { positionPopup.Close(); };

			Window window = null;
			// The Escape handler is attached only while capture is held and is detached when
			// capture is lost.
			MainBorder.GotMouseCapture += (a, b) =>
			{
				window = ControlUtility.FindWindow(element);
				if (window != null)
				{
					window.PreviewKeyDown += WindowKeyDown;
				}
			};
			MainBorder.LostMouseCapture += (a, b) =>
			{
				if (window != null)
				{
					window.PreviewKeyDown -= WindowKeyDown;
				}
				window = null;
			};
		}

		private void WindowKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Escape)
			{
				Close();
			}
		}

		private void Close()
		{
			MainBorder.ReleaseMouseCapture();
			MainPopup.IsOpen = false;
		}

		public void Open()
		{
			MainPopup.IsOpen = true;
		}
	}
}
