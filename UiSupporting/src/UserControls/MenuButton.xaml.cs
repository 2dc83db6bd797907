/*
 * Acts as a toggle button that, on each press that checks it, asks a caller-supplied creator to
 * fill a new ContextMenu and opens it below the button. It raises ButtonDown on every press and
 * passes on the menu's mouse-capture changes, unchecking the button when the menu loses capture
 * unless that happens during a left click on the button itself.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Infragistics.Windows.Helpers;
using Infragistics.Windows.Ribbon;

namespace UiSupporting.UserControls
{
    public partial class MenuButton
    {
        private Action<ContextMenu> _createMenuAction;

        public MenuButton()
        {
            this.InitializeComponent();

            MainButton.PreviewMouseLeftButtonDown += ButtonMouseLeftButtonDown;
        }
        public void SetMenuCreator(Action<ContextMenu> action)
        {
            this._createMenuAction = action;
        }
        private void ButtonMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the press handled keeps the button's default click handling from toggling it
            // a second time.
            e.Handled = true;

            MainButton.IsChecked = (!MainButton.IsChecked);
            // ButtonDown is raised on presses that close as well as on presses that open.
            this.ButtonDown?.Invoke(this, EventArgs.Empty);
            // A press that unchecks the button builds no menu.
            if (MainButton.IsChecked == false)
            { return; }

            var menu = new ContextMenu()
            {
                PlacementTarget = MainButton,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom
            };

            if (this._createMenuAction != null)
            { this._createMenuAction(menu); }

            menu.GotMouseCapture += MenuGotMouseCapture;
            menu.LostMouseCapture += MenuLostMouseCapture;

            menu.IsOpen = true;
        }
        public event MouseEventHandler MenuGotCapture;
        public event MouseEventHandler MenuLostCapture;
        public event EventHandler ButtonDown;

        private void MenuGotMouseCapture(object sender, MouseEventArgs e)
        {
            this.MenuGotCapture?.Invoke(this, e);
        }

        private void MenuLostMouseCapture(object sender, MouseEventArgs e)
        {
            // While the button is being left-clicked, the press handler owns the toggle, so
            // unchecking here as well would undo it.
            if (UiUtilities.ControlUtility.IsLeftClicking(this.MainButton) == false)
            {
                this.MainButton.IsChecked = false;
            }

            this.MenuLostCapture?.Invoke(this, e);
        }
    }
}
