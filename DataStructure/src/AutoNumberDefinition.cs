/*
 * Describes an auto-number field as an immutable value: a signed step, a reset flag, a start value
 * and an optional format formula compiled into a CalculationPack. The public constructor compiles
 * a non-empty format string into a pack. The private one takes a pack as given, which lets
 * ConvertCalculationFormula rebuild a copy for another field. The static Get overloads build
 * instances from a new step plus an earlier definition, or from a serialised Content. GetContent
 * turns an instance back into Content that carries the formula text. GetFormat evaluates the
 * formula against a record.
 */
using System;
using DataStructure.Calculation;
using DataStructure.Impl;
using UtilitiesLib.Basic;

namespace DataStructure
{
    /// <summary>
    /// オートナンバーフィールドの定義を表します。
    /// </summary>
    public class AutoNumberDefinition : DataStructure.Util.IImmutable
    {
        #region Consts

        private const string NullFormulaFormat = "";
        public static readonly double AutoNumberValueLimit = Math.Pow(10, 30);
        public const char AutoNumberFormatChar = '?';
        public const double DefaultInitValue = 1.0;

        #endregion

        #region ctor

        /// <summary>
        /// A null or empty formulaFormat creates no pack, so db is used only when a formula is
        /// given. FormulaFormat then returns null and GetFormat returns the empty constant.
        /// </summary>
        public AutoNumberDefinition(double incremental, IDatabase db = null, string formulaFormat = null, bool resetEnable = false, double initValue = DefaultInitValue)
            : this(incremental,
                   resetEnable, initValue,
                   string.IsNullOrEmpty(formulaFormat) ? null : new CalculationPack(db, ExpressionType.AutoNumberFormat, formulaFormat, DataType.ShortText, false))
        {
            // コンストラクタの引数と多少書式を変えて対応。
            // 新規作成時に calcPack.SetCallerField() する手間省略。
            // 既存情報の読み込み時は、BandImp 生成時に
            // caller.SetBand(...) しきる前に、引数にフィールドを渡すと
            // エラーになってしまうので…。
        }

        private AutoNumberDefinition(double incremental, bool resetEnable, double initValue, CalculationPack calculationPack)
        {
            Incremental = incremental;
            ResetEnable = resetEnable;
            InitValue = initValue;
            _calculationPackFormulaFormat = calculationPack;
        }

        #endregion

        #region Serialize

        /// <summary>
        /// This is a plain mutable property bag for serialisation. GetContent fills it, and
        /// Get(Content, IDatabase) rebuilds a definition from it.
        /// </summary>
        public class Content
        {
            public double Incremental { get; set; }
            public bool ResetEnable { get; set; }
            public double InitValue { get; set; }
            public string FormulaFormat { get; set; }
        }

        #endregion

        /// <summary>
        /// レコードの加算値 (符号付き) を取得します。
        /// </summary>
        public double Incremental { get; }

        /// <summary>
        /// 番号リセットが有効かどうかを取得します。
        /// </summary>
        public bool ResetEnable { get; }

        public double InitValue { get; }

        #region FormulaFormat

        /// <summary>
        /// This field is null when no format formula was given, and every formula member checks for
        /// that first.
        /// </summary>
        private readonly CalculationPack _calculationPackFormulaFormat;

        public string FormulaFormat
        {
            // The getter yields the formula's source text, or null when there is no pack.
            get { return _calculationPackFormulaFormat?.Formula; }
        }

        /// <summary>
        /// throwable and nowGetter are passed straight to the pack. A result that is null or not a
        /// string is turned into an empty string, so callers never receive null from this method.
        /// </summary>
        public string GetFormat(IRecord record, bool throwable, Impl.INowGetter nowGetter)
        {
            // 早期 return
            if (_calculationPackFormulaFormat == null)
            {
                return NullFormulaFormat;
            }

            var val = _calculationPackFormulaFormat.CalculateCellValue(record, throwable, nowGetter) as string;
            return val ?? "";
        }

        public AutoNumberDefinition ConvertCalculationFormula(IField field)
        {
            if (_calculationPackFormulaFormat == null)
            {
                // With no formula there is nothing field-specific to convert, so the same
                // immutable instance is returned.
                return this;
            }
            return new AutoNumberDefinition(Incremental,
                                            ResetEnable, InitValue,
                                            _calculationPackFormulaFormat.ConvertCalculationFormula(field));
        }

        #endregion

        /// <summary>
        /// A null step means the field has no auto-number, so null is returned. With no earlier
        /// definition the defaults apply: no formula, reset off, start value 1.0. Otherwise only
        /// the step is replaced, and the old formula text is recompiled against db. For example,
        /// old {step 1, start 100, reset on} with Get(5, old, db) gives {step 5, start 100, reset
        /// on}.
        /// </summary>
        public static AutoNumberDefinition Get(double? incremental, AutoNumberDefinition oldAutoNumber, IDatabase db)
        {
            if (!incremental.HasValue)
            {
                return null;
            }

            if (oldAutoNumber == null)
            {
                return new AutoNumberDefinition(incremental.Value);
            }
            return new AutoNumberDefinition(incremental.Value,
                                            db, oldAutoNumber.FormulaFormat,
                                            oldAutoNumber.ResetEnable, oldAutoNumber.InitValue);
        }
        /// <summary>
        /// A null content returns null. Otherwise the formula text is compiled against db through
        /// the public constructor.
        /// </summary>
        public static AutoNumberDefinition Get(Content content, IDatabase db)
        {
            if (content == null)
            {
                return null;
            }
            return new AutoNumberDefinition(content.Incremental, db, content.FormulaFormat,
                                            content.ResetEnable, content.InitValue);
        }

        public Content GetContent()
        {
            return new Content
                {
                    Incremental = Incremental,
                    ResetEnable = ResetEnable,
                    InitValue = InitValue,
                    FormulaFormat = FormulaFormat,
                };
        }
        /// <summary>
        /// Any non-zero step counts as set, whether positive or negative. For example, -1 gives
        /// true, while 0.0, -0.0 and NaN all give false, because both comparisons fail for them.
        /// </summary>
        public bool HasSet()
        {
            return Incremental > 0.0 || Incremental < 0.0;
        }
    }
}
