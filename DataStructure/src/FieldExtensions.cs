/*
 * Extension methods that work out a field's data type, link state, read-only state, display and
 * normalization functions and layout place from the field and the objects it hangs from. Most
 * lookups go through field.Band to the schema, table or database, so a field with no band gives
 * null for GetSchema, GetTable and GetDatabase. Calculation fields resolve through the
 * IImplField's CalculationProperty, and a temporary initializing property stands in while that is
 * unset. BeginCalculateProperty marks a field while its property is being computed, so that
 * re-entering the same field is reported as a circular reference. The DEBUG-only verifiers at the
 * end have their calls dropped from builds that do not define DEBUG.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using UtilitiesLib;
using UtilitiesLib.Basic;
using CommonData;
using DataStructure.Calculation;
using DataStructure.Impl;
using DataStructure.Permissions;

namespace DataStructure
{
    /// <summary>
    /// IField の拡張メソッドを集めたクラスです。
    /// </summary>
    public static class FieldExtensions
    {
        #region データ取得

        /// <summary>
        /// 計算式フィールドの実際のデータ型を返します。
        /// それ以外のフィールドの場合は、<see cref="IField.DataType"/> を返します。
        /// </summary>
        /// <param name="field">フィールド。</param>
        /// <returns>実際のデータ型。</returns>
        public static DataType GetActualDataType( this IField field )
        {
            // For a calculation field this is the formula's result type. While the property is
            // unset, the initializing property supplies it through GetCalculationProperty.
            if( field.DataType == DataType.Calculation )
            {
                return field.GetCalculationProperty().ActualDataType;
            }

            return field.DataType;
        }

        /// <summary>
        /// フィールドが確定しているか否かを返します。
        /// 計算式フィールドの場合は、式が確定していない場合にはfalseを返します。
        /// </summary>
        /// <param name="field"></param>
        /// <returns></returns>
        public static bool IsFixed( this IField field )
        {
            // Reads the raw CalculationProperty rather than GetCalculationProperty, so the
            // temporary initializing property does not count as fixed. Non-calculation fields are
            // fixed without touching the implementation.
            return ( field.DataType != DataType.Calculation || field.GetImplField().CalculationProperty != null );
        }

        /// <summary>
        /// 自動入力を持つフィールドであるか否かを返します。
        /// </summary>
        /// <param name="field">フィールド。</param>
        /// <returns>フィールドが自動入力を持つときに true。</returns>
        public static bool IsCalculationAutoInput( this IField field )
        {
            return ( field.CalculationAutoInput != null );
        }

        /// <summary>
        /// Returns false when there is no auto input. Otherwise it tests whether the given timing
        /// bits are set.
        /// </summary>
        public static bool HasCalculationAutoInputTiming( this IField field,
            CalculationAutoInputTiming timing )
        {
            if( field.CalculationAutoInput == null )
            {
                return false;
            }

            // Bitwise test: true when any bit of timing is also set in InputTiming. For example,
            // passing two timings ORed together matches a field that has either one.
            return ( field.CalculationAutoInput.InputTiming & timing ) != 0;
        }

        /// <summary>
        /// 式を<see cref="IField.CalculationFormula"/>にセットします。
        /// </summary>
        /// <param name="field">フィールド。</param>
        /// <param name="calculationFormula">計算式。</param>
        /// <param name="refTableDictionary">参照するデータベースの RefTableDictionary。</param>
        public static void UpdateCalculationFormula(
            this IField field, string calculationFormula, RefTableDictionary refTableDictionary )
        {
            IImplField implField = field.GetImplField();
            
            // 式をセット。
            // ※ 計算の解析で <see cref="IField.CalculationFormula" /> を参照するため、
            //    <see cref="IField.CalculationFormula" /> を先にセットしておかなければならない。
            implField.CalculationFormula = calculationFormula;
            
            // 式に基づいて計算プロパティを更新。
            implField.SetCalculationProperty( refTableDictionary, false );
        }

        /// <summary>
        /// 計算式に関連するエラーアイテムを取得します。
        /// 計算式が空であるかエラーがない場合は null。
        /// </summary>
        /// <param name="field">フィールド。</param>
        /// <returns>計算式エラーアイテム。</returns>
        public static ParseErrorItem GetCalculationFormulaError( this IField field )
        {
            // A field with no formula reports no error, and its property is not consulted.
            if( field.CalculationFormula == null ) return null;
            return field.GetCalculationProperty()?.Error;
        }

        /// <summary>
        /// 式に循環参照があるか否かを取得します。
        /// </summary>
        /// <param name="field">フィールド。</param>
        /// <returns>循環参照があるとき true。</returns>
        public static bool HasCircularReference( this IField field )
        {
            if( field.CalculationFormula == null ) return false;
            // A missing property counts as no circular reference.
            return field.GetCalculationProperty()?.HasCircularReference ?? false;
        }

        /// <summary>
        /// 計算式フィールドの計算実行前に呼び、切り替えの IDisposable オブジェクトを返します。
        /// </summary>
        /// <param name="field">フィールド。</param>
        /// <returns>計算実行ロックのスコープ用 IDisposable オブジェクト。</returns>
        internal static IDisposable BeginCalculateProperty( this IField field )
        {
            IImplField implField = field.GetImplField();

            // If the flag is already set, the same field is being computed further up the stack.
            // For example, A refers to B and B refers to A: computing A sets A's flag, B then asks
            // for A, and this throws.
            if( implField.CalculationPropertyUpdating )
            {
                throw ParserHelper.CircularReferenceParseError( field );
            }

            implField.CalculationPropertyUpdating = true;
            return new Disposer( () => implField.CalculationPropertyUpdating = false );
        }

        /// <summary>
        /// 計算式から高速にセル値書式を取得して返します。
        /// 計算式がない場合は、nullを返します。
        /// </summary>
        /// <param name="field">フィールド。</param>
        /// <returns>高速なセル値書式。</returns>
        public static ICellValueFormat GetCellValueFormatCalculation( this IField field )
        {
            if( field.CalculationFormula == null ) return null;
            return field.GetCalculationProperty()?.GetCellValueFormat();
        }

        /// <summary>
        /// 計算プロパティを取得します。
        /// 計算プロパティが未確定の場合は、仮の計算プロパティを返します。
        /// </summary>
        /// <param name="field">フィールド。</param>
        /// <returns>計算プロパティ。</returns>
        internal static CalculationProperty GetCalculationProperty( this IField field )
        {
            // The fallback initializing property is built from the field's database and is not
            // stored on the field, so later calls still see the raw property as null.
            CalculationProperty property = field.GetImplField().CalculationProperty;
            return property ?? CalculationProperty.GetInitializingProperty( field.GetDatabase() );
        }

        /// <summary>
        /// セルを計算して計算済みセルの値を返します。
        /// </summary>
        /// <param name="implField">フィールド。計算フィールドである必要があります。</param>
        /// <param name="record">レコード。</param>
        /// <param name="throwable">実行時例外が発生する可能性があるフィールド指定で例外を発生させるときは true。</param>
        /// <returns>計算済みセル値。</returns>
        internal static CalculatedCellValue CalculateCell( this IImplField implField, IRecord record, bool throwable = false )
        {
            if( implField.CalculationFormula == null )
            {
                return CalculatedCellValue.GetInvalid();
            }

            CalculationProperty calcProperty = implField.CalculationProperty;
            if( calcProperty == null )
            {
                return CalculatedCellValue.GetInvalid();
            }

            // The context carries only the record; its other two arguments are null.
            CalculationContext context = new CalculationContext( record, null, null );
            try
            {
                // throwable picks the variant that may raise runtime exceptions for certain field
                // references. The other variant is called otherwise.
                return throwable
                    ? calcProperty.CalculateCellThrowable( context )
                    : calcProperty.CalculateCell( context );
            }
            catch( CalculationException e ) when( CalculationHelper.IsUnexpectedRuntimeException( e ) )
            {
                record.GetDatabase()?.WriteErrorLog( $"計算実行時の予期せぬ例外。Formula=\"{implField.CalculationFormula}\"", e );
                throw;
            }
        }

        public static object CalculateAutoInputCellValue(
            this IField field, IRecord record, bool throwable = false )
        {
            // Returns null when the field has no auto input.
            return field.CalculationAutoInput?.CalculateCellValue( record, throwable );
        }

        /// <summary>
        /// フィールドのセル値の型を取得します。
        /// </summary>
        /// <returns>フィールドのセル値の型。</returns>
        public static Type GetCellType( this IField field )
        {
            // Uses the actual data type, so a calculation field maps to the CLR type of its
            // result.
            return DataTypeConverter.Convert( field.GetActualDataType() );
        }

        /// <summary>
        /// フィールドのセル値の真の型を取得します。
        /// </summary>
        /// <returns>フィールドのセル値の真の型。</returns>
        public static Type GetRealCellType( this IField field )
        {
            // Multi-value fields hold arrays of the element type, e.g. a string element type
            // becomes string[].
            Type type = field.GetCellType();
            if( !field.IsMultiValue )
            {
                return type;
            }

            return type.MakeArrayType();
        }

        /// <summary>
        /// 現在、バンドがスキーマに属する状態であるか否かを返します。
        /// </summary>
        /// <param name="field">テストするフィールド。</param>
        /// <returns>処理が成功で true。</returns>
        public static bool IsBound( this IField field )
        {
            // A field counts as bound only if its band is bound and the band returns this very
            // instance for the field's id. A different object with the same id gives false.
            var band = field.Band;
            return band != null && band.IsBound() && band.GetField( field.Id ) == field;
        }

        public static bool IsInRoot( this IField field )
        {
            // Root fields are those whose band has an empty ParentId. A non-null field with no
            // band is not handled here.
            return field != null && field.Band.ParentId == BandId.Empty;
        }

        public static ReferenceRecordAccessor GetReferenceRecordAccessor( this IField field )
        {
            // Null for every non-calculation field. Calculation fields take the accessor from
            // their property, or from the initializing one while it is unset.
            return ( field.DataType != DataType.Calculation ) ? null : field.GetCalculationProperty().ReferenceRecordAccessor;
        }

        #endregion //データ取得

        #region リンク情報

        /// <summary>
        /// 自フィールドがリンクフィールドであるか否かを返します。
        /// </summary>
        /// <param name="field">フィールド。</param>
        /// <param name="includeCalculation">計算を含むときは true。</param>
        /// <returns>自フィールドがリンクフィールドならば true。</returns>
        public static bool IsLink( this IField field, bool includeCalculation = false )
        {
            // With includeCalculation, a calculation field whose result type is a link type also
            // counts. Without it, only the declared type is checked.
            return ( field != null ) &&
                DataTypeDefines.IsLink( includeCalculation ? field.GetActualDataType() : field.DataType );
        }

        /// <summary>
        /// 自フィールドがテーブルリンクフィールドであるか否かを返します。
        /// </summary>
        /// <param name="field">フィールド。</param>
        /// <returns>自フィールドがテーブルリンクフィールドならば true。 </returns>
        public static bool IsTableLink( this IField field )
        {
            return ( field != null ) && field.DataType == DataType.TableLink;
        }

        public static bool IsAutoLink( this IField field )
        {
            return field != null && field.DataType == DataType.AutoLink;
        }

        public static bool IsLinkInfoValid( this IField field )
        {
            // Precondition: the field belongs to a table of a database that can resolve
            // LinkInfo.LinkTableId.
            ITable sourceTable = field.GetTable();
            IDatabase db = sourceTable.Db;
            LinkFieldInfo info = field.LinkInfo;
            ITable linkTable = db.GetTable( info.LinkTableId );
            // A deleted link table makes the link invalid in every case.
            if( linkTable.IsDeleted ) return false;

            // When neither auto link nor auto input is on, the field ids are not used, so only the
            // table matters.
            if( !info.UseField() ) return true;
            // The link field must exist in the link table, and the source field in this field's
            // own table.
            if( linkTable.GetField( info.LinkFieldId ) == null ) return false;
            if( sourceTable.GetField( info.SourceFieldId ) == null ) return false;
            return true;
        }

        #endregion //リンク情報

        #region 各種判定

        /// <summary>
        /// 自フィールドがキャプションフィールドか否かを返します。
        /// </summary>
        /// <param name="field">フィールド。</param>
        /// <returns>自フィールドがキャプションフィールドならば true。</returns>
        public static bool IsCaptionField( this IField field )
        {
            return field != null && field.Id == field.GetSchema().CaptionFieldId;
        }

        /// <summary>
        /// Auto-link and calculation fields get their values from other data, so IsReadOnly and
        /// CanBeCaption treat them as never hand-entered.
        /// </summary>
        public static bool IsCalculated( this IField field )
        {
            return field != null && ( field.DataType == DataType.AutoLink || field.DataType == DataType.Calculation );
        }

        /// <summary>
        /// Checks in order: calculated fields, then the field's manual-input setting for the
        /// current mode (adding or updating), then a missing table, then the database permissions
        /// for this table and field.
        /// </summary>
        public static bool IsReadOnly( this IField field, bool isAdding, DbPermissionsHolder dbPermissions )
        {
            if( field.IsCalculated() ) return true;
            switch( field.AllowManualInput )
            {
                case ManualInputAllowingType.NotAllowWhenAdd:
                    if( isAdding ) return true;
                    break;
                case ManualInputAllowingType.NotAllowWhenUpdate:
                    if( !isAdding ) return true;
                    break;
                case ManualInputAllowingType.NotAllow: return true;
                case ManualInputAllowingType.Allow:
                    break;
                // An undefined ManualInputAllowingType value throws instead of being treated as
                // allowed.
                default: throw new ArgumentOutOfRangeException();
            }

            ITable table = field.GetTable();
            if( table == null ) return true;
            return !dbPermissions.AllowManualInput( table.Id, field.Id );
        }

        /// <summary>
        /// The add-only and update-only restrictions block input in just one mode, so they fall
        /// through to the table and permission checks. Only NotAllow, a calculated field, a missing
        /// table or missing permission make the field read-only in every mode.
        /// </summary>
        public static bool IsAlwaysReadOnly( this IField field, DbPermissionsHolder dbPermissions )
        {
            if( field.IsCalculated() ) return true;
            switch( field.AllowManualInput )
            {
                case ManualInputAllowingType.NotAllow: return true;
                case ManualInputAllowingType.NotAllowWhenAdd:
                case ManualInputAllowingType.NotAllowWhenUpdate:
                case ManualInputAllowingType.Allow:
                    ITable table = field.GetTable();
                    if( table == null ) return true;
                    return !dbPermissions.AllowManualInput( table.Id, field.Id );
                default: throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// フィールドが動的設定であるか否かを返します。
        /// </summary>
        /// <param name="field">フィールド。</param>
        /// <returns>フィールドが動的設定であれば true。</returns>
        public static bool IsDynamicSetting( this IField field )
        {
            // Uses the same test as IsCalculated.
            return field != null &&
                ( field.DataType == DataType.AutoLink || field.DataType == DataType.Calculation );
        }

        public static bool CanBeCaption( this IField field )
        {
            // Checks only the declared type for links, so a calculation field returning a link
            // type is already excluded by IsCalculated.
            return field != null && !field.IsLink( false ) && !field.IsCalculated();
        }

        /// <summary>
        /// フィールドがインデックスを作る事が出来るか否かを返します。
        /// </summary>
        /// <param name="field">フィールド。</param>
        /// <returns>フィールドがインデックスを作る事が出来るデータ型であれば true。</returns>
        public static bool CanMakeIndex( this IField field )
        {
            return field != null && field.DataType.CanMakeIndex();
        }

        #endregion //各種判定

        #region その他

        public static string GetName( this IField field )
        {
            // Never returns null: a null field or a null name both give an empty string.
            if( field == null ) return "";
            return field.Name ?? "";
        }

        internal static IImplField GetImplField( this IField field )
        {
            // A type test: fields that do not implement IImplField give null, and the internal
            // methods that use the result without a check then fail.
            return field as IImplField;
        }

        public static ISchema GetSchema( this IField field )
        {
            return field.Band?.Schema;
        }

        public static ITable GetTable( this IField field )
        {
            return field.Band?.GetTable();
        }

        public static ITable GetLinkTable( this IField field )
        {
            // Null when the field has no band or database; otherwise the table named by
            // LinkInfo.LinkTableId.
            return field.GetDatabase()?.GetTable( field.LinkInfo.LinkTableId );
        }

        public static IDatabase GetDatabase( this IField field )
        {
            var band = field.Band;
            return band?.GetDatabase();
        }

        /// <summary>
        /// フィールドの属しているバンドのレイヤ数を取得します。
        /// スキーマルート直下のフィールド（バンド0）なら0、バンド0に属しているバンドのフィールド（バンド1）なら1、バンド1に属しているバンドのフィールド（バンド2）なら2、といった値。
        /// </summary>
        /// <param name="field"></param>
        /// <returns></returns>
        public static int GetBandLayer( this IField field )
        {
            // Counts ancestors by looking up each ParentId in the schema until no band is
            // returned. For example, with one parent band the first lookup finds it (layer becomes
            // 1) and the next finds none, so the result is 1.
            var band = field.Band;
            var schema = band.Schema;
            int layer = 0;
            for( ;; ++layer )
            {
                band = schema.GetBand( band.ParentId );
                if( band == null ) return layer;
            }
        }

        /// <summary>
        /// フィールドのバンドをスキーマルート（バンド0）からフィールドのバンドまでのレイヤ配列で返します。
        /// </summary>
        /// <param name="field"></param>
        /// <returns>バンドがない場合は空の配列。</returns>
        public static IBand[] GetLayerBands( this IField field )
        {
            var bands = new System.Collections.Generic.List<IBand>();
            // Collects bands from the field's own band outward to the root. The list is then
            // reversed so index 0 is the root and the last item is the field's band.
            for( var band = field.Band; band != null; band = band.GetParentBand() )
            {
                bands.Add( band );
            }

            var array = bands.ToArray();
            Array.Reverse( array );
            return array;
        }

        /// <summary>
        /// フィールド名をスキーマルート（バンド0）からの階層名付きで返します。
        /// 例：アプリ台帳/メイン/商品名
        /// </summary>
        /// <param name="field"></param>
        /// <param name="separator"></param>
        public static string GetLayeredName( this IField field, string separator = "/" )
        {
            // A stack enumerates last-pushed first, so pushing the field name and then each
            // ancestor's name yields root-first order. For example, field Price in band Items
            // under root Orders gives "Orders/Items/Price". The walk stops at the first band whose
            // name is null.
            var stack = new System.Collections.Generic.Stack<string>();
            stack.Push( field.Name );
            for( var band = field.Band; band != null && band.Name != null; band = band.GetParentBand() )
            {
                stack.Push( band.Name );
            }

            return String.Join( separator, stack );
        }

        /// <summary>
        /// セル値書式の説明文を返します。
        /// </summary>
        /// <param name="field">フィールド。</param>
        /// <returns>セル値書式の説明文。</returns>
        public static string GetFormatDescription( this IField field )
        {
            // Uses the actual data type, so a calculation field whose result is a number also gets
            // its number format details.
            return GetFormatDescription( field, field.GetActualDataType() );
        }

        /// <summary>
        /// セル値書式の説明文を返します。
        /// </summary>
        /// <param name="cellValueFormat">セル値書式。</param>
        /// <param name="actualDataType">実際のデータ型。</param>
        /// <returns>セル値書式の説明文。</returns>
        public static string GetFormatDescription( this ICellValueFormat cellValueFormat, DataType actualDataType )
        {
            // Starts from the display name of the DataFormat. The custom number details are
            // appended in parentheses only for a number type with CustomNumber format and a
            // non-empty description.
            var description = new System.Text.StringBuilder( NameAttribute.GetName( cellValueFormat.DataFormat ) );
            if( actualDataType == DataType.Number && cellValueFormat.DataFormat == DataFormat.CustomNumber )
            {
                var customNumberFormatDescription = cellValueFormat.CustomNumberFormat?.GetDescription();
                if( !String.IsNullOrEmpty( customNumberFormatDescription ) )
                {
                    description.Append( " (" + customNumberFormatDescription + ")" );
                }
            }

            // An empty description, for instance when the format has no name, becomes the fixed
            // text "なし".
            if( description.Length <= 0 ) return "なし";
            return description.ToString();
        }

        /// <summary>
        /// セル値オブジェクトの正規化を行います。
        /// </summary>
        /// <param name="obj">セル値オブジェクト。</param>
        /// <returns>正規化された結果。</returns>
        public static object NormalizeCellValue( this IField field, object obj )
        {
            // Only declared ShortText fields are normalized; every other value is returned as
            // given.
            if( field.DataType == DataType.ShortText )
            {
                return NormalizeShortTextValue( field, obj );
            }
            return obj;
        }

        /// <summary>
        /// 短いテキスト型の値オブジェクトを正規化した値を返します。
        /// </summary>
        /// <param name="obj">短いテキスト型の値オブジェクト。</param>
        /// <returns>正規化された値オブジェクト。</returns>
        private static object NormalizeShortTextValue( IField field, object obj )
        {
            // Without a normalization function for the field's format, the value passes through
            // unchanged.
            Func<string, string> normalizeStrFunction = field.GetNormalizeShortTextFunc();
            if( normalizeStrFunction == null )
            {
                return obj;
            }

            // 複数値の場合。
            if( field.IsMultiValue )
            {
                // A multi-value field whose value is not a string[] gives null. A string[] is
                // normalized element by element in place, so the caller's array is changed and
                // returned.
                string[] strArray = obj as string[];
                if( strArray == null )
                {
                    return null;
                }
                for( int i = 0; i < strArray.Length; i++ )
                {
                    string str = strArray[i];
                    strArray[i] = normalizeStrFunction( str );
                }
                return strArray;
            }

            // 単数値の場合。
            string normalizeStr = obj as string;
            return normalizeStrFunction( normalizeStr );
        }

        /// <summary>
        /// 短いテキスト型の値を表示用の文字列に変換する関数を返します。
        /// </summary>
        /// <param name="field">フィールド。</param>
        /// <returns>変換している場合は変換関数。それ以外の場合は null。</returns>
        public static Func<string, string> GetDisplayShortTextFunc( this IField field )
        {
            // Checks the actual type, so calculation fields with a short text result also get a
            // function. The database picks the function from the field's DataFormat.
            if( field.GetActualDataType() != DataType.ShortText )
            {
                return null;
            }
            return field.GetDatabase().GetDisplayShortTextFunc( field.DataFormat );
        }

        /// <summary>
        /// 短いテキストを表示用に変換します。
        /// </summary>
        /// <param name="field">フィールド。</param>
        /// <param name="str">文字列。</param>
        /// <returns>表示用の文字列。</returns>
        public static string GetDisplayShortText( this IField field, string str )
        {
            Func<string, string> func = field.GetDisplayShortTextFunc();
            if( func != null )
            {
                return func( str );
            }
            return str;
        }

        /// <summary>
        /// 短いテキスト型の値を正規化に変換する関数を返します。
        /// </summary>
        /// <param name="field">フィールド。</param>
        /// <returns>変換している場合は変換関数。それ以外の場合は null。</returns>
        public static Func<string, string> GetNormalizeShortTextFunc( this IField field )
        {
            // Same selection rule as the display function: actual type ShortText, then a database
            // lookup by DataFormat.
            if( field.GetActualDataType() != DataType.ShortText )
            {
                return null;
            }
            return field.GetDatabase().GetNormalizeShortTextFunc( field.DataFormat );
        }

        /// <summary>
        /// 短いテキストを正規化に変換します。
        /// </summary>
        /// <param name="field">フィールド。</param>
        /// <param name="str">文字列。</param>
        /// <returns>表示用の文字列。</returns>
        public static string GetNormalizeShortText( this IField field, string str )
        {
            Func<string, string> func = field.GetNormalizeShortTextFunc();
            if( func != null )
            {
                return func( str );
            }
            return str;
        }

        /// <summary>
        /// 数値を表示用に変換する関数を返します。
        /// </summary>
        /// <param name="field">フィールド。</param>
        /// <returns>変換関数。</returns>
        public static Func<double, string> GetDisplayNumberFunc( this IField field )
        {
            // Non-number fields get null. A number field gets its custom FormatFunc when the
            // format is CustomNumber and the function exists. All other number fields, including
            // CustomNumber without a number format, get the unformatted converter.
            if( field.GetActualDataType() != DataType.Number )
            {
                return null;
            }

            if( field.DataFormat == DataFormat.CustomNumber )
            {
                Func<double, string> func = field.CustomNumberFormat?.FormatFunc;
                if( func != null )
                {
                    return func;
                }
            }

            return CellValueDefines.ConvertDoubleNotFormatted;
        }

        /// <summary>
        /// 変換後郵便番号から変換結果を表示する住所フィールドを返します。
        /// 変換後郵便番号でない場合や対象の住所フィールドがない場合 null。
        /// </summary>
        /// <param name="field">変換するフィールド。</param>
        /// <returns>住所フィールド。</returns>
        public static IField GetZipConvertingAddressField( this IField field )
        {
            // Only a single-value short text field in zip code format with zip code details can
            // feed an address field.
            if( field.DataType != DataType.ShortText ||
                field.DataFormat != DataFormat.ZipCode ||
                field.ZipCodeDetail == null )
            {
                return null;
            }

            // The address field is looked up in the zip field's own band, so it must sit in the
            // same band.
            var addressField = field.Band.GetField( field.ZipCodeDetail.AddressFieldId );
            if( addressField == null )
            {
                return null;
            }

            if( field.IsMultiValue || addressField.IsMultiValue ) return null;

            // The target must be plain or full-width short text, or long text. Other types or
            // formats give null.
            switch( addressField.DataType )
            {
                case DataType.ShortText when addressField.DataFormat == DataFormat.None || 
                                             addressField.DataFormat == DataFormat.Zenkaku:
                    return addressField;

                case DataType.LongText:
                    return addressField;

                default:
                    return null;
            }
        }

        public static IValueList GetValueList( this IField field )
        {
            // An empty value list id means the field has no value list, and the database is not
            // consulted.
            if( field.ValueListId.IsEmpty )
            {
                return null;
            }

            IValueList valueList = field.GetDatabase().GetValueList( field.ValueListId );
            // A deleted list, or one whose data type differs from the field's declared type, is
            // treated as absent.
            if( valueList.IsDeleted ||
                valueList.Data.DataType != field.DataType )
            {
                return null;
            }
            return valueList;
        }

        /// <summary>
        /// モードレス入力における新規入力時および修正時の初期値を取得します。
        /// </summary>
        /// <param name="field">値本体の存在しているフィールドのインスタンス。</param>
        /// <returns>初期値。</returns>
        public static object GetInitialOneValue( this IField field, IRecord record )
        {
            if( field == null ) return null;

            // An explicit InitialValue wins over InitialKind.
            if( field.InitialValue != null ) return field.InitialValue;

            // Today gives the date with no time part. An undefined ValueKind throws.
            switch( field.InitialKind )
            {
                case ValueKind.None:
                    return null;
                case ValueKind.Today:
                    return DateTime.Today;
                case ValueKind.Now:
                    return TimeUtility.GetNowSecond();
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// 実際のIMEモードを返します。
        /// </summary>
        /// <param name="field"></param>
        /// <returns></returns>
        public static ImeMode GetRealImeMode( this IField field )
        {
            // An explicit IME mode wins. After that, auto-number fields always get ImeOff, and the
            // rest default by data type and format.
            ImeMode mode = field.ImeMode;
            if( mode != ImeMode.None ) return mode;

            if( field.IsAutoNumber ) return ImeMode.ImeOff;
            switch( field.DataType )
            {
                case DataType.ShortText:
                {
                    // Free text and full-width text turn the IME on; dates, phone numbers, zip
                    // codes and half-width text turn it off. Any other short text format leaves
                    // the mode as None.
                    switch( field.DataFormat )
                    {
                        case DataFormat.None:
                            return ImeMode.ImeOn;
                        case DataFormat.Date:
                        case DataFormat.DateTime:
                        case DataFormat.DateTimeSec:
                            return ImeMode.ImeOff;
                        case DataFormat.Zenkaku:
                            return ImeMode.ImeOn;
                        case DataFormat.Tel:
                        case DataFormat.ZipCode:
                        case DataFormat.Hankaku:
                            return ImeMode.ImeOff;
                        default:
                            return ImeMode.None;
                    }
                }
                case DataType.LongText:
                    return ImeMode.ImeOn;
                case DataType.Number:
                case DataType.DateTime:
                    return ImeMode.ImeOff;
                case DataType.TableLink:
                case DataType.AutoLink:
                case DataType.Calculation:
                    return ImeMode.None;
                default:
                    return ImeMode.None;
            }
        }

        /// <summary>
        /// 自動リンクのフィールドが複数値を必要とするか否かを更新します。
        /// </summary>
        /// <param name="field">フィールド。</param>
        /// <param name="db">データベース。</param>
        public static void UpdateAutoLinkMultiValue( this IField field, IDatabase db )
        {
            // Only auto-link fields are updated; all others return without change.
            if( field.DataType != DataType.AutoLink )
            {
                return;
            }

            // A linked field that is not unique can match several records, so the auto link needs
            // several values. When the linked field is missing, the auto link stays single-valued.
            var linkField = db.GetTable( field.LinkInfo.LinkTableId )
                .GetField( field.LinkInfo.LinkFieldId );
            field.IsMultiValue = ( linkField == null ) ? false : !linkField.IsUniq;
        }

        /// <summary>
        /// リンクするレコードのキャプション名を取得します。
        /// </summary>
        /// <param name="field"></param>
        /// <param name="linkRecordId"></param>
        public static string GetLinkRecordCaptionName( this IField field, RecordId linkRecordId )
        {
            // Resolves the link table through the field's database, then asks it for the caption
            // of the given record.
            ITable table = field.GetDatabase().GetTable( field.LinkInfo.LinkTableId );
            return table.GetCaptionName( linkRecordId );
        }

        #endregion //その他

        #region [Conditional] ビルドシンボルによる処理。 

        /// <summary>
        /// Calls to the Conditional("DEBUG") methods below are removed from builds that do not
        /// define DEBUG, together with the evaluation of their arguments.
        /// </summary>
        [Conditional( "DEBUG" )]
        internal static void VerifyAccessLock( this IField field, bool isShared = true )
        {
            if( !field.IsBound() ) return;
        }

        [Conditional( "DEBUG" )]
        internal static void VerifyBand( this IField field, IBand band )
        {
        }

        [Conditional( "DEBUG" )]
        internal static void VerifyNames(
            System.Collections.Generic.IEnumerable<IField> fields )
        {
            var names = new System.Collections.Generic.HashSet<string>();
            foreach( var field in fields )
            {
                string name = field.Name;
                names.Add( name );
            }
        }

        [Conditional( "DEBUG" )]
        internal static void VerifyStructure( this IField field, IBand band )
        {
            var implField = field.GetImplField();

            if( field.DataType == DataType.Calculation &&
                band.GetDatabase().IsLoadCompleted() )
            {
                var temp = implField.CalculationProperty; // このプロパティへのアクセスでエラーになることがある
            }
        }

        [Conditional( "DEBUG" )]
        internal static void EmptyCalculationProperty( this IField field,
            [CallerMemberName] string name = null )
        {
        }

        #endregion //[Conditional] ビルドシンボルによる処理。
    }
}
