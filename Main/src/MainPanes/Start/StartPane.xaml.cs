/*
 * Builds the start screen: a demo-data chooser, up to 20 recently opened database files, and
 * upgrade, buy-help, resident-status and version controls. The constructor wires UI events and
 * subscribes to the recent-file manager's removal event. Initialize must run afterwards, because
 * most handlers read the UiGlobal and MainWindow fields it sets. On first load a hint balloon may
 * bob above the demo group in an endless timed loop. Removal notifications are queued to the
 * dispatcher and drop matching buttons, and Dispose unsubscribes from the manager.
 */
using Infragistics.Controls.Editors;
using JetBrains.Annotations;
using Main.DbCreation;
using Main.Net;
using Main.Resident;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using DataStructure;
using Main.Data;
using UiSupporting;

namespace Main.MainPanes.Start
{
    /// <summary>
    /// StartPane.xaml の相互作用ロジック
    /// </summary>
    [UsedImplicitly]
    public partial class StartPane
        : UserControl, IMainPane, IDisposable
    {
        private readonly DemoDataSelector _demoDataSelector;
        private UiGlobal _uiGlobal;
        private MainWindow _mainWindow;
        public MainPaneType PaneType => MainPaneType.Start;
        public string PageName => "スタート";

        public StartPane()
        {
            InitializeComponent();
            BalloonTextBox.Text = "まずは、デモデータを試してみましょう";
            // The selector fills DemoStackPanel and calls OpenDemo with the chosen demo.
            _demoDataSelector = new DemoDataSelector(DemoStackPanel, OpenDemo);
            _demoDataSelector.Update();

            ShareButton.Click += ShareButtonClick;
            // These handlers read _uiGlobal and _mainWindow when clicked, not now, so they see the
            // values Initialize stores later.
            UpgradeButton.Click += (_, _) =>
            {
                var helper = new WebPageHelper(_uiGlobal);
                helper.OpenUpgrade();
            };
            BuyHelpLink.SetAction(() => UiGlobalExtensions.JumpWebPage(_uiGlobal, "https://www.product.example/_buy_option/"));
            ResidentStatusButton.Click += (_, _) =>
            {
                MenuData.OpenResidentWindow(_uiGlobal, _mainWindow);
            };
            VersionButton.Click += (_, _) =>
            {
                MenuData.ShowVersionWindow(_uiGlobal, _mainWindow);
            };
            // Either group box resizing re-evaluates the shared minimum height.
            DemoGroupBox.SizeChanged += (_, _) => { UpdateFixGroupMinHeight(); };
            UsagePartPane.FixHeightGroupBox.SizeChanged += (_, _) => { UpdateFixGroupMinHeight(); };
            // This subscription is undone in Dispose.
            AppData.RecentFileManager.DataRemoved += RecentFileManagerDataRemoved;

            Loaded += PaneLoaded;
        }

        /// <summary>
        /// Unsubscribes first so the animation starts at most once. The loop never exits: every 100
        /// ms the offset is 3·sin(πi/10), e.g. i=0 gives 0, i=5 gives +3, i=15 gives −3, a 20-step
        /// (about 2 s) cycle. It keeps running even after OpenDemo collapses the balloon.
        /// </summary>
        private async void PaneLoaded(object sender, RoutedEventArgs e)
        {
            Loaded -= PaneLoaded;

            if (!ShouldShowBalloon())
            {
                BalloonGrid.Visibility = Visibility.Collapsed;
                return;
            }

            for (var i = 0; ; i++)
            {
                const float radius = 3f; // 上下に振動する幅
                const float numPoints = 10f; // ふわふわにする周期

                // Recomputed every tick so the balloon follows layout changes; subtracting its
                // height puts its bottom edge at the demo group's top.
                var point = DemoGroupBox.TranslatePoint(default, MainGrid);
                var top = point.Y - BalloonGrid.ActualHeight;
                var fun = radius * Math.Sin(Math.PI * i / numPoints);
                BalloonGrid.Margin = new Thickness(50, top + fun, 0, 0);

                await System.Threading.Tasks.Task.Delay(100);
            }
            // ReSharper disable once FunctionNeverReturns
        }

        /// <summary>
        /// True only when there are no recent files, a first-use time exists, that time is at most
        /// 12 hours ago, and demo data has not been used.
        /// </summary>
        private static bool ShouldShowBalloon()
        {
            if (AppData.RecentFileManager.GetList().Count > 0) return false;

            var shouldShowBalloon = false;
            AppData.UpdateAppAction(content =>
            {
                var firstUseDateTime = content.FirstUseDateTime;
                if (firstUseDateTime == null) return false;
                if (DateTime.Now > firstUseDateTime.Value.AddHours(12)) return false;
                if (content.UseDemoData) return false;

                shouldShowBalloon = true;
                // Every branch returns false; the decision leaves the callback only through the
                // captured variable.
                return false;
            });

            return shouldShowBalloon;
        }

        /// <summary>
        /// A new menu is built on each click from the main window's share menus, so _mainWindow
        /// must already be set.
        /// </summary>
        private void ShareButtonClick(object sender, RoutedEventArgs e)
        {
            var contextMenu = new ContextMenu();
            foreach (var item in _mainWindow.Menu.GetShareMenus(true))
            {
                contextMenu.Items.Add(item);
            }

            contextMenu.IsOpen = true;
        }

        /// <summary>
        /// Gives both boxes the larger actual height, e.g. 180 and 240 both get MinHeight 240. A
        /// zero height before layout is skipped.
        /// </summary>
        private void UpdateFixGroupMinHeight()
        {
            var height = Math.Max(DemoGroupBox.ActualHeight, UsagePartPane.FixHeightGroupBox.ActualHeight);
            if (height <= 0) return;
            DemoGroupBox.MinHeight = height;
            UsagePartPane.FixHeightGroupBox.MinHeight = height;
        }

        public void Initialize(UiGlobal uiGlobal, MainWindow mainWindow, ITable table = null)
        {
            _uiGlobal = uiGlobal;
            _mainWindow = mainWindow;
            // The panel is cleared first, so calling Initialize again does not duplicate buttons.
            CreateRecentFileButtons(mainWindow);
            UsagePartPane.Initialize(uiGlobal);

            // Pro users lose the upgrade button, others lose the buy-help link.
            var isPro = uiGlobal.Restriction.IsPro;
            if (isPro)
            {
                UpgradeButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                BuyHelpLink.Visibility = Visibility.Collapsed;
            }

            var items = ResidentController.GetResidentDbItems();
            if (items.Length > 0)
            {
                // Three valid items show "3 DB"; any invalid item switches the text to the error
                // label.
                var content = items.All(i => i.IsValid()) ? $"{items.Length} DB" : "エラー";
                ResidentStatusButton.Content = "常駐指定：" + content;
                ResidentStatusButton.Visibility = Visibility.Visible;
            }
            else
            {
                ResidentStatusButton.Visibility = Visibility.Collapsed;
            }

            var proText = isPro ? " PRO" : "";
            VersionButton.Content = $"{MainInfo.AppName}{proText} バージョン {AppData.ProductVersion}";
        }

        private void OpenDemo(DemoDataSelector.Demo demo)
        {
            BalloonGrid.Visibility = Visibility.Collapsed;
            _mainWindow.OpenDemoDb(demo.DemoType, demo.IsMultiShop, false);
        }

        /// <summary>
        /// Shows at most 20 entries, or a gray placeholder when the list is empty.
        /// </summary>
        private void CreateRecentFileButtons([CanBeNull] MainWindow mainWindow)
        {
            var files = AppData.RecentFileManager.GetList();

            var children = RecentFilePanel.Children;
            children.Clear();

            if (files.Count == 0)
            {
                children.Add(new TextBlock { Text = "(なし)", Margin = new Thickness(4), Foreground = Brushes.Gray });
            }
            else
            {
                for (var i = 0; i < Math.Min(files.Count, 20); i++)
                {
                    var data = files[i];
                    var isOld = !AppData.IsCurrentFile(data.Path);
                    // Reports failure only if opening failed, the path is not a share startup path
                    // and no file exists there. Any other case counts as success.
                    Func<string, bool> open = dbPath =>
                    {
                        var info = Main.DbShare.ShareDbInfo.ParseStartUpFilePath(dbPath);
                        var isOpened = mainWindow!.OpenDbFile(dbPath);
                        if (!isOpened && info == null && !System.IO.File.Exists(dbPath))
                            return false;

                        return true;
                    };
                    var button = new DbFileButton(_uiGlobal, AppData.RecentFileManager, data, isOld, open);
                    // A button that removes itself is also taken out of the panel.
                    button.Removed += (_, _) =>
                    {
                        children.Remove(button);
                    };
                    children.Add(button);
                }
            }
        }

        public MainPaneContent GetPaneContent() => new() { PaneType = MainPaneType.Start };

        public void ShareNameChanged()
        {
            foreach (var dataElement in RecentFilePanel.Children)
            {
                if (dataElement is DbFileButton button)
                {
                    button.ShareNameChanged();
                }
            }
        }

        private void RecentFileManagerDataRemoved(object sender, RecentFileManager.DataEventArgs e)
        {
            // The panel is changed later through the pane's dispatcher rather than inside the
            // event call.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                RemoveDbFileButton(e.Data.Path);
            }));
        }

        private void RemoveDbFileButton(string dataPath)
        {
            var children = RecentFilePanel.Children;
            // Walks backward so RemoveAt does not skip elements; every button with the same path
            // is removed.
            for (var i = children.Count - 1; i >= 0; i--)
            {
                var child = children[i];
                if (child is DbFileButton button && button.DbPath == dataPath)
                {
                    children.RemoveAt(i);
                }
            }
        }

        [System.Diagnostics.Conditional("DEBUG")]
        private void VerifyInitialize() { }

        public bool SetMainPaneStatusMessage() => false;

        /// <summary>
        /// Releasing the subscription lets the manager stop referencing this pane.
        /// </summary>
        public void Dispose()
        {
            AppData.RecentFileManager.DataRemoved -= RecentFileManagerDataRemoved;
        }
    }
}
