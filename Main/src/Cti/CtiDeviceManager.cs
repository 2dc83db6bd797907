/*
 * Manages the lifetime of COM and SIP telephony connections described by DeviceSetting objects: it
 * detects devices, starts and stops their CTI objects, and forwards incoming call events to the
 * popup manager. Each successful start registers the CTI in a CTI-to-setting map. A CTI error
 * disconnects that setting and starts a background retry loop whose schedule is kept in a
 * setting-to-RetryInfo map. Both maps and the partial-failure flag are guarded by one monitor
 * lock. Connection attempts also take the shared connect mutex, and every path that uses both
 * takes the mutex before the lock.
 */
using Cti;
using Cti.Com;
using Cti.Sip;
using CommonData;
using JetBrains.Annotations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UiSupporting.Managers;
using UtilitiesLib.Basic;
using UtilitiesLib.Log;
using UtilitiesLib.Threading;

namespace Main.Cti
{
	public class CtiDeviceManager : IUiManager
	{
		/// <summary>
		/// Starts with an empty handler, so Invoke is safe even with no subscribers.
		/// </summary>
		public event EventHandler StatusChanged = (a, b) => { };

		/// <summary>
		/// Serializes connection attempts from the public Connect, RetryAll, SetError and each
		/// background retry loop.
		/// </summary>
		private static readonly MutexHelper CtiConnectMutex = new MutexHelper(MainInfo.CtiConnectMutexName);

		private readonly ComCtiManager _comCtiManager = ComCtiManager.GetInstance();
		private readonly SipCtiManager _sipCtiManager = SipCtiManager.GetInstance();
		private readonly CallEventController _callEventController = new CallEventController();
		private readonly CtiPopupManager _ctiPopupManager;
		private readonly Dictionary<ICti, DeviceSetting> _settingDic = new Dictionary<ICti, DeviceSetting>();
		/// <summary>
		/// Holds settings that are waiting to reconnect; removing or replacing an entry is how a
		/// running retry loop is told to stop.
		/// </summary>
		private readonly Dictionary<DeviceSetting, RetryInfo> _retryInfoDic = new Dictionary<DeviceSetting, RetryInfo>();
		private readonly object _lock = new object();
		/// <summary>
		/// Set when one Connect batch had at least one success and at least one failure;
		/// GetStatusError reads it and clears it.
		/// </summary>
		private bool _hasSuccessAndError;

		public CtiDeviceManager(CtiPopupManager ctiPopupManager)
		{
			var version = Data.AppData.ProductVersion;
			this._sipCtiManager.UserAgent = string.Format("Brirarel{0}{1}{2}", version.Major, version.Minor, version.Revision);
			this._ctiPopupManager = ctiPopupManager;
		}

		public void SetLog(Action<string> logAction, Action<string> sipLogAction = null)
		{
			// Both managers get the same log action, wrapped so each line starts with a timestamp.
			this._comCtiManager.Logout = GetTimeLogAction(logAction);
			this._sipCtiManager.Logout = GetTimeLogAction(logAction);

			this._sipCtiManager.SipLogout = GetTimeLogAction(sipLogAction);
		}

		/// <summary>
		/// Returns null for a null action, so a missing log target stays missing instead of
		/// becoming a no-op wrapper.
		/// </summary>
		[CanBeNull]
		private static Action<string> GetTimeLogAction([CanBeNull] Action<string> logAction) => logAction == null ?
			null : str => logAction.Invoke(GetNowString() + "  " + str);

		private static string GetNowString()
		{
			return Logger.GetLogString(DateTime.Now);
		}

		public DeviceSetting[] AutoDetect(IProgress progress)
		{
			// 自動検出はCTIを停止させる
			this.CloseAll();

			var deviceSettings = new List<DeviceSetting>();
			// The port scan reports progress from 0.1 to 0.9, and the final SetValue(1) covers the
			// rest; a cancel at any check returns null instead of a partial list.
			var portInfos = this._comCtiManager.GetPorts(true);
			if (progress.IsCanceled)
			{
				return null;
			}
			this._comCtiManager.DetectCtis(portInfos, progress, 0.1, 0.9);
			if (progress.IsCanceled)
			{
				return null;
			}
			GetDeviceSetting(deviceSettings, portInfos);
			var sipInfos = this._sipCtiManager.DetectCtis(false);
			if (progress.IsCanceled)
			{
				return null;
			}
			GetDeviceSetting(deviceSettings, sipInfos);

			progress.SetValue(1);
			return deviceSettings.ToArray();
		}

		/// <summary>
		/// For COM, only ports whose detection found a CTI type become settings.
		/// </summary>
		private static void GetDeviceSetting(List<DeviceSetting> list, IEnumerable<PortInfo> portInfos) 
			=> list.AddRange(portInfos.Where(IsFound).Select(info => new DeviceSetting
			{ ComInfo = info.GetComInfo() }));

		private static bool IsFound(PortInfo info) => info.DetectedResult != null && info.DetectedResult.CtiType != CtiType.None;

		/// <summary>
		/// Every SIP result becomes a setting, with no filter like the one applied to COM ports.
		/// </summary>
		private static void GetDeviceSetting(List<DeviceSetting> list, IEnumerable<SipInfo> sipInfos)
			=> list.AddRange(sipInfos.Select(info => new DeviceSetting
			{ SipInfo = info }));

		/// <summary>
		/// True when at least one setting is in use, disconnected and of a known CTI type.
		/// </summary>
		public bool CanConnect([NotNull] DeviceSetting[] deviceSettings) =>
			deviceSettings.Any(setting => 
				setting.IsUsed && setting.Status == ConnectionStatus.Disconnect && setting.GetCtiType() != CtiType.None);

		[CanBeNull]
		public CtiError Connect([NotNull] IEnumerable<DeviceSetting> deviceSettings)
		{
			try
			{
				using (CtiConnectMutex.Lock())
				{
					lock (this._lock)
					{
						this._hasSuccessAndError = false;
						CtiError error = null;
						// Despite its name, this becomes true as soon as any single setting
						// connects.
						var allSuccess = false;
						foreach (var setting in deviceSettings)
						{
							// Each setting is tried even after a failure; only the first error is
							// returned.
							var errorResult = this.Connect(setting);
							if (errorResult == null)
							{
								allSuccess = true;
							}
							else
							{
								if (error == null)
								{
									error = errorResult;
								}
							}
						}

						if (allSuccess && error != null)
						{
							this._hasSuccessAndError = true;
						}
						return error;
					}
				}
			}
			finally
			{
				// Raised in finally, so listeners hear about status changes even if an exception
				// escapes.
				this.StatusChanged.Invoke(this, EventArgs.Empty);
			}
		}

		public void RetryAll(DeviceType? deviceType)
		{
			using (CtiConnectMutex.Lock())
			{
				lock (this._lock)
				{
					// Copied with ToArray because Connect removes entries from this dictionary on
					// success.
					foreach (var setting in this._retryInfoDic.Keys.Where(s => deviceType == null || s.IsDeviceType(deviceType.Value)).ToArray())
					{
						this.Connect(setting, true);
					}
				}
			}
		}

		/// <summary>
		/// 接続エラーを設定する。
		/// <para>対象の接続は、切断して自動再接続する</para>
		/// </summary>
		/// <param name="deviceSettings">エラーを設定する接続</param>
		/// <param name="errorMsg">エラーメッセージ</param>
		public void SetError([NotNull] IEnumerable<DeviceSetting> deviceSettings, string errorMsg)
		{
			using (CtiConnectMutex.Lock())
			{
				foreach (var setting in deviceSettings)
				{
					// Disconnecting removes any old retry entry, so an earlier retry loop for this
					// setting ends before the new one starts.
					this.Disconnect(setting, false, true);
					var ctiError = setting.CreateError(errorMsg, null);
					var info = new RetryInfo { Error = ctiError };
					// An explicit error waits the maximum, 60 seconds, before the first retry,
					// rather than retrying at once.
					info.WaitSec = info.WaitSecMax;
					info.NextTime = DateTime.Now.AddSeconds(info.WaitSec);
					this.StartRetry(setting, info);
				}
			}
			this.StatusChanged.Invoke(this, EventArgs.Empty);
		}

		[CanBeNull]
		public string GetStatusError()
		{
			lock (this._lock)
			{
				// Shows the error of the first disconnected setting that is waiting to reconnect,
				// with a reconnecting suffix.
				var msg = this._retryInfoDic.FirstOrDefault(pair => pair.Key.Status == ConnectionStatus.Disconnect).Value?.Error?.GetMessageWithCtiName();
				if (msg != null)
				{
					return msg + " <再接続中>";
				}
				else if (this._hasSuccessAndError)
				{
					// The partial-failure message lasts only while something is connected or
					// retrying; once both maps are empty the flag is cleared.
					if (this._settingDic.Count > 0 || this._retryInfoDic.Count > 0)
					{
						return "一部 CTI 接続に失敗した設定があります。残りの接続を行うには、再度「接続」を実行して下さい。";
					}
					else
					{
						this._hasSuccessAndError = false;
					}
				}
				return null;
			}
		}

		[CanBeNull]
		private CtiError Connect(DeviceSetting deviceSetting, bool isRetry = false)
		{
			lock (this._lock)
			{
				CtiError error;
				try
				{
					// Exceptions become a CtiError, so callers and the retry loop only ever see a
					// returned error.
					error = this.ConnectInternal(deviceSetting, isRetry);
				}
				catch (Exception exception)
				{
					App.WriteErrorLog("CTI Connect エラー", exception);
					error = deviceSetting.CreateError("予期せぬエラーです。", exception);
				}

				if (error == null)
				{
					this._retryInfoDic.Remove(deviceSetting);
				}
				else
				{
					// Backoff applies only to settings already in the retry map: NextTime uses the
					// current wait, then the wait doubles up to the cap, giving 15, 30, 60, 60
					// seconds.
					if (this._retryInfoDic.TryGetValue(deviceSetting, out RetryInfo info))
					{
						info.NextTime = DateTime.Now.AddSeconds(info.WaitSec);
						info.WaitSec = Math.Min(info.WaitSec * 2, info.WaitSecMax);
					}
				}
				return error;
			}
		}

		[CanBeNull]
		private CtiError ConnectInternal(DeviceSetting deviceSetting, bool isRetry)
		{
			// Settings that are unused, already connected or of no CTI type count as success and
			// are skipped.
			if (!deviceSetting.IsUsed || deviceSetting.Status == ConnectionStatus.Connect || deviceSetting.GetCtiType() == CtiType.None)
			{
				return null;
			}

			// When both are set, COM info takes precedence over SIP info.
			var com = deviceSetting.ComInfo;
			if (com != null)
			{
				var cti = this._comCtiManager.CreateCti(com.CtiType);
				cti.IsRetry = isRetry;
				var result = cti.Start(com);
				if (result == null)
				{
					this.AddCti(deviceSetting, cti);

					// 接続状態を変えておく 2022/03/16
					// 接続直後に別の接続で失敗するなどすると、接続済み判定が行われなくなる可能性があるので暫定対応
					deviceSetting.Status = ConnectionStatus.Connect;
					this.StatusChanged.Invoke(this, EventArgs.Empty);
				}
				return result;
			}

			var sip = deviceSetting.SipInfo;
			if (sip != null)
			{
				var cti = this._sipCtiManager.CreateCti(sip.CtiType);
				cti.IsRetry = isRetry;
				var result = cti.Start(sip);
				if (result == null)
				{
					this.AddCti(deviceSetting, cti);

					// 接続状態を変えておく 2022/03/16
					// 接続直後に別の接続で失敗するなどすると、接続済み判定が行われなくなる可能性があるので暫定対応
					deviceSetting.Status = ConnectionStatus.Connect;
					this.StatusChanged.Invoke(this, EventArgs.Empty);
				}
				return result;
			}
			return null;
		}

		private void AddCti([NotNull] DeviceSetting deviceSetting, [NotNull] ICti cti)
		{
			cti.TelCalled += this.CtiTelCalled;
			cti.ErrorOccurred += this.CtiErrorOccurred;
			deviceSetting.Cti = cti;
			// Registration lets the shared event handlers find which setting raised an event.
			this._settingDic[cti] = deviceSetting;
		}

		public void DisconnectAll([NotNull] IEnumerable<DeviceSetting> deviceSettings)
		{
			lock (this._lock)
			{
				this._hasSuccessAndError = false;
				this._retryInfoDic.Clear();
				foreach (var setting in deviceSettings)
				{
					this.Disconnect(setting);
				}
			}
			this.StatusChanged.Invoke(this, EventArgs.Empty);
		}

		public void Disconnect(DeviceSetting deviceSetting, bool statusChanged = true, bool hasError = false)
		{
			lock (this._lock)
			{
				// Removed first, so a retry loop for this setting stops even when no CTI is
				// attached.
				this._retryInfoDic.Remove(deviceSetting);

				var cti = deviceSetting.Cti;
				if (cti == null)
				{
					return;
				}
				try
				{
					// Stop failures are ignored so unsubscribing and unregistering still happen.
					cti.Stop(hasError);
				}
				catch (Exception)
				{
					// なにもしない
				}
				cti.TelCalled -= this.CtiTelCalled;
				cti.ErrorOccurred -= this.CtiErrorOccurred;
				this._settingDic.Remove(cti);
				deviceSetting.Cti = null;
				deviceSetting.Status = ConnectionStatus.Disconnect;

				if (statusChanged)
				{
					this.StatusChanged.Invoke(this, EventArgs.Empty);
				}
			}
		}

		public bool IsConnected(DeviceSetting setting)
		{
			// Matches by membership among registered settings, not by the setting's Status field.
			return this._settingDic.Values.Contains(setting);
		}

		public bool HasConnection()
		{
			lock (this._lock)
			{
				return this._settingDic.Count > 0;
			}
		}

		public bool HasRetryConnection()
		{
			lock (this._lock)
			{
				return this._retryInfoDic.Keys.Any(s => s.Status == ConnectionStatus.Disconnect);
			}
		}

		public void CloseAll()
		{
			lock (this._lock)
			{
				// Copied first because Disconnect removes entries from this dictionary while
				// DisconnectAll iterates.
				this.DisconnectAll(this._settingDic.Values.ToArray());
			}
		}

		[UsedImplicitly]
		private void CtiTelCalled(ICti cti, string portOrHostName, TelInfo telInfo)
		{
			// The call event controller can discard events before any popup opens.
			if (!this._callEventController.IsAvailableEvent(portOrHostName, telInfo))
			{
				return;
			}

			// 発着信検出画面表示
			this._ctiPopupManager.BeginOpen(telInfo);
		}

		[UsedImplicitly]
		private void CtiErrorOccurred(ICti cti, string portOrHostName, CtiError error)
		{
			lock (this._lock)
			{
				if (this._settingDic.TryGetValue(cti, out DeviceSetting deviceSetting))
				{
					// 接続切断
					this.Disconnect(deviceSetting, false);
					this.RetryToConnect(deviceSetting, error);
				}
				else
				{
					// An error from a CTI that is not registered is logged and then thrown.
					App.WriteErrorLog($"CtiErrorOccurred: unregistered cti: {cti.CtiType}, {error?.Message}", error?.Exception);
					throw new InvalidOperationException($"unregistered cti: {cti.CtiType}");
				}
			}

			this.StatusChanged.Invoke(this, EventArgs.Empty);
		}

		private void RetryToConnect([NotNull] DeviceSetting deviceSetting, [NotNull] CtiError ctiError)
		{
			// NextTime is left at its default, so the loop's first pass finds no wait and
			// reconnects at once.
			var info = new RetryInfo { Error = ctiError };
			this.StartRetry(deviceSetting, info);
		}

		private void StartRetry(DeviceSetting deviceSetting, RetryInfo info)
		{
			lock (this._lock)
			{
				// Replacing an existing entry makes any earlier loop for this setting see a
				// different RetryInfo and exit.
				this._retryInfoDic[deviceSetting] = info;
			}

			Task.Run(async () =>
			{
				while (true)
				{
					TimeSpan timeSpan;
					lock (this._lock)
					{
						if (this._retryInfoDic.TryGetValue(deviceSetting, out RetryInfo n))
						{
							// Compared by reference: the loop exits when a newer RetryInfo
							// replaces its own.
							if (n != info)
							{
								break;
							}
							timeSpan = info.NextTime - DateTime.Now;
						}
						else
						{
							break;
						}
					}

					// Waits longer than a second are slept; anything shorter leads straight to an
					// attempt. A failed Connect moves NextTime forward, so the loop sleeps again.
					if (timeSpan.TotalSeconds > 1)
					{
						await TimeUtility.TaskDelay(timeSpan);
					}
					else
					{
						using (CtiConnectMutex.Lock())
						{
							var result = this.Connect(deviceSetting, true);
							if (result == null)
							{
								// On success Connect has already removed the entry, so the loop
								// ends.
								break;
							}
						}
					}
				}
			});
		}

		/// <summary>
		/// Retry schedule for one setting, with a default wait of 15 seconds and a cap of 60
		/// seconds.
		/// </summary>
		private class RetryInfo
		{
			private const int WaitSecDef = 15;

			public CtiError Error { get; set; }

			public DateTime NextTime { get; set; }

			public int WaitSec { get; set; } = WaitSecDef;

			public int WaitSecMax { get; } = WaitSecDef * 4;
		}
	}
}
