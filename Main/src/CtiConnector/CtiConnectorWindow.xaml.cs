/*
 * Runs the main window of the CTI connector: it shows connection state, a scrolling status line
 * and trial or developing-mode notices, and lets the user keep the app resident in the tray. The
 * constructor wires the status accessors, runs activation, applies saved settings and attaches all
 * UI handlers; WindowLoaded then restores layout, hooks network and device-arrival events and may
 * auto-connect. Residency is kept in two places, a per-user Run registry value and the tray icon,
 * and a resident window hides on close instead of exiting. Closing for real always ends in
 * CtiStarter.Exit, which terminates the process.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Net.NetworkInformation;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using DataStructure;
using DataStructure.Config;
using Main.Data;
using Main.StatusArea;
using Microsoft.Win32;
using UiSupporting;
using UiSupporting.UiUtilities;
using WebApiCommon;
using WebApiCommon.CtiActivation;

namespace Main.CtiConnector {
	public partial class CtiConnectorWindow : IMainWindow {
		private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
		private const string RegName = @"CtiConnector.F";

		private readonly UiGlobal _uiGlobal;
		private readonly CtiStarter _ctiStarter;
		private readonly Action _staredAction;
		private readonly CtiActivationManager _activationManager;

		private MainContainer Main => _uiGlobal.Container<MainContainer>();

		private readonly StatusManager _statusManager;
		private readonly StatusMessageAccessorSet _statusMessageAccessorSet;
		private readonly StatusMessageAccessor _lowestStatusAccessor;
		private readonly CtiConnectorLayoutManager _layoutManager;

		private System.Windows.Forms.NotifyIcon _notifyIcon;

		/// <summary>
		/// Set only by Quit; lets WindowClosing go ahead even when the window is resident.
		/// </summary>
		private bool _hasCloseRequest;
		private Timer _developingTimer;
		/// <summary>
		/// Generation counter for the status marquee; each UpdateStatusArea bumps it so that any
		/// older scrolling loop sees a different id and stops.
		/// </summary>
		private int _messageId;

		private Main.Cti.CtiManager CtiManager => Main.CtiManager;

		public bool IsResident {
			get => ResidentCheckBox.IsChecked.GetValueOrDefault();
			set => ResidentCheckBox.IsChecked = value;
		}

		readonly NonReentrantBlock _setResidentBlock = new NonReentrantBlock ();

		public CtiConnectorWindow(UiGlobal uiGlobal, Action staredAction, CtiStarter ctiStarter) {
			InitializeComponent();

			_uiGlobal = uiGlobal;
			_ctiStarter = ctiStarter;
			_activationManager = new CtiActivationManager (uiGlobal, this);
			// Registered before the status manager and activation manager are used, so later calls
			// through uiGlobal can reach this window.
			_uiGlobal.SetMainWindow((IMainWindow)this);

			this._statusManager = new StatusManager (uiGlobal, StatusMessageBlock);
			this._statusMessageAccessorSet = new StatusMessageAccessorSet (this._statusManager);
			this.CtiManager.ErrorStatusAccessor = this._statusMessageAccessorSet.CtiErrorStatus;

			this._layoutManager = new CtiConnectorLayoutManager (this);

			this._lowestStatusAccessor = this._statusManager.GetAccessor();

			this.UpdateTitle();

			this.ResidentHelpLink.SetHelp ("常駐すると Windows にログイン時に自動的に起動して、タスクトレイに入ります。\nウィンドウの×ボタンを押しても終了しなくなります。");

			this.VersionTextBlock.Text = $"バージョン {AppData.ProductVersion}";

			// When Activate fails, the started callback runs right away so the activation dialog
			// can be shown; cancelling that dialog exits the process. On success the callback is
			// stored and only run in WindowLoaded, once the window is shown.
			if (!_activationManager.Activate ()) {
				//起動完了
				staredAction.Invoke ();

				if (!this.ShowActivationWindow()) {
					ctiStarter.Exit ();
					return;
				}
			}else {
				_staredAction = staredAction;
			}

			// Sets IsResident before the Checked/Unchecked handlers are attached below, so loading
			// the saved value does not rewrite the registry or save the settings again;
			// SetResidentUi is called directly instead.
			ctiStarter.LoadAppSetting(this);

			this.SetResidentUi(this.IsResident);

			this.UpdateConnectButton ();
			this.UpdateCtiStatus ();
			this.UpdateStatusArea();

			this.CtiManager.SettingDataSaved += (a, b) => {
				this.UpdateConnectButton();
			};

			this.CtiManager.CtiStatusTrayUpdated += (a, b) => {
				this.UpdateCtiStatus();
			};

			this.ConnectButton.Click += (a, b) => {
				CtiManager.Connect();
			};

			this.DisconnectButton.Click += (a, b) => {
				CtiManager.Disonnect();
			};

			this.SettingButton.Click += (a, b) => {
				CtiManager.OpenSetting();
			};

			this.TestButton.Click += (a, b) => {
				CtiManager.OpenSimulator();
			};

			this.ActivationButton.Click += this.ActivationButtonClick;

			this.ResidentCheckBox.Checked += (a, b) => {
				this.SetResident(this.IsResident);
			};

			this.ResidentCheckBox.Unchecked += (a, b) => {
				this.SetResident(this.IsResident);
			};

			this.StatusMessageBlock.MessageChanged += (a, b) => {
				this.UpdateStatusArea();
			};

			this.Loaded += this.WindowLoaded;
			this.Closing += this.WindowClosing;
			this.Closed += (a, b) => {
				ctiStarter.Exit();
			};
		}

		private void WindowLoaded(object sender, RoutedEventArgs e) {
			// Detached at once so that layout restore, hook registration and auto-connect happen
			// only on the first Loaded.
			this.Loaded -= this.WindowLoaded;

			this._layoutManager.LoadLayout();
			// A size of zero means the window never got measured; only a measured window is fitted
			// back onto the screen.
			if (this.ActualWidth > 0 && this.ActualHeight > 0) { //ウィンドウサイズが保存サイズに変わった場合, サイズ復元
				ControlUtility.AdjustWindowSizeLocation (this, true, true, true);
			}

			if (AppData.ResidentRequest) {
				this.HideToTray ();
			}

			AppData.SetMainWindowActivated (this.ActivatedHandler);

			//ネットワークの復帰を検知して自動ログイン
			NetworkChange.NetworkAvailabilityChanged += this.NetworkAvailabilityChanged;

			HwndSource source = HwndSource.FromHwnd (new WindowInteropHelper (this).Handle);
			source.AddHook (this.WndProc);
			// Null when activation needed the dialog, because the constructor already ran the
			// callback in that case.
			_staredAction?.Invoke ();

			var ctiManager = this.Main.CtiManager;
			if (ctiManager.CtiSettingData.AutoConnect && ctiManager.CanConnect ()) {
				// The callback brings the window forward after connecting; it is queued at Loaded
				// priority so it runs after pending layout.
				ctiManager.Connect (() => this.Dispatcher.BeginInvoke (new Action(this.ActivateWindow), System.Windows.Threading.DispatcherPriority.Loaded));
			}
		}

		private void NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e) {
			SystemEventType type = e.IsAvailable ? SystemEventType.NetworkAvailable : SystemEventType.NetworkUnavailable;
			_uiGlobal.SystemEventOccurred (type);
		}

		private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) {
			const int WmDeviceChange = 0x0219;
			const int DbtDeviceArrival = 0x8000;

			// Only WM_DEVICECHANGE with DBT_DEVICEARRIVAL is forwarded; handled is never set and
			// zero is returned, so every message still gets its normal processing.
			if (msg == WmDeviceChange && wParam.ToInt32 () == DbtDeviceArrival) {
				_uiGlobal.SystemEventOccurred (SystemEventType.DeviceArrival);
			}

			return IntPtr.Zero;
		}

		private void ActivatedHandler(object sender, EventArgs e) {
			// ReSharper disable once AssignNullToNotNullAttribute
			this.Dispatcher.BeginInvoke (new Action (this.ActivateWindow));
		}

		internal void UpdateTitle() {
			this.Title = this._uiGlobal.AppName;
		}

		private void UpdateConnectButton() {
			var status = this.CtiManager.GetConnectionStatus();
			var visible = status != Cti.CtiConnectionStatus.NoSetting;

			// Both buttons share one enabled state: they are disabled only when no CTI setting
			// exists.
			this.ConnectButton.IsEnabled = this.DisconnectButton.IsEnabled = visible;
		}

		private void UpdateCtiStatus() {
			// All three indicators are collapsed first, so exactly one ends up visible; NoSetting
			// and Disconnected both show the disconnected one, and any other status throws.
			this.ConnectRectangle.Visibility = this.ConnectErrorRectangle.Visibility = this.DisconnectRectangle.Visibility = Visibility.Collapsed;
			var connectionStatus = this.CtiManager.GetConnectionStatus();

			switch (connectionStatus) {
				case Cti.CtiConnectionStatus.NoSetting:
					this.DisconnectRectangle.Visibility = Visibility.Visible;
					break;
				case Cti.CtiConnectionStatus.Connected:
					this.ConnectRectangle.Visibility = Visibility.Visible;
					break;
				case Cti.CtiConnectionStatus.HasError:
					this.ConnectErrorRectangle.Visibility = Visibility.Visible;
					break;
				case Cti.CtiConnectionStatus.Disconnected:
					this.DisconnectRectangle.Visibility = Visibility.Visible;
					break;
				default:
					throw new ArgumentOutOfRangeException ();
			}
		}

		private void UpdateStatusArea() {
			this._messageId++;

			// The tooltip and scroll offset are reset at once, and the measuring step is queued at
			// Loaded priority so that the new message's ActualWidth has been laid out before it is
			// compared.
			this.StatusPanel.ToolTip = null;
			this.StatusMessageBlock.ClearValue(Canvas.LeftProperty);

			this.Dispatcher.BeginInvoke(
				new Action(() => this.UpdateStatusAreaInternal(this._messageId)), System.Windows.Threading.DispatcherPriority.Loaded);
		}

		/// <summary>
		/// Scrolls the message only when it is wider than the panel: it shows the start for 2000
		/// ms, then moves one unit left every 30 ms. With a width of 300 the last frame is at -299;
		/// at -300 it goes back to 0 and pauses again. The loop ends when a newer call changes
		/// _messageId.
		/// </summary>
		private async void UpdateStatusAreaInternal(int id) {
			if (id != this._messageId) {
				return;
			}

			if (this.StatusMessageBlock.ActualWidth <= this.StatusPanel.ActualWidth) {
				return;
			}

			this.StatusPanel.ToolTip = this.StatusMessageBlock.Message;

			double width = this.StatusMessageBlock.ActualWidth;
			double left = 0;

			while (id == this._messageId) {
				if (left <= -width) {
					left = 0;
				}
				this.StatusMessageBlock.SetValue(Canvas.LeftProperty, left);
				await Task.Delay(left < 0 ? 30 : 2000);
				left--;
			}
		}

		private void ActivationButtonClick(object sender, RoutedEventArgs e) {
			var requester = this._activationManager.Load ();
			var resellerId = CtiConnectorRequest.GetProductResellerId(requester.Infos);

			if (resellerId.IsValid && this._uiGlobal.ShowMessage("既にアクティベーション済みです。別のコードでアクティベーションしますか？",
				    "再アクティベーション", MessageBoxButton.YesNo) != MessageBoxResult.Yes) {
				return;
			}

			this.ShowActivationWindow();
		}

		private bool ShowActivationWindow() {
			var window =
				new CtiActivationWindow(this._uiGlobal, this._activationManager) { WindowStartupLocation = WindowStartupLocation.CenterScreen };

			window.ShowDialog();
			// A dialog closed without a result counts as false, the same as a cancel.
			return window.DialogResult.GetValueOrDefault();
		}

		public void SwitchMode(CtiActivationInfo info, int limitDateSerial) {
			// Clears the previous notice first, so a call that is neither developing mode nor
			// time-limited leaves the lowest status line empty.
			this._lowestStatusAccessor.SetMessage(null, null, false);

			// Disposes any earlier developing-mode timer before it may be replaced; a null field
			// is allowed by using.
			using (this._developingTimer) {
				this._developingTimer = null;
			}

			if (info.IsDevelopingMode) {
				this._lowestStatusAccessor.SetMessageUrl("現在、開発モードです。開発手順はこちら。", "https://www.vendor.example/_xcti_usage/", false);
				// Fires once, with no repeat period, after DevelopingHours hours; 2 hours gives 2
				// × 3,600,000 = 7,200,000 ms. The info is passed as the timer state.
				this._developingTimer = new Timer (this.ExitDevelopingMode, info, info.DevelopingHours * (3600 * 1000), -1);
				return;
			}

			if (limitDateSerial > 0) {
				var date = UtilitiesLib.Basic.TimeUtility.ParseDateSerial (limitDateSerial);
				var span = date - DateTime.Today;
				// Whole days until the limit: a limit two days after today gives 2 and shows the
				// date with the remaining days; today or any earlier date gives 0 or less and
				// shows the last-day message.
				var days = (int)span.TotalDays;

				string limitMsg = days > 0 ? $"{date:yyyy/M/d}まで(あと{days}日)試用できます。" : "本日まで試用できます。";
				this._lowestStatusAccessor.SetMessage(limitMsg	, null, false);
			}
		}

		private void ExitDevelopingMode(object state) {
			// ReSharper disable once AssignNullToNotNullAttribute
			this.Dispatcher.BeginInvoke (new Action (() => {
				this.CtiManager.Disonnect ();
				this._uiGlobal.ShowMessage ($@"{((CtiActivationInfo)state).DevelopingHours}時間経過しました。開発モードを終了します。継続するには再度実行して下さい。");
				this._ctiStarter.Exit ();
			}));
		}

		private void WindowClosing(object sender, CancelEventArgs e) {
			// A resident window ignores the close button and goes to the tray; only Quit, by
			// setting _hasCloseRequest, lets the close continue. The layout is saved only on a
			// real close.
			if (this.IsResident && !this._hasCloseRequest) {
				e.Cancel = true;
				this.HideToTray();
				return;
			}
			this._layoutManager.SaveLayout();
		}

		private void HideToTray() {
			this.Visibility = Visibility.Hidden;
			this.ShowInTaskbar = false;
		}

		private void SaveAppSetting() {
			this._ctiStarter.SaveAppSetting(this);
		}

		public void SetResident(bool resident) {
			// When the registry write fails, SetResidentInternal clears IsResident, which raises
			// Unchecked and calls SetResident again while this Run call is still active.
			this._setResidentBlock.Run (()=>this.SetResidentInternal(resident));
		}

		private void SetResidentInternal(bool resident) {
			// On failure the checkbox is reverted and nothing is saved; on success the tray icon
			// is updated first and then app.json is written.
			bool resolved = SetResidentRegistry (resident);
			if (!resolved) {
				this.IsResident = false;
				this._uiGlobal.ShowMessage("常駐に失敗しました。");
				return;
			}

			this.SetResidentUi(resident);
			this.SaveAppSetting();
		}

		private static bool SetResidentRegistry(bool resident) {
			try {
				// CreateSubKey opens the per-user Run key, creating it if it is missing. Enabling
				// stores the quoted executable path plus /resident; disabling deletes the value,
				// and a missing value is not an error.
				using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey)) {
					if (key == null) {
						return false;
					}
					if (resident) {
						//常駐
						string command = '"' + AppData.AppPath + "\" /resident";
						key.SetValue(RegName, command);
					} else {
						//常駐解除
						key.DeleteValue(RegName, false);
					}
				}
				return true;
			} catch (SecurityException) {
			} catch (System.IO.IOException) {
			} catch (UnauthorizedAccessException) {
			}
			// Reached when the key is null or on the three caught exceptions; any other exception
			// propagates to the caller.
			return false;
		}

		private void SetResidentUi(bool resident) {
			// The tray icon is created lazily on the first call with resident true and then kept;
			// later calls only toggle its visibility.
			if (resident && this._notifyIcon == null) {
				//初回、アイコンの作成
				this._notifyIcon = new System.Windows.Forms.NotifyIcon ();
				Icon icon = this._ctiStarter.TrayIcon;
				if (icon != null) {
					this._notifyIcon.Icon = icon;
				}

				var menu = new System.Windows.Forms.ContextMenuStrip();
				MainWindow.AddMenu (menu, "開く", ActivateWindow);
				MainWindow.AddMenu (menu, "終了", () => this.Quit());

				this._notifyIcon.ContextMenuStrip = menu;

				this._notifyIcon.MouseClick += (sender, args) => {
					if (args.Button == System.Windows.Forms.MouseButtons.Left) {
						// A left click hides a visible, non-minimised window to the tray and
						// otherwise restores it.
						if (this.Visibility == Visibility.Visible && this.WindowState != WindowState.Minimized) {
							this.HideToTray();
						} else {
							this.ActivateWindow();
						}
					}
				};
				// The tray text is taken from Title once, when the icon is created.
				this.UpdateTrayIconTitle();
			}

			if (this._notifyIcon != null) {
				this._notifyIcon.Visible = resident;
			}
		}

		private void UpdateTrayIconTitle() {
			if (this._notifyIcon != null) {
				this._notifyIcon.Text = Title;
			}
		}

		private void ActivateWindow() {
			this.OpenFromTray();
			this.Activate ();
		}

		private void OpenFromTray() {
			this.Visibility = Visibility.Visible;
			this.ShowInTaskbar = true;
			if (this.WindowState == WindowState.Minimized) {
				// Restoring from minimised is queued on the dispatcher instead of being set
				// directly while visibility is changing.
				this.Dispatcher.BeginInvoke (new Action (() => this.WindowState = WindowState.Normal));
			}
		}

		public void Quit(bool isCancelable = true) {
			this._hasCloseRequest = true;
			this.Close();
		}

		public void UpdateMainMenu() {
		}

		public Infragistics.Windows.DockManager.ContentPane AddRecordListPane(ITable table, bool floating = false, Action<object> initAction = null, IRecordListPaneParam paneContent = null) {
			return null;
		}

		public void SetStatusMessage (StatusMessageType messageType, string message, Action action, bool canClose) {
			var accessor = this._statusMessageAccessorSet.GetStatusMessageAccessor (messageType);
			// For top-priority messages the existing entry is cleared before the new one is set.
			if (messageType == StatusMessageType.TopPriority) {
				accessor.SetMessage (null, null, false); //エラーはサーバー更新が失敗する場合に設定されるが
											//サーバー更新の失敗は古いデータであるだけなので重要度が低い。
											//よって他のメッセージを表示させるために、エラーの表示クリア
			}
			accessor.SetMessage (message, action, canClose);
		}
	}
}
