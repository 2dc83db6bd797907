/*
 * Builds the grid's FieldLayouts for a view table and configures each column's binding, editor,
 * width and conditional formatting. SetColumns creates one layout per band and tags it with a
 * private BandData. SetLayoutFields then adds four kinds of column: a Field per permitted database
 * field (Tag is the IField), an expandable Field per permitted child band (Tag is the BandId), a
 * collapsed primary-value Field, and, on the root band only, an IsHidden Field. The static helpers
 * tell these kinds apart only by the runtime type of Tag, so the tagging done here must be kept.
 * Each added Field is reported to the optional width controller and the UiFieldCreated event, and
 * its label width changes are reported through UiLabelWidthChanged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using DataStructure;
using DataStructure.Permissions;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.Editors;
using UiSupporting.ConditionalFormatting;
using UiSupporting.UiUtilities;
using UiSupporting.ValueList;
using UtilitiesLib.Converters;
using UtilitiesLib.Log;
using DataFormat = DataStructure.DataFormat;

namespace UiSupporting.DataGrid
{
    /// <summary>
    /// データグリッド固有の描画機能を提供
    /// </summary>
    public class DataGridFieldManager
    {
        private static readonly Logger Log = Logger.Get(nameof(DataGridFieldManager), false);

        /// <summary>
        /// Name of the collapsed primary Field that SetLayoutFields adds to every layout; it binds
        /// by name rather than to a cell slot.
        /// </summary>
        internal const string PrimaryValueFieldName = "PrimaryValue";
        /// <summary>
        /// Name of the collapsed bool Field, bound by name, that is added only to the root band's
        /// layout.
        /// </summary>
        internal const string IsHiddenFieldName = "IsHidden";


        /// <summary>
        /// One converter instance serves every conditional-formatting binding; each binding's
        /// ConverterParameter says which field and formatting type to resolve.
        /// </summary>
        private readonly ViewRecordFormattingConverter _formattingConverter;
        private readonly ValueListItemsManager _valueListItemsManager;
        private readonly IGlobalSetting _globalSetting;
        private readonly bool _useImeAutoMode;
        /// <summary>
        /// Passed unchanged to table-link setup; may be null when the caller supplied none.
        /// </summary>
        private readonly Func<ViewRootRecord> _getViewRootRecordFunc;
        /// <summary>
        /// Optional; when null, GetFieldWidth falls back to the default width and field
        /// notifications go only to the events.
        /// </summary>
        private readonly DataGridFieldWidthController _fieldWidthController;

        /// <summary>
        /// This instance and the next are each shared by every layout this manager builds, across
        /// repeated SetColumns calls.
        /// </summary>
        private readonly MultiValue.MultiValueField _multiValueField = new MultiValue.MultiValueField();
        private readonly TableLink.TableLinkField _tableLinkField = new TableLink.TableLinkField();

        /// <summary>
        /// When null, the column label is the database field's Name; otherwise the returned object
        /// becomes the label.
        /// </summary>
        public Func<IField, object> GetFieldLabelFunc { get; set; }
        public Style LabelPresenterStyle { get; set; }
        /// <summary>
        /// Read each time AddCellBindings runs, so it must be set before SetColumns to affect the
        /// columns built.
        /// </summary>
        public bool ShouldBindCellBackground { get; set; } = true;

        /// <summary>
        /// Permissions come through the value list manager's UiGlobal and decide which fields are
        /// forced read-only.
        /// </summary>
        private DbPermissionsHolder DbPermissions => _valueListItemsManager.UiGlobal.DbPermissions;

        internal MultiValue.MultiValueField MultiValueField => _multiValueField;
        internal TableLink.TableLinkField TableLinkField => _tableLinkField;

        public ViewRecordFormattingConverter FormattingConverter => _formattingConverter;

        public event EventHandler<UiFieldEventArgs> UiFieldCreated;
        public event EventHandler<UiFieldEventArgs> UiLabelWidthChanged; 

        /// <summary>
        /// valueListItemsManager is required: its UiGlobal supplies the conditional formatting
        /// manager, the default global setting and permissions. The IME auto-mode flag is always
        /// taken from UiGlobal's setting, even when globalSetting is passed.
        /// </summary>
        public DataGridFieldManager(ValueListItemsManager valueListItemsManager,
            Func<ViewRootRecord> getViewRootRecordFunc = null, 
            IGlobalSetting globalSetting = null,
            DataGridFieldWidthController fieldWidthController = null)
        {
            this._formattingConverter = new ViewRecordFormattingConverter(valueListItemsManager.UiGlobal.ConditionalFormattingManager);
            this._valueListItemsManager = valueListItemsManager;
            this._globalSetting = globalSetting ?? valueListItemsManager.UiGlobal.GlobalSetting;
            this._useImeAutoMode = valueListItemsManager.UiGlobal.GlobalSetting.UseImeAutoMode;
            _getViewRootRecordFunc = getViewRootRecordFunc;
            _fieldWidthController = fieldWidthController;
        }

        /// <summary>
        /// The width controller is told before event subscribers, so handlers can rely on the
        /// controller already knowing the field.
        /// </summary>
        private void InvokeUiFieldCreated(Field uiField)
        {
            _fieldWidthController?.UiFieldCreated(uiField);
            UiFieldCreated?.Invoke(this, new UiFieldEventArgs(uiField));
        }

        /// <summary>
        /// Same order as field creation: the controller first, then subscribers.
        /// </summary>
        private void InvokeUiLabelWidthChanged(Field uiField)
        {
            _fieldWidthController?.FieldLabelWidthChanged(uiField);
            UiLabelWidthChanged?.Invoke(this, new UiFieldEventArgs(uiField));
        }

        /// <summary>
        /// Layouts not built by CreateFieldLayout carry no BandData, so they yield BandId.Empty.
        /// </summary>
        public static BandId GetBandId(FieldLayout fieldLayout)
        {
            var data = GetBandData(fieldLayout);
            return data?.BandId ?? BandId.Empty;
        }

        /// <summary>
        /// Only child-band Fields carry a BandId tag; normal, primary and IsHidden fields give
        /// BandId.Empty.
        /// </summary>
        public static BandId GetBandId(Field uiField)
        {
            return uiField.Tag is BandId bandId ? bandId : BandId.Empty;
        }


        /// <summary>
        /// Returns null for any Field whose Tag is not a BandId.
        /// </summary>
        public static string GetBandName(Field uiField)
        {
            return uiField.Tag is BandId bandId ? GetBandName(bandId) : null as string;
        }

        public static string GetBandName(BandId bandId)
        {
            return ViewBand.GetBandName(bandId);
        }

        public static string GetFieldName(FieldId fieldId)
        {
            return ViewBand.GetFieldName(fieldId);
        }

        /// <summary>
        /// Stored in FieldLayout.Tag by CreateFieldLayout; its presence is what IsNormalBand tests,
        /// and KeepFieldOrder is mutable state held per layout.
        /// </summary>
        private class BandData
        {
            public BandId BandId { get; set; }
            public bool KeepFieldOrder { get; set; }
        }

        private static BandData GetBandData(FieldLayout fieldLayout)
        {
            return fieldLayout.Tag as BandData;
        }

        public static bool IsNormalBand(FieldLayout fieldLayout)
        {
            return GetBandData(fieldLayout) != null;
        }

        /// <summary>
        /// False both when the flag is off and when the layout has no BandData.
        /// </summary>
        public static bool GetKeepFieldOrder(FieldLayout fieldLayout)
        {
            var data = GetBandData(fieldLayout);
            return data is {KeepFieldOrder: true};
        }

        /// <summary>
        /// Scans layouts in collection order, and the first layout that contains a field with that
        /// name decides the result; false when no layout has it.
        /// </summary>
        public static bool GetKeepFieldOrder(string uiFieldName, FieldLayoutCollection fieldLayouts)
        {
            foreach (var layout in fieldLayouts)
            {
                if (layout.Fields.IndexOf(uiFieldName) >= 0)
                {
                    return GetKeepFieldOrder(layout);
                }
            }
            return false;
        }

        /// <summary>
        /// Layouts without BandData are left unchanged, so the flag cannot be set on them.
        /// </summary>
        public static void SetKeepFieldOrder(FieldLayout fieldLayout, bool keepFieldOrder)
        {
            var data = GetBandData(fieldLayout);
            if (data != null)
            {
                data.KeepFieldOrder = keepFieldOrder;
            }
        }

        /// <summary>
        /// Matches on the BandId held in each layout's BandData and returns the first match, or
        /// null when none matches.
        /// </summary>
        public static FieldLayout FindFieldLayout(FieldLayoutCollection dataGridFieldLayouts, BandId bandId)
        {
            return dataGridFieldLayouts
                .FirstOrDefault(layout => bandId.Equals(GetBandData(layout)?.BandId));
        }


        /// <summary>
        /// The cast is valid because IsChildBandField has already checked that Tag is a BandId; ids
        /// come out in the layout's field order.
        /// </summary>
        public static BandId[] GetChildBandIds(FieldLayout layout)
        {
            return layout.Fields
                .Where(IsChildBandField)
                .Select(f => (BandId) f.Tag)
                .ToArray();
        }


        /// <summary>
        /// Normal fields are those tagged with an IField, so child-band, primary and IsHidden
        /// fields are excluded.
        /// </summary>
        public static Field[] GetNormalFields(FieldLayout layout)
        {
            return layout.Fields.Where(IsNormalField).ToArray();
        }

        public static bool IsChildBandField(Field uiField)
        {
            return uiField?.Tag is BandId;
        }

        public static bool IsNormalField(Field uiField)
        {
            return uiField?.Tag is IField;
        }

        /// <summary>
        /// Returns null for child-band, primary and IsHidden fields, whose Tag is not an IField.
        /// </summary>
        public static IField GetDbField(Field uiField, bool verify = true)
        {
            var tag = uiField.Tag;

            return tag as IField;
        }


        /// <summary>
        /// An empty id returns null before scanning; otherwise the first field whose IField tag has
        /// that Id is returned.
        /// </summary>
        public static Field FindField(FieldCollection fieldLayoutFields, FieldId fieldId)
        {
            if (fieldId.IsEmpty)
            {
                return null;
            }

            return fieldLayoutFields.FirstOrDefault(uiField =>
            {
                if (!(uiField.Tag is IField field))
                {
                    return false;
                }

                return field.Id == fieldId;
            });
        }

        /// <summary>
        /// A cell counts as changeable only while it is in edit mode and its field is not
        /// calculated; passing dbField skips reading it from the cell's Tag.
        /// </summary>
        public static bool CanChange(Cell cell, IField dbField = null)
        {
            if (cell == null || !cell.IsInEditMode)
            {
                return false;
            }

            dbField ??= GetDbField(cell.Field);

            return !dbField.IsCalculated();
        }

        /// <summary>
        /// Ignores edit mode; text input is refused only for a null cell or a field whose cell type
        /// is RecordId.
        /// </summary>
        public static bool CanInputText(Cell cell, IField dbField = null)
        {
            if (cell == null)
            {
                return false;
            }

            dbField ??= GetDbField(cell.Field);

            var cellType = dbField.GetCellType();
            if (cellType == typeof(RecordId))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Clears and rebuilds every band of the table's schema. The schema layer is the indent, so
        /// deeper bands get an indented record style. fieldLayoutAction runs before the layout is
        /// added, so it can adjust a layout the grid has not yet seen.
        /// </summary>
        public void SetColumns(FieldLayoutCollection fieldLayouts, ViewTable viewTable, Action<FieldLayout, bool> fieldLayoutAction = null)
        {
            fieldLayouts.Clear();

            var table = viewTable.Table;
            var schema = table.Schema;
            var rootBandId = table.GetRootBandId();

            var bandIds = schema.GetAllBandIds();
            foreach (var bandId in bandIds)
            {
                var asRoot = bandId == rootBandId;
                var layer = schema.GetLayer(bandId);
                var fieldLayout = CreateFieldLayout(viewTable, bandId, asRoot, layer);
                
                fieldLayoutAction?.Invoke(fieldLayout, asRoot);

                fieldLayouts.Add(fieldLayout);
            }
        }

        /// <summary>
        /// Builds a tree rooted at one view band: that band at indent 0, then its permitted
        /// descendants depth-first.
        /// </summary>
        public void SetColumns(FieldLayoutCollection fieldLayouts, ViewBand viewBandAsRoot)
        {
            fieldLayouts.Clear();

            var viewTable = viewBandAsRoot.ViewTable;

            var rootBandId = viewBandAsRoot.Band.Id;
            var fieldLayout = CreateFieldLayout(viewTable, rootBandId, true, 0);
            fieldLayouts.Add(fieldLayout);

            SetColumnsForChild(fieldLayouts, viewTable, viewBandAsRoot.PermittedChildBandIds, 1);
        }

        /// <summary>
        /// Each child layout is added and then immediately followed by its own descendants. For
        /// root children A and B, where A has child A1, the order is root, A (indent 1), A1 (indent
        /// 2), B (indent 1). A null child list ends the recursion.
        /// </summary>
        private void SetColumnsForChild(FieldLayoutCollection fieldLayouts, ViewTable viewTable, IEnumerable<BandId> childBandIds, int indent)
        {
            if (childBandIds == null)
            {
                return;
            }

            foreach (var childBandId in childBandIds)
            {
                var fieldLayout = CreateFieldLayout(viewTable, childBandId, false, indent);
                fieldLayouts.Add(fieldLayout);

                var childViewBand = viewTable.GetViewBand(childBandId);
                SetColumnsForChild(fieldLayouts, viewTable, childViewBand.PermittedChildBandIds, indent + 1);
            }
        }

        /// <summary>
        /// The layout key is the band name; child layouts point at their parent through
        /// ParentFieldLayoutKey, which is set from ParentBandName.
        /// </summary>
        public static string GetLayoutKey(ViewBand viewBand)
        {
            return viewBand.BandName;
        }

        public static string GetLayoutKey(IBand band)
        {
            return ViewBand.GetBandName(band);
        }

        /// <summary>
        /// Non-root layouts are linked to their parent by ParentFieldLayoutKey and by
        /// ParentFieldName, which must name the child-band Field added to the parent layout.
        /// BeginUpdate and EndUpdate bracket every field addition and the position initialization
        /// so they are applied as one batch.
        /// </summary>
        private FieldLayout CreateFieldLayout(ViewTable viewTable, BandId bandId, bool asRoot, int indent)
        {
            var layout = new FieldLayout();

            var viewBand = viewTable.GetViewBand(bandId);
            layout.Key = GetLayoutKey(viewBand);
            layout.Tag = new BandData {BandId = bandId};

            if (!asRoot)
            {
                layout.ParentFieldName = viewBand.BandName;
                layout.ParentFieldLayoutKey = viewBand.ParentBandName;
            }

            layout.Fields.BeginUpdate();

            // The root and any indent-0 layout keep the default record presenter style.
            if (indent > 0)
            {
                layout.Settings.DataRecordPresenterStyle = DataGridUtility.CreateRecordIndentStyle(indent);
            }

            SetLayoutFields(viewBand, layout, viewTable.Table.Schema, _multiValueField, _tableLinkField);
            InitializeChildBandOrNormalFields(layout, _globalSetting);

            layout.Fields.EndUpdate();

            return layout;
        }

        /// <summary>
        /// Gives normal fields their default visibility, unfixes them and places them in row 0 in
        /// collection order. For fields [A, child band C, B, Primary], A gets column 0 and B column
        /// 1; C is only made Visible, and Primary, which has no tag, stays Collapsed.
        /// </summary>
        public static void InitializeChildBandOrNormalFields(FieldLayout layout, IGlobalSetting setting)
        {
            var fieldIndex = 0;

            foreach (var uiField in layout.Fields)
            {
                var dbField = GetDbField(uiField, false);
                if (dbField != null)
                {
                    uiField.Visibility = setting.GetDefaultVisibility(dbField);
                    uiField.FixedLocation = FixedFieldLocation.NotFixed;
                    uiField.ActualPosition = new FieldPosition(fieldIndex++, 0, 1, 1);
                }
                else if (IsChildBandField(uiField))
                {
                    uiField.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Fields are added in a fixed order: permitted fields, child bands, primary, then
        /// IsHidden. Index i in PermittedFieldIds selects the record's cell slot through
        /// GetCellName(i), so the order of permitted ids must match the record's cell order.
        /// </summary>
        private void SetLayoutFields(ViewBand viewBand, FieldLayout layout, ISchema schema, MultiValue.MultiValueField multiValueField, TableLink.TableLinkField tableLinkField)
        {
            var band = viewBand.Band;

            var fieldIds = viewBand.PermittedFieldIds;
            for (var i = 0; i < fieldIds.Length; i++)
            {
                var fieldId = fieldIds[i];
                var field = band.GetField(fieldId);
                var multiValue = field.IsMultiValue;

                // The TwoWay alternate binding targets cell slot i of the record, and Tag = field
                // is what marks this as a normal field for the static helpers.
                var uiField = new Field
                {
                    Name = GetFieldName(field.Id),
                    Label = this.GetFieldLabelFunc == null ? field.Name : this.GetFieldLabelFunc(field),
                    BindingType = BindingType.UseAlternateBinding,
                    AlternateBindingRetentionMode = BindingRetentionMode.Retain,
                    AlternateBinding = new Binding(ViewRootRecord.GetCellName(i))
                    {
                        Mode = BindingMode.TwoWay
                    },
                    IsExpandable = false,
                    DataType = field.GetRealCellType(),
                    Tag = field
                };

                if (this.LabelPresenterStyle != null)
                {
                    uiField.Settings.LabelPresenterStyle = this.LabelPresenterStyle;
                }

                // Only ever sets read-only; other fields keep the grid's default setting.
                if (field.IsAlwaysReadOnly(DbPermissions))
                {
                    uiField.IsReadOnly = true;
                }

                // Uses the width controller's width when one is present, otherwise the default
                // width for the field.
                var fieldWidth = GetFieldWidth(field);
                uiField.Width = fieldWidth;

                // Exactly one editor setup runs. Links are checked first, so a multi-value link
                // field gets link setup; remaining single values are configured by data type.
                if (field.IsLink())
                {
                    tableLinkField.SetupLink(uiField, i, field, _valueListItemsManager, _getViewRootRecordFunc);
                }
                else if (multiValue)
                {
                    var useImeMode = ShouldSetImeStyle(field);
                    multiValueField.SetupMultiValue(uiField, i, field, useImeMode);
                }
                else
                {
                    SetupNonRecordIdSingleField(uiField, i, field);
                }

                // 条件付き書式
                AddCellBindings(uiField.CellBindings, field);

                AddField(layout, uiField);
            }

            // Child-band slot i binds through GetChildName(i); AutoRelease retention, IsExpandable
            // and a BandId Tag make it an expandable child-band column.
            var childBandIds = viewBand.PermittedChildBandIds;
            for (var i = 0; i < childBandIds.Length; i++)
            {
                var bandId = childBandIds[i];
                var band2 = schema.GetBand(bandId);

                var uiField = new Field
                {
                    Name = GetBandName(bandId),
                    Label = band2.Name,
                    BindingType = BindingType.UseAlternateBinding,
                    AlternateBindingRetentionMode = BindingRetentionMode.AutoRelease,
                    AlternateBinding = new Binding(ViewRootRecord.GetChildName(i))
                    {
                        Mode = BindingMode.TwoWay
                    },
                    IsExpandable = true,
                    DataType = typeof(ViewChildTable),
                    Tag = bandId
                };

                AddField(layout, uiField);
            }

            // Has no Tag, so it is neither a normal nor a child-band field, and
            // InitializeChildBandOrNormalFields leaves it Collapsed.
            var primaryField = new Field
            {
                IsPrimary = true,
                Name = PrimaryValueFieldName,
                BindingType = BindingType.UseNameBinding,
                IsExpandable = false,
                DataType = typeof(string),
                Visibility = Visibility.Collapsed
            };
            AddField(layout, primaryField);

            // Only the root band's records get the IsHidden column.
            if (band.IsRootBand())
            {
                var isHiddenField = new Field
                {
                    Name = IsHiddenFieldName,
                    BindingType = BindingType.UseNameBinding,
                    IsExpandable = false,
                    DataType = typeof(bool),
                    Visibility = Visibility.Collapsed
                };
                AddField(layout, isHiddenField);
            }
        }

        /// <summary>
        /// The field is added to the layout before notification, so width controller and event
        /// handlers see it already in its layout.
        /// </summary>
        private void AddField(FieldLayout layout, Field uiField)
        {
            layout.Fields.Add(uiField);

            uiField.PropertyChanged += FieldPropertyChanged;

            InvokeUiFieldCreated(uiField);
        }

        /// <summary>
        /// Reacts only to LabelWidthResolved; all other property changes are ignored.
        /// </summary>
        private void FieldPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "LabelWidthResolved")
            {
                if (!(sender is Field uiField))
                {
                    return;
                }

                InvokeUiLabelWidthChanged(uiField);
            }
        }

        /// <summary>
        /// One foreground binding is shared by three presenter style properties and three editor
        /// properties (foreground, font style, font weight). Background is bound on both presenter
        /// and editor only when ShouldBindCellBackground is set.
        /// </summary>
        private void AddCellBindings(CellBindingCollection cellBindings, IField field)
        {
            var foregroundBinding = GetCellBinding(field, FormattingType.Foreground);
            AddBindingPresenter(cellBindings, foregroundBinding, "ForegroundStyle");
            AddBindingPresenter(cellBindings, foregroundBinding, "ForegroundAlternateStyle");
            AddBindingPresenter(cellBindings, foregroundBinding, "ForegroundHoverStyle");
            AddBindingEditor(cellBindings, foregroundBinding, "Foreground");
            AddBindingEditor(cellBindings, foregroundBinding, "FontStyle");
            AddBindingEditor(cellBindings, foregroundBinding, "FontWeight");

            if (ShouldBindCellBackground)
            {
                var backgroundBinding = GetCellBinding(field, FormattingType.Background);
                AddBindingPresenter(cellBindings, backgroundBinding, "Background");
                AddBindingEditor(cellBindings, backgroundBinding, "Background");
            }
        }

        /// <summary>
        /// The presenter target affects the displayed cell, while AddBindingEditor below targets
        /// the editor used while editing.
        /// </summary>
        private static void AddBindingPresenter(CellBindingCollection cellBindings, Binding binding, string propertyName)
        {
            cellBindings.Add(new CellBinding
            {
                Target = CellBindingTarget.CellValuePresenter,
                Property = propertyName,
                Binding = binding
            });
        }

        private static void AddBindingEditor(CellBindingCollection cellBindings, Binding binding, string propertyName)
        {
            cellBindings.Add(new CellBinding
            {
                Target = CellBindingTarget.Editor,
                Property = propertyName,
                Binding = binding
            });
        }

        /// <summary>
        /// Binds OneWay to the record's Appearance, and the shared converter resolves it for this
        /// field and formatting type, so appearance changes restyle the cell.
        /// </summary>
        private Binding GetCellBinding(IField field, FormattingType formattingType)
        {
            return new Binding("DataItem.Appearance")
            {
                Mode = BindingMode.OneWay,
                Converter = _formattingConverter,
                ConverterParameter = new FormattingParameter(field, formattingType)
            };
        }

        private FieldLength GetFieldWidth(IField field)
        {
            return _fieldWidthController?.GetFieldWidth(field) ?? DataGridFieldWidthController.GetDefaultFieldWidth(field);
        }

        /// <summary>
        /// 配列など非RecordIdはここで設定。
        /// </summary>
        public void SetupNonRecordIdSingleField(Field uiField, int fieldIndex, IField field)
        {
            // 単一値で配列以外
            switch (field.GetActualDataType())
            {
                case DataType.ShortText:
                    SetupShortTextField(uiField, field);
                    break;
                case DataType.LongText:
                    SetupLongTextField(uiField, field);
                    break;
                case DataType.Number:
                    SetupNumberField(uiField, field);
                    break;
                case DataType.DateTime:
                    SetupDateTimeField(uiField, field);
                    break;
            }
        }

        /// <summary>
        /// Returns null when the field has no value list, and callers then keep a plain text
        /// editor.
        /// </summary>
        private ComboBoxItemsProvider GetItemsProvider(IField field)
        {
            var itemList = _valueListItemsManager.GetItemList(field);
            if (itemList == null)
            {
                return null;
            }
            return new ComboBoxItemsProvider {ItemsSource = itemList};
        }

        /// <summary>
        /// The style is created lazily from three optional parts: a value-list combo, a
        /// display-text converter, and IME settings. EditorStyle is assigned only if at least one
        /// part applied. Without a value list, the text-editor style is created here but EditorType
        /// is not set.
        /// </summary>
        private void SetupShortTextField(Field uiField, IField field)
        {
            Style style = null;

            var itemsProvider = GetItemsProvider(field);
            if (itemsProvider != null)
            {
                style = CreateValueListStyleAndSetEditorType(uiField, itemsProvider, field.DataFormat);
            }

            var displayFunc = field.GetDisplayShortTextFunc();
            if (displayFunc != null)
            {
                if (style == null)
                {
                    style = new Style(typeof(XamTextEditor));
                }

                var converter = new StringValueConverter(displayFunc);
                style.Setters.Add(new Setter(TextEditorBase.ValueToDisplayTextConverterProperty, converter));
            }

            if (ShouldSetImeStyle(field))
            {
                if (style == null)
                {
                    style = new Style(typeof(XamTextEditor));
                }

                style.SetImeStyle(field);
            }

            if (style != null)
            {
                uiField.Settings.EditorStyle = style;
            }
        }

        /// <summary>
        /// Long text changes the editor style only for IME settings; otherwise it keeps the default
        /// editor.
        /// </summary>
        private void SetupLongTextField(Field uiField, IField field)
        {
            if (ShouldSetImeStyle(field))
            {
                var style = ControlUtility.NewStyle<XamTextEditor>();
                style.SetImeStyle(field);
                uiField.Settings.EditorStyle = style;
            }
        }

        /// <summary>
        /// Uses a value-list combo or a right-aligned text editor, and right-aligns content in both
        /// cases. With a display function, the cell shows formatted text, while the text used for
        /// the value is the unformatted double. EditAsType double? lets an empty cell edit as null.
        /// </summary>
        private void SetupNumberField(Field uiField, IField field)
        {
            Style style;

            var itemsProvider = GetItemsProvider(field);
            if (itemsProvider != null)
            {
                style = CreateValueListStyleAndSetEditorType(uiField, itemsProvider, field.DataFormat);
            }
            else
            {
                uiField.Settings.EditorType = typeof(XamTextEditor); // Default
                style = ControlUtility.NewStyle<XamTextEditor>();

                // 数値右寄せ
                style.Setters.Add(
                    new Setter(XamTextEditor.TextAlignmentProperty, TextAlignment.Right));
            }

            style.Setters.Add(new Setter(System.Windows.Controls.Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Right));

            var displayFunc = field.GetDisplayNumberFunc();
            if (displayFunc != null)
            {
                var converter = new DoubleValueConverter(displayFunc);
                style.Setters.Add(new Setter(TextEditorBase.ValueToDisplayTextConverterProperty, converter));

                // Cell.Value は double のまま文字列化
                var toTxt =
                    new DoubleValueConverter(DataStructure.CellValueDefines.ConvertDoubleNotFormatted);
                style.Setters.Add(new Setter(ValueEditor.ValueToTextConverterProperty, toTxt));
            }

            if (ShouldSetImeStyle(field))
            {
                style.SetImeStyle(field);
            }

            uiField.Settings.EditAsType = typeof(double?);
            uiField.Settings.EditorStyle = style;
        }

        // ReSharper disable once InconsistentNaming
        private static Style CreateValueListStyleAndSetEditorType(Field uiField, ComboBoxItemsProvider itemsProvider, DataFormat dataFormat)
        {
            if (dataFormat == DataFormat.None)
            {
                uiField.Settings.EditorType = typeof(XamComboEditor);
                return new Style(typeof(XamComboEditor))
                {
                    Setters =
                    {
                        new Setter(XamComboEditor.IsEditableProperty, true),
                        new Setter(XamComboEditor.ItemsProviderProperty, itemsProvider)
                    }
                };
            }
            else
            {
                uiField.Settings.EditorType = typeof(ValueListComboEditor);
                return new Style(typeof(ValueListComboEditor))
                {
                    Setters =
                    {
                        new Setter(XamComboEditor.IsEditableProperty, true),
                        new Setter(ValueListComboEditor.ValueListItemsProviderProperty, itemsProvider)
                    }
                };
            }
        }

        /// <summary>
        /// The mask is derived from the field's DataFormat. Language and the single-character day
        /// headers for the dropdown calendar are applied only when a current XmlLanguage exists.
        /// </summary>
        private void SetupDateTimeField(Field uiField, IField field)
        {
            var mask = DataFormatDefines.GetMask(field.DataFormat);
            var style = new Style(typeof(XamDateTimeEditor));
            style.Setters.Add(new Setter(XamMaskedEditor.MaskProperty, mask));

            var xmlLanguage = UiDefs.CurrentXmlLanguage;
            if (xmlLanguage != null)
            {
                style.Setters.Add(new Setter(FrameworkElement.LanguageProperty, xmlLanguage));

                var monthCalendar = new Style(typeof(XamMonthCalendar));
                // 横に広くなるのを防ぐ
                monthCalendar.Setters.Add(new Setter(XamMonthCalendar.DayOfWeekHeaderFormatProperty,
                    DayOfWeekHeaderFormat.SingleCharacter));

                // Adding the calendar style to the editor style's resources, keyed by type, makes
                // it apply to the month calendar shown inside this editor.
                style.Resources.Add(typeof(XamMonthCalendar), monthCalendar);
            }


            if (ShouldSetImeStyle(field))
            {
                style.SetImeStyle(field);
            }

            // XamDateTimeEditor.Value は DateTime
            uiField.Settings.EditorStyle = style;
        }

        /// <summary>
        /// Auto defers to the global IME auto-mode setting, ImeOff never applies IME styling, and
        /// every other mode always does.
        /// </summary>
        private bool ShouldSetImeStyle(IField field)
        {
            switch (field.ImeMode)
            {
                case ImeMode.Auto:
                    return _useImeAutoMode;
                case ImeMode.ImeOff:
                    return false;
                default:
                    return true;
            }
        }

        #region GetFields

        /// <summary>
        /// 表示順と実際位置で並び替え
        /// 表示として使うとき用
        /// </summary>
        public static Field[] GetPositionSortedNormalFields(FieldLayout fieldLayout, bool hiddenIsLast = false)
        {
            var fields = GetNormalFields(fieldLayout).ToList();
            var comparison = hiddenIsLast
                ? (Comparison<Field>) FieldActualPositionAndVisibilityComparison
                : FieldActualPositionComparison;
            fields.Sort(comparison);
            return fields.ToArray();
        }

        /// <summary>
        /// Visibility decides first, and visible fields sort before non-visible ones; ties fall
        /// back to position order.
        /// </summary>
        private static int FieldActualPositionAndVisibilityComparison(Field x, Field y)
        {
            var isVisibleX = x.Visibility == Visibility.Visible;
            var isVisibleY = y.Visibility == Visibility.Visible;
            if (isVisibleX != isVisibleY)
            {
                return isVisibleX ? -1 : 1;
            }
            return FieldActualPositionComparison(x, y);
        }

        /// <summary>
        /// The final Index tie-break gives distinct fields a total order, so the result does not
        /// depend on how List.Sort handles equal keys.
        /// </summary>
        private static int FieldActualPositionComparison(Field x, Field y)
        {
            var f1 = x.ActualPosition;
            var f2 = y.ActualPosition;
            var row = f1.Row - f2.Row;
            if (row != 0)
            {
                return row;
            }
            var column = f1.Column - f2.Column;
            if (column != 0)
            {
                return column;
            }
            return x.Index - y.Index;
        }


        /// <summary>
        /// Marked Conditional("DEBUG"), so calls to it are removed from non-DEBUG builds.
        /// </summary>
        [Conditional("DEBUG")]
        private static void VerifyPosition(IEnumerable<Field> fields)
        {
            int rowIndex = 0;

            foreach (var field in fields)
            {
                if (field.Visibility != Visibility.Visible)
                {
                    continue;
                }

                var fieldPosition = field.ActualPosition;

                if (rowIndex != fieldPosition.Row)
                {
                    rowIndex = fieldPosition.Row;
                    continue;
                }
            }
        }

        #endregion
    }
}
