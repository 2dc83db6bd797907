/*
 * Builds an ExpressionParser for each kind of internal expression and registers the result type
 * checks that kind needs. Each helper adds one action to the parser. ParseDirect later runs the
 * actions in registration order on a successfully parsed result, and a check that throws stops the
 * remaining checks. The context arguments are passed to the parser unchanged.
 */
namespace DataStructure.Calculation
{
    using System;

    /// <summary>
    /// 内部計算式において、状況に応じた式解析器を選択するために内部で使用するクラス
    /// </summary>
    public static class ExpressionParserSelector
    {
        /// <summary>
        /// 式解析器取得（種別あり）
        /// </summary>
        /// <param name="expressionType">内部式種別</param>
        /// <param name="bandPosition">バンド位置情報</param>
        /// <param name="refTableDictionary">参照表辞書</param>
        /// <param name="db">Database</param>
        /// <returns>式解析器</returns>
        public static ExpressionParser ForType(ExpressionType expressionType, BandPosition bandPosition, RefTableDictionary refTableDictionary, IDatabase db)
        {
            // CalculationAutoInput and CustomText share one setup. Any type not listed throws
            // ArgumentOutOfRangeException.
            switch (expressionType)
            {
                case ExpressionType.CalculationDataType:
                    return ForCalculationDataType(bandPosition, refTableDictionary, db);

                case ExpressionType.CalculationAutoInput:
                case ExpressionType.CustomText:
                    return ForAutoInputField(bandPosition, refTableDictionary, db);

                case ExpressionType.AutoNumberFormat:
                    return ForAutoNumberField(bandPosition, refTableDictionary, db);

                case ExpressionType.Conditions:
                    return ForConditions(bandPosition, refTableDictionary, db);

                default:
                    throw new ArgumentOutOfRangeException(nameof(expressionType), expressionType, null);
            }
        }

        /// <summary>
        /// 計算データ型用式解析器
        /// </summary>
        /// <param name="bandPosition">バンド位置情報</param>
        /// <param name="refTableDictionary">参照表辞書</param>
        /// <param name="db">Database</param>
        /// <returns>式解析器</returns>
        public static ExpressionParser ForCalculationDataType(BandPosition bandPosition, RefTableDictionary refTableDictionary, IDatabase db)
        {
            var parser = new ExpressionParser(bandPosition, refTableDictionary, db);
            // Child-band results are checked first and Bool results second. When a result fails
            // both, the child-band error is the one reported.
            RejectChildRecord(parser);
            RejectBool(parser);
            return parser;
        }

        /// <summary>
        /// 自動入力フィールド用式解析器
        /// </summary>
        /// <param name="bandPosition">バンド位置情報</param>
        /// <param name="refTableDictionary">参照表辞書</param>
        /// <param name="db">Database</param>
        /// <returns>式解析器</returns>
        public static ExpressionParser ForAutoInputField(BandPosition bandPosition, RefTableDictionary refTableDictionary, IDatabase db)
        {
            var parser = new ExpressionParser(bandPosition, refTableDictionary, db);
            // RejectRecord also registers the child-band check, so these parsers refuse both
            // record results and child-band results.
            RejectRecord(parser);
            return parser;
        }

        /// <summary>
        /// 連番フィールド用式解析器
        /// </summary>
        /// <param name="bandPosition">バンド位置情報</param>
        /// <param name="refTableDictionary">参照表辞書</param>
        /// <param name="db">Database</param>
        /// <returns>式解析器</returns>
        public static ExpressionParser ForAutoNumberField(BandPosition bandPosition, RefTableDictionary refTableDictionary, IDatabase db)
        {
            var parser = new ExpressionParser(bandPosition, refTableDictionary, db);
            // The only check registered here requires a Text calculation type for the final
            // result.
            AllowText(parser);
            return parser;
        }

        /// <summary>
        /// 条件用式解析器
        /// </summary>
        /// <param name="bandPosition">バンド位置情報</param>
        /// <param name="refTableDictionary">参照表辞書</param>
        /// <param name="db">Database</param>
        /// <returns>式解析器</returns>
        private static ExpressionParser ForConditions(BandPosition bandPosition, RefTableDictionary refTableDictionary, IDatabase db)
        {
            var parser = new ExpressionParser(bandPosition, refTableDictionary, db);
            // Only a Bool result passes, such as a comparison expression, whose cell info is
            // created with DataType.Bool.
            AllowBool(parser);
            return parser;
        }

        /// <summary>
        /// 文字列を許可する「計算式の結果タイプのチェック」を指定
        /// </summary>
        /// <param name="parser">式解析器</param>
        private static void AllowText(ExpressionParser parser)
        {
            parser.AddResultCheckAction(result =>
            {
                // Each lambda is stored on the parser and runs after every successful parse. It
                // checks only the final result's cell info, not the sub-expressions.
                if(result.CellInfo.GetCalcType() != CalcValueType.Text)
                {
                throw ParserHelper.ParseError(CalculationException.ErrorType.InvalidResult, "計算結果が文字列ではありません。");
                }
            });
        }

        /// <summary>
        /// レコード参照(参照リスト参照や参照ビューレコード参照など)を拒否する「計算式の結果タイプのチェック」を指定
        /// </summary>
        /// <remarks>基本的に、計算データ型用式解析器のみでしか呼び出さない。</remarks>
        /// <param name="parser">式解析器</param>
        private static void RejectRecord(ExpressionParser parser)
        {
            parser.AddResultCheckAction(result =>
            {
                // Record results are refused, and the message directs the user to reference a
                // field of the record instead.
                if(result.CellInfo.GetCalcType() == CalcValueType.Record)
                {
                    throw ParserHelper.ParseError(CalculationException.ErrorType.InvalidResult, "計算結果がレコードになります。レコードのフィールドを参照するようにして下さい。");
                }
            });
            // This is registered after the record check, so a result that fails both reports the
            // record error.
            RejectChildRecord(parser);
        }

        /// <summary>
        /// 子バンドレコード(親バンド行に対する子バンド行群)を拒否する「計算式の結果タイプのチェック」を指定
        /// </summary>
        /// <remarks>基本的に、計算データ型用式解析器、自動入力フィールド用式解析器、連番フィールド用式解析器、条件用式解析器で呼び出す。</remarks>
        /// <param name="parser">式解析器</param>
        private static void RejectChildRecord(ExpressionParser parser)
        {
            parser.AddResultCheckAction(result =>
            {
                // IsChildBand is tested independently of the calculation type, so it can refuse a
                // result that a type check would accept.
                if(result.CellInfo.IsChildBand)
                {
                    throw ParserHelper.ParseError(CalculationException.ErrorType.InvalidResult, "計算結果が子レコードになります。");
                }
            });
        }

        /// <summary>
        /// 論理値を拒否する「計算式の結果タイプのチェック」を指定
        /// </summary>
        /// <param name="parser">式解析器</param>
        private static void RejectBool(ExpressionParser parser)
        {
            parser.AddResultCheckAction(result =>
            {
                // Bool results are refused, and the message suggests converting them to text with
                // IF.
                if(result.CellInfo.GetCalcType() == CalcValueType.Bool)
                {
                    throw ParserHelper.ParseError(CalculationException.ErrorType.InvalidResult, "計算結果が論理値になります。IF(計算式, \"Yes\", \"No\") などで文字列に変換して下さい。");
                }
            });
        }

        /// <summary>
        /// 論理値のみ許可する「計算式の結果タイプのチェック」を指定
        /// </summary>
        /// <param name="parser">式解析器</param>
        private static void AllowBool(ExpressionParser parser)
        {
            parser.AddResultCheckAction(result =>
            {
                // Any calculation type other than Bool is refused, including Text and Number.
                if(result.CellInfo.GetCalcType() != CalcValueType.Bool)
                {
                    throw ParserHelper.ParseError(CalculationException.ErrorType.InvalidResult, "計算結果が論理値(TRUE/FALSE)ではありません。");
                }
            });
        }
    }
}
