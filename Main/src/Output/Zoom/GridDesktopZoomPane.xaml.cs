/*
 * A WPF zoom bar for a GridDesktop grid. Setup stores the grid, applies the given zoom or shows
 * the active worksheet's current one, then subscribes to sheet changes, Ctrl+mouse wheel and the
 * minus, plus and text buttons. Each zoom change writes the active worksheet's Zoom, refreshes the
 * grid and calls UpdateControls so the label and buttons follow. Step values come from
 * GridDesktopZoomWindow.ZoomUp and ZoomDown, and the text button opens that window as a modal
 * dialog with SetZoom as its callback. Setup must run before any other member, and calling it
 * again adds the handlers a second time.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using Aspose.Cells.GridDesktop;
using UiSupporting.UiUtilities;
using Control = System.Windows.Forms.Control;
using UserControl = System.Windows.Controls.UserControl;
using Keyboard = System.Windows.Input.Keyboard;
using ModifierKeys = System.Windows.Input.ModifierKeys;

namespace Main.Output.Zoom
{
    /// <summary>
    /// 表示ウィンドウのズームウィンドウです。
    /// </summary>
    public partial class GridDesktopZoomPane : UserControl
    {
        #region フィールド

        /// <summary>
        /// Grid whose active worksheet zoom this pane reads and writes; null until Setup runs.
        /// </summary>
        GridDesktop _desktop;

        #endregion

        #region コンストラクタ

        /// <summary>
        /// ウィンドウのズームコントロールのインスタンスを初期化します。
        /// </summary>
        public GridDesktopZoomPane()
        {
            InitializeComponent();
        }
 
        #endregion

        #region メソッド

        /// <summary>
        /// 初期設定を行います。
        /// </summary>
        public void Setup(GridDesktop desktop, int? zoom = null)
        {
            // Must be stored first, because UpdateControls and SetZoom both read it.
            _desktop = desktop;
            if (zoom == null)
            {
                UpdateControls();
            }
            else
            {
                SetZoom(zoom.Value);
            }
            // Reads the zoom again on a sheet switch, since each worksheet keeps its own Zoom.
            desktop.SelectedSheetIndexChanged += (a, b) => UpdateControls();
            desktop.MouseWheel += DesktopMouseWhee;
            MinusButton.Click += (a, b) => ZoomDown();
            PlusButton.Click += (a, b) => ZoomUp();
            ZoomTextButton.Click += ZoomTextButtonClick;
        }

        private void DesktopMouseWhee(object sender, MouseEventArgs e)
        {
            // Needs exactly Control, so Ctrl+Shift with the wheel does not zoom; a zero delta does
            // nothing.
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                if (e.Delta > 0) ZoomUp();
                else if (e.Delta < 0) ZoomDown();
            }
        }

        private void ZoomTextButtonClick(object sender, EventArgs e)
        {
            new GridDesktopZoomWindow(
                    _desktop.GetActiveWorksheet().Zoom, SetZoom)
                {
                    Owner = this.FindWindow(),
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                }
                .ShowDialog();
        }

        private void SetZoom(int zoom)
        {
            // Clamps to 10..400, e.g. 500 becomes 400 and 5 becomes 10.
            _desktop.GetActiveWorksheet().Zoom = Math.Min(Math.Max(zoom, 10), 400);
            _desktop.Refresh();
            UpdateControls();
        }

        private void ZoomDown()
        {
            var sheet = _desktop.GetActiveWorksheet();
            var zoomInt = GridDesktopZoomWindow.ZoomDown(sheet.Zoom);
            // If the step returns the same value at a limit, the refresh and control update are
            // skipped.
            if (zoomInt == sheet.Zoom) return;
            sheet.Zoom = zoomInt;
            _desktop.Refresh();
            UpdateControls();
        }

        private void ZoomUp()
        {
            var sheet = _desktop.GetActiveWorksheet();
            var zoomInt = GridDesktopZoomWindow.ZoomUp(sheet.Zoom);
            if (zoomInt == sheet.Zoom) return;
            sheet.Zoom = zoomInt;
            _desktop.Refresh();
            UpdateControls();
        }

        public void UpdateControls()
        {
            var zoomInt = _desktop.GetActiveWorksheet().Zoom;
            // Pads to width 3, e.g. 75 shows as " 75%".
            ZoomTextButton.Text = $"{zoomInt, 3}%";
            // The buttons turn off at the 10 and 400 bounds that match SetZoom's clamp.
            MinusButton.IsEnabled = 10 < zoomInt;
            PlusButton.IsEnabled = zoomInt < 400;
        }

        #endregion
    }
}
