/*
 * Wraps a popup that holds a single button. Show records the grid cell context and has a
 * PopupHelper built over MainPopup display the popup, and hiding and zoom go through the same
 * helper. Each button click is raised again through the Click event, with this control as the
 * sender.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using UiSupporting.DataGrid;
using UiSupporting.UiUtilities;

namespace UiSupporting.UserControls
{
    /// <summary>
    /// OpenMarkPopup.xaml 的互動邏輯
    /// </summary>
    public partial class OpenMarkPopup
    {
        private readonly PopupHelper _helper;

        /// <summary>
        /// Starts with an empty handler, so the relay in the constructor can call Invoke without a
        /// null check.
        /// </summary>
        public event RoutedEventHandler Click = (a, b) => { };

        public CellButtonContext CellButtonContext { get; private set; }

        public OpenMarkPopup()
        {
            InitializeComponent();

            _helper = new PopupHelper(this, MainPopup);

            OpenMarkButton.Click += (sender, args) =>
            {
                Click.Invoke(this, args);
            };
        }

        public void Show(UIElement uiElement, CellButtonContext cellButtonContext)
        {
            // The context is set before the popup appears, so Click handlers can read the cell
            // that opened it.
            CellButtonContext = cellButtonContext;
            _helper.Show(uiElement);
        }

        public void Hide()
        {
            _helper.Hide();
        }

        public bool IsLeftClicking()
        {
            return ControlUtility.IsLeftClicking(OpenMarkButton);
        }

        public void SetZoom(int zoom)
        {
            _helper.SetZoom(zoom);
        }
    }
}
