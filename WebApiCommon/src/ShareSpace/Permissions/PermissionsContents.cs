/*
 * Describes per-database permissions as a tree of nullable flags and layers one level over another
 * by merging. Each Merge is called on the more specific object with the other as its parent. It
 * fills only this object's null values from the parent, changes this object in place and returns
 * it, so calls can be chained to stack several levels. A null bool? means not set at this level
 * rather than denied. When a nested section is null here, the parent's instance itself is taken
 * over, so both objects then share it.
 */
using WebApiCommon.ShareSpace;

namespace WebApiCommon.ShareSpace.Permissions
{
    //--------------------------------------------------------------------------------
    // データベース
    //--------------------------------------------------------------------------------
    public class DbPermissionsContent : IMergeable< DbPermissionsContent >
    {
        /// <summary>
        /// Id is a plain int; GetGroupId wraps it as a PermissionsGroupId.
        /// </summary>
        public int Id { get; set; }

        public DbDetailPermissionsContent Detail { get; set; }

        public PermissionsGroupId GetGroupId() => PermissionsGroupId.Get( Id );

        /// <summary>
        /// Only Detail is merged. Id keeps this object's own value, so the result still carries the
        /// child's group id.
        /// </summary>
        public DbPermissionsContent Merge( DbPermissionsContent parent )
        {
            if( parent == null )
            {
                return this;
            }
            // If this Detail is null, the parent's Detail object is adopted by reference. Later
            // changes made through this object then also show up in the parent.
            Detail = Detail?.Merge( parent.Detail ) ?? parent.Detail;
            return this;
        }
    }

    public class DbDetailPermissionsContent : IMergeable< DbDetailPermissionsContent >
    {
        //----------------------------------------
        // データベース定義

        // テーブル定義全体

        public TableManagePermissionsContent WholeTable { get; set; }

        /// <summary>
        /// Creates and stores an empty section on first call, so even a read through this getter
        /// changes the object. After that, Merge no longer adopts the parent's WholeTable; it
        /// merges into the empty one, taking each of the parent's flags but not its instance.
        /// </summary>
        public TableManagePermissionsContent GetWholeTable()
        {
            return WholeTable ?? ( WholeTable = new TableManagePermissionsContent() );
        }

        //----------------------------------------
        // レコード表示

        // テーブル定義全体 (レコード単位別)

        public RecordVisiblePermissionsContent WholeRecordVisible { get; set; }

        /// <summary>
        /// Fills WholeRecordVisible in the same lazy way as GetWholeTable, despite the different
        /// name.
        /// </summary>
        public RecordVisiblePermissionsContent GetWholeTableVisible()
        {
            return WholeRecordVisible ?? ( WholeRecordVisible = new RecordVisiblePermissionsContent() );
        }

        //----------------------------------------
        // レコード編集

        // データベース全体 (検索画面 履歴エクセル用)

        public EditPermissionsContent WholeRecord { get; set; }

        /// <summary>
        /// Same lazy creation for WholeRecord, the database-wide record edit flags.
        /// </summary>
        public EditPermissionsContent GetWholeRecord()
        {
            return WholeRecord ?? ( WholeRecord = new EditPermissionsContent() );
        }

        //----------------------------------------
        // 各テーブル個別設定

        public PermissionsContentDictionary< int, TablePermissionsContent > Tables { get; set; }

        //----------------------------------------
        // 値一覧編集

        // テーブル定義全体

        public ManagePermissionsContent WholeValueList { get; set; }

        /// <summary>
        /// Same lazy creation for WholeValueList.
        /// </summary>
        public ManagePermissionsContent GetWholeValueList()
        {
            return WholeValueList ?? ( WholeValueList = new ManagePermissionsContent() );
        }

        // 各値一覧個別設定

        public PermissionsContentDictionary< int, ValueListPermissionsContent > ValueLists { get; set; }

        //----------------------------------------
        // その他機能

        // データベース全体

        public DbFunctionPermissionsContent Functions { get; set; }

        /// <summary>
        /// Same lazy creation for Functions. TableFunctions, CamineRaFunctions and OutputFunctions
        /// have no such getter and may stay null.
        /// </summary>
        public DbFunctionPermissionsContent GetFunctions()
        {
            return Functions ?? ( Functions = new DbFunctionPermissionsContent() );
        }

        // テーブル別

        public PermissionsContentDictionary< int, TableFunctionPermissionsContent > TableFunctions { get; set; }

        // 帳票別

        public PermissionsContentDictionary< long, CardLayoutFunctionPermissionsContent > CamineRaFunctions { get; set; }

        // ファイル出力機能別

        public PermissionsContentDictionary< int, OutputFunctionPermissionsContent > OutputFunctions { get; set; }

        //----------------------------------------------------------------------

        public DbDetailPermissionsContent Merge( DbDetailPermissionsContent parent )
        {
            // Every section below follows one rule: if this side has the section, the parent's
            // section is merged into it; if not, the parent's section is taken as is, even when it
            // is null. For example, a null WholeTable here and a parent WholeTable with Add=true
            // leaves this WholeTable pointing at that same parent object.
            if( parent == null )
            {
                return this;
            }

            //----------------------------------------
            // データベース定義

            // テーブル定義全体

            WholeTable = WholeTable?.Merge( parent.WholeTable ) ?? parent.WholeTable;

            //----------------------------------------
            // レコード表示

            // テーブル定義全体 (レコード単位別)

            WholeRecordVisible = WholeRecordVisible?.Merge( parent.WholeRecordVisible ) ?? parent.WholeRecordVisible;

            //----------------------------------------
            // レコード編集

            // データベース全体 (検索画面 履歴エクセル用)

            WholeRecord = WholeRecord?.Merge( parent.WholeRecord ) ?? parent.WholeRecord;

            //----------------------------------------
            // 各テーブル個別設定

            Tables = Tables?.Merge( parent.Tables ) ?? parent.Tables;

            //----------------------------------------
            // 値一覧編集

            // テーブル定義全体

            WholeValueList = WholeValueList?.Merge( parent.WholeValueList ) ?? parent.WholeValueList;

            // 各値一覧個別設定

            ValueLists = ValueLists?.Merge( parent.ValueLists ) ?? parent.ValueLists;

            //----------------------------------------
            // その他機能

            // データベース全体

            Functions = Functions?.Merge( parent.Functions ) ?? parent.Functions;

            // テーブル別

            TableFunctions = TableFunctions?.Merge( parent.TableFunctions ) ?? parent.TableFunctions;

            // 帳票別

            CamineRaFunctions = CamineRaFunctions?.Merge( parent.CamineRaFunctions ) ?? parent.CamineRaFunctions;

            // ファイル出力機能別

            OutputFunctions = OutputFunctions?.Merge( parent.OutputFunctions ) ?? parent.OutputFunctions;

            // Returns this rather than a copy, so a further parent can be merged by chaining
            // another call.
            return this;
        }
    }

    public class TablePermissionsContent : IMergeable< TablePermissionsContent >
    {
        // テーブル定義編集

        public bool? Visible { get; set; }

        /// <summary>
        /// Like Visible, null means this table inherits the flag from the parent during Merge.
        /// </summary>
        public bool? UpdateDefinition { get; set; }

        // 各フィールド個別設定 (混合レーン)

        public PermissionsContentDictionary< int, FieldPermissionsContent > Fields { get; set; }

        // テーブル全体 (混合レーン、テーブル単位別、レコード単位別)

        public EditPermissionsContent WholeRecord { get; set; }

        //----------------------------------------

        public bool HasValue()
        {
            // Tells whether this level sets anything. For a null Fields, the lifted comparison
            // null > 0 is false, and an empty map also counts as unset. A WholeRecord with all
            // four flags null adds nothing either.
            return Visible != null ||
                   UpdateDefinition != null ||
                   Fields?.Count > 0 ||
                   ( WholeRecord?.HasValue() ?? false );
        }

        /// <summary>
        /// A flag set here keeps its value whatever the parent holds. With Visible null here and
        /// false in the parent, the result is false; with Visible true here and false in the
        /// parent, it stays true.
        /// </summary>
        public TablePermissionsContent Merge( TablePermissionsContent parent )
        {
            if( parent == null )
            {
                return this;
            }

            // テーブル定義編集

            Visible = Visible ?? parent.Visible;

            UpdateDefinition = UpdateDefinition ?? parent.UpdateDefinition;

            // 各フィールド個別設定 (混合レーン)

            Fields = Fields?.Merge( parent.Fields ) ?? parent.Fields;

            // テーブル全体 (混合レーン、テーブル単位別、レコード単位別)

            WholeRecord = WholeRecord?.Merge( parent.WholeRecord ) ?? parent.WholeRecord;

            return this;
        }
    }

    public class FieldPermissionsContent : IMergeable< FieldPermissionsContent >
    {
        /// <summary>
        /// Both flags are nullable so a field can override one and inherit the other.
        /// </summary>
        public bool? Visible { get; set; }

        public bool? ManualInput { get; set; }

        //----------------------------------------

        public bool HasValue()
        {
            // A flag set to false still counts as a value, because only null means unset.
            return Visible != null || ManualInput != null;
        }

        public FieldPermissionsContent Merge( FieldPermissionsContent parent )
        {
            if( parent == null )
            {
                return this;
            }
            // Each flag falls back on its own. Visible=true here with parent ManualInput=false
            // yields Visible=true, ManualInput=false.
            Visible = Visible ?? parent.Visible;
            ManualInput = ManualInput ?? parent.ManualInput;
            return this;
        }
    }

    public class RecordVisiblePermissionsContent : IMergeable< RecordVisiblePermissionsContent >
    {
        // レコード表示 (テーブル定義全体) (レコード単位別)

        public bool? Table { get; set; }

        /// <summary>
        /// Table and Card are independent; setting one does not stop the other from being
        /// inherited.
        /// </summary>
        public bool? Card { get; set; }

        public RecordVisiblePermissionsContent Merge( RecordVisiblePermissionsContent parent )
        {
            if( parent == null )
            {
                return this;
            }

            // A null parent returns earlier, so parent is never dereferenced while null here.
            Table = Table ?? parent.Table;
            Card = Card ?? parent.Card;

            return this;
        }
    }

    public class ValueListPermissionsContent : IMergeable< ValueListPermissionsContent >
    {
        // 値一覧編集 (テーブル定義全体)

        public bool? Update { get; set; }

        //----------------------------------------

        public bool HasValue()
        {
            // Only Update can make this entry count as set.
            return Update != null;
        }

        public ValueListPermissionsContent Merge( ValueListPermissionsContent parent )
        {
            if( parent == null )
            {
                return this;
            }
            // Update set here, even to false, blocks the parent's value.
            Update = Update ?? parent.Update;
            return this;
        }
    }

    //--------------------------------------------------------------------------------
    // データベース定義編集
    //--------------------------------------------------------------------------------
    public class TableManagePermissionsContent : IMergeable< TableManagePermissionsContent > // テーブル定義全体
    {
        /// <summary>
        /// Add, Update and FieldWidth are inherited separately during Merge.
        /// </summary>
        public bool? Add { get; set; }

        public bool? Update { get; set; }

        public bool? FieldWidth { get; set; }

        public TableManagePermissionsContent Merge( TableManagePermissionsContent parent )
        {
            if( parent == null )
            {
                return this;
            }
            // Example: Add=null, Update=false here and Add=true, Update=true in the parent give
            // Add=true, Update=false.
            Add = Add ?? parent.Add;
            Update = Update ?? parent.Update;
            FieldWidth = FieldWidth ?? parent.FieldWidth;
            return this;
        }
    }

    public class ManagePermissionsContent : IMergeable< ManagePermissionsContent > // 値一覧編集
    {
        /// <summary>
        /// Same two-flag pattern as TableManagePermissionsContent, but without FieldWidth and
        /// without a HasValue check.
        /// </summary>
        public bool? Add { get; set; }

        public bool? Update { get; set; }

        //----------------------------------------

        public ManagePermissionsContent Merge( ManagePermissionsContent parent )
        {
            if( parent == null )
            {
                return this;
            }
            // Each of the two flags takes the parent's value only when it is null here.
            Add = Add ?? parent.Add;
            Update = Update ?? parent.Update;
            return this;
        }
    }

    //--------------------------------------------------------------------------------
    // レコード編集
    //--------------------------------------------------------------------------------
    public class EditPermissionsContent : IMergeable< EditPermissionsContent >
    {
        /// <summary>
        /// Four record actions, each nullable so it can be inherited separately.
        /// </summary>
        public bool? Add { get; set; }

        public bool? Change { get; set; }

        public bool? Delete { get; set; }

        public bool? Ordering { get; set; }

        //----------------------------------------

        public bool HasValue()
        {
            // Any one of the four flags being set, even to false, makes this return true.
            return Add != null ||
                   Change != null ||
                   Delete != null ||
                   Ordering != null;
        }

        public EditPermissionsContent Merge( EditPermissionsContent parent )
        {
            if( parent == null )
            {
                return this;
            }
            // Example: Delete=false here with Delete=true in the parent stays false, while a null
            // Ordering here picks up the parent's Ordering.
            Add = Add ?? parent.Add;
            Change = Change ?? parent.Change;
            Delete = Delete ?? parent.Delete;
            Ordering = Ordering ?? parent.Ordering;
            return this;
        }
    }

    public class DbFunctionPermissionsContent : IMergeable< DbFunctionPermissionsContent >
    {
        // データベース機能データ

        public bool? Import { get; set; }

        public bool? Export { get; set; }

        public bool? Packing { get; set; }

        // 帳票機能

        public bool? CamineRaEdit { get; set; }

        // ファイル出力機能スクリプトデータ

        public bool? OutputTemplateAdd { get; set; }

        public bool? OutputTemplateUpdate { get; set; }

        public bool? OutputRun { get; set; }

        // 印刷

        public bool? PrintTable { get; set; }

        // ユーザー紐付電話 (CTI)

        public bool? CtiOnOff { get; set; }

        public bool? CtiDeviceSetting { get; set; }

        public bool? CtiPopupSetting { get; set; }

        public bool? CtiCustomSetting { get; set; }

        public bool? CtiGroupDef { get; set; }

        // システム管理

        public bool? GlobalSetting { get; set; }

        //----------------------------------------

        public DbFunctionPermissionsContent Merge( DbFunctionPermissionsContent parent )
        {
            // A null parent keeps every flag as it is, including the nulls.
            if( parent == null )
            {
                return this;
            }

            // データベース機能データ

            Import = Import ?? parent.Import;
            Export = Export ?? parent.Export;
            Packing = Packing ?? parent.Packing;

            // 帳票機能

            CamineRaEdit = CamineRaEdit ?? parent.CamineRaEdit;

            // ファイル出力機能スクリプトデータ

            OutputTemplateAdd = OutputTemplateAdd ?? parent.OutputTemplateAdd;
            OutputTemplateUpdate = OutputTemplateUpdate ?? parent.OutputTemplateUpdate;
            OutputRun = OutputRun ?? parent.OutputRun;

            // 印刷

            PrintTable = PrintTable ?? parent.PrintTable;

            // ユーザー紐付電話 (CTI)

            CtiOnOff = CtiOnOff ?? parent.CtiOnOff;
            CtiDeviceSetting = CtiDeviceSetting ?? parent.CtiDeviceSetting;
            CtiPopupSetting = CtiPopupSetting ?? parent.CtiPopupSetting;
            CtiCustomSetting = CtiCustomSetting ?? parent.CtiCustomSetting;
            CtiGroupDef = CtiGroupDef ?? parent.CtiGroupDef;

            // システム管理

            GlobalSetting = GlobalSetting ?? parent.GlobalSetting;

            // Returned object is this instance, now holding the combined flags.
            return this;
        }
    }

    public class TableFunctionPermissionsContent : IMergeable< TableFunctionPermissionsContent >
    {
        /// <summary>
        /// Table-level counterparts of Import, Export and PrintTable in
        /// DbFunctionPermissionsContent.
        /// </summary>
        public bool? Import { get; set; }

        public bool? Export { get; set; }

        public bool? PrintTable { get; set; }

        public bool HasValue()
        {
            // True when any of the three flags is set here; a false flag counts as set.
            return Import != null ||
                   Export != null ||
                   PrintTable != null;
        }

        public TableFunctionPermissionsContent Merge( TableFunctionPermissionsContent parent )
        {
            if( parent == null )
            {
                return this;
            }
            // Same per-flag fallback as the other sections; unset flags stay null when the parent
            // leaves them null too.
            Import = Import ?? parent.Import;
            Export = Export ?? parent.Export;
            PrintTable = PrintTable ?? parent.PrintTable;
            return this;
        }
    }
}
