/*
 * Turns a stored database permissions detail into a flat list of view records that name each
 * permission item under a section heading. GetViewRecords takes the database access lock and hands
 * the detail to GetViewRecordsInternal. That method walks the sections in a fixed order, each
 * wrapped in its own NameItemList over the shared record list. Per-object sections look up live
 * tables, value lists, card layouts and output templates, and pair each stored entry with the
 * matching database-wide values as parent permissions. GetFieldText recurses through a table's
 * bands so that field names carry their band path.
 */
using System.Linq;
using System.Collections.Generic;
using DataStructure;
using DataStructure.Permissions;
using DataStructure.Util;
using Main.Card.LayoutManagement;
using Main.Data;
using WebApiCommon.ShareSpace.Permissions;

namespace Main.DbShare.Permissions;

/// <summary>
/// Holds the container for the database, the card layout manager and the output manager; the
/// IdCreator maps stored table keys back to table ids.
/// </summary>
class DbPermissionsContentRecordGetter {
	private readonly MainContainer _mainContainer;
	private readonly IDatabase _db;
	private readonly IdCreator _idCreator;

	public DbPermissionsContentRecordGetter(MainContainer mainContainer) {
		_mainContainer = mainContainer;
		_db = mainContainer.Db;
		_idCreator = new IdCreator(_db);
	}

	/// <summary>
	/// PermissionsContent に記録された内容を、ビュー上の項目名一覧に変換します。
	/// </summary>
	public IList<PermissionsTextViewRecord> GetViewRecords(DbPermissionsContent? dbContent) {
		var list = new List<PermissionsTextViewRecord>();
		// A null content or a null Detail yields an empty list without taking the lock.
		if (dbContent?.Detail != null) {
			// `using var` keeps the access lock for the whole internal walk, so tables, value
			// lists and layouts are read under one lock.
			using var lockHolder = _db.BeginAccessLock();
			GetViewRecordsInternal(dbContent.Detail, list);
		}

		return list;
	}

	/// <summary>
	/// PermissionsContent に記録された内容を、ビュー上の項目名一覧に変換します。
	/// </summary>
	private void GetViewRecordsInternal(DbDetailPermissionsContent dbContent,
		IList<PermissionsTextViewRecord> recordList) {

		// Each section's NameItemList is disposed at the end of its using scope, so sections
		// follow one another in the order written here.
		using (var list = new NameItemList("テーブル共通", recordList)) {
			list.Add(dbContent.WholeTable?.Add, "追加");
			list.Add(dbContent.WholeTable?.Update, "定義変更");
			list.Add(dbContent.WholeTable?.FieldWidth, "フィールド幅共有値変更");
			list.Add(dbContent.WholeRecordVisible?.Table, "表表示");
			list.Add(dbContent.WholeRecordVisible?.Card, "カード表示");
			list.Add(dbContent.WholeRecord?.Add, "レコード追加");
			list.Add(dbContent.WholeRecord?.Change, "レコード変更");
			list.Add(dbContent.WholeRecord?.Delete, "レコード削除");
			list.Add(dbContent.WholeRecord?.Ordering, "レコード並び替え");
		}

		// テーブル
		if (dbContent.Tables?.Count > 0) {
			// キー一覧をIDに変換
			var tableIdList = dbContent.Tables.Keys.Select(t => _idCreator.GetTableId(t));

			// Tables come back in sort order rather than in dictionary key order.
			foreach (var table in _db.GetTablesBySort(tableIdList)) {
				using var list = new NameItemList($"「{table.Name}」テーブル", recordList);

				// The indexer expects the table's id to be a key, which holds when the table came
				// from the key list built above.
				var pcontent = dbContent.Tables[table.Id.Value];
				list.Add(pcontent.Visible, "表示");
				// The third argument is the matching table-common value, passed as the parent
				// permission for the per-table item.
				list.Add(pcontent.UpdateDefinition, "定義変更", dbContent.WholeTable?.Update);
				list.Add(pcontent.WholeRecord?.Add, "レコード追加", dbContent.WholeRecord?.Add);
				list.Add(pcontent.WholeRecord?.Change, "レコード変更", dbContent.WholeRecord?.Change);
				list.Add(pcontent.WholeRecord?.Delete, "レコード削除", dbContent.WholeRecord?.Delete);
				list.Add(pcontent.WholeRecord?.Ordering, "レコード並び替え", dbContent.WholeRecord?.Ordering);

				if (pcontent.Fields?.Count > 0) {
					// Starts at the root band with an empty prefix, so root fields appear
					// unprefixed and child-band fields get "band/" prefixes.
					GetFieldText(table.GetRootBand(), "", pcontent.Fields, list);
				}
			}
		}

		// 値リスト共通
		using (var list = new NameItemList("値リスト共通", recordList)) {
			list.Add(dbContent.WholeValueList?.Add, "追加");
			list.Add(dbContent.WholeValueList?.Update, "更新");
		}

		// 値リスト詳細
		using (var list = new NameItemList("値リスト個別", recordList)) {
			if (dbContent.ValueLists?.Count > 0) {
				// One parent value per sub-item; here the single "更新" entry pairs with the common
				// value-list update permission.
				var outerContent = new bool?[] { dbContent.WholeValueList?.Update };
				// Iterates the live value lists and checks each against the stored entries, so
				// stored entries with no existing list produce no row.
				foreach (var valueList in _db.GetValueLists()) {
					var listId = valueList.Id.Value;
					if (dbContent.ValueLists.TryGetValue(listId, out var content)) {
						list.Add(
							itemName: $"「{valueList.Data.Name}」リスト",
							permissions: new bool?[] { content.Update },
							subNames: ["更新"],
							parentPermissions: outerContent);
					}
				}
			}
		}

		// データ
		using (var list = new NameItemList("データ", recordList)) {
			list.Add(dbContent.Functions?.Import, "インポート");
			list.Add(dbContent.Functions?.Export, "エクスポート");
			list.Add(dbContent.Functions?.Packing, "DBの梱包");
		}

		// カード
		using (var list = new NameItemList("カード", recordList)) {
			list.Add(dbContent.Functions?.CamineRaEdit, "カードレイアウト編集");
		}

		// 出力
		using (var list = new NameItemList("出力", recordList)) {
			list.Add(dbContent.Functions?.OutputTemplateAdd, "テンプレート追加");
			list.Add(dbContent.Functions?.OutputTemplateUpdate, "テンプレート更新");
			list.Add(dbContent.Functions?.OutputRun, "出力実行");
		}

		// 印刷
		using (var list = new NameItemList("印刷", recordList)) {
			list.Add(dbContent.Functions?.PrintTable, "テーブル印刷");
		}

		// CTI
		using (var list = new NameItemList("CTI設定", recordList)) {
			list.Add(dbContent.Functions?.CtiOnOff, "利用切替");
			list.Add(dbContent.Functions?.CtiDeviceSetting, "接続機器設定");
			list.Add(dbContent.Functions?.CtiPopupSetting, "着信ポップアップ設定");
			list.Add(dbContent.Functions?.CtiCustomSetting, "カスタム通知設定");
			list.Add(dbContent.Functions?.CtiGroupDef, "着信グループ定義");
		}

		// その他
		using (var list = new NameItemList("その他", recordList)) {
			list.Add(dbContent.Functions?.GlobalSetting, $"管理→DB設定");
		}

		// テーブル個別
		using (var list = new NameItemList("テーブル個別", recordList)) {
			if (dbContent.TableFunctions?.Count > 0) {
				// The parent array lines up position by position with changeArray: import, export,
				// table print.
				var outerContent = new bool?[] {
					dbContent.Functions?.Import, dbContent.Functions?.Export, dbContent.Functions?.PrintTable
				};
				var tableIdList = dbContent.TableFunctions.Keys.Select(t => _idCreator.GetTableId(t));

				foreach (var table in _db.GetTablesBySort(tableIdList)) {
					var pContent = dbContent.TableFunctions[table.Id.Value];
					var name = $"「{table.Name}」テーブル";
					var changeArray =
						new bool?[] { pContent.Import, pContent.Export, pContent.PrintTable };
					var itemNameArray = new[] { "インポート", "エクスポート", "テーブル印刷" };
					list.Add(name, changeArray, itemNameArray, outerContent);
				}
			}
		}

		// カードレイアウト個別
		using (var list = new NameItemList("カードレイアウト個別", recordList)) {
			if (dbContent.CamineRaFunctions?.Count > 0) {
				// The second parent value is fixed at true, so display has no database-wide
				// counterpart here.
				var outerContent = new bool?[] {
					dbContent.Functions?.CamineRaEdit, true
				};

				// The cast selects the DbPermissionsHolder overload for the null argument.
				foreach (var table in _db.GetTablesBySort((DbPermissionsHolder?)null)) {
					foreach (var layoutData in _mainContainer.CardManagerReal.PropertyLayoutManager.GetCardPropertyLayoutDataArray(table.Id)) {
						// The key combines table id and layout index the same way the stored
						// dictionary was keyed, so TryGetValue can match it.
						var key = DbPermissionsHolder.GetCardLayoutContentKey(table.Id, layoutData.LayoutIndex);
						if (dbContent.CamineRaFunctions.TryGetValue(key, out var pContent)) {
							var name = $"「{layoutData.Name}({table.Name})」カードレイアウト";
							var changeArray = new bool?[] { pContent.CamineRaEdit, pContent.CamineRaDisplay };
							var itemNameArray = new[] { "編集", "表示" };
							list.Add(name, changeArray, itemNameArray, outerContent);
						}
					}
				}
			}
		}

		// 出力テンプレート個別
		using (var list = new NameItemList("出力テンプレート個別", recordList)) {
			if (dbContent.OutputFunctions?.Count > 0) {
				var outerContent = new bool?[] {
					dbContent.Functions?.OutputTemplateUpdate, dbContent.Functions?.OutputRun
				};

				// Only templates that exist and have a stored entry are listed.
				foreach (var templateData in _mainContainer.OutputManager.GetTemplateDataList(null, null)) {
					var key = templateData.Id.Value;
					if (dbContent.OutputFunctions.TryGetValue(key, out var pContent)) {
						var name = $"「{templateData.Name}」テンプレート";
						var changeArray = new bool?[] { pContent.OutputTemplateUpdate, pContent.OutputRun };
						var itemNameArray = new[] { "更新", "出力実行" };
						list.Add(name, changeArray, itemNameArray, outerContent);
					}
				}
			}
		}
	}

	/// <summary>
	/// Lists the band's own fields first, then recurses into child bands depth first. With nested
	/// bands A then B, the prefix grows from "" to "A/" to "A/B/", giving names like「A/B/field」.
	/// </summary>
	private static void GetFieldText(IBand band, string prefix,
		PermissionsContentDictionary<int, FieldPermissionsContent> fieldsDic, NameItemList list) {

		foreach (var field in band.GetFields()) {
			var key = field.Id.Value;
			if (fieldsDic.TryGetValue(key, out var pcontent)) {
				var name = $"「{prefix}{field.Name}」フィールド";
				var changeArray = new bool?[] { pcontent.Visible, pcontent.ManualInput };
				var itemNameArray = new[] { "表示", "手入力" };
				// Field rows pass no parent permissions, unlike the table-level rows.
				list.Add(name, changeArray, itemNameArray);
			}
		}

		foreach (var childBand in band.GetChildren()) {
			GetFieldText(childBand, prefix + childBand.Name + "/", fieldsDic, list);
		}
	}
}
