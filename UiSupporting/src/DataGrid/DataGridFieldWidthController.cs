/*
 * Keeps a XamDataGrid's column widths in step with stored width settings for one table. A width
 * can come from this grid's own per-field dictionary (the Individual scope), from an optional
 * IFieldWidthManager keyed by table, field and DataGridFieldWidthType scope, or from a fixed
 * default of 120. When a column is resized, FieldLabelWidthChanged sorts the field by its size
 * type, queues any correction of Field.Width on the dispatcher, and records the result in the
 * FieldWidthTargetType scope through SetFieldWidthInternal. Public reads go through GetFieldWidth,
 * and RefreshFieldLabelWidth pushes the resolved widths back into every grid field. Every path
 * that writes Field.Width or records a width holds the same _fieldWidthBlock, through either Run
 * or Guard.
 */
using System;
using System.Windows.Controls;
using DataStructure;
using Infragistics.Windows.DataPresenter;
using UiSupporting.Menu;
using UiSupporting.UiUtilities;
using UtilitiesLib.Log;

namespace UiSupporting.DataGrid;

/// <summary>
/// DataGridのフィールド幅の制御を行う。
/// </summary>
public class DataGridFieldWidthController
{
    /// <summary>
    /// IsAutoFieldWidth tests IsAuto and does not compare against this instance.
    /// </summary>
    public static readonly FieldLength AutoWidth = FieldLength.Auto;

    private static readonly Logger Log = Logger.Get("DataGridFieldWidthController", false);

    /// <summary>
    /// One block is shared by the resize handler, the menu actions and the public write methods, so
    /// they all use the same instance.
    /// </summary>
    private readonly NonReentrantBlock _fieldWidthBlock = new();

    /// <summary>
    /// Raised from the dispatcher callback, only for explicit resizes, after the width has been
    /// recorded.
    /// </summary>
    public event EventHandler<UiFieldEventArgs>? ExplicitWidthChanged;

    private readonly XamDataGrid _dataGrid;
    private readonly ITable _table;
    private readonly IFieldWidthManager? _fieldWidthManager;
    /// <summary>
    /// Never null, because the constructor substitutes an empty dictionary; SetContent refills it
    /// in place, so references returned by GetContent stay current.
    /// </summary>
    private readonly DataGridFieldWidthContent _fieldWidthContent;
    /// <summary>
    /// When true, GetFieldWidth skips the Individual shortcut and passes this flag to the manager.
    /// </summary>
    private readonly bool _isLayoutEditing;

    public ITable Table => _table;
    public bool IsLayoutEditing => _isLayoutEditing;
    /// <summary>
    /// <see cref="IFieldWidthManager"/>を参照するかを明示的に指定する。
    /// <para>個別のグリッドだけでは解決できない問題がある。</para>
    /// </summary>
    public bool ShouldUpdateFieldWidthManager { get; set; }
    /// <summary>
    /// 項目の幅の対象とするタイプ。
    /// </summary>
    public DataGridFieldWidthType FieldWidthTargetType { get; set; } =
        DataGridFieldWidthType.Individual;

    public DataGridFieldWidthController(XamDataGrid dataGrid, ITable table,
        IFieldWidthManager? fieldWidthManager, DataGridFieldWidthContent? fieldWidthContent = null, bool isLayoutEditing = false)
    {
        _dataGrid = dataGrid;
        _table = table;
        _fieldWidthManager = fieldWidthManager;
        // A caller-supplied dictionary is kept by reference, so widths recorded here also appear
        // in the caller's object.
        _fieldWidthContent = fieldWidthContent ?? new DataGridFieldWidthContent();
        _isLayoutEditing = isLayoutEditing;
    }

    /// <summary>
    /// <see cref="DataGridFieldWidthContent"/>を取得する。
    /// </summary>
    public DataGridFieldWidthContent GetContent()
    {
        return _fieldWidthContent;
    }
    /// <summary>
    /// <see cref="DataGridFieldWidthContent"/>をセットする。
    /// </summary>
    public void SetContent(DataGridFieldWidthContent? fieldWidthContent)
    {
        // Replaces the entries, not the object, so the shared instance survives.
        _fieldWidthContent.SetContent(fieldWidthContent);
    }

    /// <summary>
    /// 表示幅の自動調整メニューを作る。
    /// </summary>
    /// <param name="uiField">項目。</param>
    /// <param name="label">メニューに表示するラベル。</param>
    /// <returns>作成した <see cref="MenuItem"/>。</returns>
    public MenuItem MakeAutoWidthMenu(Field uiField, string? label = null)
    {
        // The last argument reports the field's current auto state, and the action switches it
        // between auto and fixed through SetAutoFieldWidth.
        return MenuMaker.Leaf(label ?? "表示幅の自動調整", () => SetAutoFieldWidth(uiField), MenuMaker.Executable,
            () => IsAutoFieldWidth(uiField));
    }
    /// <summary>
    /// フィールド幅を全てオートサイズに設定する。
    /// </summary>
    public void SetAutoFieldWidthAll()
    {
        _fieldWidthBlock.Run(() =>
        {
            foreach (FieldLayout fl in _dataGrid.FieldLayouts)
            {
                foreach (var f in fl.Fields)
                {
                    // A field already in auto mode is sized again with PerformAutoSize for the
                    // records in view; any other field is switched to auto.
                    if (IsAutoFieldWidth(f))
                    {
                        f.PerformAutoSize();
                    }
                    else
                    {
                        f.Width = AutoWidth;
                    }
                    // Records each field's resulting width in the FieldWidthTargetType scope.
                    SetFieldWidth(f);
                }
            }
        });
    }
    /// <summary>
    /// 指定したフィールドの幅情報をオートサイズに設定する。
    /// </summary>
    /// <param name="uiField">項目。</param>
    private void SetAutoFieldWidth(Field uiField)
    {
        _fieldWidthBlock.Run(() =>
        {
            if (IsAutoFieldWidth(uiField))
            {
                // Switches an auto field to a fixed width equal to its resolved width, e.g. an
                // auto column now 87 wide is pinned at 87; a fixed column becomes auto.
                uiField.Width = new FieldLength(uiField.LabelWidthResolved);
            }
            else
            {
                uiField.Width = AutoWidth;
            }
            SetFieldWidth(uiField);
        });
    }
    /// <summary>
    /// フィールドがオートサイズかを示す値を取得する。
    /// </summary>
    /// <param name="uiField">フィールド。</param>
    /// <returns>オートサイズであればtrue。</returns>
    public static bool IsAutoFieldWidth(Field uiField)
    {
        return IsAutoFieldWidth(uiField.Width);
    }
    /// <summary>
    /// フィールド幅がオートサイズかを示す値を取得する。
    /// </summary>
    /// <param name="length">フィールド幅。</param>
    /// <returns>オートサイズであればtrue。</returns>
    private static bool IsAutoFieldWidth(FieldLength? length)
    {
        // A null width or a fixed width gives false.
        return length is { IsAuto: true };
    }

    /// <summary>
    /// Fieldが作成された時に呼び出す。
    /// </summary>
    /// <param name="uiField">Field。</param>
    internal void UiFieldCreated(Field uiField)
    {
        // Auto-size takes labels and cell values into account, limited to the records currently in
        // view.
        uiField.Settings.AutoSizeOptions = FieldAutoSizeOptions.All;
        uiField.Settings.AutoSizeScope = FieldAutoSizeScope.RecordsInView;
    }
    /// <summary>
    /// Layoutのフィールド幅を更新する。
    /// </summary>
    /// <param name="fieldLayouts">FieldLayout配列。</param>
    /// <param name="field">フィールド。</param>
    /// <param name="width">幅。</param>
    public void UpdateFieldLabelWidth(FieldLayoutCollection fieldLayouts,
        IField field, FieldLength width)
    {
        // The layout key and field name are the strings used to index fieldLayouts and Fields
        // below.
        var name = DataGridFieldManager.GetLayoutKey(field.Band);
        var fieldName = DataGridFieldManager.GetFieldName(field.Id);
        // Any ArgumentException from the lookups or the assignment is swallowed, leaving the grid
        // unchanged.
        try
        {
            using var _ = _fieldWidthBlock.Guard();
            fieldLayouts[name].Fields[fieldName].Width = width;
        }
        catch (ArgumentException) { }
    }
    /// <summary>
    /// <see cref="IFieldWidthManager"/>にあるラベルの幅情報を設定し直す。
    /// </summary>
    public void RefreshFieldLabelWidth()
    {
        using var _ = _fieldWidthBlock.Guard();
        foreach (FieldLayout fl in _dataGrid.FieldLayouts)
        {
            foreach (var f in fl.Fields)
            {
                var dbField = DataGridFieldManager.GetDbField(f, false);
                // Grid fields with no IField behind them keep their current width.
                if (dbField != null)
                {
                    var width = GetFieldWidth(dbField);
                    // Only widths that differ are assigned, so columns that already match are left
                    // alone.
                    if (width != f.Width)
                    {
                        f.Width = width;
                    }
                }
            }
        }
    }
    /// <summary>
    /// 指定したフィールドの <see cref="DataGridFieldWidthType"/> の情報を上書きする。
    /// </summary>
    /// <param name="uiField">UIフィールド。</param>
    /// <param name="width">設定したいフィールド幅。</param>
    /// <param name="targetType">フィールド幅をどの範囲に保存するか。</param>
    public void WriteFieldLabelWidth(Field uiField, FieldLength width, DataGridFieldWidthType targetType)
    {
        using var _ = _fieldWidthBlock.Guard();
        // Sets the grid width first, then stores the same value in the chosen scope.
        uiField.Width = width;
        SetFieldWidthInternal(uiField, width, targetType);
    }
    /// <summary>
    /// 指定したフィールドの <see cref="DataGridFieldWidthType"/> の指定に関する情報を消去する。
    /// </summary>
    /// <param name="uiField">UIフィールド。</param>
    /// <param name="targetType">フィールド幅をどの範囲に保存するか。</param>
    public void ClearFieldLabelWidth(Field uiField, DataGridFieldWidthType targetType)
    {
        using var _ = _fieldWidthBlock.Guard();
        // A null length tells SetFieldWidthInternal to remove this field's entry in that scope.
        SetFieldWidthInternal(uiField, null, targetType);
    }

    /// <summary>
    /// ラベルの幅情報が変更された時に呼び出す。
    /// </summary>
    /// <param name="uiField">UIフィールド。</param>
    internal void FieldLabelWidthChanged(Field uiField)
    {
        _fieldWidthBlock.Run(() =>
        {
            FieldLabelWidthChangedInternal(uiField);
        });
    }

    /// <summary>
    /// ラベルの幅情報が変更された時に呼び出す。
    /// </summary>
    /// <param name="uiField">UIフィールド。</param>
    private void FieldLabelWidthChangedInternal(Field uiField)
    {
        // Only Explicit and ExplicitAutoSize set isExplicit, so only they record the width and
        // raise ExplicitWidthChanged.
        var itemSizeType = DataGridUtility.GetItemSizeType(uiField);
        Action? action = null;
        var isExplicit = false;
        switch (itemSizeType)
        {
            case LocalItemSizeType.Explicit:
                isExplicit = true;
                // An explicit resize that leaves a non-absolute width is pinned to the resolved
                // width, so a number is what gets recorded.
                if (uiField.Width is not { IsAbsolute: true })
                {
                    action = () => { uiField.Width = new FieldLength(uiField.LabelWidthResolved); };
                }
                break;
            case LocalItemSizeType.ExplicitAutoSize:
                isExplicit = true;
                // ExplicitAutoSize shares the auto correction below and differs only in setting
                // isExplicit.
                goto case LocalItemSizeType.AutoMode;
            case LocalItemSizeType.AutoMode:
                if (uiField.Width is not { IsAuto: true })
                {
                    action = () => { uiField.Width = AutoWidth; };
                }
                break;
            // Unknown neither corrects the width nor records anything.
            case LocalItemSizeType.Unknown:
                break;
            default:
                // Unrecognised values throw before anything is queued.
                throw new ArgumentOutOfRangeException();
        }
        // BeginInvoke queues this work to run after the current call returns, so the width
        // correction is wrapped in its own Run.
        uiField.Dispatcher.BeginInvoke(() =>
        {
            if (action != null)
            {
                _fieldWidthBlock.Run(action);
            }
            if (isExplicit)
            {
                // Recording happens after the correction, so SetFieldWidth sees the final auto or
                // fixed state.
                SetFieldWidth(uiField);
                ExplicitWidthChanged?.Invoke(this, new UiFieldEventArgs(uiField));
            }
        });
    }

    /// <summary>
    /// 指定したフィールドの <see cref="DataGridFieldWidthType"/> の情報を上書きする。
    /// </summary>
    /// <param name="uiField">UIフィールド。</param>
    private void SetFieldWidth(Field uiField)
    {
        using var _ = _fieldWidthBlock.Guard();
        var targetType = FieldWidthTargetType;
        // A fixed width is taken from LabelWidthResolved, the width the grid actually resolved,
        // not from Width.
        var length = IsAutoFieldWidth(uiField) ? FieldLength.Auto : new FieldLength(uiField.LabelWidthResolved);
        SetFieldWidthInternal(uiField, length, targetType);
    }
    /// <summary>
    /// 指定したフィールドの <see cref="DataGridFieldWidthType"/> の情報を上書きする。
    /// </summary>
    /// <param name="uiField">UIフィールド。</param>
    /// <param name="length">フィールド幅。</param>
    /// <param name="targetType">フィールド幅をどの範囲に保存するか。</param>
    private void SetFieldWidthInternal(Field uiField,
        FieldLength? length, DataGridFieldWidthType targetType)
    {
        // Grid fields with no IField behind them are not recorded in any scope.
        var field = DataGridFieldManager.GetDbField(uiField, false);
        if (field == null)
        {
            return;
        }
        switch (targetType)
        {
            // Both shared scopes pass straight to the manager with their scope; with no manager
            // these writes are dropped.
            case DataGridFieldWidthType.DbShared:
            case DataGridFieldWidthType.TableCommon:
                if (length == null)
                {
                    _fieldWidthManager?.ClearWidth(_table.Id, field, targetType);
                }
                else
                {
                    if (IsAutoFieldWidth(length))
                    {
                        _fieldWidthManager?.SetAutoWidth(_table.Id, field, targetType);
                    }
                    else
                    {
                        // The first Value unwraps the nullable, and the second is the
                        // FieldLength's number.
                        _fieldWidthManager?.SetWidth(_table.Id, field, length.Value.Value, targetType);
                    }
                }
                break;
            case DataGridFieldWidthType.Individual:
                if (length == null)
                {
                    // Clearing the Individual entry leaves any entry in the manager untouched.
                    _fieldWidthContent.ClearWidth(field.Id);
                }
                else
                {
                    if (IsAutoFieldWidth(length))
                    {
                        _fieldWidthContent.SetAutoWidth(field);
                        // With ShouldUpdateFieldWidthManager set, the Individual width is also
                        // copied to the manager with a null scope.
                        if (ShouldUpdateFieldWidthManager)
                        {
                            _fieldWidthManager?.SetAutoWidth(_table.Id, field, null);
                        }
                    }
                    else
                    {
                        _fieldWidthContent.SetWidth(field, length.Value.Value);
                        if (ShouldUpdateFieldWidthManager)
                        {
                            _fieldWidthManager?.SetWidth(_table.Id, field, length.Value.Value, null);
                        }
                    }
                }
                break;
            case DataGridFieldWidthType.SystemDefault:
                // SystemDefault stores nothing.
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }
    /// <summary>
    /// 指定したフィールドに関する <see cref="DataGridFieldWidthType"/> の情報を取得する。
    /// </summary>
    /// <param name="field">フィールド。</param>
    /// <returns>フィールド幅。</returns>
    public FieldLength GetFieldWidth(IField field)
    {
        var targetType = FieldWidthTargetType;
        // Outside layout editing, Individual looks in this grid's dictionary first, then in the
        // manager's plain lookup, and finally uses the default.
        if (targetType == DataGridFieldWidthType.Individual && !_isLayoutEditing)
        {
            var width = _fieldWidthContent.GetFieldWidth(field);
            if (width != null)
            {
                return width.Value;
            }
            // E.g. with no Individual entry and no manager, the result is GetDefaultFieldWidth, a
            // fixed 120.
            return _fieldWidthManager?.GetWidth(_table.Id, field) ?? GetDefaultFieldWidth(field);
        }
        return GetFieldWidth(field, targetType, out _);
    }
    /// <summary>
    /// 指定したフィールドに関する <see cref="DataGridFieldWidthType"/> の情報を取得する。
    /// </summary>
    /// <param name="field">フィールド。</param>
    /// <param name="targetType">フィールド幅をどの範囲から参照するか。<see cref="DataGridFieldWidthType.Individual"/>は、<paramref name="resultType"/>には返さない。</param>
    /// <param name="resultType">フィールド幅がどこで設定されているか。</param>
    /// <returns>フィールド幅。</returns>
    public FieldLength GetFieldWidth(IField field, DataGridFieldWidthType targetType, out DataGridFieldWidthType resultType)
    {
        // Individualは考慮する
        if (DataGridFieldWidthType.Individual <= targetType)
        {
            // Runs when targetType is at or above Individual in the enum's numeric order; an entry
            // found here wins over the manager.
            var width = _fieldWidthContent.GetFieldWidth(field);
            if (width != null)
            {
                resultType = DataGridFieldWidthType.Individual;
                return width.Value;
            }
        }
        if (_fieldWidthManager != null)
        {
            // The manager decides both the width and which scope supplied it.
            return _fieldWidthManager.GetWidth(_table.Id, field, targetType, _isLayoutEditing, out resultType);
        }
        // With no manager the answer is always the default, reported as SystemDefault.
        resultType = DataGridFieldWidthType.SystemDefault;
        return GetDefaultFieldWidth(field);
    }
    /// <summary>
    /// 既定のフィールド幅を取得する。
    /// </summary>
    /// <param name="field">項目。</param>
    /// <returns>項目幅。</returns>
    public static FieldLength GetDefaultFieldWidth(IField field)
    {
        return new FieldLength(GetDefaultWidth(field));
    }
    /// <summary>
    /// 既定のフィールド幅を取得する。
    /// </summary>
    /// <param name="field">項目。</param>
    /// <returns>項目幅。</returns>
    public static double GetDefaultWidth(IField field)
    {
        // Defaults in pixels: 120 for every type.
        var dt = field.GetActualDataType();
        // No case changes the width, so ShortText gets the same value as every other type.
        switch (dt)
        {
            case DataType.ShortText:
                break;
        }
        // Fixed default of 120 for every data type.
        return 120;
    }
}
