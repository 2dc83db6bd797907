/*
 * Shows a hover popup with a menu button while the mouse is over the top header record of a
 * XamDataGrid, and opens a context menu on right-click there. Mouse enter and move events resolve
 * the element under the pointer to a header record presenter, then open or close the popup;
 * leaving the grid closes it. The shared HoverPopupKeyState holds this object as its popup while
 * the grid is loaded and calls KeyStateChanged, which force-closes the popup or re-checks the
 * element under the mouse.
 */
using System.Windows.Controls;
using Infragistics.Windows.DataPresenter;
using UiSupporting.UiUtilities;
using UiSupporting.UserControls;

namespace UiSupporting.DataGrid
{
    public class TableControlPopup : IHoverPopupKeyStateListener
    {
        private readonly XamDataGrid _dataGrid;
        private readonly HoverPopupKeyState _keyState;
        private readonly System.Action<System.Windows.Controls.ContextMenu> _createMenuAction;
        private readonly HoverPopup _hoverPopup;
        private readonly MenuButton _menuButton;

        public TableControlPopup(
            XamDataGrid dataGrid,
            HoverPopupKeyState keyState,
            System.Action<System.Windows.Controls.ContextMenu> createMenuAction)
        {
            _dataGrid = dataGrid;
            _keyState = keyState;
            _createMenuAction = createMenuAction;
            _hoverPopup = new HoverPopup(PopupArrow.Right);
            _menuButton = _hoverPopup.AddMenuButton(createMenuAction, "レコード操作");
            // Registration with the shared key state follows the grid's Loaded and Unloaded
            // events.
            dataGrid.Loaded += (_, __) => keyState.SetPopup(this);
            dataGrid.Unloaded += (_, __) => keyState.UnsetPopup(this);
            dataGrid.MouseEnter += DataGridMouseEnter;
            dataGrid.MouseMove += DataGridMouseMove;
            dataGrid.MouseLeave += DataGridMouseLeave;
            dataGrid.MouseRightButtonUp += DataGridMouseRightButtonUp;
        }

        private void DataGridMouseEnter(object sender, System.Windows.Input.MouseEventArgs e) => OpenOrClose(e.OriginalSource);
        private void DataGridMouseMove(object sender, System.Windows.Input.MouseEventArgs e) => OpenOrClose(e.OriginalSource);
        private void DataGridMouseLeave(object sender, System.Windows.Input.MouseEventArgs e) => _hoverPopup.Close();

        private void OpenOrClose(object originalSource)
        {
            var presenter = GetTargetPresenter(originalSource as System.Windows.DependencyObject);
            if (presenter == null)
                _hoverPopup.Close();
            else
                OpenFor(presenter);
        }

        private void OpenFor(DataRecordPresenter recordPresenter)
        {
            // While the hide key is on, opening is suppressed, but OpenOrClose can still close the
            // popup.
            if (_keyState.IsHideKeyOn) return;
            _hoverPopup.Open(recordPresenter);
        }

        private DataRecordPresenter GetTargetPresenter(System.Windows.DependencyObject obj)
        {
            var presenter = obj.GetAncestorFromType<DataRecordPresenter>(allowSubclassOfType: false);
            // A null presenter or a non-header record yields null.
            if (presenter?.IsHeaderRecord != true) return null;
            // The pointer over the field label area itself does not count.
            if (obj.GetAncestorFromType<HeaderLabelArea>(allowSubclassOfType: false) != null) return null;
            // Only a header whose top lies within one unit of the grid's top qualifies: a header
            // at Y=0 passes, while one at Y=20 returns null.
            if (presenter.TranslatePoint(new System.Windows.Point(0, 0), _dataGrid).Y > 1) return null;
            return presenter;
        }

        public void KeyStateChanged(bool isHideKeyOn)
        {
            if (isHideKeyOn)
            {
                _hoverPopup.Close(forced: true);
            }
            else
            {
                // No mouse event accompanies a key change, so the current position is hit-tested
                // to reopen the popup without moving the mouse.
                var position = System.Windows.Input.Mouse.GetPosition(_dataGrid);
                var elementHit = _dataGrid.InputHitTest(position);
                if (elementHit != null)
                    OpenOrClose(elementHit);
            }
        }

        private void DataGridMouseRightButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (GetTargetPresenter(e.OriginalSource as System.Windows.DependencyObject) == null)
                return;

            var menu = new ContextMenu();
            // A fresh menu is filled on each right-click by the same action that fills the popup's
            // menu button.
            _createMenuAction(menu);
            menu.IsOpen = true;
        }

        public void SetZoom(int zoom) => _hoverPopup.SetZoom(zoom);
    }
}
