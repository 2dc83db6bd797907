/*
 * In demo mode, shows guide balloons (NavigationWindow) that point at UI elements. Start places a
 * first balloon on the last button of the leftmost visible record list pane on the main window.
 * When that balloon closes, it chains to a second balloon on that pane's record selector, which
 * closes when a card opens. NavigateCardWindow and NavigateCtiPopup each show their guide at most
 * once per manager instance, tracked by two flags. Every balloon attaches handlers that close it,
 * and removes them from its own Closed handler so nothing keeps firing after it is gone.
 */
#nullable enable
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Main.Card;
using Main.Cti.Popup;
using Main.Data;
using Main.MainPanes.RecordList;
using UiSupporting;
using UiSupporting.UiUtilities;
using UiSupporting.UserControls;

namespace Main.Parts.Navigation
{
    internal class NavigationManager
    {
        private readonly UiGlobal _uiGlobal;

        private readonly MainWindow _mainWindow;

        /// <summary>
        /// Each flag is set before its guide is shown and is never reset, so each guide is
        /// attempted at most once per instance.
        /// </summary>
        private bool _cardNavigated;
        private bool _ctiPopupNavigated;

        public NavigationManager(UiGlobal uiGlobal, MainWindow mainWindow)
        {
            _uiGlobal = uiGlobal;
            _mainWindow = mainWindow;
        }

        public void Start()
        {
            if (!AppData.IsDemo)
            {
                return;
            }

            ShowButtonDescription();
        }

        /// <summary>
        /// ボタンの説明の吹き出しを表示します。
        /// </summary>
        private void ShowButtonDescription()
        {
            var panes = _mainWindow.GetMainPanes<RecordListPane>();
            var targetPane = GetTargetPane(panes);
            if (targetPane == null)
            {
                return;
            }

            var button = GetLastButton(targetPane.ButtonPanel);
            if (button == null)
            {
                return;
            }

            var window = new NavigationWindow(_mainWindow, button, "ボタンにマウスを乗せると説明が出ます");

            // Captured by both local functions: it records whether the balloon was closed because
            // a button tooltip opened, rather than by a click or because the target vanished.
            var toolTipOpened = false;
            void OnToolTipOpening(object sender, ToolTipEventArgs e)
            {
                toolTipOpened = true;
                window.Close();
            }
            // Attaches to every ButtonBase reachable through nested Panels of the button panel, so
            // hovering any of those buttons closes the balloon.
            SetToolTipOpeningHandler(targetPane.ButtonPanel, OnToolTipOpening);

            // Declared async void because it is an event handler. The 2000 ms wait happens only
            // after a tooltip close; a close by click moves on to the next balloon at once.
            async void OnClose(object? o, EventArgs eventArgs)
            {
                // Detaches from the buttons present now. Buttons added after the handler was
                // attached were never subscribed, and removing a handler that is not attached does
                // nothing.
                UnsetToolTipOpeningHandler(targetPane.ButtonPanel, OnToolTipOpening);
                if (toolTipOpened)
                {
                    await Task.Delay(2000);
                }
                ShowCardOpenMethod(targetPane);
            }

            window.Closed += OnClose;

            window.Show();
        }

        /// <summary>
        /// 検索一覧のカードを開く方法の説明の吹き出しを表示します。
        /// </summary>
        private void ShowCardOpenMethod(RecordListPane recordListPane)
        {
            // The pane may have been disposed, hidden or moved to another window since the first
            // balloon, and the await can add a further 2000 ms gap.
            if (recordListPane.IsDisposed || !recordListPane.IsVisible || recordListPane.FindWindow() != _mainWindow)
            {
                return;
            }

            // Passed as a factory, so NavigationWindow looks up the current record selector on
            // every position update. If it later returns null, the guide closes itself.
            FrameworkElement? GetRecord()
            {
                return recordListPane.DataGrid.GetDescendantFromType<Infragistics.Windows.DataPresenter.RecordSelector>();
            }

            // With no record selector in the grid (for example an empty list), no second guide is
            // shown.
            if (GetRecord() == null)
            {
                return;
            }

            var window = new NavigationWindow(_mainWindow, GetRecord, "三角マークのダブルクリックでカードが開きます");

            var cardManager = _uiGlobal.Container<MainContainer>().CardManagerReal;

            void OnCardOpened(object? o, CardEventArgs eventArgs)
            {
                window.Close();
            }

            cardManager.CardOpend += OnCardOpened;

            void OnClose(object? o, EventArgs eventArgs)
            {
                // Without this unsubscription, the card manager would keep a reference to the
                // closed window through the handler.
                cardManager.CardOpend -= OnCardOpened;
            }

            window.Closed += OnClose;

            window.Show();
        }

        /// <summary>
        /// パネル内の任意の深さの ButtonBase のToolTipOpening イベントハンドラーを追加する。
        /// </summary>
        private static void SetToolTipOpeningHandler(Panel panel, ToolTipEventHandler handler)
        {
            ProcessButtonBase(panel, button => button.ToolTipOpening += handler);
        }

        /// <summary>
        /// パネル内の任意の深さの ButtonBase のToolTipOpening イベントハンドラーを削除する。
        /// </summary>
        private static void UnsetToolTipOpeningHandler(Panel panel, ToolTipEventHandler handler)
        {
            ProcessButtonBase(panel, button => button.ToolTipOpening -= handler);
        }

        /// <summary>
        /// パネル内の任意の深さの ButtonBase を走査する
        /// </summary>
        private static void ProcessButtonBase(Panel panel, Action<ButtonBase> action)
        {
            // Recursion descends only into Panel children, so buttons inside other container types
            // are not reached.
            foreach (var uiElement in panel.Children.OfType<UIElement>())
            {
                if (uiElement is ButtonBase button)
                {
                    action.Invoke(button);
                }

                if (uiElement is Panel childPanel)
                {
                    ProcessButtonBase(childPanel, action);
                }
            }
        }

        /// <summary>
        /// パネル内の末尾のボタンを取得する。
        /// </summary>
        private static ButtonBase? GetLastButton(Panel panel)
        {
            // Children are scanned from the end. The first element from the end that is a button
            // or a panel decides the result, and a panel's recursive result is returned as it is.
            // Children [button A, Panel(B, C)] give C.
            foreach (var uiElement in panel.Children.OfType<UIElement>().Reverse())
            {
                if (uiElement is ButtonBase button)
                {
                    return button;
                }

                if (uiElement is Panel childPanel)
                {
                    return GetLastButton(childPanel);
                }
            }

            return default;
        }

        /// <summary>
        /// 検索一覧のうちメインウインドウ上かつ表示状態かつ左ペインを取得する。
        /// </summary>
        private RecordListPane? GetTargetPane(RecordListPane[]? panes)
        {
            if (panes == null)
            {
                return null;
            }

            // Keeps the pane with the smallest X, and among equal X the smallest Y. Panes at
            // (300,0), (0,100) and (0,40) select the one at (0,40).
            RecordListPane? returnValue = null;
            Point returnPoint = new Point(double.MaxValue, double.MaxValue);
            foreach (var pane in panes)
            {
                if (pane.IsVisible && pane.FindWindow() == _mainWindow)
                {
                    // Translating the origin gives the pane's top-left corner in main-window
                    // coordinates, so panes are compared within one coordinate space.
                    var targetPoint = pane.TranslatePoint(new Point(), _mainWindow);
                    if (returnValue == null)
                    {
                        returnValue = pane;
                        returnPoint = targetPoint;
                    }
                    else if (targetPoint.X < returnPoint.X)
                    {
                        returnValue = pane;
                        returnPoint = targetPoint;
                    }
                    else if (targetPoint.X <= returnPoint.X && targetPoint.Y < returnPoint.Y)
                    {
                        returnValue = pane;
                        returnPoint = targetPoint;
                    }
                }
            }

            return returnValue;
        }

        /// <summary>
        /// カードのボタンのガイドを表示する。
        /// </summary>
        public async Task NavigateCardWindow(CardWindow cardWindow)
        {
            if (!AppData.IsDemo)
            {
                return;
            }

            if (_cardNavigated)
            {
                return;
            }

            // Set before the await, so a second call made during the delay returns at once instead
            // of showing a duplicate guide.
            _cardNavigated = true;

            await Task.Delay(1000);

            // If the card window was closed or hidden during the one-second wait, the guide is
            // skipped and the flag stays set.
            if (!cardWindow.IsVisible)
            {
                return;
            }

            var button = cardWindow.MenuButton;
            // true puts the text on the left side of the highlighted button.
            var window = new NavigationWindow(cardWindow, button, "レイアウト管理や文字の大きさ(拡大率)など", true);

            // ボタンを押したらガイドを閉じる
            void OnButtonDown(object sender, EventArgs e)
            {
                window.Close();
            }
            button.ButtonDown += OnButtonDown;

            // ガイドを閉じたらイベントハンドラーを削除する
            void OnClose(object a, EventArgs b)
            {
                button.ButtonDown -= OnButtonDown;
            }
            window.Closed += OnClose;

            window.Show();
        }

        /// <summary>
        /// CTI ポップアップのボタンのガイドを表示する。
        /// </summary>
        public void NavigateCtiPopup(CtiPopupWindow ctiPopupWindow)
        {
            if (!AppData.IsDemo)
            {
                return;
            }

            if (_ctiPopupNavigated)
            {
                return;
            }

            // A non-button search result returns before the flag is set, so a later popup can
            // still get the guide.
            if (ctiPopupWindow.SearchResultElement is not ButtonBase button)
            {
                return;
            }

            _ctiPopupNavigated = true;

            var window = new NavigationWindow(ctiPopupWindow, button, "ボタンのクリックでカードが開きます", true);

            // ボタンを押したらガイドを閉じる
            void OnButtonDown(object sender, EventArgs e)
            {
                window.Close();
            }
            button.Click += OnButtonDown;

            // ガイドを閉じたらイベントハンドラーを削除する
            void OnClose(object a, EventArgs b)
            {
                button.Click -= OnButtonDown;
            }
            window.Closed += OnClose;

            window.Show();
        }
    }
}
