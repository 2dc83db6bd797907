using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Infragistics.Windows.DockManager;
using Infragistics.Windows.DockManager.Events;

namespace Main.Card.LayoutManagement
{
    /// <summary>
    /// What a card window needs while it edits a card layout: a save and a cancel button in place
    /// of the record buttons, an explanation over the record part, the tab arrangement menu, and
    /// the edited layout handed back to the opener (<see cref="SharedContent"/>, null when
    /// cancelled).
    /// </summary>
    public class CardLayoutEditingBundle
    {
        /// <summary>
        /// Background of windows that edit a card layout.
        /// </summary>
        public static Brush BackgroundBrush { get; } = CreateBackgroundBrush();

        private CardWindow _cardWindow;
        private OverlayExplanationPane _explanationPane;

        internal CardPropertyLayoutSharedContent SharedContent { get; private set; }

        private static Brush CreateBackgroundBrush()
        {
            var brush = new SolidColorBrush(Color.FromRgb(0xE6, 0xEE, 0xF7));
            brush.Freeze();
            return brush;
        }

        internal void Setup(CardWindow cardWindow, int? zoom)
        {
            _cardWindow = cardWindow;
            cardWindow.MainGrid.Background = BackgroundBrush;

            _explanationPane = new OverlayExplanationPane
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
            };
            _explanationPane.SetHelpAction("レイアウト編集中です。項目の配置を変えるには「項目レイアウト編集」", cardWindow.EditItemLayout);
            _explanationPane.SetZoom(zoom ?? 100);
            _explanationPane.MouseEnter += (_, _) => _explanationPane.SetActive(true);
            _explanationPane.MouseLeave += (_, _) => _explanationPane.SetActive(false);
            Grid.SetRow(_explanationPane, Grid.GetRow(cardWindow.DockManager));
            cardWindow.MainGrid.Children.Add(_explanationPane);
        }

        /// <summary>
        /// Hides the record buttons and puts a panel in their place; the new panel is returned.
        /// </summary>
        internal WrapPanel SwitchHeaderButtonPanel(WrapPanel original)
        {
            return ReplacePanel(original);
        }

        /// <summary>
        /// Hides the record commit buttons and puts the save and cancel buttons in their place.
        /// </summary>
        internal WrapPanel SwitchFooterButtonPanel(WrapPanel original)
        {
            var panel = ReplacePanel(original);
            panel.HorizontalAlignment = original.HorizontalAlignment;

            var saveButton = new Button { Content = "保存して閉じる" };
            saveButton.Click += (_, _) =>
            {
                SharedContent = _cardWindow.GetCardPropertyLayoutSharedContent();
                _cardWindow.Close();
            };
            var cancelButton = new Button { Content = "キャンセル", IsCancel = true };
            cancelButton.Click += (_, _) => _cardWindow.Close();

            panel.Children.Add(saveButton);
            panel.Children.Add(cancelButton);
            return panel;
        }

        private static WrapPanel ReplacePanel(WrapPanel original)
        {
            var panel = new WrapPanel();
            Grid.SetRow(panel, Grid.GetRow(original));
            Grid.SetColumn(panel, Grid.GetColumn(original));
            original.Visibility = Visibility.Collapsed;

            var parent = (Panel)original.Parent;
            parent.Children.Insert(parent.Children.IndexOf(original) + 1, panel);
            return panel;
        }

        /// <summary>
        /// Keeps the explanation at the top right corner of the record part.
        /// </summary>
        internal void UpdateExplanationPaneLocation()
        {
            if (_explanationPane == null || !_cardWindow.IsLoaded)
                return;

            var root = _cardWindow.RootScrollViewer;
            if (!root.IsVisible)
            {
                _explanationPane.Visibility = Visibility.Collapsed;
                return;
            }

            _explanationPane.Visibility = Visibility.Visible;
            var rowTop = _cardWindow.DockManager.TranslatePoint(new Point(0, 0), _cardWindow.MainGrid).Y;
            var rootTopLeft = root.TranslatePoint(new Point(0, 0), _cardWindow.MainGrid);
            var left = rootTopLeft.X + root.ViewportWidth - _explanationPane.ActualWidth - 8;
            _explanationPane.Margin = new Thickness(Math.Max(rootTopLeft.X, left), rootTopLeft.Y - rowTop + 8, 0, 0);
        }

        /// <summary>
        /// A tab moved by dragging changes where the record part is; the explanation follows once
        /// the drag is over.
        /// </summary>
        internal void PaneDragStarting(PaneDragStartingEventArgs e)
        {
            _cardWindow.Dispatcher.BeginInvoke(new Action(UpdateExplanationPaneLocation), DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Opens a menu to choose where the tabs are docked and which tabs are shown.
        /// </summary>
        internal void EditPanes()
        {
            var menu = new ContextMenu { Placement = PlacementMode.MousePoint };

            var locationMenu = new MenuItem { Header = "タブの位置" };
            var current = XamDockManager.GetInitialLocation(_cardWindow.SubSplitPane);
            foreach (var (location, name) in new[]
                     {
                         (InitialPaneLocation.DockedBottom, "下"),
                         (InitialPaneLocation.DockedRight, "右"),
                         (InitialPaneLocation.DockedLeft, "左"),
                         (InitialPaneLocation.DockedTop, "上"),
                     })
            {
                var item = new MenuItem { Header = name, IsCheckable = true, IsChecked = location == current };
                item.Click += (_, _) =>
                {
                    CardPanesAligner.UpdatePanesLocation(_cardWindow, location, true);
                    UpdateExplanationPaneLocation();
                };
                locationMenu.Items.Add(item);
            }
            menu.Items.Add(locationMenu);
            menu.Items.Add(new Separator());

            foreach (var pane in _cardWindow.SubGroupPane.Items.OfType<ContentPane>())
            {
                var item = new MenuItem { Header = pane.Header, IsCheckable = true, IsChecked = pane.Visibility == Visibility.Visible };
                item.Click += (_, _) => _cardWindow.SetTabVisible(pane, item.IsChecked);
                menu.Items.Add(item);
            }

            menu.IsOpen = true;
        }
    }
}
