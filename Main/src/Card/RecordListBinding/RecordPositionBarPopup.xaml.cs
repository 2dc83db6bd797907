/*
 * Shows a larger floating copy of the record position bar over the bar while the mouse hovers on
 * it. Moving over it places a marker and a tooltip naming the record under the cursor; a click
 * moves the card to that record, and the wheel steps to the previous or next record. ShowPopup
 * positions it in screen coordinates. It closes when the mouse leaves the grid, or shortly after
 * opening if the mouse never reached it. A UiLocker drops new clicks and wheel turns while a move
 * is running.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using DataStructure;
using JetBrains.Annotations;
using UiSupporting.UiUtilities;
using UtilitiesLib.Basic;

namespace Main.Card.RecordListBinding
{
    public partial class RecordPositionBarPopup
    {
        private static readonly Brush PointBrush = Brushes.Orange;

        private readonly RecordPositionBar _positionBar;
        private readonly UiLocker _uiLocker;

        /// <summary>
        /// Set by MainGrid.MouseEnter and reset by ShowPopup; PopupOpened polls it to tell whether
        /// the mouse reached the popup.
        /// </summary>
        private bool _mouseEntered;
        private ToolTip _toolTip;

        private DataStructure.IDatabase Db => _positionBar.CardWindow.Table.Db;


        #region 初期化

        public RecordPositionBarPopup(RecordPositionBar recordPositionBar, PcSetting.CardRecordPositionBarSize barSize)
        {
            InitializeComponent();

            _positionBar = recordPositionBar;
            _uiLocker = new UiLocker(MainGrid);
            MainPopup.PlacementTarget = recordPositionBar;

            // Grid height follows the configured bar size; the fills are copied from the bar so
            // both draw alike.
            MainGrid.Height = GetMainGridHeight(barSize);
            TotalRectangle.Fill = recordPositionBar.TotalRectangle.Fill;
            PositionRectangle.Fill = recordPositionBar.PositionRectangle.Fill;
            PointRectangle.Fill = PointBrush;

            MainGrid.MouseEnter += (_, _) =>
            {
                _mouseEntered = true;
            };
            MainGrid.MouseMove += MainGridMouseMove;
            MainGrid.MouseLeftButtonDown += MainGridMouseLeftButtonDown;
            MainGrid.MouseLeftButtonUp += MainGridMouseLeftButtonUp;
            MainGrid.MouseWheel += MainGridMouseWheel;
            // Leaving the grid closes the popup together with any tooltip and mouse capture.
            MainGrid.MouseLeave += (_, _) =>
            {
                HidePopup();
            };

            MainPopup.Opened += PopupOpened;
        }

        /// <summary>
        /// Maps each bar size to a fixed grid height; an unknown value throws.
        /// </summary>
        private static double GetMainGridHeight(PcSetting.CardRecordPositionBarSize size)
        {
            switch (size)
            {
                case PcSetting.CardRecordPositionBarSize.None:
                    return 1;

                case PcSetting.CardRecordPositionBarSize.Small:
                    return 10;

                case PcSetting.CardRecordPositionBarSize.Medium:
                    return 22;

                case PcSetting.CardRecordPositionBarSize.Large:
                    return 30;

                default:
                    throw new ArgumentOutOfRangeException(nameof(size), size, null);
            }
        }

        //マウスを乗せたとき、チラつくので調整する

        private async void PopupOpened(object sender, System.EventArgs e)
        {
            // Polls every 100 ms until the mouse enters the grid. It stops if the popup has
            // already closed, and it closes the popup when the cursor is outside the grid and has
            // not entered.
            while (!_mouseEntered)
            {
                await Task.Delay(100);

                if (!MainPopup.IsOpen)
                {
                    return;
                }

                if (!IsMouseOnMainGrid() && !_mouseEntered)
                {
                    HidePopup();
                    return;
                }
            }
        }

        #endregion


        #region 呼出し

        public void ShowPopup()
        {
            // A hidden bar gets no popup.
            if (!_positionBar.IsVisible)
            {
                return;
            }

            SetupPopup();
            // Reset before opening so that PopupOpened waits for a fresh MouseEnter.
            _mouseEntered = false;
            MainPopup.IsOpen = true;
        }

        public bool HidePopup()
        {
            if (!MainPopup.IsOpen)
            {
                return false;
            }

            // Releases capture first so that a pressed button does not keep routing mouse input to
            // the closed grid. Returns true only when the popup was open.
            MainGrid.ReleaseMouseCapture();
            MainPopup.IsOpen = false;

            if (_toolTip != null)
            {
                _toolTip.IsOpen = false;
                _toolTip = null;
            }

            return true;
        }

        private bool IsMouseOnMainGrid()
        {
            var x0 = MainPopup.HorizontalOffset;
            var y0 = MainPopup.VerticalOffset;

            var position = ControlUtility.GetMouseCursorPosition(MainGrid);

            // The cursor is tested against the rectangle at the popup offsets with the grid's
            // size; the right and bottom edges are excluded.
            if (position.X < x0 || position.X >= x0 + MainGrid.Width || position.Y < y0 || position.Y >= y0 + MainGrid.Height)
            {
                return false;
            }

            return true;
        }

        private void SetupPopup()
        {
            // メインモニタ（表示倍率100%）が 1.0 で、それ以外のときは表示倍率に応じた値になる

            var factor = ControlUtility.GetVisualFactor(_positionBar);
            var screenPositionRaw = _positionBar.PointToScreen(new Point(0, 0));
            var screenPosition = new Point(screenPositionRaw.X * factor.X, screenPositionRaw.Y * factor.Y);

            var x = screenPosition.X;
            // Centers the popup vertically on the bar. Example: bar height 4 and grid height 22
            // give an offset of -9, so the popup extends 9 above and 9 below.
            var y = screenPosition.Y + (_positionBar.ActualHeight - MainGrid.Height) / 2;

            // Same width as the bar, so the index-to-x mapping matches the bar's fill.
            MainGrid.Width = _positionBar.ActualWidth;
            MainPopup.HorizontalOffset = x;
            MainPopup.VerticalOffset = y;

            // Hides the hover marker until the mouse moves.
            PointRectangle.Width = 0;
            UpdatePositionReal(_positionBar.PositionRectangle.ActualWidth);
        }

        internal void UpdatePosition(double positionWidth)
        {
            // Ignored while closed; SetupPopup refreshes the display on the next open.
            if (!MainPopup.IsOpen)
            {
                return;
            }

            UpdatePositionReal(positionWidth);
        }

        private void UpdatePositionReal(double positionWidth)
        {
            PositionRectangle.Width = positionWidth;

            var position = _positionBar.Position;
            // Shows "-" when there is no current record; otherwise the 1-based index is shown over
            // the total.
            var currentIndexString = position.CurrentIndex >= 0
                ? (position.CurrentIndex + 1).ToCommaString()
                : "-";

            ContentTextBlock.Text = $"{currentIndexString} / {position.TotalRecords.ToCommaString()}";
        }

        private void MainGridMouseMove(object sender, MouseEventArgs e)
        {
            var index = GetRecordIndex(e);
            var total = _positionBar.Position.TotalRecords;

            // A negative index comes from GetRecordIndex when total is 0, because Min(0, -1) is
            // -1.
            if (index < 0)
            {
                PointRectangle.Margin = new Thickness(0);
                PointRectangle.Width = 0;

                if (_toolTip != null)
                {
                    _toolTip.IsOpen = false;
                    _toolTip = null;
                }

                return;
            }

            // Example: width 300, 1000 records and index 999 give 299.7, clamped to 299 so the
            // marker stays inside; its width is Max(0.3, 1), which is 1.
            var left = System.Math.Min(MainGrid.Width * index / total, MainGrid.Width - 1);
            PointRectangle.Margin = new Thickness(left, 0, 0, 0);
            PointRectangle.Width = System.Math.Max(MainGrid.Width / total, 1);

            ShowToolTip(index);
        }

        private void ShowToolTip(int index)
        {
            // The same index as the open tooltip rebuilds nothing, which avoids a database read on
            // every move within one record slot; the boxed Tag compares by value.
            if (index.Equals(_toolTip?.Tag))
            {
                return;
            }

            var content = GetToolTipText(index, out var found);

            if (_toolTip != null)
            {
                _toolTip.IsOpen = false;
                _toolTip = null;
            }

            _toolTip = new ToolTip
            {
                IsOpen = true,
                StaysOpen = true,
                PlacementTarget = PointRectangle,
                Placement = PlacementMode.Relative,
                VerticalOffset = MainGrid.Height + 5,
                Foreground = found ? Brushes.Black : Brushes.Gray,
                Content = content,
                Tag = index
            };
        }

        private string GetToolTipText(int index, out bool found)
        {
            // Reads the record under the database access lock; a missing binder or record gives a
            // placeholder name.
            using (Db.BeginAccessLock())
            {
                var record = _positionBar.CardWindow.CardRecordListBinder?.GetCommittedRecord(index);
                found = record != null;

                var recordName = record != null ? record.GetCaptionName() : "(不明)";
                return $"{(index + 1).ToCommaString()}: {recordName}";
            }
        }

        private void MainGridMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Capturing the mouse routes the later button-up to the grid even when it is released
            // outside it.
            MainGrid.CaptureMouse();
        }

        private async void MainGridMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // While a previous move is still running, a release only drops capture.
            if (_uiLocker.IsLocked)
            {
                MainGrid.ReleaseMouseCapture();
                return;
            }

            MainGrid.ReleaseMouseCapture();

            // The lock spans the awaited move, so further clicks and wheel turns are dropped until
            // it completes.
            using (_uiLocker.Lock())
            {
                // Example: width 300, 50 records and x 150 give index 25, the 26th record.
                var index = GetRecordIndex(e);
                await _positionBar.CardWindow.MoveRecordTo(index);
            }
        }

        private int GetRecordIndex(MouseEventArgs e)
        {
            var position = e.GetPosition(MainGrid);
            var total = _positionBar.Position.TotalRecords;

            // Clamping keeps the index in range: x equal to the width would give total, clamped to
            // total - 1, and a negative x gives 0.
            return System.Math.Min(System.Math.Max((int)(total * position.X / MainGrid.Width), 0), total - 1);
        }

        private async void MainGridMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (_uiLocker.IsLocked)
            {
                return;
            }

            using (_uiLocker.Lock())
            {
                // A positive delta (wheel up) moves to the previous record and a negative one to
                // the next; zero does nothing.
                if (e.Delta > 0)
                {
                    await _positionBar.CardWindow.MoveRecord(false);
                }
                else if (e.Delta < 0)
                {
                    await _positionBar.CardWindow.MoveRecord(true);
                }
            }
        }

        #endregion
    }
}
