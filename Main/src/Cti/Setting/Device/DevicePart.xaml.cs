using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Cti;
using Cti.Com;
using Cti.Sip;
using CommonData;

namespace Main.Cti.Setting.Device {
	/// <summary>
	/// One device row of the device tab: a COM port device or a SIP line. GetSetting writes the
	/// row into the DeviceSetting it was made with and returns that same object, which keeps the
	/// device's connection.
	/// </summary>
	public partial class DevicePart : UserControl {
		readonly DeviceSetting _setting;

		public event EventHandler Deleted;

		public DevicePart(DeviceSetting deviceSetting) {
			InitializeComponent();
			_setting = deviceSetting;

			var ctiType = deviceSetting.GetCtiType();
			CtiTypeTextBlock.Text = NameAttribute.GetName(ctiType);
			UseCheckBox.IsChecked = deviceSetting.IsUsed;

			// A connected device is shown but not edited.
			var isConnected = deviceSetting.Status == ConnectionStatus.Connect;
			StatusTextBlock.Text = isConnected ? "（接続中）" : null;
			ComGrid.IsEnabled = SipGrid.IsEnabled = !isConnected;

			var com = deviceSetting.ComInfo;
			var sip = deviceSetting.SipInfo;
			ComGrid.Visibility = com != null ? Visibility.Visible : Visibility.Collapsed;
			SipGrid.Visibility = com == null && sip != null ? Visibility.Visible : Visibility.Collapsed;
			if (com != null) {
				PortNameTextBox.Text = com.PortName;
				PhoneKindComboBox.ItemsSource = Enum.GetValues(typeof(AlohaPhoneKind)).Cast<AlohaPhoneKind>()
					.Select(kind => new ComboBoxItem { Content = NameAttribute.GetName(kind), Tag = kind }).ToArray();
				PhoneKindComboBox.SelectedIndex = Array.IndexOf(Enum.GetValues(typeof(AlohaPhoneKind)), com.PhoneKind);
				// Only the Aloha devices ask which telephone is attached.
				var isAloha = ctiType == CtiType.AlohaND3 || ctiType == CtiType.AlohaND4 || ctiType == CtiType.AlohaND5;
				PhoneKindLabel.Visibility = PhoneKindComboBox.Visibility = isAloha ? Visibility.Visible : Visibility.Collapsed;
			} else if (sip != null) {
				HostTextBox.Text = sip.Host;
				SipPortTextBox.Text = sip.SipPort;
				ExtensionNumberTextBox.Text = sip.ExtensionNumber;
				PasswordBox.Password = sip.Password;
				ProxyTextBox.Text = sip.Proxy;
				ProxyPortTextBox.Text = sip.ProxyPort;
			}

			DeleteButton.Click += (a, b) => Deleted?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// A new device of the type: the SIP lines (ひかり, SIP) get a SipInfo, the others a COM port.
		/// </summary>
		public DevicePart(CtiType ctiType) : this(CreateSetting(ctiType)) {
		}

		static DeviceSetting CreateSetting(CtiType ctiType) {
			switch (ctiType) {
				case CtiType.Hikari:
				case CtiType.HikariMetal:
				case CtiType.SIP:
					return new DeviceSetting { SipInfo = new SipInfo { CtiType = ctiType } };
				default:
					return new DeviceSetting { ComInfo = new ComInfo { CtiType = ctiType } };
			}
		}

		public DeviceSetting GetSetting() {
			_setting.IsUsed = UseCheckBox.IsChecked.GetValueOrDefault();
			var com = _setting.ComInfo;
			var sip = _setting.SipInfo;
			if (com != null) {
				com.PortName = PortNameTextBox.Text.Trim();
				if (PhoneKindComboBox.SelectedItem is ComboBoxItem item) {
					com.PhoneKind = (AlohaPhoneKind)item.Tag;
				}
			} else if (sip != null) {
				sip.Host = HostTextBox.Text.Trim();
				sip.SipPort = SipPortTextBox.Text.Trim();
				sip.ExtensionNumber = ExtensionNumberTextBox.Text.Trim();
				sip.Password = PasswordBox.Password;
				sip.Proxy = ProxyTextBox.Text.Trim();
				sip.ProxyPort = ProxyPortTextBox.Text.Trim();
			}
			return _setting;
		}

		/// <summary>
		/// Unused rows are not checked.
		/// </summary>
		public void CheckSetting() {
			var setting = GetSetting();
			if (!setting.IsUsed) {
				return;
			}
			if (setting.ComInfo != null) {
				if (!setting.ComInfo.CheckPortName()) {
					ThrowException("COMポートを COM1 の形式で入力して下さい。", PortNameTextBox);
				}
			} else if (setting.SipInfo != null) {
				var sip = setting.SipInfo;
				if (string.IsNullOrEmpty(sip.Host)) {
					ThrowException("SIPサーバを入力して下さい。", HostTextBox);
				}
				if (sip.GetSipPort() < 0) {
					ThrowException($"ポートは {SipInfo.SipPortMin}～{SipInfo.SipPortMax} の数値で入力して下さい。", SipPortTextBox);
				}
				if (sip.IsExistProxy() && sip.GetProxyPort() < 0) {
					ThrowException($"ポートは {SipInfo.SipPortMin}～{SipInfo.SipPortMax} の数値で入力して下さい。", ProxyPortTextBox);
				}
			}
		}

		static void ThrowException(string msg, IInputElement errorElement) {
			throw new CtiSettingErrorException(msg, CtiSettingTab.Device, errorElement);
		}
	}
}
