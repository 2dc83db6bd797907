/*
 * A clickable tray tile in which a left click raises Open and a right click raises Menu, and both
 * clicks mark the mouse event as handled. While the pointer hovers over the tile, the border's
 * brush and background are swapped for translucent white ones. The brushes that were in place
 * before are saved and put back when the pointer leaves. Setting Title or Detail rebuilds the
 * tooltip from both values.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace UiSupporting.UserControls
{
    public partial class StatusTrayItem : UserControl
    {
        /// <summary>
        /// Both hover brushes are white; the border uses alpha 0xCC and the fill uses the fainter
        /// 0x44.
        /// </summary>
        private static readonly Brush HoverBorderBrush = new SolidColorBrush(Color.FromArgb(0xCC, 0xFF, 0xFF, 0xFF));
        private static readonly Brush HoverBackground = new SolidColorBrush(Color.FromArgb(0x44, 0xFF, 0xFF, 0xFF));
        /// <summary>
        /// These hold whatever brushes were on MainBorder at mouse enter, so that mouse leave can
        /// restore them.
        /// </summary>
        private Brush _borderBrush;
        private Brush _borderBackground;
        private string _title;
        private string _detail;


        public event EventHandler Open;
        public event EventHandler Menu;

        public string Title
        {
            get { return _title; }
            set
            {
                _title = value;
                UpdateToolTip();
            }
        }

        public string Detail
        {
            get { return _detail; }
            set
            {
                _detail = value;
                UpdateToolTip();
            }
        }

        public StatusTrayItem()
        {
            InitializeComponent();

            MainBorder.MouseEnter += BorderMouseEnter;
            MainBorder.MouseLeave += BorderMouseLeave;
            MainBorder.MouseLeftButtonDown += (sender, args) =>
            {
                // Marking the event handled stops the click from bubbling up to parent elements.
                args.Handled = true;
                Open?.Invoke(this, System.EventArgs.Empty);
            };
            MainBorder.MouseRightButtonDown += (sender, args) =>
            {
                args.Handled = true;
                Menu?.Invoke(this, System.EventArgs.Empty);
            };
        }

        public void SetIconStyle(Style style)
        {
            Behaviors.ContentBehavior.SetIconStyle(MainBorder, style);
        }

        private void BorderMouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            _borderBrush = MainBorder.BorderBrush;
            MainBorder.BorderBrush = HoverBorderBrush;

            _borderBackground = MainBorder.Background;
            MainBorder.Background = HoverBackground;
        }

        private void BorderMouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            MainBorder.BorderBrush = _borderBrush;
            MainBorder.Background = _borderBackground;
        }

        private void UpdateToolTip()
        {
            // Detail is appended after a full-width colon only when it is not null; for example,
            // Title "Sync" with Detail "3 pending" gives "Sync：3 pending". A null Title adds
            // nothing, because string concatenation treats null as empty.
            ToolTip = _title + (_detail == null ? "" : "：" + _detail);
        }
    }
}
