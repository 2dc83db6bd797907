/*
 * Edits one database's permission settings through a set of check boxes for database-wide rights
 * and five detail buttons that open a grid dialog for per-table, per-value-list,
 * per-table-function, per-card-layout and per-output-template rights. SetContent must be called
 * first: it stores the context, sets DbContent from a SerializingClone of the given content, and
 * binds each check box while queuing an action that writes the box back. Those queued actions run
 * only in Done, so DbContent holds the check box states only after Done has run. Each detail
 * button runs Done, builds rows and cells from DbContent and the default content inside
 * _db.BeginAccessLock(), shows them, and on OK turns the rows back into a keyed dictionary on
 * DbContent.Detail, or clears that dictionary when no cell holds a value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Main.Card.LayoutManagement;
using Main.Data;
using Main.Output;
using UiSupporting;
using UiSupporting.UiUtilities;
using UtilitiesLib.Basic;
using WebApiCommon.ShareSpace.Permissions;
using DataStructure;
using DataStructure.Permissions;

namespace Main.DbShare.Permissions
{
	public partial class PermissionsSettingDbPane
	{
		/// <summary>
		/// One write-back action per bound check box, added by SetCheckBoxValue and run in order by
		/// Done.
		/// </summary>
		private readonly List<Action> _doneActionList = new List<Action>();
		private UiGlobal _uiGlobal;
		private IDatabase _db;
		private MainContainer _mainContainer;
		/// <summary>
		/// Content whose values become each control's and cell's DefaultValue; may be null, which
		/// every read guards with ?. so defaults fall through to later choices.
		/// </summary>
		private DbPermissionsContent _defaultDbContent;
		/// <summary>
		/// Passed to every check box as UseDefaultValue.
		/// </summary>
		private bool _useDefault;
		/// <summary>
		/// When non-null, every detail button invokes this instead of opening its dialog, and every
		/// check box gets it as NoEditAction.
		/// </summary>
		private Action _noEditAction;

		/// <summary>
		/// The content being edited; check box changes reach it only through Done, and detail
		/// dialog changes reach it through the Set*Contents methods when OK is chosen.
		/// </summary>
		public DbPermissionsContent DbContent { get; private set; }

		public PermissionsSettingDbPane()
		{
			InitializeComponent();

			RecordOrderingHelpLink.SetHelp( "任意な順での並び替え\n(昇順/降順は影響なし)" );
		}

		/// <summary>
		/// Must run before Done or any detail button. dbContent must not be null, since
		/// SerializingClone is called on it, while defaultDbContent may be null. The five Click
		/// handlers are attached here, so they call back into this pane's state as it stands at
		/// click time.
		/// </summary>
		public void SetContent( UiGlobal uiGlobal, MainContainer mainContainer, DbPermissionsContent dbContent, DbPermissionsContent defaultDbContent, bool useDefault, Action noEditAction )
		{
			_uiGlobal = uiGlobal;
			_db = uiGlobal.Db;
			_mainContainer = mainContainer;
			// The pane edits the object returned by SerializingClone, not dbContent itself, and
			// exposes it through DbContent.
			this.DbContent = dbContent.SerializingClone();
			_defaultDbContent = defaultDbContent;
			_useDefault = useDefault;
			_noEditAction = noEditAction;

			DbNameTextBox.Text = AppData.GetCurrentRealDbName();

			// 全体の設定
			SetCheckBoxValue( WholeTableAddCheckBox, detail => detail?.WholeTable?.Add, ( detail, val ) => detail.GetWholeTable().Add = val ) ;
			// Each call pairs a getter that tolerates a null Detail or section with a setter that
			// goes through a Get* helper on the detail, and the setter only runs once Done has
			// made sure Detail exists.
			SetCheckBoxValue( WholeTableDefChangeCheckBox, detail => detail?.WholeTable?.Update, ( detail, val ) => detail.GetWholeTable().Update = val ) ;
			SetCheckBoxValue( WholeTableFieldWidthChangeCheckBox, detail => detail?.WholeTable?.FieldWidth, ( detail, val ) => detail.GetWholeTable().FieldWidth = val ) ;
			SetCheckBoxValue( WholeTableVisibleTableCheckBox, detail => detail?.WholeRecordVisible?.Table, ( detail, val ) => detail.GetWholeTableVisible().Table = val ) ;
			SetCheckBoxValue( WholeTableVisibleCardCheckBox, detail => detail?.WholeRecordVisible?.Card, ( detail, val ) => detail.GetWholeTableVisible().Card = val ) ;
			SetCheckBoxValue( WholeRecordAddCheckBox, detail => detail?.WholeRecord?.Add, ( detail, val ) => detail.GetWholeRecord().Add = val ) ;
			SetCheckBoxValue( WholeRecordChangeCheckBox, detail => detail?.WholeRecord?.Change, ( detail, val ) => detail.GetWholeRecord().Change = val ) ;
			SetCheckBoxValue( WholeRecordDeleteCheckBox, detail => detail?.WholeRecord?.Delete, ( detail, val ) => detail.GetWholeRecord().Delete = val ) ;
			SetCheckBoxValue( WholeRecordOrderingCheckBox, detail => detail?.WholeRecord?.Ordering, ( detail, val ) => detail.GetWholeRecord().Ordering = val ) ;
			SetCheckBoxValue( WholeValueListAddCheckBox, detail => detail?.WholeValueList?.Add, ( detail, val ) => detail.GetWholeValueList().Add = val ) ;
			SetCheckBoxValue( WholeValueListChangeCheckBox, detail => detail?.WholeValueList?.Update, ( detail, val ) => detail.GetWholeValueList().Update = val ) ;
			SetCheckBoxValue( ImportCheckBox, detail => detail?.Functions?.Import, ( detail, val ) => detail.GetFunctions().Import = val ) ;
			SetCheckBoxValue( ExportCheckBox, detail => detail?.Functions?.Export, ( detail, val ) => detail.GetFunctions().Export = val ) ;
			SetCheckBoxValue( PackingCheckBox, detail => detail?.Functions?.Packing, ( detail, val ) => detail.GetFunctions().Packing = val ) ;
			SetCheckBoxValue( CardLayoutEditCheckBox, detail => detail?.Functions?.CamineRaEdit, ( detail, val ) => detail.GetFunctions().CamineRaEdit = val ) ;
			SetCheckBoxValue( OutputTemplateAddCheckBox, detail => detail?.Functions?.OutputTemplateAdd, ( detail, val ) => detail.GetFunctions().OutputTemplateAdd = val ) ;
			SetCheckBoxValue( OutputTemplateUpdateCheckBox, detail => detail?.Functions?.OutputTemplateUpdate, ( detail, val ) => detail.GetFunctions().OutputTemplateUpdate = val ) ;
			SetCheckBoxValue( OutputRunCheckBox, detail => detail?.Functions?.OutputRun, ( detail, val ) => detail.GetFunctions().OutputRun = val ) ;
			SetCheckBoxValue( PrintTableCheckBox, detail => detail?.Functions?.PrintTable, ( detail, val ) => detail.GetFunctions().PrintTable = val ) ;
			SetCheckBoxValue( CtiOnOffCheckBox, detail => detail?.Functions?.CtiOnOff, ( detail, val ) => detail.GetFunctions().CtiOnOff = val ) ;
			SetCheckBoxValue( CtiDeviceSettingCheckBox, detail => detail?.Functions?.CtiDeviceSetting, ( detail, val ) => detail.GetFunctions().CtiDeviceSetting = val ) ;
			SetCheckBoxValue( CtiPopupSettingCheckBox, detail => detail?.Functions?.CtiPopupSetting, ( detail, val ) => detail.GetFunctions().CtiPopupSetting = val ) ;
			SetCheckBoxValue( CtiCustomSettingCheckBox, detail => detail?.Functions?.CtiCustomSetting, ( detail, val ) => detail.GetFunctions().CtiCustomSetting = val ) ;
			SetCheckBoxValue( CtiGroupDefCheckBox, detail => detail?.Functions?.CtiGroupDef, ( detail, val ) => detail.GetFunctions().CtiGroupDef = val ) ;
			SetCheckBoxValue( GlobalSettingCheckBox, detail => detail?.Functions?.GlobalSetting, ( detail, val ) => detail.GetFunctions().GlobalSetting = val ) ;

			// 個別設定
			TableDetailButton.Click += ( sender, e ) => OpenDetailWindow( GetTableViewInfo, SetTableContents ) ;
			// Each detail button pairs a builder of view rows with a writer that turns the edited
			// rows back into DbContent. The cell order in each builder must match the index order
			// its writer reads.
			ValueListDetailButton.Click += ( sender, e ) => OpenDetailWindow( GetValueListViewInfo, SetValueListContents ) ;
			TableFunctionDetailButton.Click += ( sender, e ) => OpenDetailWindow( GetTableFunctionsViewInfo, SetTableFunctionContents ) ;
			CardLayoutDetailButton.Click += ( sender, e ) => OpenDetailWindow( GetCardLayoutFunctionsViewInfo, SetCardLayoutFunctionContents ) ;
			OutputFunctionDetailButton.Click += ( sender, e ) => OpenDetailWindow( GetOutputFunctionsViewInfo, SetOutputFunctionContents ) ;
		}

		/// <summary>
		/// Sets the box's current value from DbContent.Detail and its default from the default
		/// content, both possibly null, then queues a write-back for Done.
		/// </summary>
		private void SetCheckBoxValue( PermissionsCheckBox checkBox, Func<DbDetailPermissionsContent, bool?> getter, Action<DbDetailPermissionsContent, bool?> setter )
		{
			checkBox.NoEditAction = _noEditAction;
			checkBox.UseDefaultValue = _useDefault;
			checkBox.Value = getter( DbContent.Detail );
			checkBox.DefaultValue = getter( _defaultDbContent?.Detail ) ;

			// _doneAction
			_doneActionList.Add( () =>
			{
				// The box is compared with the current stored value so that Done writes only
				// changed values. If nothing changed and Detail is null, Detail is not created.
				// Example: stored null and box null leaves Detail untouched; stored null and box
				// false creates Detail and sets the field to false.
				var value = checkBox.Value;
				if( value != getter( DbContent?.Detail ) )
				{
					if( DbContent.Detail == null )	DbContent.Detail = new DbDetailPermissionsContent() ;
					setter( DbContent.Detail, value ) ;
				}
			} );
		}




		/// <summary>
		/// Shared flow for all five detail buttons: build the rows, show them, and write them back
		/// only on OK.
		/// </summary>
		private void OpenDetailWindow( Func<PermissionsViewInfo> getViewInfoFunc, Action<PermissionsViewRecord[]> setViewRecordsAction )
		{
			// When editing is blocked, the callback runs and no rows are built or shown.
			if( _noEditAction != null )
			{
				_noEditAction.Invoke() ;
				return ;
			}

			// Flushes the check boxes into DbContent first, because the builders use
			// DbContent.Detail sections such as WholeRecord, WholeTable, WholeValueList and
			// Functions as fallback defaults. Without this, a box unticked but not yet applied
			// would not change the defaults shown in the dialog.
			Done() ;

			var viewInfo = getViewInfoFunc.Invoke() ;

			// A non-null error from the built info stops here with a message titled by the info's
			// Title, and no dialog opens.
			var error = viewInfo.GetError() ;
			if( error != null )
			{
				_uiGlobal.ShowMessage( error, viewInfo.Title, MessageBoxButton.OK, null ) ;
				return ;
			}

			// Owner is the window holding this pane, so the dialog stays over it.
			var window = new PermissionsSettingDetailWindow( _uiGlobal, viewInfo )
			{
				Owner = ControlUtility.FindWindow( this ),
			};

			// ShowDialog returns bool?; !null is null, and ?? turns that into true, so the method
			// returns on false or null and only a true result applies the edited rows.
			var result = window.ShowDialog() ;
			if( !result ?? true )	return ;

			// The dialog edits the cells of viewInfo.Records, and these same records are then
			// converted back into DbContent.
			setViewRecordsAction( viewInfo.Records ) ;
		}

		/// <summary>
		/// Builds one row per table, in the order GetTablesBySort returns them, with six cells and
		/// a child grid of that table's fields.
		/// </summary>
		private PermissionsViewInfo GetTableViewInfo()
		{
			var defaultDetail = _defaultDbContent?.Detail ;
			var dbDetail = DbContent?.Detail ;

			var defaultTables = defaultDetail?.Tables ;

			// Default for a record cell, checked in this order: the default content's own entry
			// for this table, then this database's WholeRecord, then the default content's
			// WholeRecord, then true. Example: no default entry for the table and DbContent
			// WholeRecord.Add false gives a default of false for the add cell.
			bool GetRecordDefaultValue( int tableKey, Func<EditPermissionsContent, bool?> getFunc )
			{
				return getFunc.Invoke( defaultTables?.Get( tableKey )?.WholeRecord )
				       ?? getFunc.Invoke( dbDetail?.WholeRecord )
				       ?? getFunc.Invoke( defaultDetail?.WholeRecord )
				       ?? true ;
			}

			// Current per-table values; a null here leaves every cell's Value null, which means
			// unset.
			var t = dbDetail?.Tables ;
			var records = new List<PermissionsViewRecord>() ;
			// Tables are read from _db only inside this using block.
			using( _db.BeginAccessLock() )
			{
				var tables = _db.GetTablesBySort() ;
				foreach( var table in tables )
				{
					// The table Id value is the row key and later the dictionary key in
					// GetTableContents.
					var key = table.Id.Value ;
					var record = new PermissionsViewRecord
					{
						Key = key,
						Name = table.Name,
						Cells = new[]
						{
							new PermissionsViewCell
							{
								// Cell order here is Visible, UpdateDefinition, Add, Change,
								// Delete, Ordering, and GetTableContents reads cells by that same
								// index order. The visible cell's default comes only from the
								// default content's table entry or true, while the
								// definition-update default falls back through WholeTable.Update
								// of this database, then of the default content.
								Text = "テーブル表示",
								DefaultValue = defaultTables?.Get( key )?.Visible ?? true,
								Value = t?.Get( key )?.Visible,
							},
							new PermissionsViewCell
							{
								Text = "定義更新",
								DefaultValue = defaultTables?.Get( key )?.UpdateDefinition ?? dbDetail?.WholeTable?.Update ?? defaultDetail?.WholeTable?.Update ?? true,
								Value = t?.Get( key )?.UpdateDefinition,
							},
							new PermissionsViewCell
							{
								Text = "レコード追加",
								DefaultValue = GetRecordDefaultValue( key, c => c?.Add ),
								Value = t?.Get( key )?.WholeRecord?.Add,
							},
							new PermissionsViewCell
							{
								Text = "レコード変更",
								DefaultValue = GetRecordDefaultValue( key, c => c?.Change ),
								Value = t?.Get( key )?.WholeRecord?.Change,
							},
							new PermissionsViewCell
							{
								Text = "レコード削除",
								DefaultValue = GetRecordDefaultValue( key, c => c?.Delete ),
								Value = t?.Get( key )?.WholeRecord?.Delete,
							},
							new PermissionsViewCell
							{
								Text = "レコード並び替え",
								DefaultValue = GetRecordDefaultValue( key, c => c?.Ordering ),
								Value = t?.Get( key )?.WholeRecord?.Ordering,
							},
						},
						ChildInfo = GetFieldViewInfo( table, t?.Get( key )?.Fields, defaultTables?.Get( key )?.Fields ),
					} ;
					records.Add( record ) ;
				}
			}

			return new PermissionsViewInfo
			{
				Title = "テーブル毎の設定",
				Label = "テーブル",
				Records = records.ToArray(),
			} ;
		}

		/// <summary>
		/// Builds the child grid for one table from its root band down, with the table name in the
		/// title.
		/// </summary>
		private static PermissionsViewInfo GetFieldViewInfo( ITable table, PermissionsContentDictionary<int, FieldPermissionsContent> fieldContents, PermissionsContentDictionary<int, FieldPermissionsContent> defaultFieldContents )
		{
			var records = new List<PermissionsViewRecord>() ;
			var rootBand = table.GetRootBand() ;
			// The root band starts with an empty prefix, so its fields show bare names and its own
			// name never appears.
			GetFieldViewRecord( records, rootBand, "", fieldContents, defaultFieldContents ) ;
			return new PermissionsViewInfo
			{
				Title = "「" + table.Name + "」テーブルのフィールド設定",
				Label = "フィールド",
				Records = records.ToArray(),
			} ;
		}

		/// <summary>
		/// Adds a band's own fields first, then recurses depth-first into each child band, adding
		/// the child band's name and a slash to the prefix. Example: field "Qty" in child band
		/// "Lines" of band "Orders" below the root is named "Orders/Lines/Qty".
		/// </summary>
		private static void GetFieldViewRecord( List<PermissionsViewRecord> list, IBand band, string prefix, PermissionsContentDictionary<int, FieldPermissionsContent> fieldContents, PermissionsContentDictionary<int, FieldPermissionsContent> defaultFieldContents )
		{
			foreach( var field in band.GetFields() )
			{
				// The field Id value is the key GetFieldContents writes into the field dictionary.
				var key = field.Id.Value ;
				list.Add( new PermissionsViewRecord
				{
					Key = key,
					Name = prefix + field.Name,
					Cells = new[]
					{
						new PermissionsViewCell
						{
							// Cell order is Visible then ManualInput, matching GetFieldContents.
							// Both defaults come only from the default content's field entry, then
							// true.
							Text = "表示",
							DefaultValue = defaultFieldContents?.Get( key )?.Visible ?? true,
							Value = fieldContents?.Get( key )?.Visible,
						},
						new PermissionsViewCell
						{
							Text = "手入力",
							DefaultValue = defaultFieldContents?.Get( key )?.ManualInput ?? true,
							Value = fieldContents?.Get( key )?.ManualInput,
						},
					},
				} ) ;
			}

			foreach( var childBand in band.GetChildren() )
			{
				GetFieldViewRecord( list, childBand, prefix + childBand.Name + "/", fieldContents, defaultFieldContents ) ;
			}
		}

		/// <summary>
		/// Replaces DbContent.Detail.Tables with the dialog's result as a whole, and removes the
		/// section when no row has any value.
		/// </summary>
		private void SetTableContents( PermissionsViewRecord[] viewRecords )
		{
			using( _db.BeginAccessLock() )
			{
				var dictionary = GetTableContents( viewRecords ) ;
				if( dictionary == null )
				{
					// Detail is neither created nor touched when the result is null and Tables is
					// already absent.
					if( DbContent.Detail?.Tables != null )	DbContent.Detail.Tables = null ;
				}
				else
				{
					if( DbContent.Detail == null )	DbContent.Detail = new DbDetailPermissionsContent() ;
					DbContent.Detail.Tables = dictionary ;
				}
			}
		}

		/// <summary>
		/// Turns rows back into per-table content by reading cells by position, which must follow
		/// the order built in GetTableViewInfo.
		/// </summary>
		private static PermissionsContentDictionary<int, TablePermissionsContent> GetTableContents( PermissionsViewRecord[] viewRecords )
		{
			var dictionary = new PermissionsContentDictionary<int, TablePermissionsContent>() ;
			foreach( var viewRecord in viewRecords )
			{
				var content = new TablePermissionsContent() ;
				var key = viewRecord.Key ;
				var i = 0 ;
				content.Visible = viewRecord.Cells[ i++ ].Value ;
				content.UpdateDefinition = viewRecord.Cells[ i++ ].Value ;
				var r = new EditPermissionsContent
				{
					Add = viewRecord.Cells[ i++ ].Value,
					Change = viewRecord.Cells[ i++ ].Value,
					Delete = viewRecord.Cells[ i++ ].Value,
					Ordering = viewRecord.Cells[ i++ ].Value,
				} ;
				// WholeRecord is set only when one of the four record cells holds a value, so an
				// all-null group stays null.
				if( r.HasValue() )	content.WholeRecord = r ;
				// ChildInfo is always set by GetTableViewInfo, so the field rows are always
				// present here. GetFieldContents may return null when no field holds a value.
				content.Fields = GetFieldContents( viewRecord.ChildInfo.Records ) ;

				// A table whose content has no value gets no entry. Assignment by indexer means a
				// repeated key keeps the last row.
				if( content.HasValue() )	dictionary[ key ] = content ;
			}

			// An empty result is turned into null, which the caller uses to remove the section.
			if( dictionary.Count <= 0 )	return null ;
			return dictionary ;
		}

		/// <summary>
		/// Same pattern as GetTableContents for field rows: two cells read by position, entries
		/// kept only when they hold a value, null when none do.
		/// </summary>
		private static PermissionsContentDictionary<int, FieldPermissionsContent> GetFieldContents( PermissionsViewRecord[] viewRecords )
		{
			var dictionary = new PermissionsContentDictionary<int, FieldPermissionsContent>() ;
			foreach( var viewRecord in viewRecords )
			{
				var content = new FieldPermissionsContent() ;
				var key = viewRecord.Key ;
				var i = 0 ;
				content.Visible = viewRecord.Cells[ i++ ].Value ;
				content.ManualInput = viewRecord.Cells[ i++ ].Value ;

				if( content.HasValue() )	dictionary[ key ] = content ;
			}

			if( dictionary.Count <= 0 )	return null ;
			return dictionary ;
		}




		/// <summary>
		/// Builds one row per value list from _db with a single update cell; rows are named from
		/// valueList.Data.Name.
		/// </summary>
		private PermissionsViewInfo GetValueListViewInfo()
		{
			var defaultDetail = _defaultDbContent?.Detail ;
			var dbDetail = DbContent?.Detail ;

			var defaults = defaultDetail?.ValueLists ;
			var v = dbDetail?.ValueLists ;

			var records = new List<PermissionsViewRecord>() ;
			using( _db.BeginAccessLock() )
			{
				var valueLists = _db.GetValueLists() ;
				foreach( var valueList in valueLists )
				{
					var key = valueList.Id.Value ;
					var record = new PermissionsViewRecord
					{
						Key = key,
						Name = valueList.Data.Name,
						Cells = new[]
						{
							new PermissionsViewCell
							{
								// Default falls back from the default content's list entry, to
								// this database's WholeValueList.Update, to the default content's,
								// then to true.
								Text = "更新",
								DefaultValue = defaults?.Get( key )?.Update ?? dbDetail?.WholeValueList?.Update ?? defaultDetail?.WholeValueList?.Update ?? true,
								Value = v?.Get( key )?.Update,
							},
						},
					} ;
					records.Add( record ) ;
				}
			}

			return new PermissionsViewInfo
			{
				Title = "値リスト毎の設定",
				Label = "値リスト",
				Records = records.ToArray(),
			} ;
		}

		/// <summary>
		/// Same replace-or-remove flow as SetTableContents, for the ValueLists section.
		/// </summary>
		private void SetValueListContents( PermissionsViewRecord[] viewRecords )
		{
			using( _db.BeginAccessLock() )
			{
				var dictionary = GetValueListContents( viewRecords ) ;
				if( dictionary == null )
				{
					if( DbContent.Detail?.ValueLists != null )	DbContent.Detail.ValueLists = null ;
				}
				else
				{
					if( DbContent.Detail == null )	DbContent.Detail = new DbDetailPermissionsContent() ;
					DbContent.Detail.ValueLists = dictionary ;
				}
			}
		}

		/// <summary>
		/// Reads the single update cell of each row, keeps rows that hold a value, and returns null
		/// when none do.
		/// </summary>
		private static PermissionsContentDictionary<int, ValueListPermissionsContent> GetValueListContents( PermissionsViewRecord[] viewRecords )
		{
			var dictionary = new PermissionsContentDictionary<int, ValueListPermissionsContent>() ;
			foreach( var viewRecord in viewRecords )
			{
				var content = new ValueListPermissionsContent() ;
				var key = viewRecord.Key ;
				var i = 0 ;
				content.Update = viewRecord.Cells[ i++ ].Value ;

				if( content.HasValue() )	dictionary[ key ] = content ;
			}

			if( dictionary.Count <= 0 )	return null ;
			return dictionary ;
		}




		/// <summary>
		/// Builds one row per sorted table with import, export and print cells whose defaults fall
		/// back to the database-wide Functions settings.
		/// </summary>
		private PermissionsViewInfo GetTableFunctionsViewInfo()
		{
			var defaultDbFunctions = _defaultDbContent?.Detail?.Functions ;
			var dbFunctions = DbContent?.Detail?.Functions ;
			var defaultTableFunctions = _defaultDbContent?.Detail?.TableFunctions ;
			var tableFunctions = DbContent?.Detail?.TableFunctions ;

			// Database-wide fallback: this database's Functions first, then the default content's,
			// then true. The same helper is repeated in the card layout and output builders.
			bool GetDbFunctionValue( Func<DbFunctionPermissionsContent, bool?> getFunc )
			{
				return getFunc.Invoke( dbFunctions ) ?? getFunc.Invoke( defaultDbFunctions ) ?? true ;
			}

			var records = new List<PermissionsViewRecord>() ;
			using( _db.BeginAccessLock() )
			{
				var tables = _db.GetTablesBySort() ;
				foreach( var table in tables )
				{
					var key = table.Id.Value ;
					var record = new PermissionsViewRecord
					{
						Key = key,
						Name = table.Name,
						Cells = new[]
						{
							new PermissionsViewCell
							{
								// Cell order Import, Export, PrintTable must match
								// GetTableFunctionContents.
								Text = "インポート",
								DefaultValue = defaultTableFunctions?.Get( key )?.Import ?? GetDbFunctionValue( c => c?.Import ),
								Value = tableFunctions?.Get( key )?.Import,
							},
							new PermissionsViewCell
							{
								Text = "エクスポート",
								DefaultValue = defaultTableFunctions?.Get( key )?.Export ?? GetDbFunctionValue( c => c?.Export ),
								Value = tableFunctions?.Get( key )?.Export,
							},
							new PermissionsViewCell
							{
								Text = "テーブル印刷",
								DefaultValue = defaultTableFunctions?.Get( key )?.PrintTable ?? GetDbFunctionValue( c => c?.PrintTable ),
								Value = tableFunctions?.Get( key )?.PrintTable,
							},
						},
					} ;
					records.Add( record ) ;
				}
			}

			return new PermissionsViewInfo
			{
				Title = "テーブル毎の設定",
				Label = "テーブル",
				Records = records.ToArray(),
			} ;
		}

		/// <summary>
		/// Same replace-or-remove flow as SetTableContents, for the TableFunctions section.
		/// </summary>
		private void SetTableFunctionContents( PermissionsViewRecord[] viewRecords )
		{
			using( _db.BeginAccessLock() )
			{
				var dictionary = GetTableFunctionContents( viewRecords ) ;
				if( dictionary == null )
				{
					if( DbContent.Detail?.TableFunctions != null )	DbContent.Detail.TableFunctions = null ;
				}
				else
				{
					if( DbContent.Detail == null )	DbContent.Detail = new DbDetailPermissionsContent() ;
					DbContent.Detail.TableFunctions = dictionary ;
				}
			}
		}

		private static PermissionsContentDictionary<int, TableFunctionPermissionsContent> GetTableFunctionContents( PermissionsViewRecord[] viewRecords )
		{
			var dictionary = new PermissionsContentDictionary<int, TableFunctionPermissionsContent>() ;
			foreach( var viewRecord in viewRecords )
			{
				var content = new TableFunctionPermissionsContent() ;
				var key = viewRecord.Key ;
				var i = 0 ;
				// Positions 0 to 2 follow the cell order built in GetTableFunctionsViewInfo.
				content.Import = viewRecord.Cells[ i++ ].Value ;
				content.Export = viewRecord.Cells[ i++ ].Value ;
				content.PrintTable = viewRecord.Cells[ i++ ].Value ;

				if( content.HasValue() )	dictionary[ key ] = content ;
			}

			if( dictionary.Count <= 0 )	return null ;
			return dictionary ;
		}




		/// <summary>
		/// Builds one row for every card layout of every sorted table, so a table with no layouts
		/// adds no row. The row name is the layout name followed by the table name in parentheses.
		/// </summary>
		private PermissionsViewInfo GetCardLayoutFunctionsViewInfo()
		{
			var defaultDbFunctions = _defaultDbContent?.Detail?.Functions ;
			var dbFunctions = DbContent?.Detail?.Functions ;
			var defaultCardLayoutFunctions = _defaultDbContent?.Detail?.CamineRaFunctions ;
			var cardLayoutFunctions = DbContent?.Detail?.CamineRaFunctions ;

			bool GetDbFunctionValue( Func<DbFunctionPermissionsContent, bool?> getFunc )
			{
				return getFunc.Invoke( dbFunctions ) ?? getFunc.Invoke( defaultDbFunctions ) ?? true ;
			}

			var records = new List<PermissionsViewRecord>() ;
			using( _db.BeginAccessLock() )
			{
				var tables = _db.GetTablesBySort() ;
				foreach( var table in tables )
				{
					// Layouts come from _mainContainer, not from _db, though this read still runs
					// inside the access lock.
					var layoutDataArray = _mainContainer.CardManagerReal.PropertyLayoutManager.GetCardPropertyLayoutDataArray( table.Id ) ;
					foreach( var layoutData in layoutDataArray )
					{
						// Rows here use LongKey instead of Key, built from the table Id and layout
						// index by DbPermissionsHolder, and the matching dictionary is keyed by
						// long.
						var key = DbPermissionsHolder.GetCardLayoutContentKey( table.Id, layoutData.LayoutIndex ) ;
						var record = new PermissionsViewRecord
						{
							LongKey = key,
							Name = layoutData.Name + " (" + table.Name + ")",
							Cells = new[]
							{
								new PermissionsViewCell
								{
									// The edit cell falls back to the database-wide CamineRaEdit,
									// while the display cell falls back only to the default
									// content's entry, then true.
									Text = "編集",
									DefaultValue = defaultCardLayoutFunctions?.Get( key )?.CamineRaEdit ?? GetDbFunctionValue( c => c?.CamineRaEdit ),
									Value = cardLayoutFunctions?.Get( key )?.CamineRaEdit,
								},
								new PermissionsViewCell
								{
									Text = "表示",
									DefaultValue = defaultCardLayoutFunctions?.Get( key )?.CamineRaDisplay ?? true,
									Value = cardLayoutFunctions?.Get( key )?.CamineRaDisplay,
								},
							},
						} ;
						records.Add( record ) ;
					}
				}
			}

			return new PermissionsViewInfo
			{
				Title = "カードレイアウト毎の設定",
				Label = "カードレイアウト",
				Records = records.ToArray(),
			} ;
		}

		/// <summary>
		/// Same replace-or-remove flow as SetTableContents, for the CamineRaFunctions section.
		/// </summary>
		private void SetCardLayoutFunctionContents( PermissionsViewRecord[] viewRecords )
		{
			using( _db.BeginAccessLock() )
			{
				var dictionary = GetCardLayoutFunctionContents( viewRecords ) ;
				if( dictionary == null )
				{
					if( DbContent.Detail?.CamineRaFunctions != null )	DbContent.Detail.CamineRaFunctions = null ;
				}
				else
				{
					if( DbContent.Detail == null )	DbContent.Detail = new DbDetailPermissionsContent() ;
					DbContent.Detail.CamineRaFunctions = dictionary ;
				}
			}
		}

		private static PermissionsContentDictionary<long, CardLayoutFunctionPermissionsContent> GetCardLayoutFunctionContents( PermissionsViewRecord[] viewRecords )
		{
			var dictionary = new PermissionsContentDictionary<long, CardLayoutFunctionPermissionsContent>() ;
			foreach( var viewRecord in viewRecords )
			{
				var content = new CardLayoutFunctionPermissionsContent() ;
				// LongKey is used here because GetCardLayoutFunctionsViewInfo sets LongKey, not
				// Key, on these rows.
				var key = viewRecord.LongKey ;
				var i = 0 ;
				content.CamineRaEdit = viewRecord.Cells[ i++ ].Value ;
				content.CamineRaDisplay = viewRecord.Cells[ i++ ].Value ;

				if( content.HasValue() )	dictionary[ key ] = content ;
			}

			if( dictionary.Count <= 0 )	return null ;
			return dictionary ;
		}




		/// <summary>
		/// Builds one row per output template from _mainContainer.OutputManager, keyed by the
		/// template Id value, with update and run cells.
		/// </summary>
		private PermissionsViewInfo GetOutputFunctionsViewInfo()
		{
			var defaultDbFunctions = _defaultDbContent?.Detail?.Functions ;
			var dbFunctions = DbContent?.Detail?.Functions ;
			var defaultOutputFunctions = _defaultDbContent?.Detail?.OutputFunctions ;
			var outputFunctions = DbContent?.Detail?.OutputFunctions ;

			bool GetDbFunctionValue( Func<DbFunctionPermissionsContent, bool?> getFunc )
			{
				return getFunc.Invoke( dbFunctions ) ?? getFunc.Invoke( defaultDbFunctions ) ?? true ;
			}

			var records = new List<PermissionsViewRecord>() ;
			using( _db.BeginAccessLock() )
			{
				var templates = _mainContainer.OutputManager.GetTemplateDataList() ;
				foreach( var data in templates )
				{
					var key = data.Id.Value ;
					var record = new PermissionsViewRecord
					{
						Key = key,
						Name = data.Name,
						Cells = new[]
						{
							new PermissionsViewCell
							{
								// Cell order OutputTemplateUpdate then OutputRun must match
								// GetOutputFunctionContents. Both defaults fall back to the
								// database-wide Functions values.
								Text = "出力テンプレート更新",
								DefaultValue = defaultOutputFunctions?.Get( key )?.OutputTemplateUpdate ?? GetDbFunctionValue( c => c?.OutputTemplateUpdate ),
								Value = outputFunctions?.Get( key )?.OutputTemplateUpdate,
							},
							new PermissionsViewCell
							{
								Text = "出力実行",
								DefaultValue = defaultOutputFunctions?.Get( key )?.OutputRun ?? GetDbFunctionValue( c => c?.OutputRun ),
								Value = outputFunctions?.Get( key )?.OutputRun,
							},
						},
					} ;
					records.Add( record ) ;
				}
			}

			return new PermissionsViewInfo
			{
				Title = "出力テンプレート毎の設定",
				Label = "出力テンプレート",
				Records = records.ToArray(),
			} ;
		}

		/// <summary>
		/// Same replace-or-remove flow as SetTableContents, for the OutputFunctions section.
		/// </summary>
		private void SetOutputFunctionContents( PermissionsViewRecord[] viewRecords )
		{
			using( _db.BeginAccessLock() )
			{
				var dictionary = GetOutputFunctionContents( viewRecords ) ;
				if( dictionary == null )
				{
					if( DbContent.Detail?.OutputFunctions != null )	DbContent.Detail.OutputFunctions = null ;
				}
				else
				{
					if( DbContent.Detail == null )	DbContent.Detail = new DbDetailPermissionsContent() ;
					DbContent.Detail.OutputFunctions = dictionary ;
				}
			}
		}

		/// <summary>
		/// Reads two cells per row by position, keeps rows that hold a value, and returns null when
		/// none do.
		/// </summary>
		private static PermissionsContentDictionary<int, OutputFunctionPermissionsContent> GetOutputFunctionContents( PermissionsViewRecord[] viewRecords )
		{
			var dictionary = new PermissionsContentDictionary<int, OutputFunctionPermissionsContent>() ;
			foreach( var viewRecord in viewRecords )
			{
				var content = new OutputFunctionPermissionsContent() ;
				var key = viewRecord.Key ;
				var i = 0 ;
				content.OutputTemplateUpdate = viewRecord.Cells[ i++ ].Value ;
				content.OutputRun = viewRecord.Cells[ i++ ].Value ;

				if( content.HasValue() )	dictionary[ key ] = content ;
			}

			if( dictionary.Count <= 0 )	return null ;
			return dictionary ;
		}

		/// <summary>
		/// Applies every check box to DbContent. It is safe to repeat, since each action writes
		/// only when its box differs from the stored value.
		/// </summary>
		public void Done()
		{
			foreach( var action in _doneActionList )
			{
				action.Invoke() ;
			}
		}
	}
}
