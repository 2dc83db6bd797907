/*
 * Runs the CTI (telephone integration) side of the main window: it loads the setting data from the
 * local data store and the database, then builds a popup manager and a device manager and connects
 * them. It registers handlers so that popup show and hide events sent through the database open or
 * hide popups in every client, and it registers callbacks through which the container reads and
 * applies the shared part of the settings. All setting changes end in SetSetting, which replaces
 * the current data, refreshes the status tray, saves locally and rebuilds the record index. User
 * edits go first through UpdateSettingInternal, which checks that nobody else changed the settings
 * and retries the shared send while the server asks. Device status changes are moved onto the UI
 * dispatcher to refresh the tray, and SetupBatch offers the same share-setting callbacks without
 * any UI.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Cti;
using CommonData;
using CsvHelper;
using static ObriBex.Internal.CtiSystemCore;
using JetBrains.Annotations;
using Main.Cti.Popup;
using Main.Data;
using Main.Cti.Setting;
using Main.Cti.Tool;
using Main.StatusArea;
using Main.Cti.DestGroup;
using UiSupporting.Managers;
using UiSupporting.UiUtilities;
using UiSupporting;
using UtilitiesLib.Basic;
using UtilitiesLib.Log;
using UiSupporting.UserControls;
using DataStructure;
using DataStructure.Permissions;
using WebApiCommon.License;
using DataStructure.Storing;
using DataStructure.Net;

namespace Main.Cti
{
	/// <summary>
	/// Implements ISystemEventListener through SystemEventOccurred, which turns device and network
	/// events into background device retries or error marking.
	/// </summary>
	public class CtiManager : IUiManager, ISystemEventListener
	{
        /// <summary>
        /// The same names are used to send with Db.SendCustomData and to register the receiving
        /// handlers, so a sender and a receiver only meet when both use these exact strings.
        /// </summary>
        private const string CtiPopupShowEventName = "cti.popup.show";
        private const string CtiPopupHideEventName = "cti.popup.hide";

        /// <summary>
        /// Key for the shared-settings callbacks registered by both the constructor and SetupBatch,
        /// and for the send in UpdateSettingInternal.
        /// </summary>
        private const string CtiShareSettingName = "cti.setting";

        [CanBeNull]
        public SenderInfo CustomNotifySender { get; set; }
        /// <summary>
        /// Receives the device manager's status error each time the CTI tray item is refreshed;
        /// while null, the error is not reported anywhere.
        /// </summary>
        [CanBeNull]
		public StatusMessageAccessor ErrorStatusAccessor { get; set; }

		private readonly UiGlobal _uiGlobal;
        private readonly CtiModeContent _ctiModeContent;
		private readonly CtiPopupManager _popupManager;
		private readonly CtiDeviceManager _deviceManager;
        /// <summary>
        /// Replaced as a whole by SetSetting and not edited in place here; editors work on a
        /// DuplicateSetting copy, and the old instance serves as the "previous" snapshot for the
        /// concurrency check.
        /// </summary>
        internal CtiSettingData CtiSettingData { get; private set; }
        /// <summary>
        /// Stays null until GetStatusTrayPanel first runs, and UpdateTray and the item updates
        /// return early until then.
        /// </summary>
        private Panel _statusTrayPanel;
        private StatusTrayItem _ctiStatusTrayItem;
        private StatusTrayItem _popupStopTrayItem;

		/// <summary>
		/// Resolved from the UI globals on every access rather than cached.
		/// </summary>
		private MainContainer Main => _uiGlobal.Container<MainContainer>();
        private IDatabase Db => _uiGlobal.Db;
        private DbPermissionsHolder DbPermissions => _uiGlobal.DbPermissions;

		#region CTIウインドウ
        /// <summary>
        /// A non-null field means that window is open; UpdateShareSetting relies on this to close
        /// it when shared settings arrive.
        /// </summary>
        private CtiSettingWindow _settingWindow;
        private DestGroupDefWindow _destGroupDefWindow;
		private CtiSimulationWindow _simulationWindow;
        #endregion

		/// <summary>
		/// Raised after every local save in SaveSetting, including saves caused by settings
		/// received from other users.
		/// </summary>
		public event EventHandler SettingDataSaved;
		/// <summary>
		/// Raised at the end of every CTI tray refresh, even when the tray item does not exist yet.
		/// </summary>
		public event EventHandler CtiStatusTrayUpdated;

        // 応対中モード
        public bool UseBusyMode
        {
            get { return _ctiModeContent.UseBusyMode; }
            set { _ctiModeContent.UseBusyMode = value; }
        }

        // ポップアップ停止
        public bool IsPopupStop
        {
            // Setting this does not refresh the pop-up-stop tray item; StartOrStopCtiPopup calls
            // UpdataBusyStatus itself after stopping.
            get { return _ctiModeContent.IsPopupStop; }
            set { _ctiModeContent.IsPopupStop = value; }
        }

        // ポップアップ表示時間
        public int PopupDisplayTimeSec
        {
            // Zero or less is shown as unlimited in the mode menu; OpenPopupDisplayTimeSetting
            // also passes a new value to the popup manager.
            get { return _ctiModeContent.PopupDisplayTimeSec; }
            set { _ctiModeContent.PopupDisplayTimeSec = value; }
        }
        
        public CtiManager([NotNull] UiGlobal uiGlobal, [NotNull] MainContainer mainContainer, CtiModeContent ctiModeContent)
		{
			_uiGlobal = uiGlobal;
            _ctiModeContent = ctiModeContent;

            // Settings are loaded and indexed before the popup manager receives this manager, so
            // CtiSettingData is already non-null for it; a failed load yields default settings.
            CtiSettingData = LoadCtiSettingData(uiGlobal.DataStore, Db);
            SetRecordIndex(CtiSettingData);  // [SQL-CTI-INDEX]

			_popupManager = new CtiPopupManager(uiGlobal, this);
			_deviceManager = new CtiDeviceManager(_popupManager);
            // Each call writes a header line to its log file; an empty path or a write failure
            // gives a null action, which is passed to SetLog as is.
            var ctiLogAction = GetLogAction("CTI", uiGlobal.ClosedCommand.CtiLogPath);
            var sipLogAction = GetLogAction("SIP", uiGlobal.ClosedCommand.SipLogPath);
            _deviceManager.SetLog(ctiLogAction, sipLogAction);
			// The device manager may raise this from worker threads (RetryAll and Connect run
			// through Task.Run), so the handler only schedules work on the dispatcher.
			_deviceManager.StatusChanged += CtiDeviceManagerStatusChanged;
            // Popup events sent by any client through the database arrive here and are routed to
            // the show and hide handlers.
            mainContainer.RegisterCustomDataAction<CtiEventData>(CtiPopupShowEventName, PopupShowHandler);
            mainContainer.RegisterCustomDataAction<CtiEventData>(CtiPopupHideEventName, PopupHideHandler);
            mainContainer.RegisterShareSettingsAction(CtiShareSettingName, GetShareSetting, UpdateShareSetting);
		}

        /// <summary>
        /// With no CtiManager instance, each read and each update reloads the settings from the
        /// data store, and an update only saves back; the tray, popups and record index are not
        /// touched.
        /// </summary>
        public static void SetupBatch(MainContainer mainContainer)
        {
            var dataStore = mainContainer.DataStore;
            var db = mainContainer.Db;
            mainContainer.RegisterShareSettingsAction(CtiShareSettingName, _ => GetShareSettingFrom(dataStore, db), content => UpdateShareSettingFrom(content, dataStore, db));
        }
        
        private static CtiSettingData LoadCtiSettingData(DataStore dataStore, [NotNull] IDatabase db)
        {
            // Falls back to a fresh default instance when nothing is stored, so callers never get
            // null.
            return CtiSettingData.Load(dataStore, db) ?? new CtiSettingData();
        }
        
        #region 着信ポップアップイベント送受信

        /// <summary>
        /// The popup id carried in the event lets a later hide event with the same id close this
        /// popup.
        /// </summary>
        private void PopupShowHandler(CtiEventData data, DbMessageInfo messageInfo)
        {
            var ctiPopupInfo = data.GetCtiPopupInfo();
            _popupManager.Open(ctiPopupInfo, data.PopupId);
        }

        private void PopupHideHandler(CtiEventData data, DbMessageInfo messageInfo)
        {
            var popupId = data.PopupId;
            _popupManager.HidePopup(popupId);
        }

        /// <summary>
        /// 着信ポップアップ送信
        /// </summary>
        public void SendPopupShow(string popupId, CtiPopupInfo popupInfo)
        {
            // Pairs with SendPopupHide through popupId; the receiving side opens the popup under
            // that id.
            var data = CtiEventData.GetData(popupId, popupInfo);
            Db.SendCustomData(CtiPopupShowEventName, data);
        }

        /// <summary>
        /// 着信ポップアップ削除
        /// </summary>
        public void SendPopupHide(string popupId)
        {
            // Only the id is filled in, since the hide handler reads nothing else.
            var data = new CtiEventData
            {
                PopupId = popupId
            };
            Db.SendCustomData(CtiPopupHideEventName, data);
        }
        #endregion

        private void CtiDeviceManagerStatusChanged(object sender, EventArgs e)
        {
            // アイコン表示を更新
            _uiGlobal.Dispatcher.BeginInvoke(new Action(UpdateCtiStatusTrayItem));
        }
		
        #region 設定共有

        [CanBeNull]
        private CtiSettingDataContent GetShareSetting([CanBeNull] SettingDataArgs args = null)
        {
            return CtiSettingData.GetShareSetting();
        }

        private static CtiSettingDataContent GetShareSettingFrom(DataStore dataStore, IDatabase db)
        {
            var data = LoadCtiSettingData(dataStore, db);
            return data.GetShareSetting();
        }

        private void UpdateShareSetting(CtiSettingDataContent shareContent)
        {
            // Closing the setting window runs SettingWindowClosed, which applies edits only when
            // the window reports IsOk; the user is then told that the settings changed.
            if (_settingWindow != null || _destGroupDefWindow != null)
            {
                // CTI設定ウインドウが開いていたら閉じてメッセージ表示
                _settingWindow?.Close();
                _destGroupDefWindow?.Close();
                _uiGlobal.BeginShowMessage("CTI設定が更新されました。");
            }

            // Both flags are read before the new content replaces CtiSettingData, so a change can
            // be detected afterwards.
            var prevUseCti = CtiSettingData.UseCti;
            var prevUseMultiTelNo = CtiSettingData.UseMultiTelNo;

            // Unlike UpdateSettingInternal, there is no age check or send here, because the
            // content already came from the shared store; it is only merged, stored locally and
            // applied.
            var setting = CtiSettingData.UpdateShareSetting(shareContent, Db);
            SetSetting(setting);
            _popupManager.UpdatePopups(setting);

            // The menu is rebuilt only when one of the two flags flips; for example, UseCti going
            // from true to false also closes all devices, while a change of UseMultiTelNo alone
            // only rebuilds the menu.
            if (prevUseCti != setting.UseCti || prevUseMultiTelNo != setting.UseMultiTelNo)
            {
                _uiGlobal.MainWindow.UpdateMainMenu();
                if (!setting.UseCti)
                {
                    // OFFにしたら切断する
                    Disonnect();                    
                }
            }
        }

        private static void UpdateShareSettingFrom(CtiSettingDataContent shareContent, DataStore dataStore, IDatabase db)
        {
            var data = LoadCtiSettingData(dataStore, db);
            // The merged result is saved to the data store only; no index or UI update happens in
            // batch mode.
            var setting = data.UpdateShareSetting(shareContent, db);
            setting.Save(dataStore);
        }
        #endregion
        
        #region CTI設定

        /// <summary>
        /// CTI設定ウインドウを開く
        /// </summary>
		public void OpenSetting()
		{
            OpenSetting(CtiSettingTab.None);
        }

        /// <summary>
        /// CTI設定ウインドウを指定したタブで開く
        /// </summary>
        public void OpenSetting(CtiSettingTab tab)
        {
            // The permission check comes first, so a user without rights never gets a window, not
            // even an existing one activated.
            if (!DbPermissions.CanOpenCtiSetting())
            {
                _uiGlobal.ShowNotPermittedMessage("CTI設定");
                return;
            }

            // Only one setting window exists at a time; a second request activates it, and
            // SetActive then switches the tab in either case.
            if (_settingWindow != null)
            {
                _settingWindow.Activate();
            }
            else
            {
                _settingWindow = new CtiSettingWindow(_uiGlobal, _deviceManager, CtiSettingData)
                {
                    Owner = _uiGlobal.MainWindow as Window,
                };
                _settingWindow.Closed += SettingWindowClosed;
                _settingWindow.Show();
            }
            _settingWindow.SetActive(tab);
        }

        private async void SettingWindowClosed(object sender, EventArgs e)
        {
            // The window is kept locally and the field cleared before the await, so an OpenSetting
            // during the save creates a fresh window instead of touching the closed one.
            var window = _settingWindow;
            _settingWindow.Closed -= SettingWindowClosed;
            _settingWindow = null;

            if (window.IsOk)
            {
                // The window's edits are written into a copy, and its PrevSettingData snapshot is
                // checked against the current data to detect changes by others made while it was
                // open.
                var setting = DuplicateSetting();
                window.UpdateSettingTo(setting);

                await UpdateSetting(setting, window.PrevSettingData);
            }
        }

        // 共有部再取得対応
        [NotNull]
        public CtiSettingData DuplicateSetting()
        {
            // Callers edit the returned copy and pass it to UpdateSetting, so the live
            // CtiSettingData stays unchanged until the shared send succeeds.
            return CtiSettingData.Copy(Db);
        }

        /// <summary>
        /// 単一設定を更新
        /// </summary>
        public async Task<bool> UpdateSetting([NotNull] CtiSettingData setting, [CanBeNull] CtiSettingData prevSettingData, bool updateMainMenu = false)
        {
            // A null message means success; an empty message means failure with nothing to show;
            // any other text is shown and also counts as failure.
            var message = await UpdateSettingInternal(setting, prevSettingData, updateMainMenu);
            if (message != null)
            {
                if (message != "")
                {
                    _uiGlobal.ShowMessage(message);
                }
                return false;
            }
            else
            {
                return true;
            }
        }

        private async Task<string> UpdateSettingInternal([NotNull] CtiSettingData setting, [CanBeNull] CtiSettingData prevSettingData, bool updateMainMenu)
        {
            // Ages are read at the top of each pass so that a retry sends the server's newest ages
            // and also repeats the concurrency comparison.
            for (; ; )
            {
                var ageShareSetting = Db.ShareSettingAge;
                var age = Db.Age;

                // The caller's snapshot is compared by serialized content with the current
                // setting; for example, if UpdateShareSetting replaced the data with new content
                // after a window opened, the contents differ and the user is told to try again.
                if (!JsonUtility.SerializingCompare(prevSettingData?.GetContent(), CtiSettingData.GetContent()))
                {
                    return @"別のユーザーによって更新されています。再度実行して下さい。";
                }

                // The response is disposed on every pass, including passes that end in continue.
                using (var ret = await Main.SendShareSettingAsync(CtiShareSettingName, setting.GetShareSetting(), ageShareSetting, age))
                {
                    if (ret.ShouldRetry)
                    {
                        continue;  // retry!
                    }
                    if (ret.HasError)
                    {
                        return ret.GetErrorMessage();
                    }

                    // The setting is applied locally only after the server accepted it without a
                    // retry or an error.
                    SetSetting(setting);
                }
                break;
            }

            // This is reached only on success, because both failure paths return from inside the
            // loop.
            _popupManager.UpdatePopups(setting);

            if (updateMainMenu)
            {
                _uiGlobal.MainWindow.UpdateMainMenu();
            }

            return null;
        }

        /// <summary>
        /// 設定をセット
        /// </summary>
        public void SetSetting([NotNull] CtiSettingData setting)
        {
            // Assignment comes first so that UpdateTray, SaveSetting and SetRecordIndex all see
            // the new setting.
            CtiSettingData = setting;

            UpdateTray();
            SaveSetting();

            SetRecordIndex(setting);  // [SQL-CTI-INDEX]
        }

        // [SQL-CTI-INDEX]
        private void SetRecordIndex([NotNull] CtiSettingData setting)
        {
            using (Db.BeginAccessLock())
            {
                // When CTI is off, null is passed in place of the search-field dictionary under
                // this class's full name; the call is made while the database access lock is held.
                var dictionary = setting.UseCti ? setting.GetSearchFieldDictionary() : null;
                Db.SetRecordIndex(typeof(CtiManager).FullName, dictionary);
            }
        }
        
        private void SaveSetting()
        {
            CtiSettingData.Save(_uiGlobal.DataStore);
            // Subscribers hear about the save only after the data store write.
            SettingDataSaved?.Invoke(this, EventArgs.Empty);
        }

        #endregion	

        #region CTIシミュレーション

        /// <summary>
        /// CTIシミュレーションウインドウを開く
        /// </summary>
        public void OpenSimulator()
        {
			// Only one simulator window exists; it is non-modal, and its Closed handler clears the
			// field so the next call builds a new one.
			if (_simulationWindow != null)
			{
				_simulationWindow.Activate();
			}
			else
			{
				_simulationWindow = new CtiSimulationWindow(_uiGlobal)
				{
                    UseDestGroup = CtiSettingData.UseMultiTelNo,
				};

				// データ放送ウインドウの横に表示してあげる
				var fWindow = _uiGlobal.GetWindow();
				// Manual placement lets the position set by the next call stand.
				_simulationWindow.WindowStartupLocation = WindowStartupLocation.Manual;
                ControlUtility.SetWindowLocationAdjoiningly(_simulationWindow, fWindow);

				_simulationWindow.Closed += (sender, args) => _simulationWindow = null;
				_simulationWindow.Show();
			}
		}

        public void OpenCtiPopup(TelInfo telInfo)
        {
            _popupManager.Open(telInfo);
        }

        #endregion

        public void OpenDestGroupDef()
        {
            OpenDestGroupDefInternal();
        }

        public void OpenDestGroupDefWithNewRecord([CanBeNull] TerminalInfo destTerminal, CtiType ctiType, [CanBeNull] string destDetail)
        {
            // A null terminal becomes TerminalId.Empty, the wildcard value in FindDestGroupItem.
            var newRecord = new DestGroupViewRecord
            {
                Terminal = destTerminal?.TerminalId ?? TerminalId.Empty,
                DeviceType = ctiType,
                Detail = destDetail,
            };

            OpenDestGroupDefInternal(newRecord);
        }

        private void OpenDestGroupDefInternal([CanBeNull]DestGroupViewRecord newRecord = null)
        {
            // Two gates in order: the multi-number option must be on, then the group-definition
            // permission must be granted.
            if (!CtiSettingData.UseMultiTelNo)
            {
                _uiGlobal.ShowMessage(@"着信先を名前で管理するには、[CTI]-[複数の電話番号を扱う] メニューをオンにして下さい。");
                return;
            }

            if (!DbPermissions.CanUseDbFunction(DbFunctionType.CtiGroupDef))
            {
                _uiGlobal.ShowNotPermittedMessage("着信グループ定義");
                return;
            }

            // The field is set only while the modal dialog runs so that UpdateShareSetting can
            // close it; finally clears it even if the dialog throws.
            _destGroupDefWindow = new DestGroupDefWindow(_uiGlobal, this, newRecord)
            {
                Owner = _uiGlobal.GetWindow(),
            };
            try
            {
                _destGroupDefWindow.ShowDialog();
            }
            finally
            {
                _destGroupDefWindow = null;
            }
        }

        [CanBeNull]
        public DestGroupItem FindDestGroupItem(CtiPopupInfo info)
        {
            if (!CtiSettingData.UseMultiTelNo)
            {
                return null;
            }

            // The terminal counts only on a shared database; elsewhere it is Empty, which makes
            // the terminal condition match any item.
            var terminalId = IsShareDb() ? info.DestTerminal?.TerminalId ?? TerminalId.Empty : TerminalId.Empty;
            var ctiType = info.TelInfo.CtiType;
            var normalizedDestDetail = info.GetDestNormalizedDetail();
            var items = CtiSettingData.DestGroup?.Items;
            if (items == null)
            {
                return null;
            }

            // The first match in list order wins, and an empty field in an item acts as a
            // wildcard; for example, an item with an empty terminal, DeviceType None and an empty
            // detail matches every call and hides any item after it.
            return items.FirstOrDefault(
                        item =>
                            (item.Terminal.IsEmpty || terminalId.IsEmpty || item.Terminal == terminalId) &&
                            (item.DeviceType == CtiType.None || item.DeviceType == ctiType) &&
                            (string.IsNullOrEmpty(item.NormalizedDetail) || item.NormalizedDetail == normalizedDestDetail));
        }

        public void OpenDestGroupAssign()
        {
            // The only gate here is the multi-number option.
            if (!CtiSettingData.UseMultiTelNo)
            {
                _uiGlobal.ShowMessage(@"この機能を利用するには、[CTI]-[複数の電話番号を扱う] メニューをオンにして下さい。");
                return;
            }

            var window = new DestGroupAssignWindow(_uiGlobal, this)
            {
                Owner = _uiGlobal.GetWindow(),
            };
            window.ShowDialog();
        }

        #region ステータストレイ

        public Panel GetStatusTrayPanel()
        {
            // The panel and both items are built once; UpdateTray at the end gives them the right
            // visibility and icons at once.
            if (_statusTrayPanel == null)
            {
                var panel = new StackPanel
                {
                    Orientation = Orientation.Horizontal
                };
                var mainItem = new StatusTrayItem();
                mainItem.Title = @"CTI";
                // Opening the CTI item shows the settings, and its menu offers connect, disconnect
                // and the mode items.
                mainItem.Open += (sender, args) => OpenSetting();
                mainItem.Menu += (sender, args) => OpenCtiStatusTrayMenu();
                _ctiStatusTrayItem = mainItem;
                panel.Children.Add(mainItem);


                var popupStopItem = new StatusTrayItem();
                popupStopItem.Title = @"着信ポップアップ停止中";
                // Opening the stop item resumes popups and clears the busy state.
                popupStopItem.Open += (sender, args) => StartCtiPopup();
                popupStopItem.Menu += (sender, args) => OpenPopupStopTrayMenu();
                _popupStopTrayItem = popupStopItem;
                panel.Children.Add(popupStopItem);

                _statusTrayPanel = panel;

                UpdateTray();
            }

            return _statusTrayPanel;
        }

        private void UpdateTray()
        {
            if (_statusTrayPanel == null)
            {
                return;
            }

            // When CTI is off the whole panel is collapsed and the item refreshes are skipped.
            if (IsFunctionEnabled())
            {
                _statusTrayPanel.Visibility = Visibility.Visible;
            }
            else
            {
                _statusTrayPanel.Visibility = Visibility.Collapsed;
                return;
            }

            UpdateCtiStatusTrayItem();
            UpdatePopupStopTrayItem();
        }

        private void UpdateCtiStatusTrayItem()
        {
            try
            {
                // finally runs even on the early return for a missing item, so the error status
                // and the CtiStatusTrayUpdated event are still published.
                var mainItem = _ctiStatusTrayItem;
                if (mainItem == null)
                {
                    return;
                }

                var status = GetConnectionStatus();
                mainItem.Detail = status.GetName();
                var iconStyleName = GetCtiIconName(status);
                var iconStyle = _uiGlobal.FindStyle(iconStyleName);
                mainItem.SetIconStyle(iconStyle);
            }
            finally
            {
                var errorMsg = _deviceManager.GetStatusError();
                ErrorStatusAccessor?.SetMessage(errorMsg, null, true);
                CtiStatusTrayUpdated?.Invoke(this, EventArgs.Empty);
            }
        }

        private string GetCtiIconName(CtiConnectionStatus status)
        {
            // NoSetting and Disconnected share one icon; a status value not listed here throws.
            switch (status)
            {
                case CtiConnectionStatus.NoSetting:
                    return @"DisconnectIconStyle";
                case CtiConnectionStatus.Connected:
                    return @"ConnectIconStyle";
                case CtiConnectionStatus.HasError:
                    return @"ConnectErrorIconStyle";
				case CtiConnectionStatus.Disconnected:
                    return @"DisconnectIconStyle";
            }
            throw new ArgumentOutOfRangeException(nameof(status), status, null);
        }

        #region ポップアップ停止

        private void UpdatePopupStopTrayItem()
        {
            var mainItem = _popupStopTrayItem;
            if (mainItem == null)
            {
                return;
            }

            var isStop = IsPopupStop;
            var isBusy = _popupManager.IsBusy();
            // The item shows only when popups are stopped or busy; stopping wins, for example stop
            // false with busy true gives the yellow hand, and stop true gives gray whatever the
            // busy state.
            if (!isStop && !isBusy)
            {
                mainItem.Visibility = Visibility.Collapsed;
                return;
            }

            var iconStyleName = isStop ? @"GrayHandIconStyle" : @"YellowHandIconStyle";
            var iconStyle = _uiGlobal.FindStyle(iconStyleName);
            mainItem.SetIconStyle(iconStyle);
            mainItem.Visibility = Visibility.Visible;
        }

        public void UpdataBusyStatus()
        {
            UpdatePopupStopTrayItem();
        }

        #endregion
        #endregion

        #region ステータストレイメニュー

        private void StartCtiPopup()
        {
            // Clears both the stop flag and the popup manager's busy state.
            IsPopupStop = false;
            _popupManager.ClearBusy();
        }

        private void OpenCtiStatusTrayMenu()
        {
            var menu = new ContextMenu();
            // Connect and Disonnect are enabled through CanConnect and CanDisconnect.
            MenuData.AddItems(menu,
                MenuData.MenuLeaf("CTI接続", Connect, CanConnect),
                MenuData.MenuLeaf("CTI切断", Disonnect, CanDisconnect),
                MenuData.MenuLeaf("CTI設定...", OpenSetting),
                new Separator()
                );
            AddModeMenu(menu);
            menu.IsOpen = true;
        }

        private void OpenPopupStopTrayMenu()
        {
            var menu = new ContextMenu();
            AddModeMenu(menu);
            menu.IsOpen = true;
        }

        #region 動作モードメニュー
        public void AddModeMenu([NotNull] ItemsControl menu)
        {
            // The label is fixed when the menu is built; for example, 0 shows as 無限 (unlimited),
            // and any positive count goes through TimeUtility.
            var timeStr = PopupDisplayTimeSec > 0 ? TimeUtility.GetTimeStringFromSec(PopupDisplayTimeSec) : @"無限";

            MenuData.AddItems(menu,
                MenuData.MenuLeaf("着信ポップアップ停止", StartOrStopCtiPopup, isChecked: () => IsPopupStop),

                IsShareDb() ? MenuData.MenuLeaf("応対中モードの利用", SwitchBusyMode, IsShareDb, () => IsShareDb() && UseBusyMode) : null,
                MenuData.MenuLeaf(@"ポップアップ表示時間：" + timeStr, OpenPopupDisplayTimeSetting));
        }

        /// <summary>
        /// 共有データベースですか?
        /// </summary>
        private bool IsShareDb()
        {
            // A missing database counts as not shared.
            return Db?.IsShare() == true;
        }

        public TerminalInfo GetTerminalInfo()
        {
            return IsShareDb() ? TerminalInfo.CreateCurrentInfo() : null;
        }

        private void StartOrStopCtiPopup()
        {
            // Only the stop path refreshes the tray item here.
            if (IsPopupStop)
            {
                StartCtiPopup();
            }
            else
            {
                IsPopupStop = true;
                UpdataBusyStatus();
            }
        }

        private void SwitchBusyMode()
        {
            var useBusyMode = UseBusyMode;
            var message =
                useBusyMode ?
                @"応対中モードを無効にします。電話応対中でも着信ポップアップが開きます。" :
                @"応対中モードを有効にします。着信ポップアップの手のアイコンをクリックすると、再度クリックするまでポップアップを停止します。";
            // The message describes the state after the toggle, so it is built from the value
            // before it changes.
            _uiGlobal.ShowMessage(message, @"応対中モードの変更");

            UseBusyMode = !useBusyMode;
        }

        private void OpenPopupDisplayTimeSetting()
        {
            var window = new CtiPopupDisplayTimeSettingWindow
            {
                Owner = _uiGlobal.GetWindow(),
                DisplaySec = PopupDisplayTimeSec
            };
            // Only an OK result applies the value; the popup manager is updated and the main menu
            // rebuilt.
            if (window.ShowDialog() == true)
            {
                PopupDisplayTimeSec = window.DisplaySec;
                _popupManager.SetDisplayTime(PopupDisplayTimeSec);
                _uiGlobal.MainWindow.UpdateMainMenu();
            }
        }
        #endregion
        #endregion

        #region CTIデバイス接続

        /// <summary>
        /// A device arrival retries COM devices and an available network retries SIP devices. Any other event type throws.
        /// </summary>
        public void SystemEventOccurred(SystemEventType type)
        {
            switch (type)
            {
                case SystemEventType.DeviceArrival:
                    RunRetryAll(DeviceType.Com);
                    break;
                case SystemEventType.NetworkAvailable:
                    RunRetryAll(DeviceType.Sip);
                    break;
                // Connected SIP devices are marked as errors instead of being closed.
                case SystemEventType.NetworkUnavailable:
                    RunSetError(DeviceType.Sip, "ネットワークが切断しました。");
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
        }

        void RunRetryAll(DeviceType? deviceType)
        {
            // The retry runs on the thread pool and is not awaited, so the event handler returns
            // at once.
            Task.Run(() => _deviceManager.RetryAll(deviceType));
        }

        void RunSetError(DeviceType? deviceType, string errorMsg)
        {
            // スリープから復帰したときのイベントがNetworkDisconnectedの前に飛んでくるので
            // 接続中のものなら、errorに変更する
            bool IsTarget(DeviceSetting setting)
            {
                // Only used devices that are currently connected count; a null deviceType matches
                // every type.
                if (!setting.IsUsed || setting.Status != ConnectionStatus.Connect)
                {
                    return false;
                }
                if (deviceType != null && !setting.IsDeviceType(deviceType.Value))
                {
                    return false;
                }
                return true;
            }

            // The filtered devices are handed to the device manager on the thread pool.
            var settings = CtiSettingData.Devices.Where(IsTarget);
            Task.Run(() => _deviceManager.SetError(settings, errorMsg));
        }

        /// <summary>
        /// CTIの接続状態を取得する
        /// </summary>
        public CtiConnectionStatus GetConnectionStatus()
        {
            // Checks run in priority order: retrying, connected, connectable, then no setting; for
            // example, one device connected while another retries reports HasError.
            if (_deviceManager.HasRetryConnection())
            {
                return CtiConnectionStatus.HasError;
            }
            if (_deviceManager.HasConnection())
            {
                return CtiConnectionStatus.Connected;
            }
            if (CanConnect())
            {
                return CtiConnectionStatus.Disconnected;
            }
            return CtiConnectionStatus.NoSetting;
        }
        
        /// <summary>
        /// CTI接続メニューの選択可否を取得する
        /// </summary>
        public bool CanConnect()
        {
            return _deviceManager.CanConnect(CtiSettingData.Devices);
        }

        public static bool RegisterWindowsFirewallIfNeed(UiGlobal uiGlobal, [CanBeNull] DeviceSetting[] deviceSettings)
        {
            // Null or empty device lists need no firewall rule.
            if (deviceSettings == null || deviceSettings.Length == 0)
            {
                return true;
            }

            // Registration is tried only when at least one used SIP device exists; a failed
            // registration returns false.
            if (deviceSettings.Any(s => s.IsUsed && s.IsDeviceType(DeviceType.Sip)) &&
                !new WindowsFirewallManager(uiGlobal).Register(true))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// CTIデバイスと接続する
        /// </summary>
		public void Connect()
        {
            Connect(null);
        }

        /// <summary>
        /// The firewall step runs first; if it fails, the optional callback runs and no connection
        /// is made.
        /// </summary>
        public async void Connect(Action windowsFirewallFailedAction)
        {
            try
            {
                if (!RegisterWindowsFirewallIfNeed(_uiGlobal, CtiSettingData.Devices))
                {
                    windowsFirewallFailedAction?.Invoke();
                    return;
                }

                // Connecting runs on the thread pool; any error is then shown with the CTI name.
                var error = await Task.Run(() => _deviceManager.Connect(CtiSettingData.Devices));
                if (error != null)
                {
                    _uiGlobal.ShowMessage(error.GetMessageWithCtiName());
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// CTI切断メニューの選択可否を取得する
        /// </summary>
        public bool CanDisconnect()
        {
            // A retrying connection also enables disconnect, matching the HasError state in
            // GetConnectionStatus.
            return _deviceManager.HasConnection() || _deviceManager.HasRetryConnection();
        }

        /// <summary>
        /// CTIデバイスを切断する
        /// </summary>
		public void Disonnect()
		{
			_deviceManager.CloseAll();
		}
		#endregion


		#region 機能切替

        /// <summary>
        /// CTI機能の切替を行う(メニュー選択)
        /// </summary>
        public async void SwitchFunction()
        {
            // The same permission also guards SwitchMultiTelNo.
            if (!DbPermissions.CanUseDbFunction(DbFunctionType.CtiOnOff))
            {
                _uiGlobal.ShowNotPermittedMessage("CTI利用切替");
                return;
            }

            var useCti = !CtiSettingData.UseCti;
            var message = useCti
                ? "CTIシステムを有効にしますか？\n着信時に電話番号やその関連データを表示出来るようになります。"
                : "CTIシステムを無効にしますか？";
            if (_uiGlobal.ShowMessage(message, @"CTIシステム", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            {
                return;
            }

            // The current instance is taken as the snapshot just before copying, so a shared
            // update arriving during the send is caught by the comparison.
            var prevSettingData = CtiSettingData;
            var setting = DuplicateSetting();
            setting.UseCti = useCti;
            // If the update fails, neither connecting help nor disconnecting happens.
            if (!await UpdateSetting(setting, prevSettingData, true))
            {
                return;
            }

            if (useCti)
            {
                // Onにしたら終了
                if (!CanConnect())
                {
                    _uiGlobal.ShowMessage("引き続き接続機器の設定を行って下さい。\nCTI機器がない場合は、[CTI]→[CTIシミュレーション] メニューから着信シミュレーションが可能です。");
                    OpenSetting();
                }
            }
            else
            {
                // Offにしたら切断
                Disonnect();
            }
        }

        public bool IsFunctionEnabled()
        {
            return CtiSettingData.UseCti;
        }

        public async void SwitchMultiTelNo()
        {
            if (!DbPermissions.CanUseDbFunction(DbFunctionType.CtiOnOff))
            {
                _uiGlobal.ShowNotPermittedMessage("CTI利用切替");
                return;
            }

            var window = new CtiMultiTelNoWindow(_uiGlobal)
            {
                Owner = _uiGlobal.GetWindow(),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                UseMultiTelNo = CtiSettingData.UseMultiTelNo
            };
            // Only an OK result continues; the outcome of UpdateSetting is not checked further,
            // since it shows its own messages.
            var ret = window.ShowDialog();
            if (ret != true)
            {
                return;
            }

            var prevSettingData = CtiSettingData;
            var setting = DuplicateSetting();
            setting.UseMultiTelNo = window.UseMultiTelNo;
            await UpdateSetting(setting, prevSettingData, true);
        }

        public bool IsMultiTelNoEnabled()
        {
            return CtiSettingData.UseMultiTelNo;
        }

        public bool CanShowPopup(CtiPopupInfo popupInfo)
        {
            // Stopping overrides every group rule.
            if (IsPopupStop)
            {
                return false;
            }
            
            var assign = CtiSettingData.DestGroupAssign;
            // Group filtering applies only with multi-number on and SelectGroup set; a matched
            // group must be listed in ShowGroupIds, and an unmatched call follows
            // ShowUndefinedGroup.
            if (CtiSettingData.UseMultiTelNo && assign?.SelectGroup == true)
            {
                var group = FindDestGroupItem(popupInfo);
                if (group != null)
                {
                    if (assign.ShowGroupIds?.Contains(group.GroupId) != true)
                    {
                        return false;
                    }
                }
                else
                {
                    if (assign.ShowUndefinedGroup == false)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        public bool ShouldAddHistory(CtiPopupInfo popupInfo)
        {
            if (!CtiSettingData.Popup.UseHistory)
            {
                return false;
            }

            // With multi-number off FindDestGroupItem gives null, so every call is recorded while
            // history is on; otherwise the matched group's SaveHistory decides.
            var group = FindDestGroupItem(popupInfo);
            return group == null || group.SaveHistory;
        }
        #endregion

        /// <summary>
        /// Closes the simulator, the devices and the popups; the setting and group windows are not
        /// closed here.
        /// </summary>
        public void CloseAll()
        {
            _simulationWindow?.Close();

            _deviceManager.CloseAll();
            _popupManager.CloseAll();
        }

        [CanBeNull]
        private Action<string> GetLogAction(string name, string logPath)
        {
            if (string.IsNullOrEmpty(logPath))
            {
                return null;
            }

            try
            {
                // The header holds the product version, the log name, the current time and the
                // process id, and writing it checks early that the file can be written.
                var meggage = string.Format("=== Ver.{0}, {1}, {2}, Process={3} ===\r\n", AppData.ProductVersion, name,
                    DateTime.Now, System.Diagnostics.Process.GetCurrentProcess().Id);
                File.AppendAllText(logPath, meggage);
                // Later messages are appended unchanged, with no added line breaks.
                return msg => File.AppendAllText(logPath, msg);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            // Reached only after an IO or access failure; other exceptions propagate to the
            // constructor.
            _uiGlobal.ShowMessage("ログファイルが作成できません。\n" + logPath);
            return null;
        }

        private static readonly Logger Log = Logger.Get(nameof(CtiManager));

        private static void DebugLogout(string msg)
        {
        }

        private static void CtiLogout(string msg)
        {
            // The relative name is resolved against the process's current directory.
            File.AppendAllText("_cti.log", msg);
        }

        private static void SipLogout(string msg)
        {
            File.AppendAllText("_sip.log", msg);
        }
    }
}
