/*
 * Answers permission questions for one database: tables, fields and bands, records, value lists,
 * database functions, table functions, report templates and card layouts. Every check reads the
 * settings through the Content property, which yields null while DebugSetting.AllowAllPermissions
 * is set. With no settings object or an unset flag a check allows, so only an explicit false
 * denies. Where a per-table, per-value-list, per-template or per-layout entry has a value, it
 * overrides the database-wide flag in either direction; otherwise the check falls back to the
 * database-wide setting. IsBandVisible is the only check that reads the database, and it looks up
 * the band schema under the database's access lock.
 */
using System;
using DataStructure.Keys;
using UtilitiesLib.Basic;
using WebApiCommon.ShareSpace.Permissions;

namespace DataStructure.Permissions
{
	public class DbPermissionsHolder
	{
		public const string NotPermitted = "アクセス権がありません。";
		private readonly IDatabase _db;

		/// <summary>
		/// _content holds the real settings. EqualsContent compares it and the second constructor
		/// passes it on, so neither is affected by the debug switch.
		/// </summary>
		private DbDetailPermissionsContent? _content;
		private DbDetailPermissionsContent? Content
		{
			// Returning null makes every check take its allow branch, so the debug switch grants
			// everything without changing _content.
			get => DebugSetting.AllowAllPermissions ? null : _content;
		}

		public DbPermissionsHolder(IDatabase db, DbDetailPermissionsContent? content)
		{
			_db = db;
			_content = content;
		}
		
		/// <summary>
		/// Takes the permissions content from holder but binds to db, which IsBandVisible will lock
		/// and read.
		/// </summary>
		public DbPermissionsHolder(DbPermissionsHolder holder, IDatabase db)
		{
			_db = db;
			_content = holder._content;
		}

		public bool EqualsContent(DbDetailPermissionsContent? content)
		{
			// Compares _content, not Content, so the result is the same whether or not the debug
			// switch is on.
			return JsonUtility.SerializingCompare(_content, content);
		}
		
		#region テーブル

		/// <summary>テーブル追加または定義編集可能か</summary>
		public bool CanManageTable()
		{
			// True if either adding tables or editing table definitions is allowed; with no
			// settings both are allowed.
			return CanAddTable() || CanUpdateTableDefinition();
		}

		/// <summary>テーブル追加可能か</summary>
		public bool CanAddTable()
		{
			return Content?.WholeTable?.Add != false;
		}
		
		/// <summary>テーブルの定義が編集可能か</summary>
		private bool CanUpdateTableDefinition()
		{
			return Content?.WholeTable?.Update != false;
		}

		/// <summary>テーブルの定義が編集可能か</summary>
		public bool CanUpdateTableDefinition(TableId tableId)
		{
			// A per-table UpdateDefinition value wins when set, even true over a database-wide
			// false. A missing table entry or a null flag falls back to the WholeTable.Update
			// check.
			return Content?.Tables?.Get(tableId.Value)?.UpdateDefinition ?? CanUpdateTableDefinition();
		}
		
		/// <summary>フィールドの幅を変更可能か</summary>
		public bool CanChangeDbSharedFieldWidth()
		{
			return Content?.WholeTable?.FieldWidth != false;
		}
		
		/// <summary>テーブル一覧が表示可能か</summary>
		public bool IsTableListVisible()
		{
			return Content?.WholeRecordVisible?.Table != false;
		}
		
		/// <summary>テーブルへの表示権限があるか</summary>
		public bool IsTableVisible(TableId tableId, RecordDisplayFormat? format = null)
		{
			// When format is given, the matching whole-record visibility flag must not be false
			// before the table's own Visible flag is checked. Without format only the table flag
			// counts.
			if (format != null)
			{
				switch (format.Value)
				{
					case RecordDisplayFormat.Table:
						if (Content?.WholeRecordVisible?.Table == false) return false;
						break;
					case RecordDisplayFormat.Card:
						if (Content?.WholeRecordVisible?.Card == false) return false;
						break;
					default:
						// Any RecordDisplayFormat other than Table and Card throws instead of
						// being treated as visible.
						throw new ArgumentOutOfRangeException(nameof(format), format, null);
				}
			}
			// A table missing from Tables, or one with no Visible value, is visible.
			return Content?.Tables?.Get(tableId.Value)?.Visible != false;
		}
		#endregion

		#region フィールド/バンド

		/// <summary>バンド内のフィールドに表示権限があるか</summary>
		public bool IsBandVisible(TableId tableId, BandId bandId)
		{
			var fieldPermissions = Content?.Tables?.Get(tableId.Value)?.Fields;
			// With no field permission list for the table, every field is visible, so the database
			// is not read.
			if (fieldPermissions is null) return true;

			// The schema lookup runs under the database access lock, which the using block
			// releases on every return path.
			using (_db.BeginAccessLock())
			{
				var band = _db.GetTable(tableId).Schema.GetBand(bandId);
				var fieldIds = band?.FieldIds;
				// An unknown band, or one without field ids, counts as visible.
				if (fieldIds is null) return true;
				// When the list holds fewer entries than the band has fields, the band counts as
				// visible without checking entries. For example, 2 entries for a 3-field band
				// returns true here.
				if (fieldPermissions.Count < fieldIds.Length) return true;
				foreach (var fieldId in band!.FieldIds)
				{
					var fieldPermission = fieldPermissions.Get(fieldId.Value);
					// One field that is visible, has no entry or has no Visible value is enough to
					// show the band.
					if (fieldPermission?.Visible != false) return true;
				}
			}
			// Reached only when every field in the band is explicitly hidden, or when the band's
			// field array is empty.
			return false;
		}

		/// <summary>フィールドに表示権限があるか</summary>
		public bool IsFieldVisible(TableId tableId, FieldId fieldId)
		{
			var fieldPermission = Content?.Tables?.Get(tableId.Value)?.Fields?.Get(fieldId.Value);
			return fieldPermission?.Visible != false;
		}

		/// <summary>フィールドに手入力可能な権限があるか</summary>
		public bool AllowManualInput(TableId tableId, FieldId fieldId)
		{
			var fieldPermission = Content?.Tables?.Get(tableId.Value)?.Fields?.Get(fieldId.Value);
			// Uses the same lookup chain as IsFieldVisible: a missing entry or an unset
			// ManualInput flag allows input.
			return fieldPermission?.ManualInput != false;
		}
		#endregion

		#region レコード
		
		/// <summary>レコードを並び替え可能か</summary>
		public bool AllowRecordOrdering(TableId tableId)
		{
			var permission = Content?.Tables?.Get(tableId.Value)?.WholeRecord;
			// A table-level Ordering value overrides the database-wide one in both directions.
			if (permission?.Ordering != null) return permission.Ordering.Value;
			
			return Content?.WholeRecord?.Ordering != false;
		}

		/// <summary>レコードが一律で編集可能か</summary>
		public bool IsRecordEditable(TableId tableId)
		{
			// True if any of add, change or delete is allowed. Each is resolved per table first
			// and then database-wide.
			return IsRecordEditable(EditPermissionType.Add, tableId)
			       || IsRecordEditable(EditPermissionType.Change, tableId)
			       || IsRecordEditable(EditPermissionType.Delete, tableId);
		}
		
		/// <summary>レコードが一律で編集可能か</summary>
		public bool IsRecordEditable(EditPermissionType editType, TableId tableId)
		{
			var tablePermission = Content?.Tables?.Get(tableId.Value)?.WholeRecord;
			// First pass: an explicit per-table flag decides at once.
			switch (editType)
			{
				case EditPermissionType.Add:
					if (tablePermission?.Add != null) return tablePermission.Add.Value;
					break;
				case EditPermissionType.Change:
					if (tablePermission?.Change != null) return tablePermission.Change.Value;
					break;
				case EditPermissionType.Delete:
					if (tablePermission?.Delete != null) return tablePermission.Delete.Value;
					break;
				default:
					// Unknown edit types throw here, before the database-wide pass runs.
					throw new ArgumentOutOfRangeException(nameof(editType), editType, null);
			}

			// Second pass: the database-wide flag decides, and a null flag also allows.
			var dbPermission = Content?.WholeRecord;
			switch (editType)
			{
				case EditPermissionType.Add:
					return dbPermission?.Add != false;
				case EditPermissionType.Change:
					return dbPermission?.Change != false;
				case EditPermissionType.Delete:
					return dbPermission?.Delete != false;
				default:
					throw new ArgumentOutOfRangeException(nameof(editType), editType, null);
			}
		}
		#endregion

		#region 値一覧

		/// <summary>値一覧の追加または編集が可能か</summary>
		public bool CanManageValueList()
		{
			return CanAddValueList() || CanUpdateValueList();
		}

		/// <summary>値一覧の追加が可能か</summary>
		public bool CanAddValueList()
		{
			return Content?.WholeValueList?.Add != false;
		}
		
		/// <summary>値一覧の編集が可能か</summary>
		private bool CanUpdateValueList()
		{
			return Content?.WholeValueList?.Update != false;
		}

		/// <summary>値一覧の編集が可能か</summary>
		public bool CanUpdateValueList(ValueListId valueListId)
		{
			return Content?.ValueLists?.Get(valueListId.Value)?.Update ?? CanUpdateValueList();
		}
		#endregion

		#region DB機能

		/// <summary>DB機能の実行が可能か</summary>
		public bool CanUseDbFunction(DbFunctionType functionType)
		{
			// Each function maps to one database-wide flag with no per-table override; a null flag
			// allows.
			var functionsDef = Content?.Functions;
			switch (functionType)
			{
				case DbFunctionType.Packing:
					return functionsDef?.Packing != false;
				case DbFunctionType.CamineRaEdit:
					return functionsDef?.CamineRaEdit != false;
				
				case DbFunctionType.OutputTemplateAdd:
					return functionsDef?.OutputTemplateAdd != false;

				case DbFunctionType.CtiOnOff:
					return functionsDef?.CtiOnOff != false;
				case DbFunctionType.CtiDeviceSetting:
					return functionsDef?.CtiDeviceSetting != false;
				case DbFunctionType.CtiPopupSetting:
					return functionsDef?.CtiPopupSetting != false;
				case DbFunctionType.CtiCustomSetting:
					return functionsDef?.CtiCustomSetting != false;
				case DbFunctionType.CtiGroupDef:
					return functionsDef?.CtiGroupDef != false;

				case DbFunctionType.GlobalSetting:
					return functionsDef?.GlobalSetting != false;
				default:
					throw new ArgumentOutOfRangeException(nameof(functionType), functionType, null);
			}
		}
		
		/// <summary>データベースのCTI設定を開く権限があるか</summary>
		public bool CanOpenCtiSetting()
		{
			// Opening the CTI settings needs at least one of the device, popup or custom setting
			// rights. CtiOnOff and CtiGroupDef are not considered.
			return CanUseDbFunction(DbFunctionType.CtiDeviceSetting)
			       || CanUseDbFunction(DbFunctionType.CtiPopupSetting)
			       || CanUseDbFunction(DbFunctionType.CtiCustomSetting);
		}
		#endregion

		#region テーブル機能

		/// <summary>テーブル機能の実行が可能か</summary>
		public bool CanUseTableFunction(TableFunctionType functionType, TableId tableId)
		{
			var functionsDef = Content?.Functions;
			// Table overrides come from TableFunctions, keyed by table id. The fallback uses ??
			// true where most other checks use != false; both allow on null.
			var tableFunctionsDef = Content?.TableFunctions?.Get(tableId.Value);
			switch (functionType)
			{
				case TableFunctionType.Import:
					if (tableFunctionsDef?.Import != null) return tableFunctionsDef.Import.Value;
					return functionsDef?.Import ?? true;
					
				case TableFunctionType.Export:
					if (tableFunctionsDef?.Export != null) return tableFunctionsDef.Export.Value;
					return functionsDef?.Export ?? true;

				case TableFunctionType.PrintTable:
					if (tableFunctionsDef?.PrintTable != null) return tableFunctionsDef.PrintTable.Value;
					return functionsDef?.PrintTable ?? true;

				default:
					throw new ArgumentOutOfRangeException(nameof(functionType), functionType, null);
			}
		}
		#endregion

		#region 帳票機能
		
		/// <summary>データベースの帳票機能の実行が可能か</summary>
		public bool CanUseOutputFunctions()
		{
			var functionsDef = Content?.Functions;
			// True if any of add, update or run is not explicitly false at database level.
			// Per-template overrides are not consulted.
			return functionsDef?.OutputTemplateAdd != false
			       || functionsDef?.OutputTemplateUpdate != false
			       || functionsDef?.OutputRun != false;
		}

		/// <summary>データベースに帳票テンプレートを表示、編集または作成可能か</summary>
		public bool CanManageOutputTemplate()
		{
			var functionsDef = Content?.Functions;
			return functionsDef?.OutputTemplateAdd != false
			       || functionsDef?.OutputTemplateUpdate != false;
		}

		/// <summary>データベースに帳票テンプレートを作成可能か</summary>
		public bool CanAddOutputTemplate()
		{
			var functionsDef = Content?.Functions;
			return functionsDef?.OutputTemplateAdd != false;
		}

		/// <summary>帳票テンプレートの実行が可能か</summary>
		public bool CanUseOutputTemplate(IIntId templateDataId)
		{
			// True if the template can be updated or run. Template add is not part of this check.
			return CanUseOutputFunction(OutputFunctionType.OutputTemplateUpdate, templateDataId)
			       || CanUseOutputFunction(OutputFunctionType.OutputRun, templateDataId);
		}

		/// <summary>帳票テンプレートの実行が可能か</summary>
		public bool CanUseOutputFunction(OutputFunctionType functionType, IIntId templateDataId)
		{
			var functionsDef = Content?.Functions;
			// OutputFunctions is keyed by template id, so a template can override the
			// database-wide flag in either direction.
			var outputFunctionsDef = Content?.OutputFunctions?.Get(templateDataId.Value);
			switch (functionType)
			{
				case OutputFunctionType.OutputTemplateUpdate:
					if (outputFunctionsDef?.OutputTemplateUpdate != null) return outputFunctionsDef.OutputTemplateUpdate.Value;
					return functionsDef?.OutputTemplateUpdate ?? true;
					
				case OutputFunctionType.OutputRun:
					if (outputFunctionsDef?.OutputRun != null) return outputFunctionsDef.OutputRun.Value;
					return functionsDef?.OutputRun ?? true;

				default:
					throw new ArgumentOutOfRangeException(nameof(functionType), functionType, null);
			}
		}

		/// <summary>データベースの帳票テンプレートの実行が可能であるような帳票テンプレートが含まれているか</summary>
		public bool IsVisibleOutputFunction<T>(System.Collections.Generic.IEnumerable<T> templateDataIds, OutputFunctionType functionType)
			where T : IIntId
		{
			var functionsDef = Content?.Functions;
			switch (functionType)
			{
				case OutputFunctionType.OutputTemplateUpdate:
					// A database-wide flag that is not false already allows the function, so the
					// template list is not scanned.
					if (functionsDef?.OutputTemplateUpdate != false) return true;
					break;
					
				case OutputFunctionType.OutputRun:
					if (functionsDef?.OutputRun != false) return true;
					break;

				default:
					throw new ArgumentOutOfRangeException(nameof(functionType), functionType, null);
			}
			
			// Reached only when the database-wide flag is false. Here a template must explicitly
			// enable the function (== true), so a missing entry or a null flag does not count, and
			// an empty sequence returns false.
			foreach (var dataId in templateDataIds)
			{
				var outputFunctionsDef = Content?.OutputFunctions?.Get(dataId.Value);
				switch (functionType)
				{
					case OutputFunctionType.OutputTemplateUpdate:
						if (outputFunctionsDef?.OutputTemplateUpdate == true) return true;
						break;
					case OutputFunctionType.OutputRun:
						if (outputFunctionsDef?.OutputRun == true) return true;
						break;
					default:
						throw new ArgumentOutOfRangeException(nameof(functionType), functionType, null);
				}
			}
			return false;
		}
		#endregion

		#region カードレイアウト機能
		
		/// <summary>カードレイアウトの実行が可能か</summary>
		public bool CanUseCardLayoutFunction(CardLayoutFunctionType functionType, TableId tableId, int layoutIndex)
		{
			var functionsDef = Content?.Functions;
			// Layout entries are keyed by a number built from the table and the layout index (see
			// GetCardLayoutContentKey).
			long contentKey = GetCardLayoutContentKey(tableId, layoutIndex);
			var functions = Content?.CamineRaFunctions?.Get(contentKey);
			switch (functionType)
			{
				case CardLayoutFunctionType.Edit:
					if (functions?.CamineRaEdit != null) return functions.CamineRaEdit.Value;
					return functionsDef?.CamineRaEdit ?? true;
					
				case CardLayoutFunctionType.Display:
					// Display has no database-wide flag, so only a per-layout CamineRaDisplay
					// value of false can deny it.
					return functions?.CamineRaDisplay ?? true;
				
				default:
					throw new ArgumentOutOfRangeException(nameof(functionType), functionType, null);
			}
		}

		/// <summary>カードレイアウトの権限リストのキー</summary>
		public static long GetCardLayoutContentKey(TableId tableId, int layoutIndex)
		{
			// The layout index fills the upper 32 bits and the table id is added below them.
			// Example: tableId 5 and layoutIndex 2 give 2 × 2^32 + 5 = 8589934597.
			return ((long)layoutIndex << 32) + tableId.Value; 
		}
		#endregion
	}
}
