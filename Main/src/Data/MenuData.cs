using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ContractIf;
using DataStructure;
using Main.Card.LayoutManagement;
using Main.DbCreation;
using Main.DbHistory;
using Main.DbPacking;
using Main.DbShare;
using Main.Help;
using Main.License;
using Main.Net;
using Main.PcSetting;
using Main.Print.Table;
using Main.Resident;
using UiSupporting;
using UiSupporting.Menu;
using WebApiCommon.Contract;
using WebApiCommon.Help;
using WebApiCommon.License;

namespace Main.Data
{
    /// <summary>
    /// The main window's menu, which opens the program's windows, and the menu helpers the other windows use.
    /// </summary>
    public class MenuData
    {
        /// <summary>Text colour of commands that only Brirarel PRO offers.</summary>
        public static readonly Brush ProMenuBrush = CreateProMenuBrush();

        private readonly UiGlobal _uiGlobal;
        private readonly MainWindow _mainWindow;
        private readonly Menu _menu;

        /// <summary>
        /// Main is looked up each time it is read, and inside the command lambdas that happens when
        /// the command runs, so the lambdas use the container of the database open at that moment.
        /// </summary>
        private MainContainer Main => _uiGlobal.Container<MainContainer>();
        private bool HasDb => _uiGlobal.HasContainer;
        private bool IsRecordListActive() => _mainWindow.IsRecordListActive();

        public MenuData(UiGlobal uiGlobal, MainWindow mainWindow, Menu menu)
        {
            _uiGlobal = uiGlobal;
            _mainWindow = mainWindow;
            _menu = menu;
        }

        #region Helpers

        /// <summary>
        /// A command; canExecute and isChecked are read whenever the item is shown (null: enabled, unchecked).
        /// </summary>
        public static MenuItem MenuLeaf(string text, Action action, Func<bool> canExecute = null, Func<bool> isChecked = null)
        {
            return MenuMaker.Leaf(text, action, canExecute, isChecked);
        }

        public static MenuItem MenuBranch(string text, params object[] items)
        {
            return MenuMaker.Branch(text, items);
        }

        /// <summary>
        /// Adds the items (menu items, separators) in order; nulls are skipped.
        /// </summary>
        public static void AddItems(ItemsControl menu, params object[] items)
        {
            MenuMaker.AddItems(menu, items);
        }

        public static ContextMenu CreateContextMenu(params object[] items)
        {
            return MenuMaker.ContextMenu(items);
        }

        /// <summary>
        /// A command of Brirarel PRO: on the standard edition it only says so.
        /// </summary>
        public MenuItem MenuLeafPro(string text, Action action, Func<bool> canExecute = null)
        {
            // isPro is read at build time only for the colour. The action checks the restriction
            // again when clicked, so a licence change applies before the menu is rebuilt.
            var isPro = _uiGlobal.Restriction.IsPro;
            var item = MenuLeaf(text, () =>
            {
                if (_uiGlobal.Restriction.IsPro)
                    action();
                else
                    _uiGlobal.ShowRestrictionPro(text.TrimEnd('.'), _mainWindow);
            }, canExecute);
            if (!isPro)
                item.Foreground = ProMenuBrush;
            return item;
        }

        private static Brush CreateProMenuBrush()
        {
            var brush = new SolidColorBrush(Color.FromRgb(0xD0, 0x60, 0x00));
            // Frozen, the single static brush is read-only and can be shared by every item and
            // used from any thread.
            brush.Freeze();
            return brush;
        }

        #endregion

        #region Main menu

        /// <summary>
        /// Builds the main menu again (after a database was opened or closed, or the licence changed).
        /// </summary>
        public void UpdateMainMenu()
        {
            // AddItems appends, so without the Clear each rebuild would add the menus again after
            // the old ones.
            _menu.Items.Clear();
            AddItems(_menu,
                CreateFileMenu(),
                CreateEditMenu(),
                CreateTableMenu(),
                CreateToolMenu(),
                CreateHelpMenu());
        }

        private MenuItem CreateFileMenu()
        {
            return MenuBranch("ファイル(_F)",
                MenuLeaf("新規DB作成...", () => new DbCreationManager(_uiGlobal, _mainWindow).Start()),
                MenuLeaf("DBを開く...", _mainWindow.OpenDb),
                MenuBranch("DBの共有", GetShareMenus(false)),
                MenuLeaf("DBの更新履歴...", OpenHistory, () => HasDb && _uiGlobal.Db.IsShare()),
                new Separator(),
                MenuLeaf("DBのパック...", PackDb, () => HasDb && !AppData.IsDemo),
                MenuLeaf("パックファイルを開く...", () => new PackingRunner(_uiGlobal).Unpack(_mainWindow)),
                new Separator(),
                MenuLeaf("インポート...", () => Main.FileExchanger.Import(_mainWindow.GetActiveRecordListPane()), IsRecordListActive),
                MenuLeaf("エクスポート...", () => Main.FileExchanger.Export(_mainWindow.GetActiveRecordListPane()), IsRecordListActive),
                MenuLeaf("出力テンプレート管理...", () => Main.OutputManager.OpenManager(_uiGlobal), () => HasDb),
                MenuLeaf("テーブル印刷...", OpenTablePrint, IsRecordListActive),
                new Separator(),
                MenuLeaf("終了", () => _mainWindow.Quit()));
        }

        private MenuItem CreateEditMenu()
        {
            return MenuBranch("編集(_E)",
                MenuLeaf("レコード追加", _mainWindow.AddRecord, IsRecordListActive),
                MenuLeaf("レコード複製", () => _mainWindow.DuplicateRecords("レコード複製"), IsRecordListActive),
                MenuLeaf("レコード削除", _mainWindow.DeleteRecords, IsRecordListActive),
                new Separator(),
                MenuLeaf("すべて選択", _mainWindow.SelectAllRecords, IsRecordListActive),
                MenuLeaf("並べ替え...", _mainWindow.OrderRecords, IsRecordListActive),
                MenuLeaf("フィルタ", _mainWindow.SwitchFilterPane, IsRecordListActive, _mainWindow.IsOpenedFilterPane));
        }

        private MenuItem CreateTableMenu()
        {
            return MenuBranch("テーブル(_T)",
                MenuLeaf("テーブル管理...", () => Main.TableManager.OpenManager(), () => HasDb),
                MenuLeaf("新規テーブル...", () => Main.TableManager.NewTable(_mainWindow), () => HasDb),
                MenuLeaf("テーブル定義...", () => Main.TableManager.OpenFieldDefinition(_mainWindow.GetActiveTable().Id), () => _mainWindow.GetActiveTable() != null),
                MenuLeaf("条件付き書式...", () => Main.ConditionalFormattingManager.OpenConditionalFormattingWindow(_uiGlobal, _mainWindow.GetActiveTable(), _mainWindow), () => _mainWindow.GetActiveTable() != null),
                MenuLeaf("値リスト...", () => Main.ValueListWindowManager.OpenManager(), () => HasDb),
                MenuLeaf("カードレイアウト管理...", OpenCardLayoutManagementWindow, () => HasDb));
        }

        private MenuItem CreateToolMenu()
        {
            var ctiMenu = MenuBranch("CTI",
                MenuLeaf("CTI利用", () => Main.CtiManager.SwitchFunction(), isChecked: () => Main.CtiManager.IsFunctionEnabled()),
                MenuLeaf("CTI設定...", () => Main.CtiManager.OpenSetting()),
                MenuLeaf("CTIシミュレーション...", () => Main.CtiManager.OpenSimulator()),
                new Separator(),
                MenuLeaf("複数の電話番号を扱う", () => Main.CtiManager.SwitchMultiTelNo(), isChecked: () => Main.CtiManager.IsMultiTelNoEnabled()),
                MenuLeaf("着信グループ指定...", () => Main.CtiManager.OpenDestGroupDef()),
                MenuLeaf("引き継ぎ先グループ指定...", () => Main.CtiManager.OpenDestGroupAssign()),
                new Separator());
            // HasDb is read here at build time, not when shown, so the CTI branch appears or
            // disappears only when the menu is rebuilt (UpdateMainMenu).
            if (HasDb)
                Main.CtiManager.AddModeMenu(ctiMenu);

            return MenuBranch("ツール(_O)",
                HasDb ? ctiMenu : null,
                MenuLeaf("DB設定...", () => Main.GlobalSettingManager.Open(_uiGlobal, _mainWindow), () => HasDb),
                MenuLeaf("PC設定...", OpenPcSetting),
                MenuLeaf("常駐設定...", () => OpenResidentWindow(_uiGlobal, _mainWindow)),
                new Separator(),
                MenuLeaf("ライセンス...", OpenLicenseWindow));
        }

        private MenuItem CreateHelpMenu()
        {
            var webPage = new WebPageHelper(_uiGlobal);
            return MenuBranch("ヘルプ(_H)",
                MenuLeaf("ヘルプ", webPage.OpenHelp),
                MenuLeaf("はじめての方へ", webPage.OpenFirstStep),
                MenuLeaf("更新履歴", webPage.OpenHistory),
                MenuLeaf("お問い合わせ", webPage.OpenContact),
                MenuLeaf("エラーの送信...", () => ShowErrorWindow(_uiGlobal, _mainWindow, false, null)),
                _uiGlobal.Restriction.IsPro ? null : MenuLeaf("PRO版へのアップグレード", webPage.OpenUpgrade),
                new Separator(),
                MenuLeaf("バージョン情報...", () => ShowVersionWindow(_uiGlobal, _mainWindow)));
        }

        /// <summary>
        /// The commands of shared databases (also offered on the start pane).
        /// </summary>
        public object[] GetShareMenus(bool fromStartPane)
        {
            // New items on each call: a MenuItem can have only one parent, so the main menu and
            // the start pane each need their own.
            return new object[]
            {
                MenuLeaf("DBを共有する...", () => ShareManager.OpenDbShareWindow(_uiGlobal, _mainWindow, DbShareWindow.Mode.ShareDb, fromStartPane)),
                MenuLeaf("共有DBを開く...", () => ShareManager.OpenDbShareWindow(_uiGlobal, _mainWindow, DbShareWindow.Mode.OpenDb, fromStartPane)),
                MenuLeaf("共有スペース...", () => ShareManager.OpenShareSpaceWindow(_uiGlobal, _mainWindow)),
            };
        }

        #endregion

        #region Commands

        private void OpenHistory()
        {
            DbHistoryManager.GetInstance().OpenHistory(_uiGlobal, _uiGlobal.Db.ShareDbId, null, Main.SpaceId);
        }

        private void PackDb()
        {
            new PackingRunner(_uiGlobal).Pack(_uiGlobal.Db, _mainWindow.GetDbName(), _mainWindow);
        }

        private void OpenTablePrint()
        {
            // The active pane may have changed since the item was shown; null means no record list
            // is active now.
            var recordListPane = _mainWindow.GetActiveRecordListPane();
            if (recordListPane == null)
                return;

            // Shown modeless but owned by the main window, so it stays above it and closes with
            // it.
            new TablePrintWindow(_uiGlobal, recordListPane, Main.PrintManager.GetPrintQueue()) {Owner = _mainWindow}.Show();
        }

        private void OpenPcSetting()
        {
            new PcSettingWindow(_uiGlobal)
            {
                Owner = _mainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            }.ShowDialog();
        }

        private void OpenLicenseWindow()
        {
            new LicenseWindow(_uiGlobal, _mainWindow)
            {
                Owner = _mainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            }.ShowDialog();
            // Rebuilt after the dialog closes because the licence may have changed, and the PRO
            // colour and the upgrade item depend on it.
            UpdateMainMenu();
        }

        public void OpenCardLayoutManagementWindow()
        {
            var content = Main.CardManagerReal.PropertyLayoutManager.GetContent();
            new CardLayoutManagementWindow(_uiGlobal, content)
            {
                Owner = _mainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            }.ShowDialog();
        }

        /// <summary>
        /// Opens the contract module (licence purchase and management) that the licence server delivers; the
        /// delivered DLLs are kept in ProgramData\contract.bin.
        /// </summary>
        public async void OpenContract(Window owner)
        {
            const string caption = "ライセンスの購入・管理";
            var netHelper = new NetHelper();
            var terminal = await netHelper.GetSecureTerminalAsync();
            if (!terminal.IsSuccess)
            {
                _uiGlobal.ShowMessage(terminal.ErrorMessage, caption, MessageBoxButton.OK, owner);
                return;
            }

            var licenseApiUrl = AppData.AppSetting.GetLicenseApiUrl();
            // The DLLs kept from an earlier call, or null; their infos go with the request.
            var dlls = AppData.LoadContractDlls();
            var request = new ContractStartRequest
            {
                Credentials = terminal.SecureTerminal.GetCredentials(),
                DllInfos = dlls?.GetDllInfos(),
            };
            var response = await netHelper.ApiPostAsync<ContractStartResponse, ContractStartRequest>(new Uri(licenseApiUrl + "ContractStart"), request);
            if (!_uiGlobal.ProcessResponse(response, caption))
                return;

            // DLLs in the answer replace the kept ones and are saved for the next call; otherwise
            // the kept ones are used.
            if (response.Dlls != null)
            {
                dlls = ContractDlls.Create(response.Dlls);
                AppData.SaveContractDlls(dlls);
            }

            // Null both when there are no DLLs at all and when LoadDll gives no assembly.
            var assembly = dlls?.LoadDll();
            if (assembly == null)
            {
                _uiGlobal.ShowMessage("ライセンス管理の準備に失敗しました。", caption, MessageBoxButton.OK, owner);
                return;
            }

            // The module is created and opened inside the BeginCall scope, which is disposed when
            // Open returns.
            using (dlls.BeginCall(AppDomain.CurrentDomain))
            {
                // A type that is not an IContractModule gives null, and then nothing opens.
                var module = assembly.CreateInstance(ContractModuleParam.ContractModuleName) as IContractModule;
                module?.Open(new ContractModuleParam
                {
                    ParentWindow = owner,
                    ContentString = response.ContentString,
                    HttpHelper = netHelper,
                    ApiUrl = licenseApiUrl,
                    MessageAction = message => _uiGlobal.ShowMessage(message, caption, MessageBoxButton.OK, owner),
                });
            }
        }

        public static void ShowErrorWindow(UiGlobal uiGlobal, Window owner, bool isUnexpectedError, ErrorPcInfo errorPcInfo)
        {
            var window = new ErrorSendWindow(uiGlobal, isUnexpectedError, errorPcInfo);
            // WPF throws when Owner is set to a window that has not been shown, so an unloaded
            // owner is left out and the window is centred by default.
            if (owner != null && owner.IsLoaded)
            {
                window.Owner = owner;
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            window.ShowDialog();
        }

        public static void ShowVersionWindow(UiGlobal uiGlobal, Window owner)
        {
            // global:: is needed because inside this class Main names the MainContainer property,
            // not the namespace.
            new global::Main.Version.VersionWindow(uiGlobal)
            {
                Owner = owner,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            }.ShowDialog();
        }

        /// <summary>
        /// Lists the resident databases and offers to release those whose program or file is gone.
        /// </summary>
        public static void OpenResidentWindow(UiGlobal uiGlobal, Window owner)
        {
            const string caption = "常駐設定";
            var items = ResidentController.GetResidentDbItems();
            // With no resident database only an explanation of where residence is set is shown.
            if (items.Length == 0)
            {
                uiGlobal.ShowMessage("常駐するDBはありません。\n(常駐は、DBを開いてステータスバーの「常駐」から設定します)", caption, MessageBoxButton.OK, owner);
                return;
            }

            // Every item is listed, one per line, the invalid ones prefixed with "[エラー] ".
            var list = string.Join("\n", items.Select(item => (item.IsValid() ? "" : "[エラー] ") + item.DbPath));
            var invalidItems = items.Where(item => !item.IsValid()).ToArray();
            if (invalidItems.Length == 0)
            {
                uiGlobal.ShowMessage("常駐するDB:\n" + list, caption, MessageBoxButton.OK, owner);
                return;
            }

            // Only the invalid items are released, and only after OK; Cancel or closing the box
            // changes nothing.
            if (uiGlobal.ShowMessage("常駐するDB:\n" + list + "\n\nエラーの常駐を解除しますか？", caption, MessageBoxButton.OKCancel, owner) != MessageBoxResult.OK)
                return;

            foreach (var item in invalidItems)
            {
                ResidentController.ClearResident(item.DbPath);
            }
        }

        #endregion
    }
}
