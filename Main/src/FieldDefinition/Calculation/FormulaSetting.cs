/*
 * Carries the state for editing one formula: the current parse result, its expression type, band,
 * field and reference table dictionary. ParseExpression builds a BandPosition for the band's table
 * under the database access lock and passes the text to the parser ExpressionParserSelector picks
 * for ExpressionType; the second constructor parses an initial string that way, and ToString
 * renders the result for display.
 */
using DataStructure;
using DataStructure.Calculation;

namespace Main.FieldDefinition.Calculation;

/// <summary>
/// 計算式の設定
/// </summary>
/// <param name="ExpressionResult">計算式の解析結果</param>
/// <param name="ExpressionType">計算式の種類</param>
/// <param name="Band">フィールド参照に使用するバンド</param>
/// <param name="Field">編集中のフィールド</param>
/// <param name="RefTableDictionary">参照テーブル辞書</param>
public class FormulaSetting(
    ExpressionResult expressionResult,
    ExpressionType expressionType,
    IBand band,
    IField field,
    RefTableDictionary refTableDictionary)
{
    public const string ErrorExpressionString = "エラー";

    /// <summary>
    /// Null until a parse runs or a caller assigns one; the formula window replaces it only after a
    /// successful OK.
    /// </summary>
    public ExpressionResult? ExpressionResult { get; set; } = expressionResult;
    public ExpressionType ExpressionType { get; } = expressionType;
    public IBand Band { get; } = band;
    public IField Field { get; } = field;
    public RefTableDictionary RefTableDictionary { get; } = refTableDictionary;

    private IDatabase Db => Band.GetDatabase();

    /// <summary>
    /// Chains to the primary constructor with a null result, so a null expression leaves
    /// ExpressionResult null, and the body's parse uses Band and Field already set by that chain.
    /// </summary>
    public FormulaSetting(
        ExpressionType expressionType,
        string? expression,
        IBand band,
        IField field,
        RefTableDictionary refTableDictionary)
        : this(null!, expressionType, band, field, refTableDictionary)
    {
        if (expression == null)
        {
            return;
        }

        ExpressionResult = ParseExpression(expression);
    }

    public ExpressionResult ParseExpression(string expression)
    {
        var table = Band.GetTable();

        using var dba = table.Db.BeginAccessLock();
        var position = new BandPosition(table, Band);
        return ExpressionParserSelector.ForType(ExpressionType, position, RefTableDictionary, Db).Parse(expression, Field);
    }

    public override string ToString()
    {
        if (ExpressionResult == null)
        {
            return string.Empty;
        }

        if (ExpressionResult.HasError)
        {
            // Only the first error is shown, after the ErrorExpressionString prefix and a colon.
            return $"{ErrorExpressionString}: {ExpressionResult.Errors[0].Message}";
        }

        // The display form of the expression is built from field names, so it is produced under the
        // access lock.
        using var dba = Db.BeginAccessLock();
        return ExpressionResult.GetExpression(ExpressionFormat.Display);
    }
}
