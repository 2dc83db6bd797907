/*
 * Caches the parsed form of one formula and evaluates it against records. A CalculationProperty
 * and its ExpressionResult are built lazily from a band and rebuilt whenever the database's
 * overall schema age has grown past the age stored at the last build, so GetDisplayFormula and
 * CalculateCell both go through PrepareCalculationProperty before reading them. CalculateCell
 * wraps the record in a CalculationContext and hands it to the cached property.
 * ConvertCalculationFormula reparses against a field and produces a new, unprepared pack that
 * holds the save-format text.
 */
using System;
using DataStructure.Impl;
using UtilitiesLib;

namespace DataStructure.Calculation
{
    /// <summary>
    /// レコード・リンク式の計算に必要な情報、処理を集めた構造体。
    /// </summary>
    public class CalculationPack
    {
        private readonly IDatabase _db;
        private readonly ExpressionType _expressionType;
        private readonly CellValueType _returnType;

        /// <summary>
        /// _calculationProperty and _expressionResult are assigned together in
        /// UpdateCalculationProperty, and _schemaAge is the schema age they were built for.
        /// </summary>
        private CalculationProperty _calculationProperty;
        private ExpressionResult _expressionResult;
        private long _schemaAge;

        /// <summary>
        /// 計算式。
        /// </summary>
        public string Formula { get; }

        /// <summary>
        /// CalculationPack が準備済みの時は CalculationProperty を返す。
        /// 未準備の場合は例外。
        /// </summary>
        public CalculationProperty CalculationProperty
        {
            get
            {
                if (_calculationProperty == null)
                {
                    throw new InvalidOperationException("呼び出し不正。CalculationProperty が生成される処理を行っていない。");
                }

                return _calculationProperty;
            }
        }

        public CalculationPack(IDatabase db, ExpressionType expressionType, string formula)
        {
            _db = db;
            _expressionType = expressionType;
            Formula = formula;
        }

        public CalculationPack(IDatabase db, ExpressionType expressionType, string formula, DataType returnDataType, bool returnIsMulti)
            : this(db, expressionType, formula)
        {
            // Only this constructor sets the declared return type that GetProperty receives and
            // ConvertCalculationFormula copies.
            _returnType = new CellValueType() { DataType = returnDataType, IsMultiValue = returnIsMulti };
        }

        /// <summary>
        /// 表示用の計算式を取得する。
        /// band は runtimeBand.ReflectSchemaChange().Runtime を想定。
        /// </summary>
        public string GetDisplayFormula(IBand band)
        {
            PrepareCalculationProperty(band);

            // _expressionResult is non-null here because the line above builds it on the first
            // call.
            return _expressionResult.GetExpression(ExpressionFormat.Display);
        }

        public object CalculateCellValue(IRecord record, bool throwable, INowGetter nowGetter = null, CalculationContextInfo info = null)
        {
            return CalculateCell(record, throwable, nowGetter, info).Value;
        }

        /// <summary>
        /// record はそのレコードが属している band に reflect してあること
        /// => CalculateCell 内で ReflectSchemaChange していないのでここで呼び出す必要有
        /// </summary>
        public CalculatedCellValue CalculateCell(IRecord record, bool throwable, INowGetter nowGetter = null, CalculationContextInfo info = null)
        {
            PrepareCalculationProperty(record.Band);

            var context = new CalculationContext(record, nowGetter, info);

            // Passes the field rather than the public property, which throws when nothing is
            // prepared; the preparation step above has already filled it.
            return CalculateCell(_calculationProperty, context, throwable);
        }

        /// <summary>
        /// 未準備の場合、またはスキーマが更新されている場合に CalculationProperty を生成する。
        /// このメソッド、または CalculateCellValue() を呼ぶ前に、そのレコードが属している band に reflect しておくこと。
        /// </summary>
        public void PrepareCalculationProperty(IBand band)
        {
            long schemaAge = _db.GetAllSchemaAge();
            // Rebuild only when nothing is cached yet or the schema age has increased. For
            // example, a property built at age 5 is rebuilt when the current age is 7 and reused
            // when it is still 5.
            if (_calculationProperty == null || _schemaAge < schemaAge)
            {
                UpdateCalculationProperty(band);
                // The age is recorded only after the rebuild returns, so a parse that throws keeps
                // the old age and the next call tries again.
                _schemaAge = schemaAge;
            }
        }

        private CalculatedCellValue CalculateCell(CalculationProperty property, CalculationContext context, bool throwable)
        {
            try
            {
                // throwable chooses between letting CalculationRuntimeException escape and having
                // the property turn it into its error value.
                return throwable ? property.CalculateCellThrowable(context) : property.CalculateCell(context);
            }
            catch (CalculationException e) when (CalculationHelper.IsUnexpectedRuntimeException(e))
            {
                // Only exceptions the helper classifies as unexpected are logged with the formula
                // text and then rethrown unchanged. Other CalculationExceptions fail the filter
                // and propagate without logging.
                var db = context.Record.GetDatabase();
                db?.WriteErrorLog("計算パック計算時の予期せぬ例外。Formula=\"" + Formula + "\"", e);
            
                throw;
            }
        }

        private void UpdateCalculationProperty(IBand band)
        {
            var table = band.GetTable();
            var refTableDic = new RefTableDictionary(table);
            var bandPosition = new BandPosition(table, band);

            // Parsing uses the full reference-table dictionary for the band's table, unlike
            // ConvertCalculationFormula, which passes null.
            var parser = ExpressionParserSelector.ForType(_expressionType, bandPosition, refTableDic, _db);
            ExpressionResult parseResult = parser.ParseDirect(Formula);
            CalculationProperty property = parseResult.GetProperty(table, _returnType);

            _calculationProperty = property;
            _expressionResult = parseResult;
        }

        /// <summary>
        /// 計算式を保存用の形式に変換した CalculationPack を返す。解析エラーの場合は自身を返す。
        /// field の属している band に reflect していること。
        /// </summary>
        public CalculationPack ConvertCalculationFormula(IField field)
        {
            var bandPosition = new BandPosition(field.GetTable(), field.Band);
            // Parses against the field's own band with no reference-table dictionary and gives
            // Parse the field, whereas the cached path uses ParseDirect.
            ExpressionResult expressionResult = ExpressionParserSelector.ForType(_expressionType, bandPosition, null, _db).Parse(Formula, field);
            if (expressionResult.HasError)
            {
                // On a parse error the unchanged pack is returned, so callers keep the original
                // formula text.
                return this;
            }

            string expression = expressionResult.GetExpression(ExpressionFormat.Save);
            // The new pack shares the database, expression type and return type but has no cached
            // property, so it parses on its first use.
            return new CalculationPack(_db, _expressionType, expression, _returnType.DataType, _returnType.IsMultiValue);
        }
    }
}
