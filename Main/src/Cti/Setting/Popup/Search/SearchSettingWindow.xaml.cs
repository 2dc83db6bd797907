/*
 * Provides a dialog for editing incoming-call search settings, shown as a two-level grid: one row
 * per searchable table and field, with its linked child tables nested under it. The constructor
 * turns the given SearchSetting objects into SearchTableItem rows, each holding
 * SearchTableChildItem children. It then builds the root and child field layouts, hooks the events
 * and binds the rows to the grid. When a data-change notification reports a newer schema age,
 * UpdateUi reconciles the rows with the current database, keeping matches, dropping stale rows and
 * appending new unused ones. OK accepts only settings that pass CheckSetting, then sets IsOk,
 * after which a caller can read GetSetting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using Infragistics.Collections;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.DataPresenter.Events;
using Infragistics.Windows.Editors;
using UiSupporting;
using UiSupporting.ComboEditor;
using UiSupporting.Converters;
using UiSupporting.DataGrid;
using UiSupporting.DataGrid.FieldIdSelection;
using UiSupporting.DataGrid.Sort;
using UiSupporting.UiUtilities;
using DataStructure;
using DataStructure.Keys;
using DataStructure.Permissions;

namespace Main.Cti.Setting.Popup.Search
{
	/// <summary>
	/// 着信検索設定のウィンドウクラス
	/// </summary>
	public partial class SearchSettingWindow : Window
	{
		/// <summary>
		/// 「（未選択）」テキスト
		/// </summary>
		private const string NoSelection = "(未選択)";

		/// <summary>
		/// ルートテーブルを識別するキー文字列
		/// </summary>
		private const string RootKey = "Root";

		/// <summary>
		/// 子テーブル要素に電話番号格納項目を持たせるかどうか
		/// </summary>
		private const bool SetChildTelFieldId = true;

		/// <summary>
		/// データグリッドのコンテキスト
		/// </summary>
		private class Context
		{
			/// <summary>
			/// 子テーブルのフィールド名表示変換クラス
			/// </summary>
			public FieldIdDisplayConverter ChildFieldIdConverter { get; set; }
		}

		/// <summary>
		/// 設定内容のOK/CANCEL設定プロパティ
		/// </summary>
		public bool IsOk { get; private set; }

		/// <summary>
		/// UI機能
		/// </summary>
		private readonly UiGlobal _uiGlobal;

		/// <summary>
		/// 検索対象から除外するテーブルID
		/// </summary>
		private readonly TableId _excludedTableId;

		/// <summary>
		/// データベース要素
		/// </summary>
		private IDatabase Db
		{
			// Read through _uiGlobal on every access, so nothing may use Db before the constructor
			// has assigned _uiGlobal.
			get { return _uiGlobal.Db; }
		}

		/// <summary>
		/// 検索対象データテーブルの項目コレクション
		/// </summary>
		private readonly ObservableCollectionExtended<SearchTableItem> _searchTableItems = new ObservableCollectionExtended<SearchTableItem>();

		/// <summary>
		/// テーブルID変換クラス
		/// </summary>
		private readonly TableIdDisplayConverter _tableIdConverter;

		/// <summary>
		/// フィールドID変換クラス（親テーブル用）
		/// </summary>
		private readonly FieldIdDisplayConverter _rootFieldIdConverter;

		/// <summary>
		/// フィールドID配列 値変換・条件付き値変換クラス
		/// </summary>
		private readonly FieldIdsConverter _fieldIdsConverter = new FieldIdsConverter();

		/// <summary>
		/// コンストラクタ
		/// </summary>
		public SearchSettingWindow(UiGlobal uiGlobal, IEnumerable<SearchSetting> searchSettings, TableId excludedTableId, bool useMultiTelNo)
		{
			InitializeComponent();
			// The extra 120 pixels make room for the DestGroupFieldId column, which is added to
			// both layouts only in this mode.
			if (useMultiTelNo) Width += 120;

			// メンバ初期化
			_uiGlobal = uiGlobal;
			_excludedTableId = excludedTableId;
			// Created after _uiGlobal is set, because Db is read through it.
			_tableIdConverter = new TableIdDisplayConverter(Db);
			// The table is resolved per record through GetTableIdByRoot, so each row's
			// SearchFieldId is named from that row's own SearchTableId.
			_rootFieldIdConverter = new FieldIdDisplayConverter(Db, GetTableIdByRoot);

			// 受入れた設定情報を変換してコレクションに反映させる
			_searchTableItems.AddRange(from set in searchSettings select GetSearchTableItem(set));

			// 子テーブルのフィールド名変換クラス
			var childFieldIdConverter = new FieldIdDisplayConverter(Db, GetTableIdByChild);

			// DataGrid 初期化
			ControlUtility.SetupDataGrid(DataGrid, DataGridSettingMode.Base);
			// CheckOnExpand is used in place of always showing an indicator, since rows are
			// expanded on first initialization anyway.
			DataGrid.FieldLayoutSettings.ExpansionIndicatorDisplayMode = ExpansionIndicatorDisplayMode.CheckOnExpand;
			// Writes each cell change into the data item at once, rather than waiting until the
			// cell is left.
			DataGrid.FieldSettings.DataItemUpdateTrigger = DataItemUpdateTrigger.OnCellValueChange;
			// The instance is not stored; it is created only for what its constructor does to
			// DataGrid.
			new SortHelper(DataGrid, true, true);

			// レコードレイアウト設定
			SetupParentLayout(DataGrid.FieldLayouts, useMultiTelNo);
			// The child layout attaches to the root one through ParentFieldLayoutKey, so it
			// describes the records built from each parent's ChildItems.
			SetupChildLayout(DataGrid.FieldLayouts, useMultiTelNo);

			// DataGrid イベントハンドル設定
			DataGrid.FieldLayoutInitialized += FieldLayoutInitialized;
			// Every record is expanded on its first initialization only, so a later
			// re-initialization does not reopen rows the user collapsed.
			DataGrid.InitializeRecordDirect += InitializeRecord;
			// PreviewKeyDown tunnels, so Enter and Escape reach WindowKeyDown before the grid or
			// its editors can consume them.
			PreviewKeyDown += WindowKeyDown;

			// ボタン イベントハンドル設定
			OkButton.Click += OkButtonClick;
			// Closing here leaves IsOk false, which is how the caller sees a cancel.
			CancelButton.Click += delegate { Close(); };

			// DWH更新通知
			_uiGlobal.RegisterDataChanged(DataGrid, UpdateUi);

			// データ初期設定
			DataGrid.DataContext = new Context { ChildFieldIdConverter = childFieldIdConverter };
			// Bound last, after the layouts and handlers exist, so the initial records already get
			// the root and child layouts and are expanded by InitializeRecord.
			DataGrid.DataSource = _searchTableItems;
		}

		/// <summary>
		/// 親テーブルのテーブルID参照処理
		/// </summary>
		/// <param name="parameter">親レコードアイテム</param>
		/// <returns>子テーブルID</returns>
		private static TableId GetTableIdByRoot(object parameter)
		{
			// Precondition: the parameter is a DataRecord whose DataItem is a SearchTableItem; any
			// other object makes a cast yield null and the member access throws.
			var record = parameter as DataRecord;
			return (record.DataItem as SearchTableItem).SearchTableId;
		}

		/// <summary>
		/// 子テーブルのテーブルID参照処理
		/// </summary>
		/// <param name="parameter">フィールドID入力コンボボックスエディタ</param>
		/// <returns>子テーブルID</returns>
		private static TableId GetTableIdByChild(object parameter)
		{
			// The combo editor's DataContext is the child row's DataRecord, whose item supplies
			// the referenced table.
			var editor = parameter as XamComboEditor;
			var record = editor.DataContext as DataRecord;
			return (record.DataItem as SearchTableChildItem).RefTableId;
		}

		/// <summary>
		/// 親テーブルのフィールド群セットアップ
		/// </summary>
		/// <param name="fieldLayouts">データグリッドのフィールドセット</param>
		/// <param name="useMultiTelNo">複数電話番号の有無</param>
		private void SetupParentLayout(FieldLayoutCollection fieldLayouts, bool useMultiTelNo)
		{
			// RootKey lets the child layout name this one as its parent and lets
			// FieldLayoutInitialized tell the two layouts apart.
			var layout = new FieldLayout { Key = RootKey };

			var set = new DataGridFieldSet<SearchTableItem>(layout.Fields);
			set.CreateField(a => a.IsUsed);
			set.CreateField(a => a.SearchTableId, false).Converter = _tableIdConverter;
			set.CreateField(a => a.SearchFieldId, false).Converter = _rootFieldIdConverter;
			// DisplayFieldIds is edited as a FieldIdsValue in a FieldIdsComboEditor, with
			// _fieldIdsConverter converting between the stored value and the edited value.
			var fs = set.CreateField(a => a.DisplayFieldIds);
			fs.Converter = _fieldIdsConverter;
			fs.Settings.EditAsType = typeof(FieldIdsValue);
			fs.Settings.EditorType = typeof(FieldIdsComboEditor);
			// Not expandable, so this collection-valued column stays a single cell instead of
			// producing nested records; ChildItems is the only source of child rows.
			fs.IsExpandable = false;
			fs.Width = new FieldLength(160);
			if (useMultiTelNo)
			{
				Field field = set.CreateField(a => a.DestGroupFieldId);
				SetupFieldIdComboField(field, GetComboEditorItemsForDestGroupField);
			}
			set.CreateField(a => a.ChildItems);

			fieldLayouts.Add(layout);
		}

		/// <summary>
		/// 子テーブルのフィールド群セットアップ
		/// </summary>
		/// <param name="fieldLayouts">データグリッドのフィールドセット</param>
		/// <param name="useMultiTelNo">複数電話番号の有無</param>
		private void SetupChildLayout(FieldLayoutCollection fieldLayouts, bool useMultiTelNo)
		{
			var layout = new FieldLayout { ParentFieldLayoutKey = RootKey };

			// Indents child rows one level and binds their enabled state to the item's IsEnabled,
			// so a child row can be greyed out by its item.
			var style = DataGridUtility.CreateRecordIndentStyle(1);
			style.Setters.Add(new Setter(UIElement.IsEnabledProperty, new Binding("DataItem.IsEnabled")));
			layout.Settings.DataRecordPresenterStyle = style;

			var set = new DataGridFieldSet<SearchTableChildItem>(layout.Fields);
			set.CreateField(a => a.IsUsed);
			set.CreateField(a => a.RefTableId).Converter = _tableIdConverter;
			Field searchField = set.CreateField(a => a.SearchResultFieldId);
			// Each combo column gets its own item source: result fields, writable phone fields
			// and, in multi-number mode, destination-group fields.
			SetupFieldIdComboField(searchField, GetComboEditorItemsForResultField);
			Field telField = set.CreateField(a => a.TelFieldId);
			SetupFieldIdComboField(telField, GetComboEditorItemsForTelField);
			if (useMultiTelNo)
			{
				Field field = set.CreateField(a => a.DestGroupFieldId);
				SetupFieldIdComboField(field, GetComboEditorItemsForDestGroupField);
			}
			fieldLayouts.Add(layout);
		}

		/// <summary>
		/// FieldIdのコンボ用フィールドをセットアップする
		/// </summary>
		private void SetupFieldIdComboField(Field field, Func<ISearchTableItem, ComboEditorItem<FieldId>[]> itemsGetter)
		{
			field.Settings.EditorType = typeof(XamComboEditor);
			field.Settings.EditorStyle = (Style)DataGrid.Resources["FieldIdComboStyle"];
			// The column's item getter travels in Tag, while all the combo columns share one
			// editor style taken from the grid's resources.
			field.Tag = itemsGetter;
		}

		/// <summary>
		/// データグリッドの初期化完了時処理
		/// </summary>
		private void FieldLayoutInitialized(object sender, FieldLayoutInitializedEventArgs e)
		{
			// 各テーブルの検索項目列のサイズを自動調整
			if (RootKey.Equals(e.FieldLayout.Key))
			{
				// Any layout other than the root layout is treated as the child layout; in both,
				// the IsUsed checkbox column is shrunk to fit.
				var root = new DataGridFieldSet<SearchTableItem>(e.FieldLayout);
				root.GetField(a => a.IsUsed).PerformAutoSize();
			}
			else
			{
				var child = new DataGridFieldSet<SearchTableChildItem>(e.FieldLayout);
				child.GetField(a => a.IsUsed).PerformAutoSize();
			}
		}

		/// <summary>
		/// データグリッドのレコード初期化
		/// </summary>
		private void InitializeRecord(object sender, InitializeRecordEventArgs e)
		{
			// 初期化後のみ
			if (e.ReInitialize) return;

			// 親の展開状態のみ初期設定で展開する
			e.Record.IsExpanded = true;
		}

		/// <summary>
		/// 画面の再表示
		/// </summary>
		private void UpdateUi(long lastAge)
		{
			// Held for the whole rebuild, so the schema age and every table lookup below come from
			// one consistent view of the database.
			using (Db.BeginAccessLock())
			{
				// 画面の再初期化を行う
				if (lastAge < Db.GetAllSchemaAge())
				{
					// Only a schema change rebuilds the rows; data-only changes leave the grid
					// untouched.
					UpdateSearchTableItems();
					// The error panel appears only when no searchable table and field remain.
					ErrorBorder.Visibility = _searchTableItems.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
				}
			}
		}

		/// <summary>
		/// ルートテーブル設定をDB情報に合わせて更新する
		/// </summary>
		private void UpdateSearchTableItems()
		{
			// 現DB状況での検索設定キーリストを作成
			List<TableIdAndFieldId> dbKeys = GetSearchKeyList();

			// 現在のテーブルリストを調査する
			List<SearchTableItem> order = new List<SearchTableItem>();
			// Example: stored rows [A, B] with database keys [B, C] give [B, C]: A is dropped, B
			// is kept with its settings, and C is appended as a new unused row.
			foreach (SearchTableItem item in _searchTableItems)
			{
				// DB状況の検索対象が存在しないテーブル要素は削除する（レコードを追加しない）
				// ★DBの検索対象状況から該当検索キーを削除し、残りの作成用に残す
				TableIdAndFieldId key = item.GetKey();
				// Removing a matched key means each database key is claimed at most once, so a
				// second stored row with the same key finds nothing and is dropped.
				int i = dbKeys.FindIndex(target => target == key);
				if (i >= 0)
				{
					dbKeys.RemoveAt(i);

					// 子テーブル要素をDB情報に基づいて更新して反映する
					UpdateSearchTableChildItems(item);
					order.Add(item);
				}
			}

			// DBと比較して未登録のテーブル群を作成して追加する★残ったものは未登録テーブル群
			foreach (TableIdAndFieldId key in dbKeys)
			{
				// Keys left over were matched by no stored row; they are appended in
				// GetSearchKeyList order, after all kept rows.
				SearchTableItem item = CreateSearchTableItem(key);
				order.Add(item);
			}

			// 反映する
			using (ControlUtility.BeginUpdate(_searchTableItems))
			{
				// The rebuilt list replaces the contents inside a single update scope.
				_searchTableItems.ReInitialize(order);
			}
		}

		/// <summary>
		/// 現データベース情報での検索対象テーブルと検索項目とのキー配列を生成する
		/// </summary>
		private List<TableIdAndFieldId> GetSearchKeyList()
		{
			var list = new List<TableIdAndFieldId>();
			// Tables come in GetTablesBySort order with the excluded table skipped, and this order
			// fixes where new rows appear.
			foreach (ITable table in Db.GetTablesBySort().Where(a => a.Id != _excludedTableId))
			{
				// ルートフィールドを検索対象にする
				foreach (FieldId fieldId in table.GetRootFieldIds())
				{
					IField field = table.GetField(fieldId);
					// Each root field that can be phone-searched yields its own key, so a table
					// with two such fields produces two separate rows.
					if (field.CanBeTelSearch())
					{
						var key = new TableIdAndFieldId(table, field);
						list.Add(key);
					}
				}
			}
			return list;
		}

		/// <summary>
		/// 検索対象テーブル要素にぶら下がる子テーブル群を現データベース情報に合わせて更新する
		/// </summary>
		private void UpdateSearchTableChildItems(SearchTableItem parent)
		{
			// Maps each linked table to its ShortText link fields; only tables with at least one
			// such field become child candidates below.
			Dictionary<TableId, HashSet<FieldId>> dictionary = GetLinkRefDictionary(Db.GetTable(parent.SearchTableId));

			// 子テーブルIDのリストを生成する
			var refTableIds = dictionary.Where(pair => pair.Value.Count > 0).Select(pair => pair.Key).ToList();

			// 現在あるコレクションを調査して、最新情報に合わせて子テーブルの情報を更新する
			var order = new List<SearchTableChildItem>();
			foreach (SearchTableChildItem item in parent.ChildItems)
			{
				// DB状況の検索対象が存在しない子テーブル要素は削除する（子テーブルを作らない）
				TableId key = item.RefTableId;
				// Same claim-and-remove matching as for parent rows, applied to child rows by
				// RefTableId.
				int i = refTableIds.FindIndex(target => target == key);
				if (i >= 0)
				{
					refTableIds.RemoveAt(i);

					// DB情報に基づいて項目の更新を実施する
					UpdateSearchTableChildItem(item);
					order.Add(item);
				}
			}

			// 未存在リストから作成した項目を現データベース情報で作成する
			foreach (TableId refTableId in refTableIds)
			{
				// New child rows start unused and are appended after the kept ones.
				var item = CreateSearchTableChildItem(parent, false, refTableId, dictionary[refTableId]);
				order.Add(item);
			}

			// 全て反映する
			using (ControlUtility.BeginUpdate(parent.ChildItems))
			{
				parent.ChildItems.ReInitialize(order);
			}
		}

		/// <summary>
		/// 現在のDB情報から検索対象テーブル要素を新規作成する
		/// </summary>
		private SearchTableItem CreateSearchTableItem(TableIdAndFieldId key)
		{
			// A new parent row starts unused, and its children are built from every key of the
			// table's link dictionary.
			var item = new SearchTableItem(Db) { IsUsed = false, SearchTableId = key.TableId, SearchFieldId = key.FieldId };
			item.ChildItems = CreateSearchTableChildren(key.TableId, item);
			return item;
		}

		/// <summary>
		/// 現在のDB情報から検索対象テーブル要素にぶら下がる子テーブル群のコレクションを生成する
		/// </summary>
		private ObservableCollectionExtended<SearchTableChildItem> CreateSearchTableChildren(TableId tableId, SearchTableItem parent)
		{
			ITable table = Db.GetTable(tableId);
			Dictionary<TableId, HashSet<FieldId>> dictionary = GetLinkRefDictionary(table);

			var collection = new ObservableCollectionExtended<SearchTableChildItem>();
			collection.AddRange(dictionary.Keys.Select(
				refTableId => CreateSearchTableChildItem(parent, false, refTableId, dictionary[refTableId])));
			return collection;
		}

		/// <summary>
		/// 現在のDB情報から検索対象テーブル要素にぶら下がる子テーブル要素を生成する
		/// </summary>
		private SearchTableChildItem CreateSearchTableChildItem(SearchTableItem parent, bool isUsed, TableId refTableId, HashSet<FieldId> fieldSet)
		{
			// The list always ends with the blank entry, so the length check always passes; with
			// no writable phone field, element 0 is that blank entry built from FieldId.Empty.
			ComboEditorItem<FieldId>[] itemsForTel = GetComboEditorItemsForTelField(refTableId, true);
			ITable table = Db.GetTable(refTableId);
			var item = new SearchTableChildItem(parent)
			{
				IsUsed = isUsed,
				RefTableId = refTableId,
				SearchResultFieldId = fieldSet.FirstOrDefault(fieldId => table.GetField(fieldId).CanBeSearchResult(parent.SearchTableId)),
				TelFieldId = itemsForTel.Length > 0 ? itemsForTel[0].Value : FieldId.Empty,
				DestGroupFieldId = FieldId.Empty
			};
			return item;
		}

		/// <summary>
		/// 子テーブル要素をDB情報で更新する
		/// </summary>
		private void UpdateSearchTableChildItem(SearchTableChildItem item)
		{
			ITable table = Db.GetTable(item.RefTableId);
			// Each of the three selections is checked on its own and reset to FieldId.Empty only
			// if the current schema no longer permits it.
			if (!table.GetField(item.SearchResultFieldId).CanBeSearchResult(item.Parent.SearchTableId))
			{
				// テーブルの構造変更により検索対象でなくなっていたら変更
				item.SearchResultFieldId = FieldId.Empty;
			}
			// Uses the non-strict phone test, the same one the phone combo offers, so any choice
			// the combo allows is kept.
			if (!table.GetField(item.TelFieldId).CanWriteTelString(false))
			{
				item.TelFieldId = FieldId.Empty;
			}
			if (!table.GetField(item.DestGroupFieldId).CanBeDestGroupInput())
			{
				item.DestGroupFieldId = FieldId.Empty;
			}
		}

		/// <summary>
		/// テーブルのリンク問い合わせ先機能を利用した辞書群を返す
		/// </summary>
		private static Dictionary<TableId, HashSet<FieldId>> GetLinkRefDictionary(ITable table)
		{
			// The null-conditional makes a null field count as not ShortText, so it is left out
			// rather than causing an exception.
			return table.GetLinkRefDictionary(field => field?.DataType == DataType.ShortText);
		}

		/// <summary>
		/// 検索項目コンボボックスの選択アイテム群を取得する（宛先グループ用）
		/// </summary>
		private ComboEditorItem<FieldId>[] GetComboEditorItemsForDestGroupField(ISearchTableItem item)
		{
			// ★このメソッドは通知スレット上から他スレットからdispatchされて稼働するので、データベースアクセスロックが必要
			using (Db.BeginAccessLock())
			{
				// ItemTableId is read through the interface, so this getter serves both the parent
				// rows and the child rows.
				ITable table = Db.GetTable(item.ItemTableId);

				var list = new List<ComboEditorItem<FieldId>>();
				var e = from field in table.GetRootFields() where field.CanBeDestGroupInput() select GetComboEditorItem(field);
				list.AddRange(e);
				// The blank entry is always last, so the user can clear the selection.
				list.Add(GetComboEditorItem(null));
				return list.ToArray();
			}
		}

		/// <summary>
		/// 検索項目コンボボックスの選択アイテム群を取得する（検索結果項目用）
		/// </summary>
		private ComboEditorItem<FieldId>[] GetComboEditorItemsForResultField(ISearchTableItem item)
		{
			// ★このメソッドは通知スレット上から他スレットからdispatchされて稼働するので、データベースアクセスロックが必要
			using (Db.BeginAccessLock())
			{
				// Only child rows are passed here, because only the child layout uses this getter.
				var childItem = (SearchTableChildItem)item;
				ITable parentTable = Db.GetTable(childItem.Parent.SearchTableId);
				ITable childTable = Db.GetTable(childItem.RefTableId);

				var list = new List<ComboEditorItem<FieldId>>();
				HashSet<FieldId> fieldIds;
				// Candidates are offered only while the parent table still links to this child
				// table; otherwise the list holds just the blank entry.
				if (GetLinkRefDictionary(parentTable).TryGetValue(childTable.Id, out fieldIds))
				{
					var e = from field in childTable.GetRootFields()
							where field.CanBeSearchResult(parentTable.Id)
							select GetComboEditorItem(field);
					list.AddRange(e);
				}
				list.Add(GetComboEditorItem(null));
				return list.ToArray();
			}
		}

		/// <summary>
		/// 検索項目コンボボックスの選択アイテム群を取得する（子テーブル用電話番号）
		/// </summary>
		private ComboEditorItem<FieldId>[] GetComboEditorItemsForTelField(ISearchTableItem item)
		{
			var child = (SearchTableChildItem)item;
			// The editing combo uses the non-strict test, while new rows pick their default phone
			// field with the strict one.
			return GetComboEditorItemsForTelField(child.RefTableId, false);
		}

		/// <summary>
		/// 検索項目コンボボックスの選択アイテム群を取得する（子テーブル用電話番号）
		/// </summary>
		private ComboEditorItem<FieldId>[] GetComboEditorItemsForTelField(TableId refTableId, bool strict)
		{
			// ★このメソッドは通知スレット上から他スレットからdispatchされて稼働するので、データベースアクセスロックが必要
			using (Db.BeginAccessLock())
			{
				// 値ごとのField配列を作成してコンボエディタ項目配列に置き換える
				var list = (from field in Db.GetTable(refTableId).GetRootFields() where field.CanWriteTelString(strict) select GetComboEditorItem(field)).ToList();

				// ブランク項目を追加する
				list.Add(GetComboEditorItem(null));
				return list.ToArray();
			}
		}

		/// <summary>
		/// コンボボックスのアイテムを作成する
		/// </summary>
		private ComboEditorItem<FieldId> GetComboEditorItem(IField field)
		{
			// A null field stands for the blank choice: FieldId.Empty shown with the NoSelection
			// text.
			if (field == null) return new ComboEditorItem<FieldId>(FieldId.Empty, NoSelection);
			return new ComboEditorItem<FieldId>(field.Id, field.Name);
		}

		/// <summary>
		/// ウィンドウのキーダウン処理
		/// </summary>
		private void WindowKeyDown(object sender, KeyEventArgs e)
		{
			switch (e.Key)
			{
				case Key.Return:
					e.Handled = true;
					// Enter confirms from anywhere in the window, going through the same
					// validation as the OK button.
					ProcessOk();
					break;

				case Key.Escape:
					e.Handled = true;
					// Escape closes without setting IsOk, exactly like Cancel.
					Close();
					break;
			}
		}

		/// <summary>
		/// OKボタンクリック処理（テンキー＞Enter対応）
		/// </summary>
		private void OkButtonClick(object sender, RoutedEventArgs e)
		{
			ProcessOk();
		}

		/// <summary>
		/// OK処理
		/// </summary>
		private void ProcessOk()
		{
			//エラー設定があった場合、ここで処理
			try
			{
				// Validation reports failure by throwing; on success it returns normally.
				CheckSetting();
			}
			catch (CtiSettingErrorException e)
			{
				// The exception is handled through _uiGlobal, and the early return leaves the
				// window open with IsOk still false.
				e.Process(_uiGlobal, null);
				return;
			}

			IsOk = true;
			Close();
		}

		/// <summary>
		/// 検索設定情報の指定があるかどうかを取得する
		/// </summary>
		public static bool HasSearchSetting(IDatabase db, SearchSetting[] setting)
		{
			// Static and taking its own lock, so it can be called without a window instance.
			using (db.BeginAccessLock())
			{
				foreach (SearchSetting set in setting)
				{
					// Only parent entries count; child references never make a setting valid on
					// their own.
					if (set.IsUsed)
					{
						ITable table = db.GetTable(set.SearchTableId);
						if (!table.IsDeleted && table.GetField(set.SearchFieldId).CanBeTelSearch())
						{
							// The first used entry whose table is not deleted and whose field can
							// still be phone-searched makes the settings valid.
							return true;
						}
					}
				}
			}
			// Reached when there are no entries or none of them qualifies.
			return false;
		}

		/// <summary>
		/// 設定情報に検索対象テーブルの指定があるかどうかを取得する（有効な検索情報があるかどうか）
		/// </summary>
		public void CheckSetting()
		{
			// Validates a fresh snapshot of the current rows, so unsaved edits in the grid are
			// included.
			if( !HasSearchSetting(Db, GetSetting()) )
				throw new CtiSettingErrorException("検索に利用するテーブルを指定して下さい。", CtiSettingTab.None, DataGrid);
		}

		/// <summary>
		/// 入力した検索設定情報を取得する処理
		/// </summary>
		public SearchSetting[] GetSetting()
		{
			// Settings follow the row order of the collection, which UpdateUi may have reordered.
			return _searchTableItems.Select(item => GetSearchSetting(item)).ToArray();
		}

		/// <summary>
		/// 表示要素群に検索設定を反映させる
		/// </summary>
		private SearchTableItem GetSearchTableItem(SearchSetting setting)
		{
			// Values are copied as given without checking them against the database; stale entries
			// are pruned only when UpdateUi rebuilds the rows.
			var item = new SearchTableItem(Db)
			{
				IsUsed = setting.IsUsed,
				SearchTableId = setting.SearchTableId,
				SearchFieldId = setting.SearchFieldId,
				DisplayFieldIds = setting.DisplayFieldIds,
				DestGroupFieldId = setting.DestGroupFieldId
			};
			var collection = new ObservableCollectionExtended<SearchTableChildItem>();
			collection.AddRange(setting.References.Select(r => GetSearchTableChildItem(r, item)));
			item.ChildItems = collection;
			return item;
		}

		/// <summary>
		/// 子テーブル要素
		/// </summary>
		private static SearchTableChildItem GetSearchTableChildItem(SearchReferenceSetting setting, SearchTableItem parent)
		{
			// The inverse of GetSearchReferenceSetting, so child values survive a round trip.
			return new SearchTableChildItem(parent) { IsUsed = setting.IsUsed, RefTableId = setting.RefTableId, SearchResultFieldId = setting.SearchResultFieldId, TelFieldId = setting.TelFieldId, DestGroupFieldId = setting.DestGroupFieldId };
		}

		/// <summary>
		/// 親テーブル要素
		/// </summary>
		private static SearchSetting GetSearchSetting(SearchTableItem item)
		{
			// The inverse of GetSearchTableItem; the References follow the order of the child
			// collection.
			var setting = new SearchSetting
			{
				IsUsed = item.IsUsed,
				SearchTableId = item.SearchTableId,
				SearchFieldId = item.SearchFieldId,
				DisplayFieldIds = item.DisplayFieldIds,
				DestGroupFieldId = item.DestGroupFieldId,
				References = item.ChildItems.Select(GetSearchReferenceSetting).ToArray()
			};
			return setting;
		}

		/// <summary>
		/// 子テーブル要素
		/// </summary>
		private static SearchReferenceSetting GetSearchReferenceSetting(SearchTableChildItem item)
		{
			// Copies the same five child values that GetSearchTableChildItem reads back in.
			return new SearchReferenceSetting { IsUsed = item.IsUsed, RefTableId = item.RefTableId, SearchResultFieldId = item.SearchResultFieldId, TelFieldId = item.TelFieldId, DestGroupFieldId = item.DestGroupFieldId};
		}
	}
}
