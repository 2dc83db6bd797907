/*
 * Edits the incoming-call popup settings through a grid of display items, a search option and a
 * history option, each option backed by its own dialog. The constructor copies the passed
 * PopupSetting into grid rows, checkboxes and the search and history fields. A confirmed dialog
 * replaces those fields, and the summary text boxes are then refreshed from the database under its
 * access lock. Checking an option that has no usable setting opens its dialog, and the box is
 * unchecked again if none results. CheckSetting validates the GetSetting result and throws
 * CtiSettingErrorException naming the control to fix.
 */
using CommonData;
using DataStructure;
using Infragistics.Collections;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.DataPresenter.Events;
using Infragistics.Windows.Editors;
using Main.Cti.Setting.Popup.History;
using Main.Cti.Setting.Popup.Search;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using UiSupporting;
using UiSupporting.DataGrid;
using UiSupporting.DataGrid.Sort;
using UiSupporting.UiUtilities;

namespace Main.Cti.Setting.Popup
{
	/// <summary>	
	/// <see cref="CtiPopupSetting.xaml"/> の相互作用ロジック
	/// </summary>
	public partial class CtiPopupSetting : UserControl
	{
		private readonly UiGlobal _uiGlobal;
		private readonly bool _useMultiTelNo;
		/// <summary>
		/// Grid rows built in the order of popupSetting.Display; edits stay here until GetSetting
		/// converts them back.
		/// </summary>
		private readonly ObservableCollectionExtended<DisplayItem> _displayItems;
		/// <summary>
		/// Kept from SetupLayout so CellChanged can tell an edit of the shown column from edits of
		/// other cells.
		/// </summary>
		private Field _isShownField;

		private IDatabase Db => _uiGlobal.Db;

		/// <summary>
		/// An indeterminate (null) checkbox state counts as off.
		/// </summary>
		private bool UseSearch { get => SearchCheckBox.IsChecked ?? false; set => SearchCheckBox.IsChecked = value; }
		private bool UseHistory { get => HistoryCheckBox.IsChecked ?? false; set => HistoryCheckBox.IsChecked = value; }
		private SearchSetting[] _searchSettings;
		private HistorySetting _historySetting;

		
		public CtiPopupSetting(UiGlobal uiGlobal, PopupSetting popupSetting, bool useMultiTelNo)
		{
			InitializeComponent();
			_uiGlobal = uiGlobal;
			_useMultiTelNo = useMultiTelNo;
			_displayItems = new ObservableCollectionExtended<DisplayItem>(popupSetting.Display.Select(GetItem).ToList());

			// Set before the Checked handlers are attached below, so restoring a saved ON state
			// does not open a settings dialog.
			UseSearch = popupSetting.UseSearch;
			UseHistory = popupSetting.UseHistory;
			_searchSettings = popupSetting.Search;
			_historySetting = popupSetting.History;


			// 項目
			ControlUtility.SetupDataGrid(DisplayItemGrid, DataGridSettingMode.View);
			SetupLayout(DisplayItemGrid.FieldLayouts);


			// イベントハンドラ
			SettingHyperlink.Click += (a, b) => uiGlobal.JumpWebPage("https://help.example/_cti_popup_setting/");
			DisplayItemGrid.FieldLayoutInitialized += FieldLayoutInitialized;
			DisplayItemGrid.CellChanged += CellChanged;
			SearchCheckBox.Checked += SearchCheckBoxChecked;
			HistoryCheckBox.Checked += HistoryCheckBoxChecked;
			SearchSettingButton.Click += (a, b) => OpenSearchSetting();
			HistorySettingButton.Click += (a, b) => OpenHistorySetting();
			Loaded += PaneLoaded;


			// データソース
			DisplayItemGrid.DataSource = _displayItems;


			// 更新通知
			uiGlobal.RegisterDataChanged(this, UpdateUi);
		}

		/// <summary>
		/// タブが表示されたときに、並び替えをセットする
		/// </summary>
		private void PaneLoaded(object sender, RoutedEventArgs e)
		{
			// Loads while hidden are ignored; the handler stays attached until the first visible
			// load and then detaches, so sorting is set up once.
			if (!IsVisible) return;
			Loaded -= PaneLoaded;

			new SortHelper(DisplayItemGrid, true, true, false, null, false);
		}

		private static DisplayItem GetItem(DisplaySetting setting)
		{
			var item = new DisplayItem
			{
				Kind = setting.Kind,
				IsShown = setting.IsShown,
				FontSize = setting.FontSize
			};

			return item;
		}

		// レイアウト
		private void SetupLayout(FieldLayoutCollection fieldLayouts)
		{
			var fieldLayout = new FieldLayout();
			var fieldSet = new DataGridFieldSet<DisplayItem>(fieldLayout.Fields, false);
			
			_isShownField = fieldSet.CreateField(i => i.IsShown);
			var nameField = fieldSet.CreateField(i => i.Name);
			// Name is derived from Kind, so this column is read-only.
			nameField.Settings.AllowEdit = false;

			// Font-size choices come from the FontSizeOption enum via a provider in the grid's
			// resources; if that key is missing, resource is null and the next line throws.
			var resource = (ComboBoxItemsProvider)DisplayItemGrid.Resources["FontSizeItemsProvider"];
			resource.ItemsSource = ItemCreator.CreateItemsFromEnum(typeof(FontSizeOption));
			var fontSizeField = fieldSet.CreateField(i => i.FontSize);
			fontSizeField.Settings.EditorType = typeof(XamComboEditor);
			fontSizeField.Settings.EditorStyle = (Style)DisplayItemGrid.Resources["FontSizeFieldStyle"];

			fieldLayouts.Add(fieldLayout);
		}
		private void FieldLayoutInitialized(object sender, FieldLayoutInitializedEventArgs e)
		{
			// Once the layout exists, the checkbox and font-size columns are sized to their
			// content before AutoFit fits the grid.
			var fieldSet = new DataGridFieldSet<DisplayItem>(e.FieldLayout);
			fieldSet.GetField(i => i.IsShown).PerformAutoSize();
			fieldSet.GetField(i => i.FontSize).PerformAutoSize();
			DisplayItemGrid.AutoFit = true;
		}


		//　イベント
		//　表示の項目を変更すると適切かを判定し、警告する
		private void CellChanged(object sender, CellChangedEventArgs e)
		{
			// Only edits of the shown column are checked.
			if (!object.Equals(e.Cell.Field, _isShownField)) return;

			var onValue = true;
			// Comparing against a boxed true matches only a boolean true editor value, so
			// unchecking or a null value exits.
			if (!onValue.Equals(e.Editor.Value)) return;	// ONに変更していないと終了

			var item = e.Cell.Record.DataItem as DisplayItem;
			var kind = item.Kind;
			// The operation button item is listed here and in CheckSetting too. It requires the
			// search checkbox.
			if (kind != CtiDisplayKind.SearchResult && kind != CtiDisplayKind.SearchResultDisplayField && kind != CtiDisplayKind.OperationButton) return;
			// IsChecked != false also lets null through, so only an explicitly off search box
			// warns; the edit is kept and CheckSetting rejects it later.
			if (SearchCheckBox.IsChecked != false) return;

			var message = $"{CommonData.NameAttribute.GetName(item.Kind)}を表示するには「{SearchCheckBox.Content}」をONにして下さい。";
			_uiGlobal.ShowMessage(message);
		}


		// 検索をONにするとき、設定がない場合は設定画面を開く
		private void SearchCheckBoxChecked(object sender, RoutedEventArgs e)
		{
			// Checked fires only when turning on; if the dialog leaves no usable setting,
			// OpenSearchSetting unchecks the box again.
			if (!HasSearchSetting()) OpenSearchSetting();
		}

		// 履歴をONにするとき、設定がない場合は設定画面を開く
		private void HistoryCheckBoxChecked(object sender, RoutedEventArgs e)
		{
			if (!HasHistorySetting()) OpenHistorySetting();
		}


		// 更新通知
		private void UpdateUi(long lastAge)
		{
			using (Db.BeginAccessLock())
			{
				// Names are redisplayed only when the schema age is newer than lastAge, e.g.
				// lastAge 5 with schema age 6 refreshes, 6 with 6 does nothing.
				if (lastAge < Db.GetAllSchemaAge())
				{
					UpdateSearchTextBox();
					UpdateHistoryTextBox();
				}
			}
		}

		private void UpdateSearchTextBox()
		{
			// Used search tables are listed once each, skipping empty ids, e.g. used settings on
			// A, A and B show "A、B".
			var exist = new HashSet<TableId>();
			var names = new List<string>();

			foreach (var s in _searchSettings)
			{
				if (!s.IsUsed) continue;
				var id = s.SearchTableId;
				if (id.IsEmpty || exist.Contains(id)) continue;

				exist.Add(id);
				names.Add(Db.GetTable(id).Name);
			}

			SearchTextBox.Text = string.Join("、", names);
		}

		private void UpdateHistoryTextBox()
		{
			// The history table name is shown even while the history option is off.
			var tbl = Db.GetTable(_historySetting.HistoryTableId);
			HistoryTextBox.Text = tbl.Name;
		}


		// 検索の設定
		private void OpenSearchSetting()
		{
			// GetHistoryTableId gives TableId.Empty when history is off.
			var dialog = new SearchSettingWindow(_uiGlobal, _searchSettings, GetHistoryTableId(), _useMultiTelNo)
			{
				Owner = Window.GetWindow(this)
			};
			dialog.ShowDialog();

			if (dialog.IsOk)
			{
				using (Db.BeginAccessLock())
				{
					// Settings are replaced only on OK; cancelling keeps the previous ones.
					_searchSettings = dialog.GetSetting();
					UpdateSearchTextBox();
				}

				// 検索結果を表示の検索結果を非表示にしたときに通知する
				if (!string.IsNullOrEmpty(SearchTextBox.Text))
				{
					bool IsSaerchResultItemShown(DisplayItem i) => IsSearchResultItem(i.Kind) && i.IsShown;
					if (!_displayItems.Any(IsSaerchResultItemShown))
						_uiGlobal.ShowMessage("検索結果を着信ポップアップに表示するには「検索結果」の項目をオンにして下さい。");
				}
			}

			// Runs after both OK and cancel, so a search without a usable setting is switched off.
			if (!HasSearchSetting()) SearchCheckBox.IsChecked = false;
		}

		private static bool IsSearchResultItem(CtiDisplayKind kind)
		{
			return kind == CtiDisplayKind.SearchResult || kind == CtiDisplayKind.SearchResultDisplayField;
		}


		// 履歴の設定
		private TableId GetHistoryTableId()
		{
			if (!UseHistory) return TableId.Empty;
			return _historySetting.HistoryTableId;
		}

		private HashSet<TableId> GetSearchTableIdSet()
		{
			if (!UseSearch) return new HashSet<TableId>();
			return new HashSet<TableId>(_searchSettings.Where(s => s.IsUsed).Select(s => s.SearchTableId));
		}

		private void OpenHistorySetting()
		{
			var dialog = new HistorySettingWindow(_uiGlobal, _historySetting, GetSearchTableIdSet(), _useMultiTelNo)
			{
				Owner = Window.GetWindow(this)
			};
			dialog.ShowDialog();

			if (dialog.IsOk)
			{
				using (Db.BeginAccessLock())
				{
					_historySetting = dialog.GetSetting();
					UpdateHistoryTextBox();
				}
			}
			// Runs after both OK and cancel, so history without a usable setting is switched off.
			if (!HasHistorySetting()) HistoryCheckBox.IsChecked = false;
		}


		private bool HasSearchSetting()
		{
			return SearchSettingWindow.HasSearchSetting(Db, _searchSettings);
		}

		private bool HasHistorySetting()
		{
			// Usable only if the table is not deleted, its date-time field passes IsDateTimeField
			// and its phone field passes CanBeTelHistory.
			var setting = _historySetting;
			using (Db.BeginAccessLock())
			{
				var table = Db.GetTable(setting.HistoryTableId);
				if (table.IsDeleted) return false;

				if (!CtiUtility.IsDateTimeField(table.GetField(setting.DateTimeFieldId))) return false;
				if (!CtiUtility.CanBeTelHistory(table.GetField(setting.TelFieldId))) return false;

				return true;
			}
		}

		private static void ThrowException(string msg, IInputElement errorElement)
		{
			throw new CtiSettingErrorException(msg, CtiSettingTab.Popup, errorElement);
		}

		#region 外部呼び出しメソッド
		/// <summary>
		/// 設定に不備が無いかのチェック
		/// </summary>
		public void CheckSetting()
		{
			// Validates exactly what GetSetting would save; ThrowException stops at the first
			// problem found.
			var setting = GetSetting();
			foreach (var item in setting.Display)
			{
				if (!item.IsShown) continue;

				var kind = item.Kind;
				// Shown search-result and operation-button items require the search option.
				if (kind != CtiDisplayKind.SearchResult && kind != CtiDisplayKind.SearchResultDisplayField && kind != CtiDisplayKind.OperationButton) continue;
				if (!setting.UseSearch)
				{
					var msg = $"{NameAttribute.GetName(item.Kind)}を表示するには「{SearchCheckBox.Content}」をONにして下さい。";
					ThrowException(msg, SearchCheckBox);
				}
			}

			if (setting.UseSearch && !HasSearchSetting()) ThrowException(SearchLabel.Content + "の設定を行って下さい。", SearchSettingButton);
			if (setting.UseHistory && !HasHistorySetting()) ThrowException(HistoryLabel.Content + "の設定を行って下さい。", HistorySettingButton);
			// One table may not serve both search and history, e.g. history table T with a used
			// search setting on T throws, while an unused setting on T is ignored.
			if (setting.UseSearch && setting.UseHistory)
			{
				var historyId = _historySetting.HistoryTableId;
				foreach (var s in _searchSettings)
				{
					if (!s.IsUsed) continue;
					if (historyId != s.SearchTableId) continue;
					ThrowException($"{SearchLabel.Content}と{HistoryLabel.Content}に同じテーブルが指定されています。", null);
				}
			}
		}


		// 値を取得する
		public PopupSetting GetSetting()
		{
			// Display is a fresh DisplaySetting array, while Search is the same array held in
			// _searchSettings.
			var setting = new PopupSetting
			{
				Display = _displayItems.Select(item => item.GetSetting()).ToArray(),
				UseSearch = UseSearch,
				UseHistory = UseHistory,
				Search = _searchSettings,
				History = _historySetting
			};

			return setting;
		}
		#endregion
	}
}
