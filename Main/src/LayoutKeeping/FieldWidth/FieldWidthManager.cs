/*
 * Stores column widths per table and field at two levels, table-common and DB-shared. Lookups fall
 * back from table-common to DB-shared to the field's system default. A dictionary caches resolved
 * widths for the plain lookup and is cleared on a schema change or when stored content is
 * replaced. Auto width is stored as NaN and returned as FieldLength.Auto. Copy gives a detached
 * instance for editing, and ApplyContent writes an edited copy back, sending DB-shared changes to
 * the server first under a concurrency check.
 */
namespace Main.LayoutKeeping.FieldWidth;

using DataStructure;
using Infragistics.Windows.DataPresenter;
using Main.Data;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UiSupporting.DataGrid;
using UtilitiesLib.Basic;

internal class FieldWidthManager : IFieldWidthManager {

    private const string ShareSettingName = "field-width.setting";

    private readonly MainContainer                     _mainContainer;
    private readonly DataGridFieldWidthSetContent      _dbSharedContents;
    private readonly DataGridFieldWidthSetContent      _tableCommonContents;
    private readonly bool                              _isSharedDb;
    /// <summary>
    /// Keyed by GetCacheKey; holds raw doubles, with NaN for auto.
    /// </summary>
    private readonly Dictionary<long,double>           _cacheDic = new();

    /// <summary>
    /// Only this constructor sets _mainContainer and hooks the schema event, so only instances made
    /// here can register shared settings and save.
    /// </summary>
    public FieldWidthManager( DataGridFieldWidthSetContent fieldWidthSet, 
        DataGridFieldWidthSetContent? dbSharedContent, MainContainer mainContainer ) : this( fieldWidthSet, dbSharedContent, mainContainer.Db.IsShare() ){
        _mainContainer = mainContainer;

        mainContainer.DbSchemaChanged += ( _, _ ) => {
            _cacheDic.Clear();
        };
    }

    private FieldWidthManager( DataGridFieldWidthSetContent  fieldWidthSet, 
        DataGridFieldWidthSetContent? dbSharedContent, bool isSharedDb ){
        // The shared content is cloned, so later edits to the argument do not reach this instance.
        // For a non-shared DB it starts empty and the argument is ignored.
        _dbSharedContents   = ( isSharedDb ? dbSharedContent : null )?.SerializingClone() ?? new DataGridFieldWidthSetContent();
        _tableCommonContents = fieldWidthSet;
        _isSharedDb            = isSharedDb;
    }

    /// <summary>
    /// The copy has no MainContainer, so Register, logged saves and ApplyContent throw on it.
    /// Table-common content is cloned here and DB-shared content by the private constructor.
    /// </summary>
    public FieldWidthManager Copy(){
        return new FieldWidthManager( _tableCommonContents.SerializingClone(), _dbSharedContents, _isSharedDb );
    }

    internal void Register(){
        if( _mainContainer == null )
            throw new InvalidOperationException( "MainContainer に所属するインスタンス以外での呼び出し。" );

        _mainContainer.RegisterShareSettingsAction( ShareSettingName, GetDbSharedContent, UpdateDbSharedSetting );
    }


    /// <summary>
    /// When args says sharing, the table-common content is offered instead, or null if it has none.
    /// Otherwise a clone of the DB-shared content is returned, so callers cannot change the stored
    /// one.
    /// </summary>
    public DataGridFieldWidthSetContent GetDbSharedContent( SettingDataArgs? args = null ){
        if( args?.IsSharing == true )
            return _tableCommonContents.HasContent() ? _tableCommonContents.SerializingClone() : null;

        return _dbSharedContents.SerializingClone();
    }

    public bool EqualsTableCommonContent( FieldWidthManager? other ) {

        return _tableCommonContents.Equals( other?._tableCommonContents );
    }

    private void UpdateDbSharedSetting( DataGridFieldWidthSetContent contents ){
        SetDbSharedContent( contents, saveLog: true );
    }


    private void SetDbSharedContent( DataGridFieldWidthSetContent contents, bool saveLog ){
        _dbSharedContents.SetContent( contents );

        if( saveLog ){
            if( _mainContainer == null )
                throw new InvalidOperationException( "MainContainer に所属するインスタンス以外での呼び出し。" );

            _mainContainer.SaveContent();
        }
    }

    /// <summary>
    /// The cache stores the resolved width without its level, since this lookup always targets
    /// Individual outside layout editing.
    /// </summary>
    public FieldLength GetWidth( TableId tableId, IField field ){
        var cacheKey = GetCacheKey( tableId, field.Id );

        if( _cacheDic.TryGetValue( cacheKey, out var cacheWidth ) )
            return GetFieldLength( cacheWidth );

        var width = GetWidthInternal( tableId, field, DataGridFieldWidthType.Individual, false, out _ );
        _cacheDic[cacheKey] = width;

        return GetFieldLength( width );
    }

    public FieldLength GetWidth( TableId tableId, IField field, DataGridFieldWidthType targetType, bool isLayoutEditing, out DataGridFieldWidthType resultType ){
        return GetFieldLength( GetWidthInternal( tableId, field, targetType, isLayoutEditing, out resultType ) );
    }

    private double GetWidthInternal( TableId tableId, IField field, DataGridFieldWidthType targetType, bool isLayoutEditing, out DataGridFieldWidthType resultType ){
        // Relies on the enum's numeric order: table-common values are consulted only when the
        // target level is at least TableCommon. In a shared DB during layout editing they are
        // skipped so the DB-shared value shows through.
        if( targetType >= DataGridFieldWidthType.TableCommon &&
            ( !_isSharedDb || !isLayoutEditing ) &&
            _tableCommonContents.TryGetWidth( tableId, field.Id, out var width2 ) ){
            resultType = DataGridFieldWidthType.TableCommon;
            return width2;
        }

        if( targetType >= DataGridFieldWidthType.DbShared &&
            _dbSharedContents.TryGetWidth( tableId, field.Id, out var width1 ) ){
            resultType = DataGridFieldWidthType.DbShared;
            return width1;
        }

        // Reached when neither store has a width for the field or the target level excludes them.
        resultType = DataGridFieldWidthType.SystemDefault;
        return DataGridFieldWidthController.GetDefaultWidth( field );
    }

    public void ClearWidth( TableId tableId, IField field, DataGridFieldWidthType? targetType = null ){
        var cacheKey = GetCacheKey( tableId, field.Id );

        // With a level, only that store is cleared. SystemDefault and Individual have no store
        // here, so only the cache entry is removed.
        if( targetType.HasValue ){
            switch( targetType.Value ){

            case DataGridFieldWidthType.SystemDefault:
            case DataGridFieldWidthType.Individual:
                break;

            case DataGridFieldWidthType.DbShared:
                _dbSharedContents.ClearWidth( tableId, field.Id );
                break;

            case DataGridFieldWidthType.TableCommon:
                _tableCommonContents.ClearWidth( tableId, field.Id );
                break;

            default:
                throw new ArgumentOutOfRangeException();
            }
        }
        else {
            GetFirstContents().ClearWidth( tableId, field.Id );
        }

        _cacheDic.Remove( cacheKey );
    }

    public void SetAutoWidth( TableId tableId, IField field, DataGridFieldWidthType? targetType = null ){
        SetWidth( tableId, field, double.NaN, targetType );
    }

    public void SetWidth( TableId tableId, IField field, double width, DataGridFieldWidthType? targetType = null ){
        var cacheKey = GetCacheKey( tableId, field.Id );

        if( targetType.HasValue ){
            switch( targetType.Value ){

            // The cache entry is removed rather than overwritten, so the next GetWidth resolves
            // the width again across the levels.
            case DataGridFieldWidthType.SystemDefault:
            case DataGridFieldWidthType.Individual:
                _cacheDic.Remove( cacheKey );
                break;

            case DataGridFieldWidthType.DbShared:
                _dbSharedContents.SetWidth( tableId, field.Id, width );
                goto case DataGridFieldWidthType.SystemDefault;

            case DataGridFieldWidthType.TableCommon:
                _tableCommonContents.SetWidth( tableId, field.Id, width );
                goto case DataGridFieldWidthType.SystemDefault;

            default:
                throw new ArgumentOutOfRangeException();
            }
        }
        else {
            // Without a level the width goes to the table-common store and is cached as is.
            GetFirstContents().SetWidth( tableId, field.Id, width );
            _cacheDic[cacheKey] = width;
        }
    }

    private DataGridFieldWidthSetContent GetFirstContents() {
        return _tableCommonContents;
    }

    private static FieldLength GetFieldLength( double length ){
        if( length is not double.NaN )
            return new FieldLength( length );

        return FieldLength.Auto;
    }

    private static long GetCacheKey( TableId tableId, FieldId fieldId ){
        // Puts the table id in the upper 32 bits and adds the field id, so table 3 and field 5
        // give 3 × 2^32 + 5 = 12884901893.
        return ( (long) tableId.Value << 32 ) + (long) fieldId.Value;
    }

    public async Task<string?> ApplyContent( FieldWidthManager otherManager,
        DataGridFieldWidthSetContent dbSharedPrevContents ){

        if( _mainContainer == null )
            throw new InvalidOperationException( "MainContainer に所属するインスタンス以外での呼び出し。" );

        // DB-shared changes are sent only for a shared DB with permission. An error returns before
        // the table-common content is touched.
        if( _isSharedDb && _mainContainer.DbPermissions.CanChangeDbSharedFieldWidth() ){
            var dbError = await ApplySharedContent( otherManager._dbSharedContents, dbSharedPrevContents );
            if( dbError != null )
                return dbError;
        }

        _tableCommonContents.SetContent( otherManager._tableCommonContents );
        _cacheDic.Clear();

        return null;
    }

    private async Task<string?> ApplySharedContent( DataGridFieldWidthSetContent contents,
        DataGridFieldWidthSetContent prevContents ){

        // prevContents is the shared content the edit started from; if the edit left it unchanged,
        // nothing is sent.
        if( prevContents.Equals( contents ) )
            return null;

        var db = _mainContainer.Db;

        while( true ){
            // Ages are read again on each pass, so a retry sends the current versions.
            var shareSettingAge = db.ShareSettingAge;
            var dbAge = db.Age;

            // If the local shared content no longer matches the starting point, another user has
            // changed it, and the edit is refused rather than overwriting that change.
            if( GetDbSharedContent().Equals( prevContents ) == false )
                return "別のユーザーによって更新されています。再度実行して下さい。";

            using var retryableResult = await _mainContainer.SendShareSettingAsync<DataGridFieldWidthSetContent>(
                ShareSettingName, contents, shareSettingAge, dbAge );

            if( retryableResult.ShouldRetry )
                continue;

            if( retryableResult.HasError )
                return retryableResult.GetErrorMessage();

            // The local copy is replaced and saved only after the server accepts the change.
            SetDbSharedContent( contents, true );
            break;
        }

        return null;
    }

}
