/*
 * Holds one field's definition within a band: its name, data type, display format, validation
 * flags, link info, initial and auto values, and calculation formula. For calculation fields, the
 * DataFormat, CustomNumberFormat, IsMultiValue and LinkInfo getters take their answer from a
 * lazily built CalculationProperty rather than the stored values, unless a direct format was
 * pushed through CellValueFormatDirect. SetCalculationProperty parses the formula into that
 * property once the database has finished loading, and assigning a formula clears it so the next
 * call reparses. Duplicate copies the definition onto another band.
 */
using DataStructure.Calculation;
using DataStructure.Serialization;
using DataStructure.Util;
using System;
using System.Diagnostics;

namespace DataStructure.Impl.Simple
{
    internal class SimpleField : IImplField, DataStructure.Util.IDuplicatable
    {
        /// <summary>
        /// Owning band. It is set by the content constructor only when content is given, otherwise
        /// by SetIdBand or the copy constructor.
        /// </summary>
        private SimpleBand _band;
        private string _name;

        private DataType _dataType;

        private DataFormat _dataFormat;
        private CustomNumberFormat _customNumberFormat;
        /// <summary>
        /// True after a non-null format was pushed through CellValueFormatDirect. A calculation
        /// field then reads its format from the stored values instead of from its
        /// CalculationProperty.
        /// </summary>
        private bool _isFormatDirect;

        private ZipCodeDetail _zipCodeDetail;

        private bool _isMultiValue;
        private bool _isNotEmpty;
        private bool _isUniq;
        private ValueListId _valueListId;
        private LinkFieldInfo _linkInfo;

        private object _initialValue;
        private ValueKind _initialKind;
        private CalculationAutoInputDefinition _calculationAutoInput;
        private AutoNumberDefinition _autoNumber;

        private ManualInputAllowingType _allowManualInput;
        private ImeMode _imeMode;
        private FunctionButtonType _functionButtonType;

        private string _calculationFormula;
        /// <summary>
        /// Stored exactly as passed to SetReferencedFieldIds, with no copy; only the copy
        /// constructor clones it.
        /// </summary>
        private FieldId[] _referencedFieldIds;

        public IBand Band => _band;

        public FieldId Id { get; private set; }

        public CalculationProperty CalculationProperty { get; private set; }

        public bool CalculationPropertyUpdating { get; set; }

        /// <summary>
        /// Copies every setting onto newBand and keeps the same Id. ZipCodeDetail, LinkInfo and the
        /// referenced ids are cloned, while the rest are assigned. CalculationProperty is not
        /// copied, so the copy starts unparsed.
        /// </summary>
        private SimpleField(SimpleField other, SimpleBand newBand)
        {
            _band = newBand;
            _name = other._name;

            _dataType = other._dataType;

            _dataFormat = other._dataFormat;
            _customNumberFormat = other._customNumberFormat;
            _isFormatDirect = other._isFormatDirect;

            _zipCodeDetail = other._zipCodeDetail?.Clone() as ZipCodeDetail;

            _isMultiValue = other._isMultiValue;
            _isNotEmpty = other._isNotEmpty;
            _isUniq = other._isUniq;
            _valueListId = other._valueListId;
            _linkInfo = (LinkFieldInfo)other._linkInfo.Clone();

            _initialValue = other._initialValue;
            _initialKind = other._initialKind;
            _calculationAutoInput = other._calculationAutoInput;
            _autoNumber = other._autoNumber;

            _allowManualInput = other._allowManualInput;
            _imeMode = other._imeMode;
            _functionButtonType = other._functionButtonType;

            _calculationFormula = other._calculationFormula;
            _referencedFieldIds = DataUtility.Clone(other._referencedFieldIds);

            Id = other.Id;
        }

        /// <summary>
        /// The context must be the SimpleBand the copy will belong to; any other type fails the
        /// cast.
        /// </summary>
        public object Duplicate(object context)
        {
            return new SimpleField(this, (SimpleBand)context);
        }

        //
        // common
        //

        public string Name
        {
            get => _name;
            set => _name = value;
        }

        //
        // cell value format
        //

        public DataType DataType
        {
            get => _dataType;
            set
            {
                _dataType = value;
                // Leaving the Calculation type drops the direct flag, so CellValueFormatDirect
                // returns null afterwards. Switching to Calculation keeps the flag as it was.
                if (value != DataType.Calculation)
                    _isFormatDirect = false;
            }
        }

        /// <summary>
        /// Both setters write only the stored value. On a calculation field without a direct
        /// format, the getter keeps returning the property-derived value instead.
        /// </summary>
        public DataFormat DataFormat { get => GetFormatValue(cellValueFormat => cellValueFormat.DataFormat); set => _dataFormat = value; }

        public CustomNumberFormat CustomNumberFormat { get => GetFormatValue(cellValueFormat => cellValueFormat.CustomNumberFormat); set => _customNumberFormat = value; }

        public bool IsFormatDirect => _isFormatDirect;

        /// <summary>
        /// 高速パス用。
        /// </summary>
        public ICellValueFormat CellValueFormatDirect
        {
            // Null means no override, which is distinct from an override whose values happen to be
            // the defaults.
            get => _isFormatDirect ? GetManualCellValueFormat() : null;
            set
            {
                // Null clears the override and resets the stored format to DataFormat.None with no
                // custom format. A non-null value copies both parts and marks the field as direct.
                if (value == null)
                {
                    _isFormatDirect = false;
                    _dataFormat = DataFormat.None;
                    _customNumberFormat = null;
                }
                else
                {
                    _isFormatDirect = true;
                    _dataFormat = value.DataFormat;
                    _customNumberFormat = value.CustomNumberFormat;
                }
            }
        }

        /// <summary>
        /// There are three cases. A calculation field with no direct format uses its parsed
        /// property's format, or, before parsing, the format CellValueFormat.Correct gives for
        /// DataType.Number. Every other field, and any direct-format calculation field, uses the
        /// stored values.
        /// </summary>
        private T GetFormatValue<T>(Func<ICellValueFormat, T> getFunc)
        {
            if (DataType == DataType.Calculation && !_isFormatDirect)
            {
                var cellValueFormat = (CalculationProperty != null)
                    ? CalculationProperty.GetCellValueFormat()
                    : CellValueFormat.Correct(null, DataType.Number);
                return getFunc(cellValueFormat);
            }
            return getFunc(GetManualCellValueFormat());
        }

        /// <summary>
        /// Builds a new instance on each call, so IsAutoNumber reflects the current AutoNumber
        /// definition.
        /// </summary>
        private ICellValueFormat GetManualCellValueFormat()
        {
            return new CellValueFormat
            {
                DataFormat = _dataFormat,
                CustomNumberFormat = _customNumberFormat,
                IsAutoNumber = IsAutoNumber
            };
        }

        public ZipCodeDetail ZipCodeDetail { get => _zipCodeDetail; set => _zipCodeDetail = value; }

        public bool IsMultiValue
        {
            // A calculation field is multi-value only if its parsed property says so, so it reads
            // false before parsing. The stored _isMultiValue is ignored for this type.
            get => _dataType switch
            {
                DataType.Calculation => CalculationProperty != null && CalculationProperty.IsMultiValue,
                _ => _isMultiValue
            };
            set => _isMultiValue = value;
        }

        public bool IsNotEmpty { get => _isNotEmpty; set => _isNotEmpty = value; }

        public bool IsUniq { get => _isUniq; set => _isUniq = value; }

        public ValueListId ValueListId { get => _valueListId; set => _valueListId = value; }

        public LinkFieldInfo LinkInfo
        {
            get
            {
                // For calculation fields the stored _linkInfo is ignored. The getter returns a
                // LinkFieldInfo holding only the property's LinkTableId when IsLink(true) holds,
                // and default otherwise, including before parsing.
                if (DataType == DataType.Calculation)
                {
                    if (CalculationProperty == null) return default;
                    return this.IsLink(true)
                        ? new LinkFieldInfo { LinkTableId = CalculationProperty.LinkTableId }
                        : default;
                }
                return _linkInfo;
            }
            set => _linkInfo = value;
        }

        public object InitialValue { get => _initialValue; set => _initialValue = value; }

        public ValueKind InitialKind { get => _initialKind; set => _initialKind = value; }

        public CalculationAutoInputDefinition CalculationAutoInput { get => _calculationAutoInput; set => _calculationAutoInput = value; }

        public AutoNumberDefinition AutoNumber { get => _autoNumber; set => _autoNumber = value; }


        /// <summary>
        /// True only when an AutoNumber definition exists and reports HasSet; a null definition
        /// gives false.
        /// </summary>
        public bool IsAutoNumber => _autoNumber?.HasSet() ?? false;

        public ManualInputAllowingType AllowManualInput { get => _allowManualInput; set => _allowManualInput = value; }

        public ImeMode ImeMode { get => _imeMode; set => _imeMode = value; }

        public FunctionButtonType FunctionButton { get => _functionButtonType; set => _functionButtonType = value; }

        public string CalculationFormula
        {
            get => _calculationFormula;
            set
            {
                _calculationFormula = value;
                // Even assigning the same text clears the parsed property, so
                // SetCalculationProperty will reparse.
                ClearCalculationProperty();
            }
        }

        public FieldId[] ReferencedFieldIds => _referencedFieldIds;

        public void SetReferencedFieldIds(FieldId[] fieldIds)
        {
            _referencedFieldIds = fieldIds;
        }

        //
        // internal
        //
        public SimpleField(ITable table, SimpleBand band = null, FieldContent content = null)
        {
            // With no content the field is new: Id stays default and _band stays null until
            // SetIdBand assigns both. With content, Id comes from the content and SetValues fills
            // the settings after _band is set.
            var fieldId = content == null
                ? default
                : new FieldId(content.Id);
            Id = fieldId;

            // 既存フィールドのとき。
            if (content != null)
            {
                _band = band;

                content.SetValues(table, this);
            }
        }

        public void ClearCalculationProperty()
        {
            CalculationProperty = null;
        }

        public void SetCalculationProperty(RefTableDictionary refTableDictionary, bool circularCheck)
        {
            // Non-calculation fields are left as they are.
            if (DataType != DataType.Calculation) return;

            // The scope from BeginCalculateProperty is disposed on every exit, including the early
            // returns and a thrown parse error.
            using var suppressor = this.BeginCalculateProperty();

            // This reparses only after ClearCalculationProperty or a new formula has reset the
            // property.
            if (CalculationProperty != null) return;

            // A calculation field with no formula raises a syntax parse error that names the
            // field.
            if (_calculationFormula == null) throw ParserHelper.SyntaxParseError($"計算式が設定されていません：{Name}", this);

            var table = _band.GetTable();
            var db = table.Db;
            // While the database is still loading, a placeholder initializing property is stored.
            // Because it is non-null, later calls return at the check above until the property is
            // cleared.
            if (!db.IsLoadCompleted())
            {
                CalculationProperty = CalculationProperty.GetInitializingProperty(db);
                return;
            }

            // The parser is chosen for the calculation data type with this table and band as
            // context. The caller's refTableDictionary is passed through, and the parse result is
            // turned into a property against the table.
            var selector = ExpressionParserSelector.ForCalculationDataType(new(table, _band), refTableDictionary, db);
            var result = selector.ParseDirect(_calculationFormula);
            CalculationProperty = result.GetProperty(table);
        }

        internal void SetIdBand(int idIndex, SimpleBand band)
        {
            // Builds the Id from the band's id and the given index and moves the field to that
            // band.
            Id = new FieldId(band.Id, idIndex);
            _band = band;
        }

        //
        // debug
        //
        [Conditional("DEBUG")]
        private void VerifyEdit()
        {
            if (DebugSetting.SuppressVerifyEdit) return;
        }

        /// <summary>
        /// Being Conditional on DEBUG, call sites to these methods are omitted by the compiler in
        /// other builds.
        /// </summary>
        [Conditional("DEBUG")]
        private void VerifyCalculationWrite()
        {
        }

        [Conditional("DEBUG")]
        private void VerifyCellValueFormat()
        {
            if (_customNumberFormat == null) return;
        }

    }
}
