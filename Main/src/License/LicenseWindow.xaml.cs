/*
 * Manages this PC's license through a web API and shows the result. Every server call goes through
 * _apiHelper.ApiPostAsync, and each terminal response is passed to UpdateLicenseInfo. That method
 * rebuilds the owner and PC names, the option chips, the license grid and the unassigned-license
 * and unassigned-option data held in _licensesInfo. Most actions first call IsRunning(true) and
 * return while a call is in progress, and RunningChanged keeps the status text current. Admin mode
 * is switched from the menu; when the server reports protection, entering it needs a
 * verification-code round trip, which is remembered for the process. Releasing the terminal
 * license marks the upgrade flag, shows the new token, then closes this window and quits the main
 * window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Infragistics.Windows.DataPresenter;
using UiSupporting;
using Main.Data;
using Main.DbShare;
using UiSupporting.DataGrid;
using UiSupporting.UiUtilities;
using UiSupporting.UserControls;
using UtilitiesLib.Basic;
using WebApiCommon;

namespace Main.License {
	/// <summary>
	/// LicenseWindow.xaml の相互作用ロジック
	/// </summary>
	public partial class LicenseWindow {
		/// <summary>
		/// The admin-mode height starts at AdminModeDefaultHeight and later becomes whatever height
		/// the window had when admin mode was last left; each mode has its own minimum height.
		/// </summary>
		private const double AdminModeDefaultHeight = 450.0;
		private const double AdminModeMinHeight = 350.0;
		private const double NormalModeMinHeight = 180.0;
		private const int NameMaxLength = 50;

		/// <summary>
		/// Static, so both flags outlive this window: once protection has been passed or the
		/// protection hint shown, later windows in the same process skip that step.
		/// </summary>
		private static bool _hasSwitchedAdminModeFromProtection;
		private static bool _hasShownAdminModeProtectionMessage;

		/// <summary>
		/// Both are set only after a successful terminal-license release, so callers can read them
		/// once the window has closed.
		/// </summary>
		public bool IsLicenseChanged { get; private set; }
		public string NewLicenseToken { get; private set; }

		private readonly UiGlobal _uiGlobal;
		private readonly LicenseApiHelper _apiHelper;

		private MainWindow MainWindow => _uiGlobal.GetWindow<MainWindow>(true);

		/// <summary>最後にレスポンスを受け取った時のオーナーの email</summary>
		private string _ownerEmail;
		/// <summary>
		/// The order of this list sets the order of the option chips and the order in which option
		/// types are tried when looking for a cell to assign an option to.
		/// </summary>
		private readonly List<CommonData.OptionType> _displayOptionTypeList = new List<CommonData.OptionType>();
		/// <summary>
		/// Maps each option type to its grid column; the column's Tag holds the same type, so a
		/// cell can be traced back to its option type.
		/// </summary>
		private readonly Dictionary<CommonData.OptionType, Field> _optionFieldDic = new Dictionary<CommonData.OptionType, Field>();
		private readonly OwnerLicensesInfo _licensesInfo = new OwnerLicensesInfo();

		/// <summary>名前を表示するフィールド</summary>
		private Field _nameField;
		/// <summary>
		/// _hasSucceeded becomes true at the first non-null response and never resets; admin mode
		/// cannot be entered before it.
		/// </summary>
		private bool _isAdminMode;
		private bool _isAdminModeProtected;
		private bool _hasSucceeded;
		private double _adminModeHeight = AdminModeDefaultHeight;

		/// <summary>
		/// SetupDataGrid must run before UpdateLicenseInfo(null), because UpdateOptionArea walks
		/// _displayOptionTypeList, which is filled while the grid columns are built.
		/// </summary>
		public LicenseWindow(UiGlobal uiGlobal, MainWindow mainWindow) {
			InitializeComponent();

			_uiGlobal = uiGlobal;
			_apiHelper = new LicenseApiHelper(uiGlobal);

			MenuButton.SetMenuCreator(CreateMenu);
			SetupDataGrid(LicenseDataGrid);

			_apiHelper.RunningChanged += (a, b) => {
				UpdateStatus();
			};

			UpdateButton.Click += UpdateButtonClick;
			ReleaseButton.Click += ReleaseButtonClick;

			ContractHyperlink.Click += ContractHyperlinkClick;

			// Uses the mainWindow parameter directly, not the MainWindow property.
			ContractButton.Click += (a, b) => mainWindow.Menu.OpenContract(this);

			OwnerNameEditButton.Click += OwnerNameEditButtonClick;
			PcNameEditButton.Click += PcNameEditButtonClick;

			SearchTextBox.TextChanged += SearchTextBoxTextChanged;

			NoAssignLicenseListButton.Click += NoAssignLicenseListButtonClick;
			AssignOptionButton.Click += AssignOptionButtonClick;

			ForcedReleaseHelpLink.SetAction(() => {
				uiGlobal.JumpWebPage("https://support.example/home/reissue/");
			});

			// Both unassigned messages share one handler.
			NoAssignLicenseMessageHyperlink.Click += NoAssignMessageHyperlinkClick;
			NoAssignOptionMessageHyperlink.Click += NoAssignMessageHyperlinkClick;

			Loaded += WindowLoaded;

			// With a null response, this shows the names and options _apiHelper already holds and
			// hides the unassigned messages before the server has answered.
			UpdateLicenseInfo(null);

			UpdateAdminUi();
		}

		/// <summary>
		/// Unsubscribes first, so the automatic fetch happens once even if Loaded is raised again.
		/// </summary>
		private async void WindowLoaded(object sender, RoutedEventArgs e) {
			Loaded -= WindowLoaded;
			await UpdateLicense();
		}

		/// <summary>
		/// Turns off cell and record selection and the record selector, and lets a cell click enter
		/// edit mode only where editing is allowed.
		/// </summary>
		private void SetupDataGrid(XamDataGrid dataGrid) {
			ControlUtility.SetupDataGrid(dataGrid, DataGridSettingMode.Base);
			{
				var layout = dataGrid.FieldLayoutSettings;
				layout.SelectionTypeCell = Infragistics.Windows.DataPresenter.SelectionType.None;
				layout.SelectionTypeRecord = Infragistics.Windows.DataPresenter.SelectionType.None;
				layout.RecordSelectorLocation = RecordSelectorLocation.None;
			}
			{
				var settings = dataGrid.FieldSettings;
				settings.CellClickAction = CellClickAction.EnterEditModeIfAllowed;
				settings.LabelClickAction = LabelClickAction.Nothing;
			}

			SetupLayout(dataGrid.FieldLayouts);
		}


		/// <summary>
		/// Builds one layout: the name column first, then one option column per option type, each
		/// collapsed until a response mentions that type.
		/// </summary>
		private void SetupLayout(FieldLayoutCollection fieldLayouts) {
			var fieldLayout = new FieldLayout();

			var fieldSet = new DataGridFieldSet<LicenseItem>(fieldLayout.Fields);

			_nameField = fieldSet.CreateField(e => e.Name);
			_nameField.Width = FieldLength.Auto;

			AddOptionField(fieldSet, CommonData.OptionType.CtiCountMax, e => e.CtiCountMax);
			AddOptionField(fieldSet, CommonData.OptionType.DbRecordsMax, e => e.DbRecordsMax);

			fieldLayouts.Add(fieldLayout);
		}

		/// <summary>
		/// The option type is stored in the column's Tag; CanAssignOption(Cell) and
		/// AssignOptionButtonClick read it back from there.
		/// </summary>
		private void AddOptionField(DataGridFieldSet<LicenseItem> fieldSet, CommonData.OptionType optionType, System.Linq.Expressions.Expression<Func<LicenseItem, string>> e) {
			var field = fieldSet.CreateField(e);
			field.Width = FieldLength.Auto;
			field.Visibility = Visibility.Collapsed;
			field.Tag = optionType;

			_displayOptionTypeList.Add(optionType);
			_optionFieldDic[optionType] = field;
		}

		/// <summary>
		/// Polls every 100 ms until no call is running, then fetches the terminal info itself. It
		/// returns null when the request fails and "" when the server sends no email, and it
		/// refreshes the display on the way.
		/// </summary>
		internal async Task<string> GetOwnerEmail() {
			while (_apiHelper.IsRunning()) {
				await Task.Delay(100);
			}

			var sendData = new WebApiCommon.License.TerminalRequest();
			var receivedData = await _apiHelper.ApiPostAsync(WebApiCommon.License.LicenseCommand.TerminalInfo, sendData);
			if (receivedData == null) {
				return null;
			}

			UpdateLicenseInfo(receivedData);
			return receivedData.OwnerEmail ?? "";
		}

		private async void UpdateButtonClick(object sender, RoutedEventArgs e) {
			await UpdateLicense();
		}

		/// <summary>
		/// Returns without a request when another call is already running.
		/// </summary>
		private async Task UpdateLicense() {
			if (_apiHelper.IsRunning(true)) {
				return;
			}

			var sendData = new WebApiCommon.License.TerminalRequest();
			var receivedData = await _apiHelper.ApiPostAsync(WebApiCommon.License.LicenseCommand.TerminalInfo, sendData);
			if (receivedData == null) {
				return;
			}

			UpdateLicenseInfo(receivedData);
		}

		/// <summary>
		/// Asks for confirmation before the busy check. SetProUpgrade runs before the release
		/// request, so the flag is written even if that request then fails.
		/// </summary>
		private async void ReleaseButtonClick(object sender, RoutedEventArgs e) {
			if (_uiGlobal.ShowMessage("このパソコンの Brirarel PRO ライセンスを解放します。\n" +
				"解放すると Brirarel に戻ります。\n" +
				"解放したライセンスは別のパソコンで使えます。\n" +
				"よろしいですか？", "ライセンス解放", MessageBoxButton.OKCancel) != MessageBoxResult.OK) {
				return;
			}
			if (_apiHelper.IsRunning(true)) {
				return;
			}

			SetProUpgrade();

			var sendData = new WebApiCommon.License.TerminalRequest();
			var receivedData = await _apiHelper.ApiPostAsync(WebApiCommon.License.LicenseCommand.ReleaseTerminalLicense, sendData);
			if (receivedData == null) {
				return;
			}
			UpdateLicenseInfo(receivedData);

			IsLicenseChanged = true;
			NewLicenseToken = receivedData.NewLicenseToken;
			// The owner comes from GetLoadedWindow and may be null.
			new ReleaseResultWindow(_uiGlobal, receivedData.NewLicenseToken) {
				Owner = GetLoadedWindow(),
				WindowStartupLocation = WindowStartupLocation.CenterOwner
			}.ShowDialog();

			// After the release the user is asked to restart, this window closes and the main
			// window quits with false.
			_uiGlobal.ShowMessage(MainInfo.AppName + " を再起動して下さい。");
			Close();
			_uiGlobal.MainWindow.Quit(false);
		}

		/// <summary>
		/// Sets HasUpgraded in the app data and returns its previous value, so the result is true
		/// only if the flag was already set. The lambda returns true only when it changed the
		/// content.
		/// </summary>
		public static bool SetProUpgrade() {
			var hasUpgraded = false;
			AppData.UpdateAppAction(content => {
				hasUpgraded = content.HasUpgraded;
				if (content.HasUpgraded) {
					return false;
				}
				content.HasUpgraded = true;
				return true;
			});
			return hasUpgraded;
		}

		/// <summary>
		/// Picks an owner for dialogs: this window if it is loaded, else the main window if
		/// enabled, else null.
		/// </summary>
		private Window GetLoadedWindow() {
			if (IsLoaded) {
				return this;
			}

			if (MainWindow.IsEnabled) {
				return MainWindow;
			}

			return null;
		}

		/// <summary>
		/// The dialog is filled with the current owner name and limited to NameMaxLength
		/// characters. The busy check comes after the dialog closes, and the request sends only
		/// OwnerName.
		/// </summary>
		private async void OwnerNameEditButtonClick(object sender, RoutedEventArgs e) {
			var window = new TextChangeWindow("ライセンス所有者", _apiHelper.OwnerName, NameMaxLength) {
				Owner = this,
				WindowStartupLocation = WindowStartupLocation.CenterOwner
			};

			if (window.ShowDialog() != true) {
				return;
			}
			if (_apiHelper.IsRunning(true)) {
				return;
			}

			var sendData = new WebApiCommon.License.TerminalRequest {
				OwnerName = window.Text
			};

			var receivedData = await _apiHelper.ApiPostAsync(WebApiCommon.License.LicenseCommand.ChangeOwnerName, sendData);
			if (receivedData == null) {
				return;
			}

			UpdateLicenseInfo(receivedData);
		}


		/// <summary>
		/// Same flow as the owner name, but only TerminalName is sent, via ChangeTerminalName.
		/// </summary>
		private async void PcNameEditButtonClick(object sender, RoutedEventArgs e) {
			var window = new TextChangeWindow("パソコン表示名", _apiHelper.TerminalName, NameMaxLength) {
				Owner = this,
				WindowStartupLocation = WindowStartupLocation.CenterOwner
			};

			if (window.ShowDialog() != true) {
				return;
			}
			if (_apiHelper.IsRunning(true)) {
				return;
			}

			var sendData = new WebApiCommon.License.TerminalRequest {
				TerminalName = window.Text
			};

			var receivedData = await _apiHelper.ApiPostAsync(WebApiCommon.License.LicenseCommand.ChangeTerminalName, sendData);
			if (receivedData == null) {
				return;
			}

			UpdateLicenseInfo(receivedData);
		}

		/// <summary>
		/// The admin-mail and protection items pass IsAdminMode in the slot where the first item
		/// passes a constant true, so they depend on admin mode. Their last argument is IsAdminMode
		/// for the first item and IsAdminModeProtected for the protection item.
		/// </summary>
		private void CreateMenu(ContextMenu menu) {
			MenuData.AddItems(menu,
				MenuData.MenuLeaf("管理者モード", SwitchAdminMode, () => true, IsAdminMode),
				MenuData.MenuLeaf("管理者メールの表示", ShowAdminMail, IsAdminMode, null),
				MenuData.MenuLeaf("管理者モードの保護...", ProtectAdminMode, IsAdminMode, IsAdminModeProtected)
			);
		}

		/// <summary>
		/// Hides both option controls when there are no valid options. Otherwise it rebuilds the
		/// chips grouped by _displayOptionTypeList, so options of a type missing from that list get
		/// no chip. Example: order [CtiCountMax, DbRecordsMax] with options [Db A, Cti B] gives
		/// chips Cti B, then Db A.
		/// </summary>
		private void UpdateOptionArea(WebApiCommon.License.OptionResult[] validOptions) {
			if (validOptions == null || validOptions.Length == 0) {
				OptionTextBlock.Visibility = Visibility.Collapsed;
				OptionPanel.Visibility = Visibility.Collapsed;
				return;
			}

			OptionPanel.Children.Clear();
			foreach (var type in _displayOptionTypeList) {
				var options = validOptions.Where(o => o.GetOptionType() == type);
				foreach (var option in options) {
					var namePart = new OptionNamePart(GetOptionDisplayName(option), option, EditOption);
					OptionPanel.Children.Add(namePart);
				}
			}

			OptionTextBlock.Visibility = Visibility.Visible;
			OptionPanel.Visibility = Visibility.Visible;
		}

		/// <summary>
		/// Chip callback: the option is released only if the dialog set ReleaseRequest.
		/// </summary>
		private async void EditOption(string label, WebApiCommon.License.OptionResult optionResult) {
			var window = new OptionControlWindow(_uiGlobal, label) {
				Owner = this,
				WindowStartupLocation = WindowStartupLocation.CenterOwner
			};

			window.ShowDialog();

			if (window.ReleaseRequest) {
				await ReleaseOption(optionResult);
			}
		}

		private async Task ReleaseOption(WebApiCommon.License.OptionResult optionResult) {
			if (_apiHelper.IsRunning(true)) {
				return;
			}

			var sendData = new WebApiCommon.License.TerminalRequest {
				OptionId = optionResult.Option
			};

			var receivedData = await _apiHelper.ApiPostAsync(WebApiCommon.License.LicenseCommand.ReleaseTerminalOption, sendData);
			if (receivedData == null) {
				return;
			}

			UpdateLicenseInfo(receivedData);
		}

		#region オーナー情報の更新

		/// <summary>
		/// Names and options are read from _apiHelper, not from response, so they refresh even when
		/// response is null. A null response only hides the unassigned messages and leaves the grid
		/// unchanged.
		/// </summary>
		private void UpdateLicenseInfo(WebApiCommon.License.TerminalResponse response) {
			OwnerNameTextBlock.Text = _apiHelper.OwnerName;
			PcNameTextBlock.Text = _apiHelper.TerminalName;
			UpdateOptionArea(_apiHelper.ValidOptionResults);

			if (response == null) {
				HasNoAssignLicense(false);
				HasNoAssignOption(false);
				return;
			}

			_hasSucceeded = true;
			_ownerEmail = response.OwnerEmail;
			_isAdminModeProtected = response.IsAdminModeProtected;

			var assignedItems = new List<LicenseItem>();
			var noAssignItems = new List<LicenseItem>();
			// A null license list counts as empty; each license goes to the assigned or unassigned
			// list by IsAssigned.
			foreach (var licenseResult in response.Licenses ?? new WebApiCommon.License.LicenseResult[0]) {
				var item = new LicenseItem(licenseResult);
				if (item.IsAssigned) {
					assignedItems.Add(item);
				} else {
					noAssignItems.Add(item);
				}
			}

			// Counted before the summary row is added below, so only real assigned licenses are
			// included.
			PcCountTextBlock.Text = $"管理PC: {assignedItems.Count}台";

			var options = response.Options ?? new WebApiCommon.License.OptionResult[0];

			// 存在する全てのオプションタイプを列挙
			var optionTypes = new HashSet<CommonData.OptionType>();
			// ToDictionary throws if two assigned licenses share a LicenseId.
			var licenseItemDic = assignedItems.ToDictionary(item => item.LicenseId);
			var noAssignOptions = new List<WebApiCommon.License.OptionResult>();
			var noAssignOptionsCountDic = new Dictionary<CommonData.OptionType, int>();
			foreach (var optionResult in options) {
				// An option type value outside the enum throws, so the rest of the update (grid,
				// messages, _licensesInfo) does not run.
				if (!Enum.IsDefined(typeof(CommonData.OptionType), optionResult.Type)) {
					throw new DataStructure.Config.UnknownOptionException((CommonData.OptionType)optionResult.Type);
				}

				// Every option's type is recorded, valid now or not, so its column shows even when
				// all options of that type have expired.
				optionTypes.Add(optionResult.GetOptionType());
				// Only options valid now are used. They attach to their assigned license row, or
				// else count as unassigned; two valid DbRecordsMax options whose license is not
				// assigned give count[DbRecordsMax] = 2.
				if (optionResult.IsValidNow()) {
					if (licenseItemDic.TryGetValue(optionResult.License, out LicenseItem licenseItem)) {
						licenseItem.SetOption(optionResult);
					} else {
						noAssignOptions.Add(optionResult);

						var key = optionResult.GetOptionType();
						noAssignOptionsCountDic.TryGetValue(key, out int count);
						count++;
						noAssignOptionsCountDic[key] = count;
					}
				}
			}

			// ライセンスを LicenseDataGrid に設定
			{
				// The summary row built from the counts is added to the grid list, and so is also
				// part of what _licensesInfo receives.
				if (noAssignOptionsCountDic.Count > 0) {
					var item = new LicenseItem(noAssignOptionsCountDic);
					assignedItems.Add(item);
				}

				foreach (var our in _optionFieldDic) {
					var type = our.Key;
					our.Value.Visibility = optionTypes.Contains(type) ? Visibility.Visible : Visibility.Collapsed;
				}
			}

			HasNoAssignLicense(noAssignItems.Count > 0);
			HasNoAssignOption(noAssignOptions.Count > 0);

			// _licensesInfo feeds NoAssignLicenseWindow and the option-assignment lookups.
			_licensesInfo.UpdateResults(assignedItems, noAssignItems, noAssignOptions, noAssignOptionsCountDic);
			LicenseDataGrid.DataSource = assignedItems;
		}


		private void HasNoAssignLicense(bool exist) {
			var visibility = exist ? Visibility.Visible : Visibility.Collapsed;
			NoAssignLicenseListButton.Visibility = visibility;
			NoAssignLicenseMessageTextBlock.Visibility = visibility;
		}

		private void HasNoAssignOption(bool exist) {
			var visibility = exist ? Visibility.Visible : Visibility.Collapsed;
			AssignOptionButton.Visibility = visibility;
			NoAssignOptionMessageTextBlock.Visibility = visibility;
		}
		#endregion

		#region オプションの割り当て

		/// <summary>
		/// Finds a target cell, activates it and scrolls it into view, then checks it. With several
		/// unassigned options of that type, a menu sorted by limit date lets the user choose. Each
		/// menu entry captures its own option in temp, and opening the menu returns at once, so the
		/// assignment runs only when an entry is chosen.
		/// </summary>
		private async void AssignOptionButtonClick(object sender, RoutedEventArgs e) {
			if (_apiHelper.IsRunning(true)) {
				return;
			}

			var activeCell = LicenseDataGrid.ActiveCell;
			activeCell = FindOptionTargetCell(activeCell);

			if (activeCell == null) {
				_uiGlobal.ShowMessage("オプションの割り当て先がありません。");
				return;
			}
			activeCell.IsActive = true;
			LicenseDataGrid.BringCellIntoView(activeCell);

			if (!CanAssignOption(activeCell)) {
				_uiGlobal.ShowMessage("オプションの割り当て先が不適切です。");
				return;
			}

			var optionType = (CommonData.OptionType)activeCell.Field.Tag;
			var options = _licensesInfo.GetNoAssignedOptions(optionType, true);
			if (options == null || options.Length == 0) {
				return;
			}

			if (options.Length > 1) {
				// 期限違いの複数あるオプションから選択させる
				var menu = new ContextMenu();

				foreach (var option in options) {
					var temp = option;
					var header = "期限：" + temp.GetLimitDate().ToString("yyyy/MM/dd");
					menu.Items.Add(MenuData.MenuLeaf(header, async () => await AssignOption(activeCell, temp)));
				}
				menu.IsOpen = true;

			} else {
				await AssignOption(activeCell, options[0]);
			}
		}

		/// <summary>
		/// Confirms using the row name and the option display name, then does the busy check, then
		/// sends the row's LicenseId with the option id.
		/// </summary>
		private async Task AssignOption(Cell activeCell, WebApiCommon.License.OptionResult optionResult) {
			var item = (LicenseItem)activeCell.Record.DataItem;
			var message = $"「{item.Name}」に「{GetOptionDisplayName(optionResult)}」を割り当てますか？";
			if (_uiGlobal.ShowMessage(message, null, MessageBoxButton.OKCancel) != MessageBoxResult.OK) {
				return;
			}

			if (_apiHelper.IsRunning(true)) {
				return;
			}

			var sendData = new WebApiCommon.License.TerminalRequest {
				LicenseId = item.LicenseId,
				OptionId = optionResult.Option
			};

			var receivedData = await _apiHelper.ApiPostAsync(WebApiCommon.License.LicenseCommand.AssignOption, sendData);
			if (receivedData == null) {
				return;
			}
			UpdateLicenseInfo(receivedData);
		}

		/// <summary>
		/// Gives the column label followed by the limit string in parentheses; label X and string S
		/// give "X(S)". With no matching column only "(S)" remains, and an empty limit string adds
		/// nothing.
		/// </summary>
		private string GetOptionDisplayName(WebApiCommon.License.OptionResult optionResult) {
			_optionFieldDic.TryGetValue(optionResult.GetOptionType(), out Field optionField);

			var name = new StringBuilder();
			if (optionField != null) {
				name.Append(optionField.Label);
			}

			var limitDateString = LicenseItem.GetDisplayString(optionResult);
			if (!string.IsNullOrEmpty(limitDateString)) {
				name.Append('(');
				name.Append(limitDateString);
				name.Append(')');
			}

			return name.ToString();
		}

		/// <summary>
		/// A non-name cell is returned as is and checked later. A name cell limits the search to
		/// its row, and no cell means all rows. Types are tried in list order, skipping those with
		/// no unassigned options, and the first assignable cell is returned. With no match
		/// startCell comes back, which may be null or a name cell; CanAssignOption then rejects
		/// either one.
		/// </summary>
		private Cell FindOptionTargetCell(Cell startCell) {
			DataRecord targetRecord = null;

			if (startCell != null) {
				if (Equals(startCell.Field, _nameField)) {
					// ライセンス名を重視して、ライセンス名のセルの場合は、
					// 同じライセンスに対して付与する
					targetRecord = startCell.Record;
				} else {
					return startCell;
				}
			}

			// ライセンス名のセルがアクティブでない場合は、選択出来るデータを返す
			foreach (var type in _displayOptionTypeList) {
				if (_licensesInfo.GetNoAssignedOptionCount(type) <= 0) {
					continue;
				}
				if (!_optionFieldDic.TryGetValue(type, out Field optionField)) {
					continue;
				}
				if (targetRecord != null) {
					if (!CanAssignOption(targetRecord, type)) {
						continue;
					}
					return targetRecord.Cells[optionField];
				}

				foreach (var record in LicenseDataGrid.Records.OfType<DataRecord>()) {
					if (CanAssignOption(record, type)) {
						return record.Cells[optionField];
					}
				}
			}

			return startCell;
		}

		/// <summary>
		/// False for a null cell, a column without an option-type Tag, or a type with no unassigned
		/// options left.
		/// </summary>
		private bool CanAssignOption(Cell cell) {
			if (cell == null) {
				return false;
			}

			if (!(cell.Field.Tag is CommonData.OptionType)) {
				return false;
			}

			var optionType = (CommonData.OptionType)cell.Field.Tag;
			if (_licensesInfo.GetNoAssignedOptionCount(optionType) <= 0) {
				return false;
			}

			return CanAssignOption(cell.Record, optionType);
		}

		/// <summary>
		/// The record must be a data record; the final decision is made by
		/// LicenseItem.CanAssignOption.
		/// </summary>
		private static bool CanAssignOption(DataRecord dataRecord, CommonData.OptionType optionType) {
			if (dataRecord == null || !dataRecord.IsDataRecord) {
				return false;
			}

			return (dataRecord.DataItem as LicenseItem).CanAssignOption(optionType);
		}
		#endregion

		#region Search

		/// <summary>
		/// A new searcher is built on each text change. Only rows whose item is a normal item are
		/// shown or hidden; other rows keep their visibility.
		/// </summary>
		private void SearchTextBoxTextChanged(object sender, TextChangedEventArgs e) {
			var searcher = new TextSearcher(SearchTextBox.Text, true);

			foreach (var record in LicenseDataGrid.Records.OfType<DataRecord>()) {
				var item = record.DataItem as LicenseItem;
				if (item == null || !item.IsNormalItem) {
					continue;
				}
				record.Visibility = searcher.IsMatch(item.Name) ? Visibility.Visible : Visibility.Collapsed;
			}
		}
		#endregion

		#region 割り当て可能なライセンスの表示

		/// <summary>
		/// The window gets ReissueTokens as a callback so it can ask for a reissue.
		/// </summary>
		private void NoAssignLicenseListButtonClick(object sender, RoutedEventArgs e) {
			var window = new NoAssignLicenseWindow(_licensesInfo, ReissueTokens) {
				Owner = this
			};

			window.ShowDialog();
		}

		// 割り当て待ちのトークンを再発行する
		private async Task<bool> ReissueTokens() {
			if (_apiHelper.IsRunning(true)) {
				return false;
			}

			if (_uiGlobal.ShowMessage("ライセンストークンを再発行しますか？", null, MessageBoxButton.OKCancel) != MessageBoxResult.OK) {
				return false;
			}

			var sendData = new WebApiCommon.License.TerminalRequest();
			var receivedData = await _apiHelper.ApiPostAsync(WebApiCommon.License.LicenseCommand.ReissueNoAssignTokens, sendData);
			if (receivedData == null) {
				return false;
			}

			UpdateLicenseInfo(receivedData);

			_uiGlobal.ShowMessage("再発行が完了しました。");

			return true;
		}
		#endregion

		#region 管理者モードに切り替え

		/// <summary>
		/// Leaving admin mode saves the current height. Entering it needs no running call and at
		/// least one earlier successful response. If protection is on and has not yet been passed
		/// in this process, a ChangeToAdminMode call without a code gets a verification response,
		/// and the code dialog must then succeed.
		/// </summary>
		private async void SwitchAdminMode() {
			if (_isAdminMode) {
				// 通常モードに切り替え
				_adminModeHeight = ActualHeight;

			} else {
				// 管理者モードに切り替え
				if (_apiHelper.IsRunning(true)) {
					return;
				}

				if (!_hasSucceeded) {
					_uiGlobal.ShowMessage("通信エラーのため管理者モードに変更出来ません。");
					return;
				}

				if (_isAdminModeProtected && !_hasSwitchedAdminModeFromProtection) {
					var receivedData = await RunLicenseAdminCommand(WebApiCommon.License.LicenseCommand.ChangeToAdminMode, null);
					if (receivedData == null || receivedData.HasError) {
						return;
					}
					if (!VerifyCode(WebApiCommon.License.LicenseCommand.ChangeToAdminMode, receivedData.Verification)) {
						return;
					}
					_hasSwitchedAdminModeFromProtection = true;
				}
			}

			// The flag is toggled only after every check has passed; UpdateAdminUi then swaps the
			// visible controls.
			_isAdminMode = !_isAdminMode;
			UpdateAdminUi();

			// ウィンドウサイズも変更
			if (_isAdminMode) {
				SizeToContent = SizeToContent.Manual;
				MinHeight = AdminModeMinHeight;
				Height = _adminModeHeight;
				if (!_isAdminModeProtected && !_hasShownAdminModeProtectionMessage) {
					_uiGlobal.ShowMessage("管理者モードは特定の人だけがなれるように保護出来ます。\n" +
						"保護するには▼メニューの [管理者モードの保護] を実行して下さい。");
					_hasShownAdminModeProtectionMessage = true;
				}

			} else {
				MinHeight = NormalModeMinHeight;
				SizeToContent = SizeToContent.Height;
			}
		}

		/// <summary>
		/// The dialog's RunAsync resends the same command with the entered code and the earlier
		/// verification response. It counts as success only for a non-null response without an
		/// error, and the method returns true only when the dialog returns true.
		/// </summary>
		private bool VerifyCode(string command, WebApiCommon.WebApiVerification.Response result) {
			var codeWindow = new InputVerificationCodeWindow(_uiGlobal, _ownerEmail) {
				Owner = this,
				WindowStartupLocation = WindowStartupLocation.CenterOwner
			};
			codeWindow.SetIconFrom(this);
			codeWindow.RunAsync = async () => {
				var receivedData = await RunLicenseAdminCommand(command, codeWindow.Code, result);
				return receivedData?.HasError == false;
			};
			return codeWindow.ShowDialog() == true;
		}

		/// <summary>
		/// Sends the owner email and a verification built from code and result, and returns the raw
		/// response, which may be null.
		/// </summary>
		private async Task<WebApiCommon.License.Admin.LicenseAdminResponse> RunLicenseAdminCommand(string command, int? code, WebApiCommon.WebApiVerification.Response result = null) {
			var sendData = new WebApiCommon.License.Admin.LicenseAdminRequest {
				Email = _ownerEmail,
				Verification = WebApiCommon.WebApiVerification.CreateInstance(code, result)
			};
			var receivedData = await _apiHelper.ApiPostAsync(command, sendData);
			return receivedData;
		}

		private void UpdateAdminUi() {
			var adminModeVisibility = _isAdminMode ? Visibility.Visible : Visibility.Collapsed;
			var normalModeVisibility = _isAdminMode ? Visibility.Collapsed : Visibility.Visible;

			ContractTextBlock.Visibility = normalModeVisibility;
			ContractButton.Visibility = adminModeVisibility;
			OwnerNameEditButton.Visibility = adminModeVisibility;
			LicenseListGroupBox.Visibility = adminModeVisibility;
			MessagePanel.Visibility = normalModeVisibility;
			UpdateStatus();
		}

		private void UpdateStatus() {
			StatusTextBlock.Text = GetStatusString();
		}

		/// <summary>
		/// A running call takes precedence over admin mode; otherwise the status text is empty.
		/// </summary>
		private string GetStatusString() {
			if (_apiHelper.IsRunning()) {
				return "通信中...";
			}
			if (_isAdminMode) {
				return "管理者モード";
			}
			return "";
		}

		private void ShowAdminMail() {
			var window = new AdminMailWindow(_uiGlobal, this) {
				Owner = this,
				WindowStartupLocation = WindowStartupLocation.CenterOwner
			};
			window.ShowDialog();
		}

		private bool IsAdminMode() {
			return _isAdminMode;
		}

		private bool IsAdminModeProtected() {
			return _isAdminModeProtected;
		}
		#endregion

		#region 管理者モードの保護

		/// <summary>
		/// Toggles protection. Turning it off needs a Yes answer and a DisableAdminModeProtection
		/// call without a code. Turning it on runs EnableAdminModeProtection from the dialog, keeps
		/// its verification response in result, then needs VerifyCode to pass. Only the local flag
		/// changes here; the static switched flag is left as is.
		/// </summary>
		private async void ProtectAdminMode() {
			if (_apiHelper.IsRunning(true)) {
				return;
			}

			if (_isAdminModeProtected) {
				const string message = "管理者モードの保護を解除しますか？" + "\n" +
					"解除すると誰でも管理者モードになることが出来ます。";
				if (_uiGlobal.ShowMessage(message, "管理者モードの保護解除", MessageBoxButton.YesNo) != MessageBoxResult.Yes) {
					return;
				}

				var receivedData = await RunLicenseAdminCommand(WebApiCommon.License.LicenseCommand.DisableAdminModeProtection, null);
				if (receivedData == null || receivedData.HasError) {
					return;
				}
				_isAdminModeProtected = false;
			} else {
				WebApiCommon.WebApiVerification.Response result = null;
				var window = new AdminModeProtectionWindow {
					Owner = this,
					WindowStartupLocation = WindowStartupLocation.CenterOwner,
					EmailTextBox = { Text = _ownerEmail },
					RunFunc = async () => {
						var receivedData = await RunLicenseAdminCommand(WebApiCommon.License.LicenseCommand.EnableAdminModeProtection, null);
						if (receivedData == null || receivedData.HasError) {
							return false;
						}
						result = receivedData.Verification;
						return true;
					}
				};
				if (window.ShowDialog() != true) {
					return;
				}
				if (!VerifyCode(WebApiCommon.License.LicenseCommand.EnableAdminModeProtection, result)) {
					return;
				}

				_isAdminModeProtected = true;
			}
		}
		#endregion

		/// <summary>
		/// In normal mode the contract link only tells the user to switch to admin mode from the
		/// menu first.
		/// </summary>
		private void ContractHyperlinkClick(object sender, RoutedEventArgs e) {
			_uiGlobal.ShowMessage("右上の▼メニューから管理者モードに切り替えてから実行してください。");
		}

		private void NoAssignMessageHyperlinkClick(object sender, RoutedEventArgs e) {
			_uiGlobal.ShowMessage("右上の▼メニューから管理者モードに切り替えてください。");
		}
	}
}
