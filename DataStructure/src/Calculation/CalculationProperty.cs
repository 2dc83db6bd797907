/*
 * Holds what one parsed expression needs at evaluation time: the compiled evaluation delegate,
 * type and link information taken from the parse result, and the ExpressionInfo that supplies the
 * validity status and the error value. CalculateCellThrowable runs the delegate and pairs its
 * value with the status, and CalculateCell turns runtime errors into the error value. The result's
 * cell format is resolved lazily and cached until ClearResolvedProperty is called, with
 * BeginAccess guarding against re-entry during resolution.
 */
using System;
using UtilitiesLib;

namespace DataStructure.Calculation
{
    /// <summary>
    /// 式の計算に必要な情報を集めた構造体。
    /// </summary>
    public class CalculationProperty
    {
        /// <summary>
        /// 必ずエラーが発生する場合に、初期化時に指定する DataType。
        /// </summary>
        public const DataType InitializingDataType = DataType.Number;

        private readonly ExpressionInfo _expressionInfo;

        /// <summary>
        /// Compiled evaluation of the expression, returning the raw cell value for one context.
        /// </summary>
        private readonly Func<CalculationContext, object> _calculateCellFunc;

        /// <summary>
        /// Unresolved format taken from the parse result. It is null when the expression has a
        /// circular reference, so resolution then starts from nothing.
        /// </summary>
        private readonly ICellValueFormat _cellValueFormatInitial;
        private CellValueFormat _cellValueFormatResolved;

        /// <summary>
        /// null の場合はエラーなし。
        /// </summary>
        public ParseErrorItem Error { get; }

        /// <summary>
        /// 計算の中に循環参照があるか。
        /// </summary>
        public bool HasCircularReference { get; }

        /// <summary>
        /// ROLLUP() や LOOKUP() で有効な配列レベルを考慮した実際の DataType。
        /// </summary>
        public DataType ActualDataType { get; }

        /// <summary>
        /// 値の型が配列の場合に true。
        /// </summary>
        public bool IsMultiValue { get; }

        /// <summary>
        /// リンク式での連結先の TableId。
        /// </summary>
        public TableId LinkTableId { get; }

        /// <summary>
        /// 逆引きの為の情報。計算の中でレコードの値を参照するために使用する。
        /// </summary>
        public ReferenceRecordAccessor ReferenceRecordAccessor { get; }

        /// <summary>
        /// 計算に NOW() 等が含まれるか。
        /// </summary>
        public ExpressionKind ExpressionKind => _expressionInfo.Kind;

        /// <summary>
        /// CalculationProperty の分類が Calculation の場合の、初期化用 CalculationProperty。
        /// </summary>
        public static CalculationProperty GetInitializingProperty(IDatabase db)
        {
            var expressionInfo = new ExpressionInfo(db);

            // The placeholder computes nothing and always yields null. Error stays null and
            // IsMultiValue stays false because the private constructor sets only three fields.
            Func<CalculationContext, object> calculateCellFunc = context => null;

            return new CalculationProperty(InitializingDataType, expressionInfo, calculateCellFunc);
        }

        /// <summary>
        /// 必ずエラーが発生する場合に、初期化時に使用する。
        /// </summary>
        private CalculationProperty(DataType actualDataType, ExpressionInfo expressionInfo, Func<CalculationContext, object> calculateCellFunc)
        {
            ActualDataType = actualDataType;
            _expressionInfo = expressionInfo;
            _calculateCellFunc = calculateCellFunc;
        }

        public CalculationProperty(ParseResult parseResult, ExpressionInfo expressionInfo, Func<CalculationContext, object> calculateCellFunc, ITable thisTable, ParseErrorItem error)
        {
            Error = error;
            HasCircularReference = parseResult.HasCircularReference;
            ActualDataType = parseResult.CellInfo.ActualDataType;
            // Layer counts array nesting, so a layer of 1 or deeper marks the result as
            // multi-valued.
            IsMultiValue = parseResult.Layer > 0;
            LinkTableId = parseResult.CellInfo.LinkTableId;
            ReferenceRecordAccessor = parseResult.CellInfo.GetReferenceRecordAccessor(thisTable);
            _expressionInfo = expressionInfo;
            _calculateCellFunc = calculateCellFunc;
            _cellValueFormatInitial = HasCircularReference ? null : parseResult.CellInfo.CellValueFormat;
        }

        public CalculatedCellValue CalculateCell(CalculationContext context)
        {
            try
            {
                return CalculateCellThrowable(context);
            }
            catch (CalculationRuntimeException)
            {
                // Runtime failures become the error value kept by ExpressionInfo instead of
                // propagating; other exception types still escape.
                return _expressionInfo.GetErrorValue();
            }
        }

        public CalculatedCellValue CalculateCellThrowable(CalculationContext context)
        {
            object value = _calculateCellFunc(context);
            // The status is read after the delegate has run and is then paired with the value.
            CalculatedValueStatus status = _expressionInfo.GetValueStatus();

            return new CalculatedCellValue(status, value);
        }

        /// <summary>
        /// True while GetCellValueFormat is resolving. BeginAccess and the disposer it returns both
        /// use this flag.
        /// </summary>
        private bool _isAccessing;

        /// <summary>
        /// アクセス中のフラグを立て、Dispose でフラグを解除する IDisposable を返す。
        /// 再入した場合は例外。
        /// </summary>
        public IDisposable BeginAccess()
        {
            if (_isAccessing)
            {
                throw new InvalidOperationException("BeginAccess() の再入");
            }

            _isAccessing = true;
            // The disposer clears the flag, so the using block in GetCellValueFormat releases it
            // even when resolution throws.
            return new Disposer(() => { _isAccessing = false; });
        }

        /// <summary>
        /// _cellValueFormatResolved を null にする。
        /// </summary>
        public void ClearResolvedProperty()
        {
            _cellValueFormatResolved = null;
        }

        /// <summary>
        /// 計算結果の値の書式を取得します。
        /// </summary>
        public CellValueFormat GetCellValueFormat()
        {
            // Cached result from an earlier call, cleared only by ClearResolvedProperty.
            CellValueFormat resultFormat = _cellValueFormatResolved;
            if (resultFormat != null)
            {
                return resultFormat;
            }

            // A nested call during resolution gets a format corrected from null and caches
            // nothing, instead of hitting the re-entry exception in BeginAccess.
            if (_isAccessing)
            {
                return CellValueFormat.Correct(null, ActualDataType);
            }

            using (BeginAccess())
            {
                ICellValueFormat initialFormat = _cellValueFormatInitial;

                // The corrected format is cached only when the outer call gets past Correct
                // without throwing.
                _cellValueFormatResolved = CellValueFormat.Correct(initialFormat, ActualDataType);

                return _cellValueFormatResolved;
            }
        }
    }
}
