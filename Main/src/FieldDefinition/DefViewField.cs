using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using CommonData;
using DataStructure;
using DataStructure.Calculation;
using Main.FieldDefinition.AutoInput;
using Main.FieldDefinition.Calculation;
using Main.FieldDefinition.TableLink;
using UtilitiesLib.Basic;
using ExpressionType = DataStructure.Calculation.ExpressionType;

namespace Main.FieldDefinition
{
    /// <summary>
    /// フィールド定義画面での、１フィールドを表現するクラスです。
    /// 各プロパティは保持している <see cref="IField"/> へそのまま読み書きします。
    /// </summary>
    public class DefViewField : INotifyPropertyChanged
    {
        /// <summary>
        /// 説明欄に表示する設定項目。名前は同名のプロパティを指します。
        /// </summary>
        public enum Property
        {
            /// <summary>
            /// Each member name must match a property of this class. GetDisplayName looks the
            /// property up by ToString(), so renaming either side breaks the lookup.
            /// </summary>
            DataFormat,
            TableLinkSetting,
            AutoLinkSetting,
            CalculationFormula,
            MultiValue,
            IsNotEmpty,
            IsUniq,
            ValueList,
            AutoInputSetting,
            AllowManualInput,
            ImeMode,
            FunctionButton,
        }

        private static readonly Property[] ShortTextProperties =
        {
            Property.DataFormat, Property.MultiValue, Property.IsNotEmpty, Property.IsUniq, Property.ValueList,
            Property.AutoInputSetting, Property.AllowManualInput, Property.ImeMode, Property.FunctionButton,
        };

        private static readonly Property[] LongTextProperties =
        {
            Property.MultiValue, Property.IsNotEmpty, Property.AllowManualInput, Property.ImeMode, Property.FunctionButton,
        };

        private static readonly Property[] NumberProperties =
        {
            Property.DataFormat, Property.MultiValue, Property.IsNotEmpty, Property.IsUniq, Property.ValueList,
            Property.AutoInputSetting, Property.AllowManualInput, Property.ImeMode,
        };

        private static readonly Property[] DateTimeProperties =
        {
            Property.DataFormat, Property.MultiValue, Property.IsNotEmpty, Property.IsUniq,
            Property.AutoInputSetting, Property.AllowManualInput,
        };

        private static readonly Property[] TableLinkProperties =
        {
            Property.TableLinkSetting, Property.IsNotEmpty, Property.AutoInputSetting, Property.AllowManualInput,
        };

        private static readonly Property[] AutoLinkProperties =
        {
            Property.AutoLinkSetting,
        };

        private static readonly Property[] CalculationProperties =
        {
            Property.CalculationFormula,
        };

        /// <summary>
        /// 新規フィールドの自動採番の次の値。コミット時にトランザクションへ渡します。
        /// </summary>
        private double? _newFieldNextValue;

        /// <summary>
        /// この画面で追加したフィールドか
        /// </summary>
        private readonly bool _isAdded;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// 所属するバンドビュー
        /// </summary>
        internal DefViewBand ViewBand { get; }

        /// <summary>
        /// 保持しているフィールド
        /// </summary>
        public IField Field { get; }

        internal RefTableDictionary RefTableDictionary => ViewBand.RefTableDictionary;

        internal ITable Table => ViewBand.ViewSchema.Table;

        private IDatabase Db => ViewBand.ViewSchema.Schema.GetDatabase();

        /// <summary>
        /// まだ保存されていないフィールドか
        /// </summary>
        public bool IsNewField => _isAdded || ViewBand.IsNewTable;

        /// <summary>
        /// 代表フィールドにできる型か
        /// </summary>
        public bool CanBeCaption => !MultiValue && DataType.CanMakeIndex();

        /// <summary>
        /// 新規項目を表す目印のためのインスタンスを作成します。
        /// </summary>
        public DefViewField()
        {
        }

        /// <summary>
        /// <paramref name="field"/> を保持する <see cref="DefViewField"/> を作成します。
        /// </summary>
        /// <param name="viewBand">所属するバンドビュー</param>
        /// <param name="field">保持するフィールド</param>
        /// <param name="isAdded">この画面で追加したフィールドなら <see langword="true"/></param>
        public DefViewField(DefViewBand viewBand, IField field, bool isAdded = false)
        {
            ViewBand = viewBand;
            Field = field;
            _isAdded = isAdded;
        }

        #region 一覧の列

        private bool _isCaption;

        [DisplayName("代表")]
        public bool IsCaption
        {
            get => _isCaption;
            set
            {
                // Setting the same value again raises no event and does not notify the band.
                if (_isCaption == value) return;
                _isCaption = value;
                // Only one field per level can be the caption.
                if (value) ViewBand?.NotifyCaptionOn(this);
                OnPropertyChanged(nameof(IsCaption));
            }
        }

        [DisplayName("フィールド名")]
        public string Name
        {
            get => Field?.Name;
            set
            {
                if (Field.Name == value) return;
                Field.Name = value;
                OnPropertyChanged(nameof(Name));
                // Descriptions of the other fields may show this name (links, formulas).
                ViewBand.NotifyFieldNameChange();
            }
        }

        [DisplayName("データ型")]
        public DataType DataType
        {
            // The marker instance has no Field; it reports ShortText here, and Name and MultiValue
            // likewise fall back, so CanBeCaption works on it. The setters use Field directly and
            // need a real field.
            get => Field?.DataType ?? DataType.ShortText;
            set
            {
                if (Field.DataType == value) return;
                Field.DataType = value;
                // A format the new type does not support is replaced by its first format.
                var formats = DataTypeDefines.GetSupportFormats(value);
                // This assumes every type supports at least one format.
                if (!formats.Contains(Field.DataFormat)) Field.DataFormat = formats[0];
                // Only types that can make an index keep the uniqueness flag, the same rule
                // CanBeCaption uses.
                if (!value.CanMakeIndex()) Field.IsUniq = false;
                if (value == DataType.AutoLink) UpdateAutoLinkMultiValue();
                // A null name tells bindings that every property may have changed. A type change
                // can alter the format, IsUniq, MultiValue and the set of description items.
                OnPropertyChanged(null);
            }
        }

        [DisplayName("説明")]
        public string Description
        {
            get
            {
                if (Field == null) return null;
                var list = new List<string>();
                foreach (var property in GetPropertySet(DataType))
                {
                    var text = GetPropertyText(property);
                    if (!string.IsNullOrEmpty(text)) list.Add(text);
                }
                return string.Join(", ", list);
            }
        }

        #endregion

        #region 説明欄の列

        [DisplayName("書式")]
        public DataFormat DataFormat
        {
            get => Field.DataFormat;
            set => SetFieldValue(Field.DataFormat, value, v => Field.DataFormat = v, nameof(DataFormat));
        }

        public CustomNumberFormat CustomNumberFormat
        {
            get => Field.CustomNumberFormat;
            set
            {
                // Unlike the other setters there is no equality check, so every assignment raises
                // a change.
                Field.CustomNumberFormat = value;
                OnPropertyChanged(nameof(CustomNumberFormat));
            }
        }

        public ZipCodeDetail ZipCodeDetail
        {
            get => Field.ZipCodeDetail;
            set
            {
                Field.ZipCodeDetail = value;
                OnPropertyChanged(nameof(ZipCodeDetail));
            }
        }

        [DisplayName("ダイレクトリンク設定")]
        public TableLinkSetting TableLinkSetting
        {
            // Each read builds a new setting object from LinkInfo. Assigning one back stores its
            // ToLinkFieldInfo() result.
            get => new TableLinkSetting(Field.LinkInfo, this);
            set
            {
                // TableLinkSetting and AutoLinkSetting both read and write Field.LinkInfo, so
                // storing one replaces whatever the other held.
                Field.LinkInfo = value.ToLinkFieldInfo();
                OnPropertyChanged(nameof(TableLinkSetting));
            }
        }

        [DisplayName("キーリンク設定")]
        public AutoLinkSetting AutoLinkSetting
        {
            get => new AutoLinkSetting(Field.LinkInfo, this);
            set
            {
                Field.LinkInfo = value.ToLinkFieldInfo();
                // This must run after LinkInfo is stored, because UpdateAutoLinkMultiValue reads
                // the new target from Field.LinkInfo.
                UpdateAutoLinkMultiValue();
                OnPropertyChanged(nameof(AutoLinkSetting));
            }
        }

        [DisplayName("計算式")]
        public FormulaSetting CalculationFormula
        {
            get => new FormulaSetting(ExpressionType.CalculationDataType, Field.CalculationFormula, ViewBand.Band, Field, RefTableDictionary);
            set
            {
                // A setting with no parse result clears the stored formula. Otherwise the formula
                // is stored in its Save form.
                Field.CalculationFormula = value.ExpressionResult?.GetExpression(ExpressionFormat.Save);
                OnPropertyChanged(nameof(CalculationFormula));
            }
        }

        [DisplayName("複数値")]
        public bool MultiValue
        {
            get => Field?.IsMultiValue ?? false;
            set => SetFieldValue(Field.IsMultiValue, value, v => Field.IsMultiValue = v, nameof(MultiValue));
        }

        [DisplayName("必須")]
        public bool IsNotEmpty
        {
            get => Field.IsNotEmpty;
            set => SetFieldValue(Field.IsNotEmpty, value, v => Field.IsNotEmpty = v, nameof(IsNotEmpty));
        }

        [DisplayName("重複禁止")]
        public bool IsUniq
        {
            get => Field.IsUniq;
            set => SetFieldValue(Field.IsUniq, value, v => Field.IsUniq = v, nameof(IsUniq));
        }

        [DisplayName("値リスト")]
        public ValueListId ValueList
        {
            get => Field.ValueListId;
            set => SetFieldValue(Field.ValueListId, value, v => Field.ValueListId = v, nameof(ValueList));
        }

        [DisplayName("自動入力")]
        public AutoInputSetting AutoInputSetting
        {
            get
            {
                var formula = new FormulaSetting(ExpressionType.CalculationAutoInput, Field.CalculationAutoInput?.Formula, ViewBand.Band, Field, RefTableDictionary);
                return new AutoInputSetting(Field, formula, Db);
            }
            set
            {
                value.SetTo(Field, Db);
                OnPropertyChanged(nameof(AutoInputSetting));
            }
        }

        [DisplayName("手入力")]
        public ManualInputAllowingType AllowManualInput
        {
            get => Field.AllowManualInput;
            set => SetFieldValue(Field.AllowManualInput, value, v => Field.AllowManualInput = v, nameof(AllowManualInput));
        }

        [DisplayName("日本語入力")]
        public ImeMode ImeMode
        {
            get => Field.ImeMode;
            set => SetFieldValue(Field.ImeMode, value, v => Field.ImeMode = v, nameof(ImeMode));
        }

        [DisplayName("機能ボタン")]
        public FunctionButtonType FunctionButton
        {
            get => Field.FunctionButton;
            set => SetFieldValue(Field.FunctionButton, value, v => Field.FunctionButton = v, nameof(FunctionButton));
        }

        #endregion

        #region 静的メソッド

        /// <summary>
        /// 指定データ型で設定できる説明欄の項目を返します。
        /// </summary>
        public static ICollection<Property> GetPropertySet(DataType dataType)
        {
            switch (dataType)
            {
                case DataType.ShortText: return ShortTextProperties;
                case DataType.LongText: return LongTextProperties;
                case DataType.Number: return NumberProperties;
                case DataType.DateTime: return DateTimeProperties;
                case DataType.TableLink: return TableLinkProperties;
                case DataType.AutoLink: return AutoLinkProperties;
                case DataType.Calculation: return CalculationProperties;
                // An unlisted type gets no items, so its Description is an empty string.
                default: return new Property[0];
            }
        }

        /// <summary>
        /// 式が指すプロパティの名前を返します。
        /// </summary>
        public static string GetPropertyName<T>(Expression<Func<DefViewField, T>> e)
        {
            return ObjectUtility.GetMemberName(e);
        }

        /// <summary>
        /// 計算ボタンの説明を <paramref name="list"/> に追加します。
        /// </summary>
        public static void AddFunctionButtonText(List<string> list, IField field)
        {
            list.Add($"計算ボタン:{NameAttribute.GetName(field.FunctionButton)}");
        }

        /// <summary>
        /// 項目の表示名（<see cref="DisplayNameAttribute"/>）を返します。
        /// </summary>
        private static string GetDisplayName(Property property)
        {
            return ObjectUtility.GetDisplayName(typeof(DefViewField).GetProperty(property.ToString()));
        }

        #endregion

        #region 説明

        public void DescriptionChanged()
        {
            OnPropertyChanged(nameof(Description));
        }

        private string GetPropertyText(Property property)
        {
            switch (property)
            {
                case Property.DataFormat:
                    // DataFormat.None adds no text.
                    return DataFormat == DataFormat.None ? null : Field.GetFormatDescription();
                case Property.TableLinkSetting:
                    return TableLinkSetting.ToString();
                case Property.AutoLinkSetting:
                    return AutoLinkSetting.ToString();
                case Property.CalculationFormula:
                    // The raw string is tested first, so no FormulaSetting is built for an empty
                    // formula.
                    return string.IsNullOrEmpty(Field.CalculationFormula) ? null : CalculationFormula.ToString();
                case Property.MultiValue:
                    return MultiValue ? GetDisplayName(property) : null;
                case Property.IsNotEmpty:
                    return IsNotEmpty ? GetDisplayName(property) : null;
                case Property.IsUniq:
                    return IsUniq ? GetDisplayName(property) : null;
                case Property.ValueList:
                    if (ValueList.IsEmpty) return null;
                    // The value-list name is read under the database access lock. The using block
                    // releases it on return.
                    using (Db.BeginAccessLock())
                    {
                        return $"{GetDisplayName(property)}:{Db.GetValueList(ValueList).GetName()}";
                    }
                case Property.AutoInputSetting:
                    // Text appears only when at least one of the initial kind, initial value,
                    // calculated input or auto number is set.
                    return Field.InitialKind == ValueKind.None && Field.InitialValue == null && Field.CalculationAutoInput == null && Field.AutoNumber == null
                        ? null
                        : $"{GetDisplayName(property)}:{AutoInputSetting}";
                case Property.AllowManualInput:
                    // Allow is left out of the description; every other value shows its name.
                    return AllowManualInput == ManualInputAllowingType.Allow ? null : NameAttribute.GetName(AllowManualInput);
                default:
                    return null;
            }
        }

        public string GetCustomNumberFormatText()
        {
            return CustomNumberFormat?.GetDescription() ?? "";
        }

        public string GetZipCodeConvertText()
        {
            var detail = ZipCodeDetail;
            // Without an address target the text says that nothing is entered.
            if (!ZipCodeDetail.HasAddress(detail)) return "入力しない";

            // If the address field is not found, its name is empty in the text.
            var addressField = ViewBand.GetViewField(detail.AddressFieldId);
            var omission = detail.IsKenOmission ? "（都道府県を省略）" : "";
            return $"入力先：{addressField?.Name}{omission}";
        }

        /// <summary>
        /// 計算式の結果の説明。計算型でないか式が空なら <see langword="null"/>。
        /// </summary>
        public string GetExpressionResultString()
        {
            // Non-calculation fields give null even if an old formula string remains.
            if (DataType != DataType.Calculation) return null;
            var result = CalculationFormula.ExpressionResult;
            if (result == null) return null;
            using (Db.BeginAccessLock())
            {
                return result.GetResultString(Db);
            }
        }

        /// <summary>
        /// 計算式がエラーなく解析できたか
        /// </summary>
        public bool IsExpressionResultOk => CalculationFormula.ExpressionResult is { HasError: false };

        public void SetCellValueFormatDirect(ICellValueFormat cellValueFormat)
        {
            Field.CellValueFormatDirect = cellValueFormat;
            // The direct cell format feeds the format description, so the change is reported as
            // DataFormat.
            OnPropertyChanged(nameof(DataFormat));
        }

        #endregion

        #region 自動採番

        public double GetAutoNumberNextValue()
        {
            // The held value is used only while the field is unsaved; a saved field always asks
            // the database.
            if (IsNewField && _newFieldNextValue.HasValue) return _newFieldNextValue.Value;

            using (Db.BeginAccessLock())
            {
                return Db.GetAutoNumberNextValue(Table.Id, Field.Id);
            }
        }

        /// <summary>
        /// 未保存のフィールドの次の値を保持します。コミット時に <see cref="SetAutoNumberNextValueForNewFieldTo"/> で渡します。
        /// </summary>
        public void SetAutoNumberNextValueForNewField(double nextValue)
        {
            _newFieldNextValue = nextValue;
        }

        /// <summary>
        /// 新規フィールドが自動採番で次の値を保持している場合、トランザクションに設定します。
        /// </summary>
        public void SetAutoNumberNextValueForNewFieldTo(ITransaction transaction)
        {
            // This needs all three: the field is unsaved, a value was set here, and auto-numbering
            // is configured.
            if (!IsNewField || !_newFieldNextValue.HasValue || Field.AutoNumber == null) return;

            // The value the database reports now is passed with the chosen one.
            var defaultValue = Db.GetAutoNumberNextValue(Table.Id, Field.Id);
            transaction.SetAutoNumberNextValue(Table, Field.Id, defaultValue, _newFieldNextValue.Value);
        }

        #endregion

        /// <summary>
        /// キーリンクの単一値/複数値を、リンク先の検索対象フィールドが重複禁止かどうかに合わせます。
        /// </summary>
        internal void UpdateAutoLinkMultiValue()
        {
            if (DataType != DataType.AutoLink) return;

            var setting = AutoLinkSetting;
            // With no link setting, or a target field that cannot be found, MultiValue is left
            // unchanged.
            if (!setting.HasSetting()) return;

            var linkField = setting.GetLinkField();
            if (linkField == null) return;

            // A unique target field gives a single value; any other gives multiple values.
            MultiValue = !linkField.IsUniq;
        }

        /// <summary>
        /// このフィールドの入力をチェックします。
        /// </summary>
        internal CheckError Check(Checker checker)
        {
            // The name is checked before the preparation shortcut, so an empty name is reported
            // even then.
            if (string.IsNullOrEmpty(Name))
            {
                return checker.EmptyFieldName(ViewBand, this);
            }

            // Settings are still being made while preparing (before a dialog opens), so only the
            // name is checked then.
            if (checker.IsPreparation) return null;

            switch (DataType)
            {
                case DataType.TableLink:
                    return CheckSetting(checker, TableLinkSetting, Property.TableLinkSetting);
                case DataType.AutoLink:
                    return CheckSetting(checker, AutoLinkSetting, Property.AutoLinkSetting);
                case DataType.Calculation:
                    // An empty formula is reported as missing before its parse result is looked
                    // at.
                    if (string.IsNullOrEmpty(Field.CalculationFormula))
                    {
                        return checker.EmptyFieldSetting(ViewBand, this, Property.CalculationFormula.ToString(), GetDisplayName(Property.CalculationFormula));
                    }
                    if (!IsExpressionResultOk)
                    {
                        return checker.InvalidFieldSetting(ViewBand, this, Property.CalculationFormula.ToString(), GetDisplayName(Property.CalculationFormula));
                    }
                    break;
            }

            return null;
        }

        private CheckError CheckSetting(Checker checker, IFieldSetting setting, Property property)
        {
            // Only the first problem is returned: missing takes precedence over invalid.
            if (!setting.HasSetting())
            {
                return checker.EmptyFieldSetting(ViewBand, this, property.ToString(), GetDisplayName(property));
            }

            if (!setting.IsValid())
            {
                return checker.InvalidFieldSetting(ViewBand, this, property.ToString(), GetDisplayName(property));
            }

            return null;
        }

        private void SetFieldValue<T>(T oldValue, T value, Action<T> setter, string propertyName)
        {
            // Equal values raise no event, which keeps bound controls from looping on write-backs.
            if (EqualityComparer<T>.Default.Equals(oldValue, value)) return;
            setter(value);
            OnPropertyChanged(propertyName);
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            // Description is built from every setting below, so each change also raises it. The
            // guard stops it being raised twice when Description itself is the name. A null name
            // (used after a type change) is followed by a separate Description event too.
            if (propertyName != nameof(Description)) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Description)));
        }
    }
}
