/*
 * Collects the changes read from a serialized transaction, plus any setting changes, into one
 * history entry. GetTransactionSerializerActions gives the serializer an AddDbContent callback for
 * each transaction kind. Most callbacks append a finished item at once, but record adds, updates
 * and deletes are grouped by kind and table in _recordsDic. GetContent turns each group into one
 * item, appends it after the direct items and then empties both collections, so the same instance
 * can be filled and drained again for the next entry. Time, user and terminal start as the current
 * time and unset values until SetFromMetadata overrides them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataStructure.Serialization;
using WebApiCommon.Db;
using WebApiCommon.License;
using WebApiCommon.ShareSpace.UserControl;

using Action = System.Action;
using TX = DataStructure.Serialization.TransactionSerializer;

namespace DataStructure.History
{
	public class DbHistoryCreator
	{
		/// <summary>
		/// 履歴が作成されたＵＴＣ時間（現在時間で初期化される）
		/// </summary>
		/// <remarks>これは予備。他の値から取得できるならそちらを優先する</remarks>
		public long UtcTicks { get; set; }

		/// <summary>
		/// ユーザーＩＤ
		/// </summary>
		public SpaceUserId UserId { get; set; }

		/// <summary>
		/// ターミナル
		/// </summary>
		public TerminalNameInfo TerminalNameInfo { get; set; }

		/// <summary>
		/// Items in the order they were added; the record groups from _recordsDic are appended only
		/// when the content is built.
		/// </summary>
		private readonly List<DbHistoryDetailItemContent> _contentList = new List<DbHistoryDetailItemContent>();

		/// <summary>
		/// Record changes grouped first by transaction kind, then by table id, so many record
		/// callbacks for one table collapse into a single item.
		/// </summary>
		private readonly Dictionary<TX.Kind, TableAndRecordsDic> _recordsDic = new Dictionary<TX.Kind, TableAndRecordsDic>();

		public DbHistoryCreator()
		{
			UtcTicks = DateTime.UtcNow.Ticks;
		}

		public void SetFromMetadata(IDbHistoryMetadata metadata)
		{
			if (metadata == null) {
				return;
			}

			// A zero or negative tick count keeps the construction time; likewise an empty user id
			// or a null terminal leaves the current value in place.
			if (metadata.UtcTicks > 0) {
				UtcTicks = metadata.UtcTicks;
			}

			var userId = metadata.GetUserId();
			if (!userId.IsEmpty) {
				UserId = userId;
			}

			if (metadata.TerminalName != null) {
				TerminalNameInfo = metadata.TerminalName;
			}
		}

		private static DbHistoryDetailItemContent Create(TX.Kind kind, params TX.Kind[] allowedKinds)
		{
			return Create(kind);
		}

		private static DbHistoryDetailItemContent Create(TX.Kind kind)
		{
			return new DbHistoryDetailItemContent {
				Kind = kind,
			};
		}

		private void Add(DbHistoryDetailItemContent historyContent)
		{
			_contentList.Add(historyContent);
		}

		/// <summary>
		/// Builds the entry from the current time, user and terminal and drains the collected
		/// items; a second call with nothing added in between yields an entry with no items.
		/// </summary>
		public DbHistoryContent GetContent(long dbAge, long settingAge)
		{
			return DbHistoryContent.Create(dbAge, settingAge, UserId, TerminalNameInfo, UtcTicks, GetDetailContent());
		}

		private DbHistoryDetailContent GetDetailContent()
		{
			foreach (var kindPair in _recordsDic) {
				var kind = kindPair.Key;
				var tableDic = kindPair.Value;
				foreach (var tablePair in tableDic) {
					var table = tablePair.Key;
					var recordList = tablePair.Value;
					// Example: record 5 with no name and record 7 named x in table 3 under
					// UpdatingRecord give one item with Records [5, 7] and RNames [null, x]; if
					// every name is null, RNames stays null.
					var recordAry = recordList.ToArray();
					var idAry = recordAry.Select(r => r.Id).ToArray();
					var nameAry = recordAry.Select(r => r.Name).ToArray();
					var historyContent = Create(kind);
					historyContent.SetTable(table, recordIds: idAry, recordNames: nameAry.Any(name => name != null) ? nameAry : null);
					Add(historyContent);
				}
			}

			// Both collections are cleared after the snapshot so the next entry starts empty.
			var items = _contentList.ToArray();
			_contentList.Clear();
			_recordsDic.Clear();
			return new DbHistoryDetailContent { Items = items };
		}

		#region Actions

		/// <summary>
		/// Each listed action points at the AddDbContent overload whose content type matches that
		/// action.
		/// </summary>
		public TransactionSerializerReadActions GetTransactionSerializerActions()
		{
			return new TransactionSerializerReadActions {
				// テーブル（ヘッダー＋レコード）
				ActionAssignedAddingTable = AddDbContent,
				ActionAddingTable_Record = AddDbContent,
				ActionDeletingTable = AddDbContent,
				ActionChangingTableInfo = AddDbContent,
				// 値リスト
				ActionAssignedAddingValueList = AddDbContent,
				ActionDeletingValueList = AddDbContent,
				ActionChangingValueList = AddDbContent,
				// 項目構成
				ActionUpdatingSchema = AddDbContent,
				// レコード
				ActionAssignedAddingRecord = AddDbContent,
				ActionUpdatingRecord = AddDbContent,
				ActionDeletingRecords = AddDbContent,
				// オートナンバー
				ActionAutoNumberInfo = AddDbContent,
				// レコードの並び順
				ActionUpdatingRecordOrder = AddDbContent,
			};
		}

		public void AddSettingContents(DbSettingContent[] contents)
		{
			if (contents == null) {
				return;
			}

			foreach (var item in contents) {
				AddSetting(item.Name, item.Sub);
			}
		}

		/// <summary>
		/// Pairs names and subs by index; a null or shorter settingSubs array gives null subs, and
		/// subs beyond the last name are ignored.
		/// </summary>
		public void AddSettings(string[] settingNames, DbSettingSubContent[] settingSubs)
		{
			if (settingNames == null) {
				return;
			}

			for (int i = 0; i < settingNames.Length; i++) {
				var name = settingNames[i];
				var sub = settingSubs != null && i < settingSubs.Length ? settingSubs[i] : null;
				AddSetting(name, sub);
			}
		}

		/// <summary>
		/// Setting items set only S, so their Kind keeps its default value.
		/// </summary>
		private void AddSetting(string settingName, DbSettingSubContent settingSub)
		{
			var historyContent = new DbHistoryDetailItemContent {
				S = new DbHistoryDetailItemContent.DbSettingContent {
					Name = settingName,
					Sub = settingSub,
				}
			};
			Add(historyContent);
		}

		public void AddDbContent(TX.Kind kind, AutoNumber.AutoNumberProvidedContent content)
		{
			// Adds one item per table in the auto number map; a null map adds nothing.
			var autoNumberDic = content.GetAutoNumberInfo();
			if (autoNumberDic == null) {
				return;
			}

			foreach (var autoNumberPair in autoNumberDic) {
				var table = autoNumberPair.Key;
				var autoNumberAry = autoNumberPair.Value;
				var historyContent = Create(kind, TX.Kind.AutoNumberInfo);
				historyContent.SetTable(table, autoNumber: autoNumberAry);
				Add(historyContent);
			}
		}

		public void AddDbContent(TX.Kind kind, TableHeaderContent content)
		{
			var schemaContent = content.TableSchema;
			var historyContent = Create(kind, TX.Kind.AssignedAddingTable);
			historyContent.SetTable(schemaContent.Id, tableName: schemaContent.Name, autoNumber: content.AutoNumberData, addTableContent: content);
			Add(historyContent);
		}

		public void AddDbContent(TX.Kind kind, TableIdSchemaContent content)
		{
			var historyContent = Create(kind, TX.Kind.UpdatingSchema);
			historyContent.SetTable(content.Id, schemaContent: content);
			Add(historyContent);
		}

		public void AddDbContent(TX.Kind kind, TableIdsContent content)
		{
			// Ids, Records and RecordNames are parallel arrays: index i gives a table and its
			// deleted records and names, and a null Records or RecordNames gives null for every
			// table.
			if (content.Ids == null) {
				return;
			}

			for (int i = 0, iLast = content.Ids.Length; i < iLast; i++) {
				var historyContent = Create(kind, TX.Kind.DeletingTable);
				var tableId = content.Ids[i];
				var records = content.Records?[i];
				var recordNames = content.RecordNames?[i];
				historyContent.SetTable(tableId, recordIds: records, recordNames: recordNames);
				Add(historyContent);
			}
		}

		public void AddDbContent(TX.Kind kind, TableInfoContent content)
		{
			var historyContent = Create(kind, TX.Kind.ChangingTableInfo);
			historyContent.SetTable(content.Table, tableName: content.Name);
			Add(historyContent);
		}

		public void AddDbContent(TX.Kind kind, ValueListContent content)
		{
			var historyContent = Create(kind, TX.Kind.AssignedAddingValueList, TX.Kind.ChangingValueList);
			historyContent.SetValueList(content.Id, content.Name, content.DataType);
			Add(historyContent);
		}

		public void AddDbContent(TX.Kind kind, ValueListIdsContent content)
		{
			if (content.Ids == null) {
				return;
			}

			foreach (var valueListId in content.Ids) {
				var historyContent = Create(kind, TX.Kind.DeletingValueList);
				historyContent.SetValueList(valueListId);
				Add(historyContent);
			}
		}

		/// <summary>
		/// A single record goes to the grouping map, with no name, and does not become an item
		/// until GetContent runs.
		/// </summary>
		public void AddDbContent(TX.Kind kind, RootRecordContent content)
		{
			Create(kind, TX.Kind.AddingTable_Record, TX.Kind.AssignedAddingRecord, TX.Kind.UpdatingRecord);
			this.AddRecordContent(kind, content.T, content.I, null);
		}

		public void AddDbContent(TX.Kind kind, RecordIdsContent content)
		{
			Create(kind, TX.Kind.DeletingRecords);

			var tableAry = content.Tables;
			var recordAry = content.Records;
			if (tableAry == null || recordAry == null) {
				return;
			}
			// Tables and Records are parallel, so a length mismatch throws; Names, when present,
			// is read at the same index.
			if (tableAry.Length != recordAry.Length) {
				throw new ArgumentException("要素数が不整合。");
			}

			for (int i = 0; i < tableAry.Length; i++) {
				var table = tableAry[i];
				var record = recordAry[i];
				this.AddRecordContent(kind, table, record, content.Names?[i]);
			}
		}

		/// <summary>
		/// Creates the kind and table buckets on first use, then appends the record; repeated
		/// records are kept, not merged.
		/// </summary>
		private void AddRecordContent(TX.Kind kind, int table, int record, string recordName)
		{
			if (!_recordsDic.TryGetValue(kind, out var tableDic)) {
				_recordsDic[kind] = tableDic = new TableAndRecordsDic();
			}

			if (!tableDic.TryGetValue(table, out var recordList)) {
				tableDic[table] = recordList = new RecordList();
			}

			recordList.Add(new RecordInfo { Id = record, Name = recordName });
		}

		public void AddDbContent(TX.Kind kind, RecordOrdering.RecordOrderContent content)
		{
			var historyContent = Create(kind, TX.Kind.UpdatingRecordOrder);
			historyContent.SetTable(content.Table);
			Add(historyContent);
		}
		#endregion

		private class TableAndRecordsDic : Dictionary<int, RecordList> { }
		private class RecordList : List<RecordInfo> { }
		private class RecordInfo
		{
			public int Id { get; set; }
			public string Name { get; set; }
		}
	}
}
