/*
 * Holds the application-wide UI services for one session: the dispatcher, the main window, message
 * boxes, the clipboard, zip-code lookup, and launching browsers, maps, mailers and apps. Data
 * services such as the database, table and card managers come from an IGlobalContainer set by
 * SetContainer. Those properties therefore work only after that call and until Dispose or Abort
 * clears the container. Edit managers, UI managers and system-event listeners registered here are
 * driven as groups: commits walk the edit managers in registration order, and Dispose closes them
 * all. Message boxes go through ShowMessage, which skips nested OK-only boxes and maps between the
 * WPF and Windows Forms button and result types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using UiSupporting.Managers;
using UiSupporting.UiUtilities;
using UiSupporting.UserControls;
using DataStructure;
using DataStructure.Config;
using DataStructure.EditLock;
using DataStructure.Permissions;
using DataStructure.Storing;
using InfoBase;
using UiSupporting.ConditionalFormatting;
using UiSupporting.DataGrid;
using UiSupporting.ValueList;
using UtilitiesLib.Basic;
using UtilitiesLib.Net;
using MessageBox = System.Windows.Forms.MessageBox;

namespace UiSupporting {
	public class UiGlobal : IDisposable {	// global defs
		/// <summary>
		/// Optional; when it is null, LookupZipAddress falls back to ZipAddress.Empty instead of
		/// failing.
		/// </summary>
		private readonly System.Func<string, ZipAddress> _zipAddressLookupFunc;

		public string AppName { get; set; }
		public Dispatcher Dispatcher { get; }
		public Restriction Restriction { get; }
		public IMainWindow MainWindow { get; private set; }	// UI main window interface. MainWindow of Window type is global.GetWindow<Window>
		public TelNoSplitter TelNoSplitter { get; }
		public WindowChecker WindowChecker { get; }
		public HoverPopupKeyState HoverPopupKeyState { get; }
		public BrowserAccess BrowserAccess { get; }
		public Debuging.ClosedCommand ClosedCommand { get; }

		public Action<string, Exception> WriteErrorLogAction { get; set; }

		private IGlobalContainer _container;
		/// <summary>
		/// Set while ShowMessage has a box open, so an OK-only message requested meanwhile, for
		/// example from code run by the modal message loop, is skipped instead of stacking a second
		/// box.
		/// </summary>
		private bool _isShownMessage;
		public bool HasContainer => _container != null;

		/// <summary>
		/// Raised first in Dispose, while the container is still set, so handlers can still reach
		/// the container-backed services.
		/// </summary>
		public event EventHandler Disposing = (a, b) => { };

		// System DB
		public IDatabase Db => _container.Db;

		/// <summary>
		/// Container-backed properties like this one dereference _container directly, so reading
		/// any of them before SetContainer or after Dispose/Abort throws NullReferenceException.
		/// </summary>
		public DataStore DataStore => _container.DataStore;

		public DbPermissionsHolder DbPermissions => _container.DbPermissions;
		public IGlobalSetting GlobalSetting => _container.GlobalSetting;

		/// <summary>
		/// Fetched from the container on every access rather than held here.
		/// </summary>
		public ITableManager TableManager => _container.GetTableManager();
		public IFieldWidthManager FieldWidthManager => _container.FieldWidthManager;

		public IConditionalFormattingManager ConditionalFormattingManager => _container.GetConditionalFormattingManager();

		public ValueListItemsManager ValueListItemsManager => _container.ValueListItemsManager;
		public IRecordSelectionManager RecordSelectionManager => _container.RecordSelectionManager;

		public ICardManager CardManager => _container.CardManager;

		public MultiValueEditManager MultiValueEditManager => _container.MultiValueEditManager;

		public LongTextEditManager LongTextEditManager => _container.LongTextEditManager;


		/// <summary>
		/// Edit managers are used by HasDataToCommit, CommitAllAsync, LostEditLock and
		/// CloseAllManagers; registration order is the commit order.
		/// </summary>
		private readonly List<IUiEditManager> _uiEditManagerList = new List<IUiEditManager>();
		/// <summary>
		/// Plain UI managers take part only in CloseAllManagers.
		/// </summary>
		private readonly List<IUiManager> _uiManagerList = new List<IUiManager>();
		private readonly List<ISystemEventListener> _systemEventListenerList = new List<ISystemEventListener>();

		// style cache
		private readonly Dictionary<string, Style> _styleDictionary = new Dictionary<string, Style>();

		// common keyboard hook
		private readonly KeyboardHook _keyboardHook = new KeyboardHook();

		public UiGlobal(string appName, Dispatcher dispatcher, Restriction restriction, TelNoSplitter splitter, Func<string, ZipAddress> zipAddressLookupFunc, BrowserAccess browserAccess = null) {
			AppName = appName;
			Dispatcher = dispatcher;
			Restriction = restriction;
			TelNoSplitter = splitter;
			_zipAddressLookupFunc = zipAddressLookupFunc;
			WindowChecker = new WindowChecker();
			// The keyboard hook is shared with HoverPopupKeyState, but it is installed only later,
			// in SetContainer.
			HoverPopupKeyState = new HoverPopupKeyState(_keyboardHook, dispatcher);
			// A default BrowserAccess is created when the caller supplies none.
			BrowserAccess = browserAccess ?? new BrowserAccess();
			ClosedCommand = new Debuging.ClosedCommand();
		}

		/// <summary>
		/// Casts the stored container straight to T; a container that does not implement T throws
		/// InvalidCastException.
		/// </summary>
		public T Container<T>() where T : IGlobalContainer{	//	global.Container<IContainerInterface>().Method()
			return (T) _container;
		}

		/// <summary>
		/// Must run before any container-backed property is used; it also installs the shared
		/// keyboard hook, which Dispose and Abort remove.
		/// </summary>
		public void SetContainer(IGlobalContainer container) {
			_container = container;
			_keyboardHook.Hook();
		}

		public T GetWindow<T>(bool verify = true) where T : class {
			return MainWindow as T;
		}

		public Window GetWindow() {
			return GetWindow<Window>();
		}

		public void SetMainWindow(IMainWindow mainWindow) {
			MainWindow = mainWindow;
		}

		public void AddUiEditManager(IUiEditManager uiEditManager) {
			_uiEditManagerList.Add(uiEditManager);
		}

		public void AddUiManager(IUiManager uiManager) {
			_uiManagerList.Add(uiManager);
		}

		public void AddSystemEventListener(ISystemEventListener systemEventListener) {
			_systemEventListenerList.Add(systemEventListener);
		}

		/// <summary>
		/// Listeners are called synchronously in registration order, and an exception from one
		/// stops the rest.
		/// </summary>
		public void SystemEventOccurred(SystemEventType type) {
			_systemEventListenerList.ForEach(l => l.SystemEventOccurred(type));
		}

		/// <summary>
		/// Internal overload without a lifetime element; it passes null in its place.
		/// </summary>
		internal DataChangeNotifier RegisterDataChanged(Action<long> dataChangedAction) {
			return new DataChangeNotifier(this, null, dataChangedAction);
		}

		public DataChangeNotifier RegisterDataChanged(FrameworkElement lifetimeElement, Action<long> dataChangedAction) {
			return new DataChangeNotifier(this, lifetimeElement, dataChangedAction);
		}

		public DataChangeNotifier RegisterDataChanged(FrameworkElement lifetimeElement, Action<DataChangeInfo> dataChangedAction,
			bool shouldNotifyTimeChange = true, bool shouldNotifyShareSettingChange = false)
		{
			return new DataChangeNotifier(this, lifetimeElement, dataChangedAction, shouldNotifyTimeChange, shouldNotifyShareSettingChange);
		}

		/// <summary>
		/// Caches the first lookup result for each name, whatever it is, so later calls skip the
		/// search that starts from the main window; a style that only becomes findable later is not
		/// picked up.
		/// </summary>
		public Style FindStyle(string name) {
			Style style;
			if (_styleDictionary.TryGetValue(name, out style)) {
				return style;
			}
			style = ControlUtility.FindStyle(MainWindow as FrameworkElement, name);
			_styleDictionary[name] = style;
			return style;
		}

		/// <summary>
		/// Only the four WPF button sets have Windows Forms equivalents here; any other value
		/// throws.
		/// </summary>
		private static System.Windows.Forms.MessageBoxButtons GetWindowsFormsButton(MessageBoxButton button) {
			switch (button) {
			case MessageBoxButton.OK:
				return System.Windows.Forms.MessageBoxButtons.OK;
			case MessageBoxButton.OKCancel:
				return System.Windows.Forms.MessageBoxButtons.OKCancel;
			case MessageBoxButton.YesNoCancel:
				return System.Windows.Forms.MessageBoxButtons.YesNoCancel;
			case MessageBoxButton.YesNo:
				return System.Windows.Forms.MessageBoxButtons.YesNo;
			default:
				throw new ArgumentOutOfRangeException(nameof(button), button, null);
			}
		}

		/// <summary>
		/// Abort, Retry and Ignore all collapse to Cancel, because WPF's MessageBoxResult has no
		/// such members.
		/// </summary>
		private static MessageBoxResult GetWpfResult(System.Windows.Forms.DialogResult result) {
			switch (result) {
			case System.Windows.Forms.DialogResult.None:
				return MessageBoxResult.None;
			case System.Windows.Forms.DialogResult.OK:
				return MessageBoxResult.OK;
			case System.Windows.Forms.DialogResult.Cancel:
				return MessageBoxResult.Cancel;
			case System.Windows.Forms.DialogResult.Abort:
				return MessageBoxResult.Cancel;
			case System.Windows.Forms.DialogResult.Retry:
				return MessageBoxResult.Cancel;
			case System.Windows.Forms.DialogResult.Ignore:
				return MessageBoxResult.Cancel;
			case System.Windows.Forms.DialogResult.Yes:
				return MessageBoxResult.Yes;
			case System.Windows.Forms.DialogResult.No:
				return MessageBoxResult.No;
			default:
				throw new ArgumentOutOfRangeException(nameof(result), result, null);
			}
		}

		public void ShowNotPermittedMessage(string caption) {
			ShowMessage("アクセス権がありません。", caption);
		}

		public MessageBoxResult ShowMessage(
			string msg, string caption = null,
			MessageBoxButton button = MessageBoxButton.OK, Window owner = null)
		{
			// A WPF window may only be used from its own dispatcher thread, so a call from a
			// worker thread shows the box without an owner.
			if (Dispatcher != null && Dispatcher.Thread != Thread.CurrentThread) {
				owner = null;
			}
			// Example: while an error box is open, a second ShowMessage("x") returns OK at once
			// without showing anything; a YesNo question still shows, because the caller needs a
			// real answer.
			if (_isShownMessage && button == MessageBoxButton.OK) return MessageBoxResult.OK;

			// The flag is cleared in finally, so an exception from the box or from the result
			// mapping cannot leave later messages suppressed.
			try {
				_isShownMessage = true;
				return ShowMessageInternal(msg, caption, button, owner);
			}
			finally {
				_isShownMessage = false;
			}
		}


		/// <summary>
		/// https://stackoverflow.com/a/43360080
		/// </summary>
		private MessageBoxResult ShowMessageInternal(
			string msg, string caption,
			MessageBoxButton button, Window owner = null)
		{
			// Uses the Windows Forms MessageBox with the caption defaulting to AppName; a given
			// owner is wrapped in Wpf32Window to supply its native handle.
			var b = GetWindowsFormsButton(button);
			System.Windows.Forms.DialogResult result;
			if (owner == null) {
				result = MessageBox.Show(msg, caption ?? AppName, b);
			}
			else {
				result = MessageBox.Show(new Wpf32Window(owner), msg, caption ?? AppName, b);
			}
			return GetWpfResult(result);
		}

		public void BeginShowMessage(string msg, string caption = null) {
			// Queued to the dispatcher, so it can be called from any thread and runs after the
			// current work item; the result is discarded.
			Dispatcher.BeginInvoke(new Action(() => ShowMessage(msg, caption)));
		}

		/// <summary>
		/// Chooses the text in three steps. A lock held by this user gets its own message;
		/// otherwise the other lock owners' names are listed. When no name resolves (no locker
		/// info, no owners, or no known names), the result's own message is used. Example: owners
		/// resolving to "userB", "userA", "userB" give the list "userA, userB".
		/// </summary>
		public string GetErrorMessage(EditingResult editingResult) {
			LockerInfo lockerInfo = editingResult.LockerInfo;
			if (lockerInfo?.IsSelfLock() == true) return "自分が編集中です。PC異常終了の場合はしばらくしてから再度実行して下さい。";

			string[] userNames = GetUserNames(lockerInfo?.LockOwners);

			if (userNames.Length == 0) return editingResult.GetMessage();

			return "他のユーザーが編集中です。\nユーザー: " + string.Join(", ", userNames);
		}

		/// <summary>
		/// Duplicates and users whose name resolves to null or empty are dropped, and the rest are
		/// sorted with the default string comparer; no owners yields the shared empty array.
		/// </summary>
		private string[] GetUserNames(LockOwner[] lockOwners) {
			if (lockOwners == null || lockOwners.Length == 0) return ConstData.EmptyStrings;
			IGlobalContainer cc = Container<IGlobalContainer>();
			HashSet<string> hashSet = new HashSet<string>();

			foreach (LockOwner lockOwner in lockOwners) {
				string userName = cc.GetUserName(lockOwner.UserId);
				if (string.IsNullOrEmpty(userName)) continue;
				hashSet.Add(userName);
			}

			string[] names = hashSet.ToArray();
			Array.Sort(names);
			return names;
		}

		// editingResultは失敗しているものを前提としている（b_noteのFocus=1で、左側テーブルでフィルター入力時）
		public void ShowError(
			EditingResult editingResult, string caption = null, Window owner = null, string customMessage = null)
		{
			// Success is ignored. The container gets the first chance at the error, and when it
			// returns true this method does nothing more.
			if (editingResult.IsSuccess) return;
			if (Container<IGlobalContainer>().ShowErrorCustom(this, editingResult, owner, customMessage)) return;

			// The default caption tells a cancellation apart from a failure; customMessage, when
			// given, replaces the lock-derived text.
			caption = caption ?? (editingResult.IsCancel ? "キャンセル" : "エラー");
			string msg = customMessage ?? GetErrorMessage(editingResult);
			ShowMessage(msg, caption, MessageBoxButton.OK, owner);
		}

		// ユーザーがキーを離す前にメッセージボックスを開くとT_LINKEDで落ちる（事後処理を行わない）場合があるので
		public void BeginShowError(EditingResult editingResult, string caption = null, Window owner = null) {
			// BeginInvoke defers the box until the dispatcher has finished the current input
			// handling.
			Dispatcher.BeginInvoke(new Action(() => ShowError(editingResult, caption, owner)));
		}

		public void ShowRestrictionMessage(RestrictionException exception, Window owner = null) {
			Container<IGlobalContainer>().ShowRestrictionMessage(this, exception, owner);
		}

		public void SetStatusMessage(
			StatusMessageType messageType, string message, Action action = null, bool canClose = false)
		{
			// Does nothing when no main window is set.
			MainWindow?.SetStatusMessage(messageType, message, action, canClose);
		}

		public bool IsInScreen(Window window) {
			return WindowChecker.IsInScreen(window);
		}

		public bool HasDataToCommit() {
			// True as soon as any registered edit manager reports pending data; false when none
			// are registered.
			return _uiEditManagerList.Any(uiEditManager => uiEditManager.HasDataToCommit());
		}

		public async Task<EditingResult> CommitAllAsync() {
			// Iterates a snapshot, so managers registered while a commit is awaited are not
			// visited this round. Commits run one after another and stop at the first failure,
			// whose result is returned, leaving later managers uncommitted. With no managers the
			// result is success.
			foreach (var manager in _uiEditManagerList.ToArray()) {
				EditingResult result = await manager.CommitDataAsync();
				if (!result.IsSuccess) return result;
			}
			return EditingResult.Success();
		}

		public void LostEditLock() {
			_uiEditManagerList.ForEach(manager => manager.LostEditLock());
		}

		/// <summary>
		/// Edit managers are closed before plain UI managers.
		/// </summary>
		private void CloseAllManagers() {
			_uiEditManagerList.ForEach(manager => manager.CloseAll());
			_uiManagerList.ForEach(manager => manager.CloseAll());
		}

		public void Dispose() {
			// Order matters: subscribers are notified while everything is still alive, then the
			// hook is removed and the managers and window checker are closed. The container is
			// disposed last and cleared, so HasContainer turns false.
			Disposing?.Invoke(this, EventArgs.Empty);
			_keyboardHook.UnHook();
			CloseAllManagers();
			WindowChecker.Dispose();
			if (_container != null) {
				_container.Dispose();
				_container = null;
			}
		}

		/// <summary>
		/// A lighter shutdown than Dispose: it raises no Disposing event and leaves the managers
		/// and window checker open; it only removes the hook, then aborts and clears the container.
		/// </summary>
		public void Abort() {
			_keyboardHook.UnHook();
			if (_container != null) {
				_container.Abort();
				_container = null;
			}
		}

		/// <summary>
		/// Goes through TableManager, so the container must be set.
		/// </summary>
		public void OpenFieldDefinition(TableId tableId, FieldId? fieldId = null) {
			TableManager.OpenFieldDefinition(tableId, fieldId);
		}

		public ZipAddress LookupZipAddress(string zipCode) {
			// Both a missing lookup function and a null result fall back to ZipAddress.Empty.
			return _zipAddressLookupFunc?.Invoke(zipCode) ?? ZipAddress.Empty;
		}

		// zipCodeDetail：住所補完の設定。ユーザーのカスタマイズ設定とは異なるので注意！
		public void LookupAndSetZipAddress(
			ZipCodeDetail zipCodeDetail, string zipCode, UIElement editor, Action<string> setAction)
		{
			// The base address is written immediately. When there are several sub-area candidates,
			// a context menu opens to the right of the editor, and picking one rewrites the field
			// with that candidate appended.
			ZipAddress zipAddress = LookupZipAddress(zipCode);
			setAction(GetAddressString(zipCodeDetail, zipAddress));
			if (zipAddress.HasMultiDetailSub) {
				var menu = new ContextMenu();
				foreach (string sub in zipAddress.DetailSub) {
					WrapPanel wrap = new WrapPanel();
					// The menu text always shows Ken plus Detail, with the candidate in bold, even
					// when the inserted text omits Ken.
					wrap.Children.Add(new TextBlock { Text = zipAddress.Ken + zipAddress.Detail });
					wrap.Children.Add(new TextBlock { Text = sub, FontWeight = FontWeights.Bold });
					MenuItem menuItem = new MenuItem { Header = wrap };
					// Each handler captures its own sub, because the foreach variable is fresh per
					// iteration, so every item inserts its own candidate.
					menuItem.Click += (s, a) => {
						setAction(GetAddressString(zipCodeDetail, zipAddress, sub));
					};
					menu.Items.Add(menuItem);
				}
				menu.PlacementTarget = editor;
				menu.Placement = PlacementMode.Right;
				menu.IsOpen = true;
			}
			
		}

		private static string GetAddressString(ZipCodeDetail zipCodeDetail, ZipAddress zipAddress, string sub = null) {
			// Example: Ken "K", Detail "D" and sub "S" give "KDS", or "DS" when IsKenOmission is
			// set; a null sub adds nothing.
			if (!zipCodeDetail.IsKenOmission) {
				return zipAddress.Ken + zipAddress.Detail + sub;
			}else {
				return zipAddress.Detail+sub;
			}
		}

		public void SetClipboard(string text) {
			// Null text is ignored; an empty string is still passed to Clipboard.SetText.
			if (text == null) return;
			const int MAX_RETRY = 5;
			// Setting the clipboard can fail while another process holds it open. It therefore
			// tries up to five times with 100 ms pauses, blocking the caller for up to 400 ms of
			// sleep. Only the fifth failure is logged, with the text, and reported to the user.
			for (int i = 1; i <= MAX_RETRY; i++) {
				try {
					Clipboard.SetText(text);
					break;
				}
				catch (Exception ex) {
					if (i < MAX_RETRY) {
						Thread.Sleep(100);
					}else {
						WriteErrorLogAction?.Invoke($"Clipboard.SetText(\"{text}\") error", ex);
						ShowMessage("クリップボードへのコピーに失敗しました。");
					}
				}
			}
		}

		public void SetClipboardForMessageDialog(
			string title, string body, string help, string button)
		{
			// A help label, when present, goes before the button label, separated by three spaces.
			var buttons = string.IsNullOrEmpty(help) ? button : help + "   " + button;
			// Builds a plain-text block of title, body and buttons, each section framed by dashed
			// lines and ending in CRLF.
			string r = "---------------------------" + "\r\n"
				+ title + "\r\n"
				+ "---------------------------" + "\r\n"
				+ body + "\r\n"
				+ "---------------------------" + "\r\n"
				+ buttons + "\r\n"
				+ "---------------------------" + "\r\n";
			SetClipboard(r);
		}

		public bool OpenBrowser(string url) {
			if (string.IsNullOrEmpty(url)) {
				ShowMessage("URLを指定してください。", "ブラウザで開く");
				return false;
			}
			// BrowserAccess reports failure by returning error text; null means success.
			string errorMsg = BrowserAccess.OpenBrowser(url);
			if (errorMsg != null) {
				ShowMessage(errorMsg, "エラー");
				return false;
			}
			return true;
		}

		public void OpenMap(string str) {
			if (string.IsNullOrEmpty(str)) {
				ShowMessage("住所を指定してください。", "地図を開く");
				return;
			}
			// Needs the container, because the map URL is built by GlobalSetting; an empty address
			// never reaches it.
			string url = GlobalSetting.GetMapUrl(str);
			OpenBrowser(url);
		}

		public void OpenApp(string path) {
			if (string.IsNullOrEmpty(path)) {
				ShowMessage("パスを指定してください。", "アプリで開く");
				return;
			}
			try {
				// Only Win32Exception is turned into a message; any other exception from
				// Process.Start reaches the caller.
				System.Diagnostics.Process.Start(path);
			}catch (System.ComponentModel.Win32Exception) {
				ShowMessage("アプリの起動に失敗しました。", "アプリで開く");	// 起動したアプリのエラーかも
			}
		}

		public void OpenMailer(string email) {
			if (string.IsNullOrEmpty(email)) {
				ShowMessage("Eメールアドレスを指定してください。", "メーラーを起動");
				return;
			}
			// The address must pass IsValidEmail before it is prefixed with mailto: and handed to
			// Process.Start.
			if (!email.IsValidEmail()) {
				ShowMessage("Eメールアドレスが不正です。", "メーラーを起動");
				return;
			}
			try {
				System.Diagnostics.Process.Start("mailto:" + email);
			}catch (System.ComponentModel.Win32Exception) {
				ShowMessage("メーラーの起動に失敗しました。", "メーラーを起動");
			}
		}

		public bool IsDispatcherThread() {
			// Requires a non-null Dispatcher, unlike ShowMessage, which tolerates null.
			return Dispatcher.Thread == Thread.CurrentThread;
		}

		[System.Diagnostics.Conditional("DEBUG")]
		private void VerifyContainer() {
		}

		// shouldDispatcherThread = false : ワーカスレッドに戻したくない場合
		[System.Diagnostics.Conditional("DEBUG")]
		public void VerifyDispatcherThread(bool shouldDispatcherThread = true) {
			if (Dispatcher == null) return;  // 決算書データの生成ではnull
		}
	}


}
