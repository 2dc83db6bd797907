/*
 * A settings panel that holds one DevicePart per CTI device setting inside DevicePanel. Parts come
 * from the settings passed to the constructor, from auto-detection (which replaces them all), or
 * by hand from a menu of CTI types. Connect and disconnect run on the device manager inside a
 * WaitingDialog, using the settings read back from the parts at click time. UpdateControls has to
 * follow every change to DevicePanel so that the description and the buttons track whether any
 * part exists. The public members let the owning dialog validate, collect settings, and, via
 * Closed, drop connections made for settings that were not in the original array.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Cti;
using CommonData;
using UiSupporting;
using UiSupporting.Dialogs;
using UiSupporting.UiUtilities;
using UtilitiesLib.Basic;

namespace Main.Cti.Setting.Device {
	/// <summary>
	/// CtiDeviceSetting.xaml の相互作用ロジック
	/// </summary>
	public partial class CtiDeviceSetting : UserControl {
		readonly UiGlobal _uiGlobal;

		readonly CtiDeviceManager _ctiDeviceManager;

		/// <summary>
		/// Baseline array from the constructor, which may be null. HasNewConnection and Closed
		/// treat any setting absent from it as new.
		/// </summary>
		readonly DeviceSetting[] _orgDeviceSettings;

		/// <summary>
		/// Counts every child of the panel, not only DevicePart instances.
		/// </summary>
		public bool HasSetting {
			get {
				return DevicePanel.Children.Count > 0;
			}
		}

		public bool IsAutoConnect {
			get {
				return AutoConnectCheckBox.IsChecked.GetValueOrDefault();
			}
		}

		public CtiDeviceSetting(UiGlobal uiGlobal, CtiDeviceManager ctiDeviceManager, DeviceSetting[] deviceSettings, bool isAutoConnect) {
			InitializeComponent();
			_uiGlobal = uiGlobal;
			_ctiDeviceManager = ctiDeviceManager;

			_orgDeviceSettings = deviceSettings;
			// SettingTextBlock stays visible only when MainInfo.IsBrirarel is true.
			if (!MainInfo.IsBrirarel) {
				SettingTextBlock.Visibility = Visibility.Collapsed;
			}

			AutoConnectCheckBox.IsChecked = isAutoConnect;

			// Each AddDevicePart call already runs UpdateControls. This extra call sets the
			// initial state when the array is null or empty and no part is added.
			AddDeviceParts(deviceSettings);
			UpdateControls();

			Loaded += CtiDeviceSettingLoaded;
			AutoDetectionButton.Click += AutoDetectionButtonClick;
			AddDeviceButton.Click += AddDeviceButtonClick;
			SettingHyperlink.Click += (a, b) => uiGlobal.JumpWebPage("https://www.vendor.example/_cti_device_setting/");
			ConnectButton.Click += ConnectButtonClick;
			DisconnectButton.Click += DisconnectButtonClick;
			OpenDeviceManagerButton.Click += (a, b) => Process.Start("devmgmt.msc");
			FirewallButton.Click += FirewallButtonClick;
		}

		void CtiDeviceSettingLoaded(object sender, RoutedEventArgs e) {
			// Unsubscribing here makes the checkbox setup run on the first Loaded only, even if
			// the control is loaded again later.
			Loaded -= CtiDeviceSettingLoaded;
			ControlUtility.SetupCheckBox(AutoConnectCheckBox);
		}

		void AutoDetectionButtonClick(object sender, RoutedEventArgs e) {
			// The confirmation appears only when there are parts to lose. Choosing anything but OK
			// leaves the panel untouched.
			if (DevicePanel.Children.Count > 0) {
				if (_uiGlobal.ShowMessage("現在の設定はすべて削除されます。よろしいですか？", null, MessageBoxButton.OKCancel) != MessageBoxResult.OK) {
					return;
				}
			}

			var dialog = new WaitingDialog {
				Owner = this.FindWindow(),
				RunWithTask = true,
				CanCancel = true,
				ProgressFunc = progress => _ctiDeviceManager.AutoDetect(progress),
			};
			dialog.ShowDialog();
			// Any result that is not a DeviceSetting array, including null, keeps the current
			// parts.
			var deviceSettings = dialog.Result as DeviceSetting[];
			if (deviceSettings == null) {
				return;
			}

			DevicePanel.Children.Clear();
			AddDeviceParts(deviceSettings);
			UpdateControls();

			ShowRemarkMessage(deviceSettings);
		}

		/// <summary>
		/// One follow-up message is shown per used device with a known type. FlatRate01 gets one
		/// only when its extension number is empty, and Aloha always gets one. For example, one
		/// unused setting plus one used Aloha setting gives just the Aloha message. The not-found
		/// message appears only when no used, initialized setting exists.
		/// </summary>
		void ShowRemarkMessage(DeviceSetting[] deviceSettings) {
			var hasUsedDevice = false;
			foreach (var deviceSetting in deviceSettings) {
				if (!deviceSetting.IsUsed) {
					continue;
				}

				var ctiType = deviceSetting.GetCtiType();
				if (ctiType == CtiType.Uninitialized) {
					continue;
				}

				hasUsedDevice = true;

				switch (ctiType) {
					case CtiType.FlatRate01: {
						if (string.IsNullOrEmpty(deviceSetting.SipInfo.ExtensionNumber)) {
							_uiGlobal.ShowMessage("ひかりルーターが見つかりましたが自動設定出来ませんでした。手動で設定を行って下さい。ひかりルーターで内線利用有りに設定されていない場合は、ひかりルーターの設定も必要です。");
						}
					}
					break;

					case CtiType.Aloha: {
						_uiGlobal.ShowMessage("アロハND5/6が見つかりました。お使いの電話機の電話機種別を指定して下さい。");
					}
					break;
				}
			}

			if (!hasUsedDevice) {
				_uiGlobal.ShowMessage("CTI機器が見つかりませんでした。");
			}
		}

		void AddDeviceParts(IEnumerable<DeviceSetting> deviceSettings) {
			if (deviceSettings == null) {
				return;
			}

			foreach (var deviceSetting in deviceSettings) {
				AddDevicePart(deviceSetting);
			}
		}

		void AddDevicePart(DeviceSetting deviceSetting) {
			var devicePart = new DevicePart(deviceSetting);
			AddDevicePart(devicePart);
		}

		void AddDevicePart(CtiType ctiType) {
			var devicePart = new DevicePart(ctiType);
			AddDevicePart(devicePart);
		}

		void AddDevicePart(DevicePart devicePart) {
			DevicePanel.Children.Add(devicePart);

			// Deleting a part first disconnects whatever setting the part holds at that moment,
			// then removes the part and refreshes the buttons.
			devicePart.Deleted += (a, b) => {
				_ctiDeviceManager.Disconnect(devicePart.GetSetting(), true, false);
				DevicePanel.Children.Remove(devicePart);
				UpdateControls();
			};

			UpdateControls();
		}

		void AddDeviceButtonClick(object sender, RoutedEventArgs e) {
			var menu = new ContextMenu();
			// Uninitialized, Other and the kinds no manager connects (Monitoring,
			// TapiServerExtention) are never offered in the menu. Only concrete device types
			// can be added by hand.
			foreach (var ctiType in SignAttribute.GetOrderdEnums<CtiType>()) {
				switch (ctiType) {
					case CtiType.Uninitialized:
					case CtiType.Other:
					case CtiType.Monitoring:
					case CtiType.TapiServerExtention:
						continue;
					default:
						menu.Items.Add(CreateCtiTypeMenu(ctiType));
						break;
				}
			}
			menu.IsOpen = true;
		}

		MenuItem CreateCtiTypeMenu(CtiType ctiType) {
			var menu = new MenuItem {Header = NameAttribute.GetName(ctiType)};
			menu.Click += (a, b) => AddDevicePart(ctiType);
			return menu;
		}

		void ConnectButtonClick(object sender, RoutedEventArgs e) {
			try {
				// Validation errors are reported through the exception's Process, and nothing
				// connects.
				CheckSetting();
			} catch (CtiSettingErrorException e2) {
				e2.Process(_uiGlobal, null);
				return;
			}

			var settings = GetSettings();
			// A false result from firewall registration stops the connect.
			if (!CtiManager.RegisterWindowsFirewallIfNeed(_uiGlobal, settings)) {
				return;
			}

			var dialog = new WaitingDialog {
				Owner = this.FindWindow(),
				RunWithTask = true,
			};

			// Action is assigned after construction because the lambda needs the dialog itself.
			// Exit hands Connect's return value back as Result, and a CtiError there is reported
			// to the user.
			dialog.Action = () => dialog.Exit(_ctiDeviceManager.Connect(settings));

			dialog.ShowDialog();
			var error = dialog.Result as CtiError;
			if (error != null) {
				_uiGlobal.ShowMessage(error.GetMessageWithCtiName());
			}
		}

		void DisconnectButtonClick(object sender, RoutedEventArgs e) {
			var dialog = new WaitingDialog {
				Owner = this.FindWindow(),
				RunWithTask = true,
			};

			// The settings are read here, before the dialog's task runs, so the action works on a
			// fixed array.
			var settings = GetSettings();
			dialog.Action = () => {
				_ctiDeviceManager.DisconnectAll(settings);
				dialog.Exit(null);
			};

			dialog.ShowDialog();
		}

		void FirewallButtonClick(object sender, RoutedEventArgs e) {
			var manager = new WindowsFirewallManager(_uiGlobal);
			manager.Register(false);
		}

		void UpdateControls() {
			var hasSetting = HasSetting;
			DescriptionTextBlock.Visibility = hasSetting ? Visibility.Collapsed : Visibility.Visible;
			ConnectButton.IsEnabled = hasSetting;
			DisconnectButton.IsEnabled = hasSetting;
		}

		public void CheckSetting() {
			// Each part validates itself first, so a part's error is raised before the
			// auto-connect rule is checked.
			foreach (var part in DevicePanel.Children.OfType<DevicePart>()) {
				part.CheckSetting();
			}

			if (IsAutoConnect) {
				if (!HasSetting) {
					ThrowException("自動接続を行うには、最低一つは機器の設定が必要です。", AutoConnectCheckBox);
				}
			}
		}

		static void ThrowException(string msg, IInputElement errorElement) {
			throw new CtiSettingErrorException(msg, CtiSettingTab.Device, errorElement);
		}

		public DeviceSetting[] GetSettings() {
			return DevicePanel.Children.OfType<DevicePart>().Select(part => part.GetSetting()).ToArray();
		}

		/// <summary>
		/// Membership uses DeviceSetting equality through the HashSet. Returns true if any current
		/// setting missing from the baseline is connected.
		/// </summary>
		public bool HasNewConnection() {
			var pars = new HashSet<DeviceSetting>(_orgDeviceSettings ?? Enumerable.Empty<DeviceSetting>());

			return GetSettings().Any(setting => !pars.Contains(setting) && _ctiDeviceManager.IsConnected(setting));
		}

		/// <summary>
		/// OK keeps all connections. Any other close disconnects only the settings missing from the
		/// baseline, and baseline settings stay as they are.
		/// </summary>
		public void Closed(bool isOk) {
			if (isOk) {
				return;
			}

			var pars = new HashSet<DeviceSetting>(_orgDeviceSettings ?? Enumerable.Empty<DeviceSetting>());
			foreach (var setting in GetSettings()) {
				if (pars.Contains(setting)) {
					continue;
				}

				_ctiDeviceManager.Disconnect(setting, true, false);
			}
		}
	}
}
