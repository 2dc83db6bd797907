/*
 * Shows, tracks and places incoming-call popup windows and runs the side effects of each call.
 * Calls enter through BeginOpen or either Open overload and meet in OpenInternal, which checks the
 * popup-count restriction and searches the tel number. Still in OpenInternal, it looks up call
 * history, shares the popup with other terminals and records history in the background. Then,
 * depending on settings, it opens a CtiPopupWindow and runs the custom notification. Open windows
 * are kept in a dictionary keyed by popup id until they close. HidePopup, CloseAll, IsBusy,
 * ClearBusy, SetDisplayTime and UpdatePopups all act on that dictionary.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Cti;
using DataStructure;
using DataStructure.Config;
using DataStructure.EditLock;
using DataStructure.Util;
using ObriBex;
using ObriBex.Internal;
using Main.Cti.Popup;
using Main.Data;
using UiSupporting;
using UiSupporting.Managers;
using UtilitiesLib.Basic;
using UtilitiesLib.IO;

namespace Main.Cti
{
    /// <summary>
    /// ポップアップウィンドウを扱うマネージャクラス。
    /// </summary>
    public class CtiPopupManager : IUiManager
    {
        #region fields

        private readonly UiGlobal _uiGlobal;
        private readonly CtiManager _ctiManager;
        /// <summary>
        /// Open popups keyed by popup id. An entry is added when a window is created and removed by
        /// its Closed handler, so only windows that have not yet closed are listed.
        /// </summary>
        private readonly Dictionary<string, CtiPopupWindow> _popupDic = new Dictionary<string, CtiPopupWindow>();

        /// <summary>
        /// 現在のシリアル番号の数値。
        /// </summary>
        private static int _serialNumber;

        /// <summary>
        /// 識別子を作るときのロック。
        /// </summary>
        private static readonly object SerialNumberLock = new object();

        #endregion

        #region properties

        private IDatabase Db => _uiGlobal.Db;
        private CtiSettingData CtiSettingData => _ctiManager.CtiSettingData;
        internal CtiManager CtiManager => _ctiManager;

        #endregion

        #region constructors

        public CtiPopupManager(UiGlobal uiGlobal, CtiManager ctiManager)
        {
            _uiGlobal = uiGlobal;
            _ctiManager = ctiManager;
        }

        #endregion

        #region methods

        public static Color GetDefaultPopupColor()
        {
            // Fallback color used when no other popup color applies.
            return Color.FromRgb(0xc1, 0xd4, 0xec);
        }

        public static Brush GetDefaultPopupBrush()
        {
            return DestGroupItem.GetPopupBrush(GetDefaultPopupColor());
        }

        /// <summary>
        /// Posts Open to the UI dispatcher so that callers on other threads do not create WPF
        /// windows directly; the window opens later, not before this method returns.
        /// </summary>
        public void BeginOpen(TelInfo telInfo)
        {
            Action work = () => Open(telInfo);
            _uiGlobal.Dispatcher.BeginInvoke(work);
        }

        /// <summary>
        /// Builds an id from the incremented serial, the current ticks and the app start ticks, all
        /// in hex; e.g. the 26th id starts with "1a.". The lock keeps two threads from reading the
        /// same serial.
        /// </summary>
        private static string CreatePopupId()
        {
            lock (SerialNumberLock)
            {
                int nowSerialNumber = ++_serialNumber;

                return $"{nowSerialNumber:x}.{DateTime.Now.Ticks:x}.{AppData.StartupTime.Ticks:x}";
            }
        }

        /// <summary>
        /// Entry for a new local call: stamps the current time and this terminal, and passes a null
        /// id so OpenInternal treats it as new rather than restored.
        /// </summary>
        public void Open(TelInfo telInfo)
        {
            var popupInfo = new CtiPopupInfo
            {
                TelInfo = telInfo,
                CallingDateTime = DateTime.Now,
                DestTerminal = _ctiManager.GetTerminalInfo()
            };
            OpenInternal(popupInfo, null);
        }

        /// <summary>
        /// Entry for a popup whose info and id come from elsewhere; a non-null id makes
        /// OpenInternal treat it as a restore.
        /// </summary>
        public void Open(CtiPopupInfo popupInfo, string popupId)
        {
            // A default CallingDateTime means none was supplied, so the current time, truncated to
            // seconds, is used instead.
            if (popupInfo.CallingDateTime == DateTime.MinValue)
            {
                popupInfo.CallingDateTime = TimeUtility.GetNowSecond();
            }

            OpenInternal(popupInfo, popupId);
        }

        /// <summary>
        /// Restores (non-null popupId) skip the share broadcast and history recording. A new call
        /// still runs the check, search, share and history steps even when the window cannot be
        /// shown; it only stops before showing it.
        /// </summary>
        private void OpenInternal(CtiPopupInfo popupInfo, string popupId)
        {
            TelInfo telInfo = popupInfo.TelInfo;
            bool isRestore = popupId != null;
            bool canShow = CanShowPopup(popupInfo);
            // A restore that cannot be shown has nothing else to do, so it returns before the
            // count check and counts nothing.
            if (isRestore && !canShow)
            {
                return;
            }

            try
            {
                // Throws RestrictionException when the popup count limit is reached; the user sees
                // the message and nothing further happens for this call.
                OpenCheck(telInfo);
            }
            catch (RestrictionException e)
            {
                _uiGlobal.ShowRestrictionMessage(e, null);
                return;
            }

            if (popupId == null)
            {
                popupId = CreatePopupId();
            }

            // Stays null when the search is skipped; ShouldRunCustomNotify and the window accept a
            // null result.
            var telSearchResult = default(CtiTelSearchResult);
            PopupSetting popupSetting = CtiSettingData.Popup;
            // Only normal calls carry a number that can be searched; other calls are marked
            // NoSearch.
            if (popupSetting.UseSearch && telInfo.IsNormalCall)
            {
                using (Db.BeginAccessLock())
                {
                    telSearchResult = CtiTelSearchResult.Get(
                        popupSetting.GetValidSearchSettings(), telInfo, Db);
                    popupInfo.SearchResult = telSearchResult.HasItem
                        ? CtiPopupTelSearchResult.Found
                        : CtiPopupTelSearchResult.NotFound;
                }
            }
            else
            {
                popupInfo.SearchResult = CtiPopupTelSearchResult.NoSearch;
            }

            // History already present in the info, for instance on a restore, is kept rather than
            // looked up again.
            if (popupSetting.UseHistory && popupInfo.HistoryInfo == null)
            {
                popupInfo.HistoryInfo = FindHistory(popupSetting.History, telInfo);
            }

            if (!isRestore)
            {
                // Shared databases get the popup id and info, so other terminals can show the same
                // popup under the same id.
                if (Db.IsShare())
                {
                    _ctiManager.SendPopupShow(popupId, popupInfo);
                }
                if (_ctiManager.ShouldAddHistory(popupInfo))
                {
                    // Runs in the background; the popup opens without waiting for the record to be
                    // written.
                    AddHistoryRecordAsync(popupSetting.History, popupInfo);
                }
            }

            if (!canShow)
            {
                return;
            }

            Win32Api.WakeupDisplay();

            CustomSetting customSetting = CtiSettingData.Custom;

            bool customNotify = ShouldRunCustomNotify(telSearchResult, customSetting, telInfo);
            // BrirarelPopup decides whether the window opens: always, never, only with custom
            // notification, or only without it.
            if (ShouldOpenPopup(customSetting.BrirarelPopup, customNotify))
            {
                var popup = new CtiPopupWindow(
                    _uiGlobal, this, popupInfo, CtiSettingData, telSearchResult) {
                    WindowStartupLocation = WindowStartupLocation.Manual,
                    Topmost = true,
                    PopupId = popupId
                };

                // Registered before Show so that Loaded, which calls GetMinTop over the
                // dictionary, finds the window; the Closed handler removes it again by the same
                // id.
                _popupDic[popupId] = popup;
                popup.Loaded += PopupLoaded;
                // Uses popup.PopupId, which equals popupId here, so the entry added above is the
                // one removed.
                popup.Closed += (_, __) => _popupDic.Remove(popup.PopupId);

                popup.SetDisplayTime(_ctiManager.PopupDisplayTimeSec);

                popup.Show();
            }

            if (customNotify)
            {
                CustomNotify(popupInfo, telSearchResult, customSetting, popupSetting);
                CustomNotifyLib(popupInfo, customSetting);
            }
        }

        /// <summary>
        /// Called by the popup window when it finishes opening; hands it to the main window's
        /// navigation manager.
        /// </summary>
        public void PopupOpenCompleted(CtiPopupWindow ctiPopupWindow)
        {
            ((MainWindow) _uiGlobal.MainWindow).NavigationManager.NavigateCtiPopup(ctiPopupWindow);
        }

        /// <summary>
        /// Any enum value outside the four listed cases throws rather than silently choosing.
        /// </summary>
        private static bool ShouldOpenPopup(
            BrirarelPopupOpening brirarelPopupOpening, bool customNotify)
        {
            switch (brirarelPopupOpening)
            {
                case BrirarelPopupOpening.AlwaysOpen:
                    return true;
                case BrirarelPopupOpening.WhenCustomNotify:
                    return customNotify;
                case BrirarelPopupOpening.WhenNotCustomNotify:
                    return !customNotify;
                case BrirarelPopupOpening.NotOpen:
                    return false;
                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(brirarelPopupOpening), brirarelPopupOpening, null);
            }
        }

        /// <summary>
        /// Normal calls are checked against ConditionOnymous and its detail; other calls only
        /// against ConditionAnonymous. E.g. for a normal call with a hit and detail NotFound the
        /// result is false; with detail Found it is true; with no search (null result) detail Found
        /// gives false.
        /// </summary>
        private static bool ShouldRunCustomNotify(
            CtiTelSearchResult telSearchResult, CustomSetting customSetting,
            TelInfo telInfo)
        {
            if (telInfo.IsNormalCall)
            {
                if (!customSetting.ConditionOnymous)
                {
                    return false;
                }

                // A null search result counts the same as a search with no hit.
                if (telSearchResult?.HasItem == true)
                {
                    if (customSetting.ConditionOnymousDetail == NotificationConditionDetail.NotFound)
                    {
                        return false;
                    }
                }
                else
                {
                    if (customSetting.ConditionOnymousDetail == NotificationConditionDetail.Found)
                    {
                        return false;
                    }
                }
            }
            else
            {
                if (!customSetting.ConditionAnonymous)
                {
                    return false;
                }
            }

            return true;
        }

        private void CustomNotify(CtiPopupInfo popupInfo, CtiTelSearchResult telSearchResult,
            CustomSetting customSetting, PopupSetting popupSetting)
        {
            var extractor = new CtiNotifyTextExtractor(
                _uiGlobal, _ctiManager, popupInfo, telSearchResult, customSetting);

            CustomNotify(extractor, customSetting);
        }

        /// <summary>
        /// extractedData can be passed in already extracted; otherwise the main format text is
        /// extracted. Each element is one clipboard line, one file line, one browser URL or one
        /// program argument, depending on the method.
        /// </summary>
        public void CustomNotify(CtiNotifyTextExtractor extractor, CustomSetting customSetting,
            string[] extractedData = null)
        {
            if (extractedData == null)
            {
                extractedData = extractor.Extract(customSetting.GetMainFormatText());
            }

            // フルフリ側での通知。
            NotificationMethod notificationMethod = customSetting.NotificationMethod;
            switch (notificationMethod)
            {
                case NotificationMethod.Clipboard:
                {
                    // Nothing extracted means nothing is put on the clipboard and the clipboard is
                    // left unchanged.
                    if (extractedData.Length == 0) return;

                    _uiGlobal.SetClipboard(string.Join("\n", extractedData));
                    break;
                }

                case NotificationMethod.File:
                {
                    // The path setting is itself a template; only its first extracted value is
                    // used, and an empty extraction skips writing.
                    string[] parameterArray = extractor.Extract(customSetting.NoticeFilePath);
                    if (parameterArray.Length == 0) return;

                    string path = parameterArray[0];
                    string[] texts = extractedData;

                    try
                    {
                        FileUtility.PreparePath(path);
                        // WriteAllLines replaces any existing file, so each call leaves only the
                        // latest notification text.
                        File.WriteAllLines(path, texts);
                    }
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                    {
                        ShowCustomNotifyMessage("ファイルの作成に失敗しました。\nパス: " + path);
                    }

                    break;
                }

                case NotificationMethod.Browser:
                {
                    foreach (string url in extractedData)
                    {
                        // Stops at the first URL that fails to open; later URLs are not tried.
                        if (!_uiGlobal.OpenBrowser(url))
                        {
                            return;
                        }
                    }

                    break;
                }

                case NotificationMethod.Program:
                {
                    string[] parameterArray = extractor.Extract(customSetting.NoticeProgramPath);
                    if (parameterArray.Length == 0) return;

                    string path = parameterArray[0];
                    string[] args = extractedData;

                    try
                    {
                        foreach (string arg in args)
                        {
                            // Starts one process per extracted line, each with that line as its
                            // argument; a launch failure ends the loop and shows one message.
                            System.Diagnostics.Process.Start(path, arg);
                        }
                    }
                    catch (Win32Exception)
                    {
                        ShowCustomNotifyMessage("プログラムの起動に失敗しました。\nパス: " + path);
                    }

                    break;
                }

                case NotificationMethod.None:
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Sends call details through the CTI core. Anonymous calls use the configured anonymous
        /// number for both the raw and formatted tel. With no history, the count is 0 and the
        /// latest call time is MinValue.
        /// </summary>
        public void CustomNotifyLib(CtiPopupInfo popupInfo, CustomSetting customSetting)
        {
            TelInfo telInfo = popupInfo.TelInfo;

            string anonymousNumber = customSetting.AnonymousNumber;

            // 新しいフルフリを使ってもらうための送信。
            var ctiCallInfo = new CtiCallInfo
            {
                Tel = telInfo.IsNormalCall ? telInfo.TelNo : anonymousNumber,
                TelFormed = telInfo.IsNormalCall
                    ? _uiGlobal.TelNoSplitter.Split(telInfo.TelNo)
                    : anonymousNumber,
                Called = popupInfo.CallingDateTime,
                HistoryCount = popupInfo.HistoryInfo?.RepeatCount ?? 0,
                LatestHistory = popupInfo.HistoryInfo?.LatestCalled ?? DateTime.MinValue,
                DbName = _uiGlobal.GetWindow<MainWindow>(false)?.GetDbName(),
                GroupName = _ctiManager.FindDestGroupItem(popupInfo)?.GroupName,
                PcName = popupInfo.DestTerminal?.Name,
                Device = telInfo.CtiName,
                LineInfo = popupInfo.GetDestNormalizedDetail()
            };
            CtiSystemCore.GetInstance("cti-2017/02/17").Send(ctiCallInfo, _ctiManager.CustomNotifySender);
        }

        private void ShowCustomNotifyMessage(string msg)
        {
            _uiGlobal.ShowMessage(msg, "着信カスタム通知", MessageBoxButton.OK, null);
        }

        /// <summary>
        /// Null or empty ids and ids with no open window are ignored.
        /// </summary>
        public void HidePopup(string popupId)
        {
            if (string.IsNullOrEmpty(popupId))
            {
                return;
            }

            if (_popupDic.TryGetValue(popupId, out CtiPopupWindow popup))
            {
                popup.Close();
            }
        }

        /// <summary>
        /// Monitoring calls skip the check and are not counted. Other calls are counted by CTI type
        /// only if the counter check passes.
        /// </summary>
        private void OpenCheck(TelInfo telInfo)
        {
            if (telInfo.CtiType == CtiType.Monitoring)
            {
                // モニターは除外。
                return;
            }

            // ret carries the outcome out of the UpdateSData callback so that the exception can be
            // thrown after UpdateSData returns.
            bool ret = true;

            AppData.UpdateSData(sdata =>
            {
                if (!sdata.CtiCheck(Db.Restriction.CtiPopupCount))
                {
                    ret = false;
                    return false;
                }

                sdata.CtiCountUp((int) telInfo.CtiType);
                return true;
            }, false);

            if (!ret)
            {
                throw new RestrictionException(Db.Restriction, Restriction.Type.CtiPopupCount);
            }
        }

        /// <summary>
        /// Runs once per window; the handler detaches itself. Placement happens here because
        /// ActualWidth and ActualHeight are only known after layout.
        /// </summary>
        private async void PopupLoaded(object sender, RoutedEventArgs e)
        {
            var popup = sender as CtiPopupWindow;
            popup.Loaded -= PopupLoaded;

            // With no other popups GetMinTop gives double.MinValue, so this stays far below the
            // work area top and the window goes to the bottom.
            double popupMinTop = GetMinTop(_popupDic.Values, popup) - popup.ActualHeight;

            Rect workArea = SystemParameters.WorkArea;
            popup.MinTop = workArea.Top;
            popup.MaxHeight = workArea.Height;
            popup.StartTop = SystemParameters.PrimaryScreenHeight;
            popup.LogicalLeft = workArea.X + workArea.Width - popup.ActualWidth;
            // Stacks the new window directly above the highest other popup if that still fits.
            // E.g. work area top 0, height 1040, window height 200: with another popup at top 840
            // it goes to 640; if the other top were 100 it would need -100, so it falls back to
            // the bottom at 840.
            popup.LogicalTop = workArea.Y <= popupMinTop ? popupMinTop : workArea.Y + workArea.Height - popup.ActualHeight;
            popup.UpdatePhase(popup.SlidePhase);

            // Keeps the bottom-right corner fixed when the window resizes. E.g. width growing from
            // 300 to 350 moves the left edge 50 to the left.
            popup.SizeChanged += (o, args) =>
            {
                popup.LogicalLeft -= args.NewSize.Width - args.PreviousSize.Width;
                popup.LogicalTop -= args.NewSize.Height - args.PreviousSize.Height;
                popup.UpdatePhase(popup.SlidePhase);
            };

            // Stays topmost for two seconds after loading and is then released so other windows
            // can cover it.
            await Task.Delay(2000);
            popup.Topmost = false;
        }

        private static double GetMinTop(IEnumerable<CtiPopupWindow> windows, CtiPopupWindow exclusion)
        {
            // Excludes the window being placed, which is already in the dictionary.
            CtiPopupWindow[] array = windows.Where(window => !Equals(window, exclusion)).ToArray();
            return array.Length == 0 ? double.MinValue : array.Min(window => window.GetTop());
        }

        /// <summary>
        /// RepeatCount is the number of history records indexed under this tel, and LatestCalled is
        /// the largest date among them. Anonymous calls, or a field that cannot hold tel history,
        /// give an empty info with default values.
        /// </summary>
        private CtiPopupHistoryInfo FindHistory(HistorySetting historySetting, TelInfo telInfo)
        {
            using (Db.BeginAccessLock())
            {
                var info = new CtiPopupHistoryInfo();
                ITable historyTable = Db.GetTable(historySetting.HistoryTableId);
                IField historyTelField = historyTable.GetRootField(historySetting.TelFieldId);
                IField historyDateField = historyTable.GetRootField(historySetting.DateTimeFieldId);

                if (CtiUtility.CanBeTelHistory(historyTelField) && telInfo.IsNormalCall)
                {
                    string tel = telInfo.TelNo;
                    RecordId[] recordIds = historyTable.GetRecordIdsFromIndex(
                        historySetting.TelFieldId, tel, false);

                    info.RepeatCount = recordIds.Length;

                    if (info.RepeatCount > 0)
                    {
                        // 降順取得ができないので最も大きい日時を保存する。
                        DateTime latestDateTime = DateTime.MinValue;
                        // Without a date field, LatestCalled stays MinValue even when RepeatCount
                        // is above zero.
                        if (historyDateField != null)
                        {
                            FieldId dateFieldId = historyDateField.Id;
                            // The built action handles both single- and multi-value cells, and
                            // every value seen updates the running maximum.
                            Action<object> setLatestDateTime = DataUtility.CreateCellValueAction<DateTime>(
                                historyDateField.IsMultiValue, dateTime =>
                                {
                                    if (latestDateTime < dateTime)
                                    {
                                        latestDateTime = dateTime;
                                    }
                                });

                            foreach (object cellValue in recordIds
                                .Select(id => historyTable.GetRecord(id).GetCell(dateFieldId, false)))
                            {
                                setLatestDateTime(cellValue);
                            }
                        }

                        info.LatestCalled = latestDateTime;
                    }
                }

                return info;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread and returns at once. The first access-lock block decides
        /// whether anything can be written. That lock is then released while waiting for the edit
        /// lock, and the second block writes the record. Failures are reported through
        /// ShowHistoryError rather than thrown.
        /// </summary>
        private void AddHistoryRecordAsync(HistorySetting historySetting, CtiPopupInfo popupInfo)
        {
            Task.Run(async () =>
            {
                ITable setHistoryTable;
                using (Db.BeginAccessLock())
                {
                    setHistoryTable = Db.GetTable(historySetting.HistoryTableId);
                    if (setHistoryTable.IsDeleted)
                    {
                        return;
                    }
                    IField historyTelField = setHistoryTable.GetRootField(historySetting.TelFieldId);
                    IField historyDateField = setHistoryTable.GetRootField(historySetting.DateTimeFieldId);

                    // Each unusable field is dropped on its own, so a record is still added when
                    // only the tel or only the date can be written.
                    if (!CtiUtility.CanBeTelHistory(historyTelField) || !popupInfo.TelInfo.IsNormalCall)
                    {
                        historyTelField = null;
                    }
                    if (!CtiUtility.IsDateTimeField(historyDateField))
                    {
                        historyDateField = null;
                    }
                    if (historyTelField == null && historyDateField == null)
                    {
                        return;
                    }
                }

                // A null task means the edit lock could not even be requested; this is reported as
                // client contention or restriction.
                Task<LockResult> lockTask = Db.EditLockAsync(setHistoryTable.Id, RecordId.Empty);
                if (lockTask == null)
                {
                    ShowHistoryError(EditingResult.ClientContentionOrRestriction(Db));
                    return;
                }

                LockResult lockResult = await lockTask;
                if (!lockResult.IsSuccess)
                {
                    ShowHistoryError(EditingResult.ServerLockError(lockResult));
                    return;
                }

                ITransaction transaction;
                using (Db.BeginAccessLock())
                {
                    // The fields are looked up and checked again under the second access lock
                    // rather than reused from the first block.
                    IField historyTelField = setHistoryTable.GetRootField(historySetting.TelFieldId);
                    IField historyDateField = setHistoryTable.GetRootField(historySetting.DateTimeFieldId);
                    transaction = Db.CreateTransaction(lockResult.LockNo);
                    IRootRecord addHistoryRecord = setHistoryTable.CreateRecord();
                    if (CtiUtility.CanBeTelHistory(historyTelField) && popupInfo.TelInfo.IsNormalCall)
                    {
                        string tel = popupInfo.TelInfo.TelNo;
                        addHistoryRecord.SetCell(historyTelField.Id,
                            historyTelField.IsMultiValue ? new[] {tel} : (object) tel);
                    }

                    if (CtiUtility.IsDateTimeField(historyDateField))
                    {
                        DateTime dateTime = popupInfo.CallingDateTime;
                        addHistoryRecord.SetCell(historyDateField.Id,
                            historyDateField.IsMultiValue ? new[] { dateTime } : (object)dateTime);
                    }

                    var destGroupInputField = setHistoryTable.GetField(historySetting.DestGroupInputFieldId);
                    SetDestGroupValue(popupInfo, destGroupInputField, addHistoryRecord);

                    // Applies the table's auto-input values for new records before the record is
                    // added to the transaction.
                    addHistoryRecord.SetCalculationAutoInputValues(CalculationAutoInputTiming.NewRecordEditing);
                    transaction.AddingRecord(setHistoryTable.Id, addHistoryRecord);
                }

                // A negative commit result is treated as failure; the record is not retried.
                if (await Db.CommitAsync(transaction) < 0)
                {
                    ShowHistoryError(EditingResult.CommitError(transaction));
                }
            });
        }

        /// <summary>
        /// Does nothing unless multi tel numbers are enabled, the field can take a destination
        /// group, a group matches the call and a value is found for its name.
        /// </summary>
        public void SetDestGroupValue(CtiPopupInfo popupInfo, IField destGroupInputField, IRecord record)
        {
            if (!_ctiManager.IsMultiTelNoEnabled())
            {
                return;
            }

            if (CtiUtility.CanBeDestGroupInput(destGroupInputField))
            {
                DestGroupItem item = _ctiManager.FindDestGroupItem(popupInfo);
                if (item != null)
                {
                    string destGroupName = item.GroupName;
                    object destGroupValue = FindDestGroupValue(destGroupInputField, destGroupName, Db);
                    if (destGroupValue != null)
                    {
                        record.SetValueAuto(destGroupInputField.Id, destGroupValue);
                    }
                }
            }
        }

        /// <summary>
        /// Resolves a group name to a storable value. For short text fields this is a value-list
        /// string, or the name itself when the list is deleted or not text. For table links it is a
        /// record id. Any other type gives null.
        /// </summary>
        private static object FindDestGroupValue(IField destGroupInputField,
            string groupName, IDatabase db)
        {
            if (string.IsNullOrEmpty(groupName))
            {
                return null;
            }

            int nameLen = groupName.Length;

            if (destGroupInputField.DataType == DataType.ShortText)
            {
                IValueList valueList = db.GetValueList(destGroupInputField.ValueListId);
                if (valueList.IsDeleted || valueList.Data.DataType != DataType.ShortText)
                {
                    return groupName;
                }

                string[] list = valueList.Data.StringValues;

                // 完全一致する文字列を優先。
                string value = list.FirstOrDefault(str => str == groupName);
                if (value != null)
                {
                    return value;
                }

                // Without an exact match, the first partial match wins: the longer string must
                // contain the shorter. E.g. name "Sales" matches "Sales Dept" and also "Sal".
                // Empty list entries never match.
                return list.FirstOrDefault(str => nameLen < str.Length || str.Length == 0
                    ? str.Contains(groupName) : groupName.Contains(str));
            }

            if (destGroupInputField.DataType == DataType.TableLink)
            {
                ITable table = db.GetTable(destGroupInputField.LinkInfo.LinkTableId);
                if (table.IsDeleted)
                {
                    return null;
                }

                // 完全一致する名前を優先。
                IRootRecord record = table.FirstOrDefault(
                    record1 => record1.GetCaptionName() == groupName);
                if (record != null)
                {
                    return record.Id;
                }

                // Same partial rule as above, applied to each record's caption name; null when no
                // record matches.
                return table.FirstOrDefault(record1 =>
                {
                    string name = record1.GetCaptionName();
                    return nameLen < name.Length || name.Length == 0
                        ? name.Contains(groupName) : groupName.Contains(name);
                })?.Id;
            }

            return null;
        }

        private void ShowHistoryError(EditingResult errorResult)
        {
            string message = $"着信履歴の記録に失敗しました。\n{_uiGlobal.GetErrorMessage(errorResult)}";
            _uiGlobal.BeginShowMessage(message, null);
        }

        public void SetDisplayTime(int sec)
        {
            // Iterates a copy of the values so the dictionary can change while the loop runs.
            foreach (CtiPopupWindow popup in _popupDic.Values.ToArray())
            {
                popup.SetDisplayTime(sec);
            }
        }

        public void CloseAll()
        {
            // Close fires each window's Closed handler, which removes it from the dictionary; the
            // copy keeps the loop valid.
            foreach (CtiPopupWindow popup in _popupDic.Values.ToArray())
            {
                popup.Close();
            }
        }

        public void BeginShowError(CtiError error)
        {
            _uiGlobal.BeginShowMessage(error.GetMessageWithCtiName(), null);
        }

        /// <summary>
        /// Blocked either by CtiManager's own rules or by any open popup in busy mode.
        /// </summary>
        public bool CanShowPopup(CtiPopupInfo popupInfo)
        {
            if (!_ctiManager.CanShowPopup(popupInfo))
            {
                return false;
            }

            return !IsBusy();
        }
        
        public bool IsBusy()
        {
            return _popupDic.Values.Any(popup => popup.IsBusy);
        }

        public void UpdataBusyStatus()
        {
            _ctiManager.UpdataBusyStatus();
        }

        /// <summary>
        /// Clears busy mode on every open popup, then lets CtiManager refresh the overall busy
        /// status.
        /// </summary>
        public void ClearBusy()
        {
            foreach (CtiPopupWindow popup in _popupDic.Values.ToArray())
            {
                popup.ClearBusyMode();
            }

            UpdataBusyStatus();
        }

        /// <summary>
        /// Pushes changed settings to popups that are already open; new popups read the settings
        /// when they are created.
        /// </summary>
        public void UpdatePopups(CtiSettingData setting)
        {
            foreach (CtiPopupWindow popup in _popupDic.Values.ToArray())
            {
                popup.UpdateElements(setting);
            }
        }

        #endregion
    }
}
