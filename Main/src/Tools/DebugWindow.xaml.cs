/*
 * Debug window that shows the PC, terminal, shared-database and space identifiers plus the setting
 * names, and offers developer actions: theme switching, a permission override, writing a default
 * AppSetting XML, opening another main window or the edit-lock monitor, dumping the main window's
 * tab, forcing garbage collection and exiting. With fullMode false it becomes an information-only
 * view because the control panel is collapsed. Controls are filled before any handler is attached,
 * so setting PermitButton's starting state does not run UpdatePermissions.
 */
using System;
using Main.Data;
using Main.DbCreation;
using UiSupporting;
using System.Windows.Controls;
using System.Windows;
using System.Linq;
using DataStructure;
using Main.Net;
using Themes;
using UtilitiesLib.Basic;

namespace Main.Tools
{
    public partial class DebugWindow : Window
    {
        private readonly UiGlobal _uiGlobal;
        /// <summary>
        /// The window given at construction; DumpTab always targets it, even after another main
        /// window is opened from here.
        /// </summary>
        private readonly MainWindow _mainWindow;

        private readonly WpfTheme _wpfTheme;

        public DebugWindow(UiGlobal uiGlobal, MainWindow mainWindow, bool fullMode = true)
        {
            InitializeComponent();

            _uiGlobal = uiGlobal;
            _mainWindow = mainWindow;
            _wpfTheme = WpfTheme.GetInstance(Application.Current.Resources);

            PcIdTextBox.Text = AppData.PcId.Code;
            TerminalIdTextBox.Text = AppData.GetTermData().Terminal.ToString();
            // Database identifiers are read only when a container exists; otherwise those text
            // boxes keep their XAML content. The space id becomes empty when GetShareNames returns
            // null.
            if (uiGlobal.HasContainer)
            {
                var dbId = uiGlobal.Db.ShareDbId;
                ShareDbIdTextBox.Text = dbId.ToString();
                SpaceIdTextBox.Text = AppData.ShareNameManager.GetShareNames(dbId)?.SpaceId.ToString() ?? "";
            }
            SettingNameTextBox.Text = AppData.AppSetting.SettingName;
            SubTitleTextBox.Text = AppData.AppSetting.SubTitle;

            ThemeComboBox.ItemsSource = WpfTheme.InfoList;
            // The toggle mirrors the current DebugSetting value at open time.
            PermitButton.IsChecked = DebugSetting.AllowAllPermissions;

            // 略式対応であることを表示
            if (!fullMode)
            {
                this.Title = "デバッグ情報";
                ControlStackPanel.Visibility = Visibility.Collapsed;
            }

            ThemeComboBox.SelectionChanged += ThemeSelectionChanged;
            PermitButton.Checked += (a, b) => UpdatePermissions();
            PermitButton.Unchecked += (a, b) => UpdatePermissions();

            WriteAppSettingButton.Click += WriteAppSettingButtonClick;
            OpenMainButton.Click += OpenMainButtonClick;
            EditLockMonitorButton.Click += EditLockMonitorButtonClick;
            DumpTabButton.Click += DumpTabButtonClick;
            GcButton.Click += delegate { GC.Collect(); };
            ExitButton.Click += ExitButtonClick;
        }

        #region イベントハンドラ

        private void ThemeSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only added items are inspected; when no ThemeInfo is among them, for example when
            // the selection is cleared, the theme stays as it is.
            var info = GetThemeInfo(e.AddedItems);
            if (info == null)
                return;

            _wpfTheme.Change(info);
        }

        private static ThemeInfo GetThemeInfo(System.Collections.IList items)
        {
            return items.OfType<ThemeInfo>().FirstOrDefault();
        }

        private void UpdatePermissions()
        {
            // Both flags take the same value, and an undetermined (null) IsChecked counts as
            // false.
            DataStructure.DebugSetting.AllowAllPermissions = PermitButton.IsChecked.GetValueOrDefault();
            DataStructure.Permissions.SpacePermissionsHolder.AllowAllPermissions = PermitButton.IsChecked.GetValueOrDefault();
        }

        private void WriteAppSettingButtonClick(object sender, RoutedEventArgs e)
        {
            var documentFolder = DbCreator.GetOrCreateDefaultDocumentFolder();
            var path = System.IO.Path.Combine(documentFolder, "AppSetting-default.xml");

            // A freshly constructed AppSetting carries only its default values, and that is what
            // gets written to the document folder.
            var defaultSetting = new AppSetting();
            XmlUtility.SaveObject(defaultSetting, path);
            _uiGlobal.ShowMessage($"デフォルトの AppSetting を書き出しました。\n{path}");
        }

        private void OpenMainButtonClick(object sender, RoutedEventArgs e)
        {
            var window = new MainWindow(_uiGlobal, null, null);
            window.Show();
        }

        private void EditLockMonitorButtonClick(object sender, RoutedEventArgs e)
        {
            // The monitor reads uiGlobal.Db in its constructor, so it is opened only when a
            // container exists.
            if (_uiGlobal.HasContainer)
            {
                var window = new EditLockMonitorWindow(_uiGlobal);
                window.Show();
            }
            else
            {
                _uiGlobal.ShowMessage("DBが作成されていません。");
            }
        }

        private void DumpTabButtonClick(object sender, RoutedEventArgs e)
        {
            _mainWindow.DumpTab();
        }

        private void ExitButtonClick(object sender, RoutedEventArgs e)
        {
            // Exits through App.RunExit with the debug exit code rather than by closing this
            // window.
            App.RunExit(App.ExitDebugExit);
        }

        #endregion
    }
}
