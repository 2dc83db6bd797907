/*
 * Hosts three settings tabs (device, popup and custom), built from the parts of a CtiSettingData,
 * and restricts them by database permissions. OK runs CheckSetting on each enabled tab. A
 * CtiSettingErrorException keeps the window open and points the user at the faulty tab; otherwise
 * IsOk is set and the window closes. Closing without OK asks for confirmation when the device tab
 * has a new connection, and the user can cancel the close. Callers read IsOk and then call
 * UpdateSettingTo to copy the tab values into a settings object.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Main.Cti.Setting.Device;
using Main.Cti.Setting.Popup;
using Main.Cti.Setting.Custom;
using UiSupporting;
using DataStructure.Permissions;
using UiSupporting.Commands;
using System.ComponentModel;

namespace Main.Cti.Setting
{
    public partial class CtiSettingWindow : Window
    {
        private readonly UiGlobal _uiGlobal;

        private readonly CtiDeviceSetting _deviceSettingTab;
        private readonly CtiPopupSetting _popupSettingTab;
        private readonly CtiCustomSetting _customSettingTab;

        public CtiSettingData PrevSettingData { get; }

        /// <summary>
        /// Set only after CheckSetting passes in OkButtonClick. WindowClosing reads it to skip the
        /// confirmation, and it is passed to the device tab when the window has closed.
        /// </summary>
        public bool IsOk { get; private set; }

        private DbPermissionsHolder DbPermissions => _uiGlobal.DbPermissions;

        public CtiSettingWindow(UiGlobal uiGlobal, CtiDeviceManager ctiDeviceManager, CtiSettingData ctiSettingData)
        {
            InitializeComponent();
            _uiGlobal = uiGlobal;

            PrevSettingData = ctiSettingData;

            CtiDeviceTabItem.Content = _deviceSettingTab = new CtiDeviceSetting(uiGlobal, ctiDeviceManager, ctiSettingData.Devices, ctiSettingData.AutoConnect);
            CallingPopupTabItem.Content = _popupSettingTab = new CtiPopupSetting(uiGlobal, ctiSettingData.Popup, ctiSettingData.UseMultiTelNo);
            CustomNoticeTabItem.Content = _customSettingTab = new CtiCustomSetting(uiGlobal, ctiSettingData.Custom);

            // When MainInfo.IsBrirarel is true, each tab without its permission is disabled, and
            // the first tab still enabled, taken in device, popup, custom order, is selected. If
            // none is enabled, the selection is left unchanged. Otherwise the popup and custom
            // tabs are hidden.
            if (MainInfo.IsBrirarel)
            {
                if (!DbPermissions.CanUseDbFunction(DbFunctionType.CtiDeviceSetting))
                {
                    // The tab content is disabled as well because SetActive and CheckSetting test
                    // the content's IsEnabled, so a disabled tab is neither selected nor
                    // validated.
                    CtiDeviceTabItem.IsEnabled = _deviceSettingTab.IsEnabled = false;
                }
                if (!DbPermissions.CanUseDbFunction(DbFunctionType.CtiPopupSetting))
                {
                    CallingPopupTabItem.IsEnabled = _popupSettingTab.IsEnabled = false;
                }
                if (!DbPermissions.CanUseDbFunction(DbFunctionType.CtiCustomSetting))
                {
                    CustomNoticeTabItem.IsEnabled = _customSettingTab.IsEnabled = false;
                }

                if(_deviceSettingTab.IsEnabled)
                {
                    MainTabControl.SelectedItem = CtiDeviceTabItem;
                }
                else if(_popupSettingTab.IsEnabled)
                {
                    MainTabControl.SelectedItem = CallingPopupTabItem;
                }
                else if(_customSettingTab.IsEnabled)
                {
                    MainTabControl.SelectedItem = CustomNoticeTabItem;
                }
            }
            else
            {
                CallingPopupTabItem.Visibility = Visibility.Collapsed;
                CustomNoticeTabItem.Visibility = Visibility.Collapsed;
            }

            OkButton.Click += OkButtonClick;
            CancelButton.Command = new WindowCloseCommand(this);
            Closing += WindowClosing;
            // Closed runs only when Closing was not cancelled, so the device tab always receives
            // the final OK or cancel outcome.
            Closed += (_, _) => _deviceSettingTab.Closed(IsOk);
        }

        /// <summary>
        /// Requests for a disabled tab, and None, leave the selection unchanged; values outside the
        /// enum throw.
        /// </summary>
        internal void SetActive(CtiSettingTab tab)
        {
            switch (tab)
            {
                case CtiSettingTab.Device:
                    if (!_deviceSettingTab.IsEnabled) break;
                    MainTabControl.SelectedItem = CtiDeviceTabItem;
                    break;
                case CtiSettingTab.Popup:
                    if (!_popupSettingTab.IsEnabled) break;
                    MainTabControl.SelectedItem = CallingPopupTabItem;
                    break;
                case CtiSettingTab.Custom:
                    if (!_customSettingTab.IsEnabled) break;
                    MainTabControl.SelectedItem = CustomNoticeTabItem;
                    break;
                case CtiSettingTab.None:
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(tab));
            }
        }

        private void OkButtonClick(object? sender, RoutedEventArgs e)
        {
            try
            {
                CheckSetting();
            }
            catch (CtiSettingErrorException ex)
            {
                ex.Process(_uiGlobal, this);
                // Returning here keeps IsOk false and the window open, with focus on the field
                // that failed.
                return;
            }

            IsOk = true;

            Close();
        }

        // 設定を確定する前の設定チェックです。
        // エラーがあれば例外CtiSettingErrorExceptionを投げてください。
        private void CheckSetting()
        {
            // Tabs are checked in device, popup, custom order, so the first failure found is the
            // one reported.
            if (_deviceSettingTab.IsEnabled)
            {
                _deviceSettingTab.CheckSetting();
            }
            if (_popupSettingTab.IsEnabled)
            {
                _popupSettingTab.CheckSetting();
            }
            if(_customSettingTab.IsEnabled)
            {
                _customSettingTab.CheckSetting();
            }
        }

        private void WindowClosing(object? sender, CancelEventArgs e)
        {
            // 「OK」以外が押されたとき
            if (IsOk) return;

            // Reached for the cancel button, the title-bar close and any Close without OK.
            // Declining the message sets e.Cancel, which keeps the window open.
            if (_deviceSettingTab.HasNewConnection())
            {
                if (_uiGlobal.ShowMessage("キャンセルすると接続状態も元の状態に戻ります(切断されます)。よろしいですか？", "確認", MessageBoxButton.OKCancel, null) != MessageBoxResult.OK)
                {
                    e.Cancel = true;
                }
            }
        }

        /// <summary>
        /// Writes all four values without testing IsEnabled, so disabled tabs contribute their
        /// current values too.
        /// </summary>
        public void UpdateSettingTo(CtiSettingData setting)
        {
            setting.AutoConnect = _deviceSettingTab.IsAutoConnect;
            setting.Devices = _deviceSettingTab.GetSettings();
            setting.Popup = _popupSettingTab.GetSetting();
            setting.Custom = _customSettingTab.GetSetting();
        }
    }
}
