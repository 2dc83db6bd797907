/*
 * Defines the string-category formula functions, each as a static method that turns parsed
 * arguments into a ParseResult. Each method follows the same two-phase pattern. At parse time it
 * gathers the argument calculators and checks argument types. It then hands
 * GetParseResultForFunction a lambda that runs on every evaluation with a context. Most per-value
 * work goes through ArrayConvert, which passes the lambda one positional value per argument and
 * reports argValues.MaxLayer as the result layer. CONCATENATE and TEXTJOIN instead fold every
 * element with ArrayTraverse into one string and report layer 0.
 */
using System.Text;
using UtilitiesLib.Basic;
using static DataStructure.Calculation.CalculationHelper;
using static DataStructure.Calculation.CalculationValueExtensions;
using static DataStructure.Calculation.CalculationException;
using static DataStructure.Calculation.ParserHelper;
using System;
using System.Globalization;

namespace DataStructure.Calculation.Function
{
    using static FunctionHelper;

    /// <summary>
    /// 文字列系関数の定義クラス
    /// </summary>
    [FunctionCategory(FunctionCategory.String)]
    class StringFunctions
    {
        #region ユーティリティ

        /// <summary>
        /// 日本式日時計算向け日時情報
        /// </summary>
        private static readonly CultureInfo JapaneseCultureInfo = new CultureInfo("ja-JP", false)
        {
            DateTimeFormat = {Calendar = new JapaneseCalendar()}
        };

        #endregion


        #region 文字列処理系

        /// <summary>
        /// TEXT() に対するヘルプエラーメッセージ
        /// </summary>
        private const string TextHelp = "TEXT 関数はありません。日時なら TEXT.D を、数値なら TEXT.N を使って下さい。";

        /// <summary>
        /// 全角→半角変換(Asc)を定義している
        /// </summary>
        /// <param name="args">パース対象の引数</param>
        /// <returns>パースの結果</returns>
        [Function(ParamCount = 1)]
        [FunctionUsage("全角→半角", "文字列*", "文字列*",
            "文字列の全角を半角に変換します。")]
        public static ParseResult Asc(FunctionArgs args)
        {
            // The full-width to half-width conversion and its per-value handling come from
            // ConvertStringFunc with StringUtility.ToHankaku passed as the converter.
            return ConvertStringFunc(args, StringUtility.ToHankaku);
        }

        /// <summary>
        /// ASCIIを文字に変換。
        /// </summary>
        /// <param name="args">引数</param>
        /// <returns>パースの結果</returns>
        [Function(ParamCount = 1)]
        [FunctionUsage("ASCII→文字", "数値*", "文字列*",
            "ASCIIコード(数値)に対応する文字を返します。ASCIIコードは1～127が指定出来ます。")]
        public static ParseResult Char(FunctionArgs args)
        {
            // Argument gathering runs once at parse time, asking for a Number; the lambda below is
            // what runs per evaluation.
            var argValues = args.GetArgValues(true, CalcValueType.Number);
            
            return FunctionHelper.GetParseResultForFunction(context =>
            {
                return ArrayConvert(context, argValues, values =>
                {
                    // The cast truncates toward zero, so 65.9 becomes 65 and yields "A", while
                    // -0.5 becomes 0 and is rejected below.
                    var val = (int)values[0].Number;
                    // Only 1 through 127 (0x7F) pass: 0 and 128 both raise an ErrorValue runtime
                    // error rather than producing a control or non-ASCII character.
                    if ((val <= 0) || (val >= 0x80))
                        throw RuntimeError(CalculationException.ErrorType.ErrorValue, 
                            $"関数 {args.Identifier} にてASCIIコード(={val})を文字に変換出来ません。");
                    return Value(((char)val).ToString());
                });
            }, CellInfo(DataType.ShortText), argValues.MaxLayer, args);
        }
        
        /// <summary>
        /// 文字をASCIIに変換。
        /// </summary>
        /// <param name="args">引数</param>
        /// <returns>パースの結果</returns>
        [Function(ParamCount = 1)]
        [FunctionUsage("文字→ASCII", "文字*", "数値*",
            "文字のASCIIコード(数値)を返します。")]
        public static ParseResult Code(FunctionArgs args)
        {
            // The single argument is requested as Text, so non-text inputs arrive as their text
            // form.
            var argValues = args.GetArgValues(true, CalcValueType.Text);
            
            return FunctionHelper.GetParseResultForFunction(context =>
            {
                return ArrayConvert(context, argValues, values =>
                {
                    var str = values[0].Text;
                    // An empty string has no first character to read, so it is reported as an
                    // error instead of returning 0.
                    if (str.Length == 0)
                        throw RuntimeError(CalculationException.ErrorType.ErrorValue, 
                            $"関数 {args.Identifier} にて文字が指定されていません。");

                    // Only the first UTF-16 code unit is examined, so CODE("ABC") gives 65 and the
                    // remaining characters are ignored.
                    var val = str[0];
                    // Any code unit of 0x80 or above, such as a full-width or Japanese character,
                    // raises ErrorValue; the val <= 0 side only catches the NUL character.
                    if ((val <= 0) || (val >= 0x80))
                        throw RuntimeError(CalculationException.ErrorType.ErrorValue, 
                            $"関数 {args.Identifier} にて文字(={val})のASCIIコードが取得出来ません。");
                    return Value((double)val);
                });
            }, CellInfo(DataType.Number), argValues.MaxLayer, args);
        }
        
        /// <summary>
        /// 文字列結合(Concatenate)を定義している
        /// </summary>
        /// <param name="args">パース対象の引数</param>
        /// <returns>パースの結果</returns>
        [Function(ParamMin = 1)]
        [FunctionUsage("文字列結合", "文字列1*, [文字列2*], ...", "文字列",
            "複数の文字列を結合します。")]
        public static ParseResult Concatenate(FunctionArgs args)
        {
            // Every argument is requested as Text; the function takes one or more arguments with
            // no upper limit.
            var argValues = args.GetArgValues(true, CalcValueType.Text);

            // The layer passed here is 0 rather than argValues.MaxLayer, because all array
            // elements are folded into one string instead of being mapped element by element.
            return FunctionHelper.GetParseResultForFunction(context =>
            {
                var buf = new StringBuilder();

                // ArrayTraverse visits each element of every argument in order and appends its
                // text, so CONCATENATE("a", {"b","c"}) gives "abc".
                ArrayTraverse(context, argValues, value => { buf.Append(value.Text); });
                return Value(buf.ToString());
            }, CellInfo(DataType.ShortText), 0, args);
        }

        /// <summary>
        /// 文字列比較(Contains)を定義している
        /// </summary>
        /// <param name="args">パース対象の引数</param>
        /// <returns>パースの結果</returns>
        [Function(ParamCount = 2)]
        [FunctionUsage("含むチェック", "検査文字列*, 検査対象*", "論理値(BOOL)*",
            "検査対象に検査文字列が含まれるか調べます。")]
        public static ParseResult Contains(FunctionArgs args)
        {
            var argValues = args.GetArgValues(true, CalcValueType.Text);

            return FunctionHelper.GetParseResultForFunction(context =>
            {
                return ArrayConvert(context, argValues, values =>
                {
                    var str = values[0].Text;
                    var target = values[1].Text;
                    // The first argument is the needle and the second the haystack: CONTAINS("b",
                    // "abc") is TRUE. String.Contains(string) compares ordinally, and an empty
                    // needle always gives TRUE.
                    return Value(target.Contains(str));
                });
            }, CellInfo(DataType.Bool), argValues.MaxLayer, args);
        }

        /// <summary>
        /// 文字列比較(StartsWith)を定義している
        /// </summary>
        /// <param name="args">パース対象の引数</param>
        /// <returns>パースの結果</returns>
        [Function(ParamCount = 2)]
        [FunctionUsage("始まるチェック", "検査文字列*, 検査対象*", "論理値(BOOL)*",
            "検査対象が検査文字列で始まるかどうか調べます。")]
        public static ParseResult StartsWith(FunctionArgs args)
        {
            var argValues = args.GetArgValues(true, CalcValueType.Text);

            return FunctionHelper.GetParseResultForFunction(context =>
            {
                return ArrayConvert(context, argValues, values =>
                {
                    var str = values[0].Text;
                    var target = values[1].Text;
                    // String.StartsWith(string) without a comparison type uses the current
                    // culture, unlike the ordinal Contains above; an empty needle gives TRUE.
                    return Value(target.StartsWith(str));
                });
            }, CellInfo(DataType.Bool), argValues.MaxLayer, args);
        }

        /// <summary>
        /// 文字列比較(EndsWith)を定義している
        /// </summary>
        /// <param name="args">パース対象の引数</param>
        /// <returns>パースの結果</returns>
        [Function(ParamCount = 2)]
        [FunctionUsage("終わるチェック", "検査文字列*, 検査対象*", "論理値(BOOL)*",
            "検査対象が検査文字列で終わるかどうか調べます。")]
        public static ParseResult EndsWith(FunctionArgs args)
        {
            var argValues = args.GetArgValues(true, CalcValueType.Text);

            return FunctionHelper.GetParseResultForFunction(context =>
            {
                return ArrayConvert(context, argValues, values =>
                {
                    var str = values[0].Text;
                    var target = values[1].Text;
                    // Like StartsWith, EndsWith(string) is culture-sensitive here, and the
                    // argument order is needle first, target second.
                    return Value(target.EndsWith(str));
                });
            }, CellInfo(DataType.Bool), argValues.MaxLayer, args);
        }

        /// <summary>
        /// 日付を和暦に変換して文字列化する(DateString)を定義している
        /// </summary>
        /// <param name="args">パース対象の引数</param>
        /// <returns>パースの結果</returns>
        [Function(ParamMin = 1, ParamMax = 2)]
        [FunctionUsage("和暦", "日付*, [表示形式*]", "文字列*",
            "日付を和暦にした文字列を返します。表示形式で 0 詰めをするか指定出来ます。省略時は 0 詰めします。" +
            "\n0 → 0詰めします (Excelの動作)" +
            "\n1 → 0詰めしません")]
        public static ParseResult DateString(FunctionArgs args)
        {
            var argValues = args.GetArgValues(true, CalcValueType.Number);

            // Whether the optional mode argument exists is fixed at parse time, so array[1] is
            // read only when it was supplied.
            bool hasMode = args.ParamCount > 1;
            return FunctionHelper.GetParseResultForFunction(context =>
            {
                return ArrayConvert(context, argValues, array =>
                {
                    var value = array[0];
                    // An empty date cell yields an empty result rather than an error.
                    if (value.IsEmpty)
                        return EmptyValue();

                    // .Date drops the time of day, so only the calendar date is formatted.
                    var date = value.GetDateTime().Date;
                    // isZero is true only when a mode was given and it is non-zero. For example,
                    // mode 1 gives true and mode 0 or no mode gives false.
                    var isZero = hasMode && (array[1].Number != 0);

                    try
                    {
                        // With JapaneseCultureInfo, "g" prints the era name and "y"/"yy" print the
                        // year within that era. isZero true selects the unpadded pattern, giving
                        // "2年1月5日" after the era name. Otherwise the padded pattern gives
                        // "02年01月05日".
                        return Value(date.ToString(isZero ? "gy年M月d日" : "gyy年MM月dd日", JapaneseCultureInfo));
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        // JapaneseCalendar throws ArgumentOutOfRangeException for dates outside
                        // its supported era range; this is turned into an ErrorValue that shows
                        // the date.
                        throw RuntimeError(CalculationException.ErrorType.ErrorValue,
                            $"関数 {args.Identifier} にて日付(={date.ToShortDateString()})が対応範囲外です。");
                    }
                });
            }, CellInfo(DataType.ShortText), argValues.MaxLayer, args);
        }

        /// <summary>
        /// 文字列比較(Exact)を定義している
        /// </summary>
        /// <param name="args">パース対象の引数</param>
        /// <returns>パースの結果</returns>
        [Function(ParamCount = 2)]
        [FunctionUsage("文字列比較", "文字列1*, 文字列2*", "論理値(BOOL)*",
            "2つの文字列が同じであるか比較します。同じ場合は TRUE、そうでない場合は FALSE を返します。= による文字列比較と違い、大文字・小文字は区別します。")]
        public static ParseResult Exact(FunctionArgs args)
        {
            var argValues = args.GetArgValues(true, CalcValueType.Text);

            return FunctionHelper.GetParseResultForFunction(context =>
            {
                return ArrayConvert(context, argValues, values =>
                {
                    var str1 = values[0].Text;
                    var str2 = values[1].Text;
                    // The == operator on strings is an ordinal, case-sensitive comparison, so
                    // EXACT("A", "a") is FALSE.
                    return Value(str1 == str2);
                });
            }, CellInfo(DataType.Bool), argValues.MaxLayer, args);
        }

        /// <summary>
        /// 文字列検索(Find)を定義している
        /// </summary>
        /// <param name="args">パース対象の引数</param>
        /// <returns>パースの結果</returns>
        [Function(ParamMin = 2, ParamMax = 3)]
        [FunctionUsage("文字列検索", "検索文字列*, 検索対象*, [開始位置*]", "数値*",
            "検索対象文字列を検索文字列で検索し、最初に見つかった位置(1～)を返します。" +
            "開始位置を省略すると、1 を指定したと見なされます。見つからない場合はエラーが発生します。")]
        public static ParseResult Find(FunctionArgs args)
        {
            // The type list gives Text to the search string and target and Number to the optional
            // start position.
            var argValues = args.GetArgValues(0, true, CalcValueType.Text, CalcValueType.Text, CalcValueType.Number);

            bool hasStart = args.ParamCount >= 3;
            return FunctionHelper.GetParseResultForFunction(context =>
            {
                return ArrayConvert(context, argValues, values =>
                {
                    var str = values[0].Text;
                    var target = values[1].Text;

                    // The user's start position is 1-based and is converted to a 0-based index.
                    // For example, 4 becomes 3, and an omitted start means index 0.
                    var start = hasStart ? (int) values[2].Number - 1 : 0;

                    int pos;
                    try
                    {
                        // IndexOf throws ArgumentOutOfRangeException when start is negative or
                        // beyond the target's length, which is reported as an argument error.
                        // IndexOf(string, int) is culture-sensitive, and an empty search string
                        // returns start itself.
                        pos = target.IndexOf(str, start);
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        throw ArgumentRuntimeError($"関数 {args.Identifier} の引数が不正です。");
                    }
                    
                    // A miss raises ErrorValue rather than returning 0 or -1.
                    if (pos < 0)
                    {
                        // The start is mentioned in the message only when it is beyond the first
                        // character; a null string interpolates as nothing.
                        string startInfo = (start > 0) ? $"の {start + 1} 番目" : null;
                        throw RuntimeError(CalculationException.ErrorType.ErrorValue,
                            $"関数 {args.Identifier} で \"{target}\" {startInfo}から \"{str}\" が見つかりませんでした。");
                    }
                    
                    // The 0-based index is turned back into a 1-based position. For example,
                    // FIND("c", "abcabc", 4) searches from index 3, finds 5 and returns 6.
                    return Value(pos + 1);
                });
            }, CellInfo(DataType.Number), argValues.MaxLayer, args);
        }

        /// <summary>
        /// 使用不可な TEXT 関数を定義している。
        /// 代わりに TEXT.D か TEXT.N を使って下さい。
        /// </summary>
        /// <param name="args">パース対象の引数</param>
        /// <returns>パースの結果</returns>
        [Function]
        [FunctionUsage("書式適用", "", "", TextHelp, false)]
        public static ParseResult Text(FunctionArgs args)
        {
            // 仕様は Excel の TEXT 関数の様に他の変換をしたいと思ったけど、
            // 仕様はよく見ると使いにくく、TEXT.D と TEXT.N の2つあった方が良い。
            // よって、誤って TEXT 関数を使わない様にエラーにします。
            throw SyntaxParseError(TextHelp);
        }

        /// <summary>
        /// 日時に書式を適用した文字列を取得する(Text.D)を定義している
        /// </summary>
        /// <param name="args">パース対象の引数</param>
        /// <returns>処理結果</returns>
        [Function(ParamCount = 2)]
        [FunctionUsage("書式適用(日時)", "日時*, 書式*", "文字列*",
            "日時に書式を適用した文字列を取得します。" +
            "\n書式文字：" +
            "\n　yy - 2桁の年" +
            "\n　yyyy - 4桁の年" +
            "\n　MM - 月" +
            "\n　dd - 日" +
            "\n　ddd - 短い曜日" +
            "\n　dddd - 長い曜日" +
            "\n　tt - 午前/午後" +
            "\n　hh - 12時間形式の時間(01-12) " +
            "\n　HH - 24時間形式の時間(00-23) " +
            "\n　mm - 分" +
            "\n　ss - 秒" +
            "\n例：" +
            "\n　TEXT.D(NOW(), \"yyyy.M.d tt hh:mm:ss\") → \"2010.1.20 午後 03:04:05\"" +
            "\n備考：" +
            "\n　.NET Framework の DateTime.ToString() の書式に従う。")]
        public static ParseResult Text_D(FunctionArgs args)
        {
            // The date/time argument is requested as Number and the format as Text.
            var argValues = args.GetArgValues(0, true, CalcValueType.Number, CalcValueType.Text);

            // GetConstSingleValue(1) is null-conditional, so constFormat stays null unless the
            // format argument yields a value here. A null or empty format skips the parse-time
            // check.
            var constFormat = argValues.GetConstSingleValue(1)?.Text;

            // 書式が定数であればパース時に評価
            if (!string.IsNullOrEmpty(constFormat))
            {
                try
                {
                    // The format is trial-applied to a fixed date so that a malformed constant
                    // format fails at parse time instead of on every evaluation. Formats that fail
                    // only for other dates are still caught by the runtime handler below.
                    var dummyVal = new DateTime(
                        2020, 1, 1);
                    dummyVal.ToString(constFormat);
                }
                catch (FormatException)
                {
                    throw ArgumentRuntimeError(
                        $"関数 {args.Identifier} の書式(=\"{constFormat}\")が不正です。");
                }
            }
            return FunctionHelper.GetParseResultForFunction(context =>
            {
                return ArrayConvert(context, argValues, values =>
                {
                    var valueDate = values[0];
                    var valueFormat = values[1];

                    // If either the date or the format is empty, the result is empty instead of an
                    // error.
                    if (valueFormat.IsEmpty || valueDate.IsEmpty)
                        return EmptyValue();

                    var format = valueFormat.Text;
                    var val = valueDate.GetDateTime();
                    try
                    {
                        // ToString(format) is given no provider, so the current culture decides
                        // day names and AM/PM text such as the "午後" shown in the usage example.
                        return Value(val.ToString(format));
                    }
                    catch (FormatException)
                    {
                        throw ArgumentRuntimeError(
                            $"関数 {args.Identifier} の書式(=\"{format}\")が不正です。");
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        // ArgumentOutOfRangeException from formatting, for example when the
                        // current culture's calendar cannot represent the date, is reported as an
                        // argument error that shows the value.
                        throw ArgumentRuntimeError(
                            $"関数 {args.Identifier} の日時(=\"{val}\")が対応範囲外です。");
                    }
                });
            }, CellInfo(DataType.ShortText), argValues.MaxLayer, args);
        }

        /// <summary>
        /// 数値に書式を適用した文字列を取得する(Text.N)を定義している
        /// </summary>
        /// <param name="args">パース対象の引数</param>
        /// <returns>処理結果</returns>
        [Function(ParamCount = 2)]
        [FunctionUsage("書式適用(数値)", "数値*, 書式*", "文字列*",
            "数値に書式を適用した文字列を取得します。" +
            "\n書式文字：" +
            "\n　0 - 1桁の数字(桁がないなら0)" +
            "\n　# - 1桁の数字(桁がないなら省略)" +
            "\n　. - 小数点" +
            "\n　,(桁の間) - 桁区切り" +
            "\n　,(桁の最後) - カンマ一つで 1/1000 表示" +
            "\n　% - 100倍して % 付加" +
            "\n　; - 正、負、ゼロに対して別々の書式指定 (使い方: \"正書式;負書式;ゼロ書式\")" +
            "\n例：" +
            "\n　TEXT.N(1234.5, \"#,#.00\") → \"1,234.50\"" +
            "\n備考：" +
            "\n　.NET Framework の Double.ToString() の書式に従う。")]
        public static ParseResult Text_N(FunctionArgs args)
        {
            // The number is requested as Number and the format as Text, mirroring TEXT.D.
            var argValues = args.GetArgValues(0, true, CalcValueType.Number, CalcValueType.Text);

            var constFormat = argValues.GetConstSingleValue(1)?.Text;

            // 書式が定数であればパース時に評価
            if (!string.IsNullOrEmpty(constFormat))
            {
                // A constant format is trial-applied to 1.0 so that an invalid format string is
                // reported at parse time.
                try
                {
                    // ReSharper disable once SpecifyACultureInStringConversionExplicitly
                    1.0.ToString(constFormat);
                }
                catch (FormatException)
                {
                    throw ArgumentRuntimeError(
                        $"関数 {args.Identifier} の書式(=\"{constFormat}\")が不正です。");
                }
            }
            return FunctionHelper.GetParseResultForFunction(context =>
            {
                return ArrayConvert(context, argValues, values =>
                {
                    var valueNum = values[0];
                    var valueFormat = values[1];

                    // Empty number or empty format yields an empty result rather than "0" or an
                    // error.
                    if (valueFormat.IsEmpty || valueNum.IsEmpty)
                        return EmptyValue();

                    // Double.ToString(format) uses the current culture for the decimal and group
                    // separators. For example, TEXT.N(0.256, "0.0%") multiplies by 100 and gives
                    // "25.6%".
                    var format = valueFormat.Text;
                    var val = valueNum.Number;
                    try
                    {
                        // ReSharper disable once SpecifyACultureInStringConversionExplicitly
                        return Value(val.ToString(format));
                    }
                    catch (FormatException)
                    {
                        throw ArgumentRuntimeError(
                            $"関数 {args.Identifier} の書式(=\"{format}\")が不正です。");
                    }
                });
            }, CellInfo(DataType.ShortText), argValues.MaxLayer, args);
        }

        /// <summary>
        /// 文字列書変換(Jis)を定義している
        /// </summary>
        /// <param name="args">パース対象の引数</param>
        /// <returns>パースの結果</returns>
        [Function(ParamCount = 1)]
        [FunctionUsage("半角→全角", "文字列*", "文字列*",
            "文字列の半角を全角に変換します。")]
        public static ParseResult Jis(FunctionArgs args)
        {
            // The half-width to full-width conversion and its per-value handling come from
            // ConvertStringFunc with StringUtility.ToZenkaku passed as the converter.
            return ConvertStringFunc(args, StringUtility.ToZenkaku);
        }

        /// <summary>
        /// 先頭から文字列切出(Left)を定義している
        /// </summary>
        /// <param name="args">パース対象の引数</param>
        /// <returns>パースの結果</returns>
        [Function(ParamMin = 1, ParamMax = 2)]
        [FunctionUsage("先頭文字列", "文字列*, [文字数*]", "文字列*",
            "文字列の先頭(左端)から指定された数の文字を返します。文字数を省略すると、1 を指定したと見なされます。")]
        public static ParseResult Left(FunctionArgs args)
        {
            var argValues = args.GetArgValues(0, true, CalcValueType.Text, CalcValueType.Number);

            bool hasCount = args.ParamCount >= 2;
            return FunctionHelper.GetParseResultForFunction(context =>
            {
                return ArrayConvert(context, argValues, values =>
                {
                    var str = values[0].Text;
                    // The requested count is clamped to the string length first. For example,
                    // LEFT("abc", 5) takes 3 characters. With an omitted count, 1 is used, and an
                    // empty string clamps to 0 and returns "".
                    var count = Math.Min(hasCount ? (int) values[1].Number : 1, str.Length);
                    // The negative check comes after the clamp; because Math.Min keeps negatives,
                    // LEFT("abc", -1) still reaches this error.
                    if (count < 0)
                        throw ArgumentRuntimeError($"関数 {args.Identifier} で文字数が負(={count})です。");

                    return Value(str.Substring(0, count));
                });
            }, CellInfo(DataType.ShortText), argValues.MaxLayer, args);
        }

        /// <summary>
        /// 文字列長取得(Len)を定義している
        /// </summary>
        /// <param name="args">パース対象の引数</param>
        /// <returns>パースの結果</returns>
        [Function(ParamCount = 1)]
        [FunctionUsage("文字数", "文字列*", "数値*",
            "文字列の長さ(文字数)を返します。半角/全角の区別はなく、1文字を1と数えます。")]
        public static ParseResult Len(FunctionArgs args)
        {
            var argValues = args.GetArgValues(true, CalcValueType.Text);

            return FunctionHelper.GetParseResultForFunction(context =>
            {
                // String.Length counts UTF-16 code units, so a full-width character counts 1, but
                // a character outside the Basic Multilingual Plane counts 2.
                return ArrayConvert(context, argValues, values => Value(values[0].Text.Length));
            }, CellInfo(DataType.Number), argValues.MaxLayer, args);
        }

        /// <summary>
        /// 小文字化(Lower)を定義している
        /// </summary>
        /// <param name="args">パース対象の引数</param>
        /// <returns>パースの結果</returns>
        [Function(ParamCount = 1)]
        [FunctionUsage("小文字化", "文字列*", "文字列*",
            "文字列に含まれる大文字をすべて小文字に変換します。")]
        public static ParseResult Lower(FunctionArgs args)
        {
            // ToLower() without arguments follows the current culture's casing rules.
            return ConvertStringFunc(args, str => str.ToLower());
        }

        /// <summary>
        /// 指定位置から文字列切出(Mid)を定義している
        /// </summary>
        /// <param name="args">パース対象の引数</param>
        /// <returns>パースの結果</returns>
        [Function(ParamCount = 3)]
        [FunctionUsage("部分文字列", "文字列*, 開始位置*, 文字数*", "文字列*",
            "文字列の指定された位置(1～)から指定された文字数の部分文字列を返します。")]
        public static ParseResult Mid(FunctionArgs args)
        {
            var argValues = args.GetArgValues(0, true, CalcValueType.Text, CalcValueType.Number, CalcValueType.Number);

            return FunctionHelper.GetParseResultForFunction(context =>
            {
                return ArrayConvert(context, argValues, values =>
                {
                    var str = values[0].Text;
                    // The 1-based start position becomes a 0-based index, truncating fractions:
                    // 3.7 becomes index 2.
                    var from = (int) values[1].Number - 1;
                    // A start of 0 or less becomes a negative index and is rejected; the message
                    // adds 1 back so it shows the value the user typed.
                    if (from < 0)
                        throw ArgumentRuntimeError(
                            $"関数 {args.Identifier} の開始位置が0以下(={from + 1})です。");
                    var length = (int) values[2].Number;
                    if (length < 0)
                        throw ArgumentRuntimeError(
                            $"関数 {args.Identifier} の文字数が負(={length})です。");
                    // The count is clamped to what remains after the start. For example,
                    // MID("abcdef", 3, 2) gives from 2 and count min(2, 4) = 2, returning "cd".
                    var count = Math.Min(length, str.Length - from);

                    // A start past the end gives a non-positive count, for example MID("abc", 5,
                    // 1) gives min(1, -1) = -1. This returns an empty value instead of letting
                    // Substring throw.
                    return (count <= 0) ? EmptyValue() : Value(str.Substring(from, count));
                });
            }, CellInfo(DataType.ShortText), argValues.MaxLayer, args);
        }

        /// <summary>
        /// フリガナ取得(Phonetic)を定義している
        /// </summary>
        /// <param name="args">パース対象の引数</param>
        /// <returns>パースの結果</returns>
        [Function(ParamCount = 1)]
        [FunctionUsage("フリガナ", "文字列*", "文字列*",
            "フリガナを返します。フリガナは漢字の読みから決定します。(IMEの入力内容は参照しません)")]
        public static ParseResult Phonetic(FunctionArgs args)
        {
            // The reading is produced by StringUtility.GetPhonetic, applied per value through
            // ConvertStringFunc.
            return ConvertStringFunc(args, StringUtility.GetPhonetic);
        }

        /// <summary>
        /// 繰返し文字列取得(Rept)を定義している
        /// </summary>
        /// <param name="args">パース対象の引数</param>
        /// <returns>パースの結果</returns>
        [Function(ParamCount = 2)]
        [FunctionUsage("繰り返し文字列", "文字列*, 繰り返し回数*", "文字列*",
            "繰り返し回数だけ繰り返した文字列を返します。")]
        public static ParseResult Rept(FunctionArgs args)
        {
            var argValues = args.GetArgValues(0, true, CalcValueType.Text, CalcValueType.Number);

            return FunctionHelper.GetParseResultForFunction(context =>
            {
                return ArrayConvert(context, argValues, values =>
                {
                    var str = values[0].Text;
                    // The repeat count is truncated toward zero, so 2.9 repeats twice.
                    var count = (int) values[1].Number;
                    if (count < 0)
                        throw ArgumentRuntimeError(
                            $"関数 {args.Identifier} の繰返し回数が負(={count})です。");
                    // A zero count or an empty source string produces an empty value rather than
                    // an empty text.
                    if (count == 0 || str.Length == 0)
                        return EmptyValue();

                    // Appending in a loop builds the result in one buffer. For example, REPT("ab",
                    // 3) gives "ababab".
                    var buf = new StringBuilder();
                    for (int i = 0; i < count; i++)
                    {
                        buf.Append(str);
                    }

                    return Value(buf.ToString());
                });
            }, CellInfo(DataType.ShortText), argValues.MaxLayer, args);
        }

        /// <summary>
        /// 末尾から文字列切出(Right)を定義している
        /// </summary>
        /// <param name="args">パース対象の引数</param>
        /// <returns>パースの結果</returns>
        [Function(ParamMin = 1, ParamMax = 2)]
        [FunctionUsage("末尾文字列", "文字列*, [文字数*]", "文字列*",
            "文字列の末尾(右端)から指定された数の文字を返します。文字数を省略すると、1 を指定したと見なされます。")]
        public static ParseResult Right(FunctionArgs args)
        {
            var argValues = args.GetArgValues(0, true, CalcValueType.Text, CalcValueType.Number);

            bool hasCount = args.ParamCount >= 2;
            return FunctionHelper.GetParseResultForFunction(context =>
            {
                return ArrayConvert(context, argValues, values =>
                {
                    var str = values[0].Text;
                    // An omitted count defaults to 1, so RIGHT("abc") gives "c".
                    var count = hasCount ? (int) values[1].Number : 1;
                    if (count < 0)
                        throw ArgumentRuntimeError($"関数 {args.Identifier} で文字数が負(={count})です。");

                    // Unlike LEFT, the negative check runs before clamping, and the clamp keeps
                    // Substring within the string.
                    count = Math.Min(str.Length, count);
                    // The start index is counted back from the end. For example, RIGHT("abc", 2)
                    // gives pos 1 and returns "bc", and a count of 5 clamps to 3 and gives pos 0.
                    var pos = str.Length - count;

                    return Value(str.Substring(pos, count));
                });
            }, CellInfo(DataType.ShortText), argValues.MaxLayer, args);
        }

        /// <summary>
        /// 文字列を返すだけ(T)を定義している
        /// </summary>
        /// <param name="args">引数</param>
        /// <returns>パースの結果</returns>
        [Function(ParamCount = 1)]
        [FunctionUsage("文字列", "文字列*", "文字列*",
            "指定した値がテキスト型の場合その文字列を返します。そうでない場合は空白を返します。")]
        public static ParseResult T(FunctionArgs args)
        {
            // The first argument's static result type is checked at parse time instead of
            // converting it.
            var source = args.ParamResults[0];
            var isText = source.CalcType == CalcValueType.Text;
            // Only a Text-typed argument gets a calculator, so a non-text argument is never
            // evaluated at runtime.
            var sourceFunc = isText ? source.GetCalcFunc(CalcValueType.Text) : null;
            var layer = source.Layer;

            // A null sourceFunc makes every evaluation return an empty value, and the argument's
            // own layer is kept as the result layer.
            return FunctionHelper.GetParseResultForFunction(
                context => (sourceFunc?.Invoke(context) ?? EmptyValue()),
                CellInfo(DataType.ShortText), layer, args);
        }

        /// <summary>
        /// 区切り付き文字列結合(TextJoin)を定義している
        /// </summary>
        /// <param name="args">パース対象の引数</param>
        /// <returns>パースの結果</returns>
        [Function(ParamMin = 3)]
        [FunctionUsage("文字列結合", "区切り記号, 空白無視, 文字列1*, [文字列2*], ...", "文字列",
            "区切り記号を間に挟んで、複数の文字列を結合した文字列を返します。空白無視が TRUE の場合は空白を無視して結合します。")]
        public static ParseResult TextJoin(FunctionArgs args)
        {
            // The separator and ignore-empty flag are fetched as single calculators for arguments
            // 0 and 1, separately from the joined items.
            var sepaFunc = args.GetParamCalcFunc(0, false, CalcValueType.Text);
            var ignoreFunc = args.GetParamCalcFunc(1, false, CalcValueType.Bool);
            var argCount = args.ParamCount - 2;
            // The items start at argument 2 and cover the remaining ParamCount - 2 arguments, all
            // requested as Text.
            var argValues = args.GetArgValues(2, argCount, true, CalcValueType.Text);

            return FunctionHelper.GetParseResultForFunction(context =>
            {
                // The separator and flag are evaluated once per evaluation, before any item is
                // visited.
                string sepa = sepaFunc(context).Text;
                bool ignoreEmpty = ignoreFunc(context).Bool;

                var buf = new StringBuilder();
                // first ensures the separator is written only between included items, never before
                // the first or after the last.
                bool first = true;
                ArrayTraverse(context, argValues, value =>
                {
                    // Only values whose IsEmpty is true are skipped. For example, TEXTJOIN(",",
                    // TRUE, "a", "", "b") gives "a,b", and with FALSE it gives "a,,b".
                    if (ignoreEmpty && (value.IsEmpty))
                        return;

                    if (first)
                    {
                        first = false;
                    }
                    else
                    {
                        buf.Append(sepa);
                    }

                    buf.Append(value.Text);
                });
                return Value(buf.ToString());
            }, CellInfo(DataType.ShortText), 0, args);
        }

        /// <summary>
        /// UNICODEを文字に変換。
        /// </summary>
        /// <param name="args">引数</param>
        /// <returns>パースの結果</returns>
        [Function(ParamCount = 1)]
        [FunctionUsage("UNICODE→文字", "数値*", "文字列*",
            "UNICODEコード(数値)に対応する文字を返します。")]
        public static ParseResult UniChar(FunctionArgs args)
        {
            var argValues = args.GetArgValues(true, CalcValueType.Number);
            
            return FunctionHelper.GetParseResultForFunction(context =>
            {
                return ArrayConvert(context, argValues, array =>
                {
                    // The number is truncated to an int code point.
                    var val = (int)array[0].Number;
                    try
                    {
                        // Zero and negative values skip the conversion and fall through to the
                        // error below.
                        if (val > 0)
                        {
                            // ConvertFromUtf32 returns two UTF-16 code units for code points above
                            // 0xFFFF. For example, 0x1F600 gives a two-unit string.
                            return Value(char.ConvertFromUtf32(val));
                        }
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        
                    }
                    // This error covers values of 0 or less, values above 0x10FFFF and the
                    // surrogate range 0xD800 to 0xDFFF, which ConvertFromUtf32 rejects.
                    throw RuntimeError(CalculationException.ErrorType.ErrorValue, 
                        $"関数 {args.Identifier} にてUNICODE(={val})を文字に変換出来ません。");
                });
            }, CellInfo(DataType.ShortText), argValues.MaxLayer, args);
        }

        /// <summary>
        /// 文字をUNICODEに変換。
        /// </summary>
        /// <param name="args">引数</param>
        /// <returns>パースの結果</returns>
        [Function(ParamCount = 1)]
        [FunctionUsage("文字→UNICODE", "文字*", "数値*",
            "文字のUNICODEコード(数値)を返します。")]
        public static ParseResult UniCode(FunctionArgs args)
        {
            var argValues = args.GetArgValues(true, CalcValueType.Text);
            
            return FunctionHelper.GetParseResultForFunction(context =>
            {
                return ArrayConvert(context, argValues, values =>
                {
                    var str = values[0].Text;
                    // An empty string has no character to convert, so it is an ErrorValue rather
                    // than 0.
                    if (str.Length == 0)
                        throw RuntimeError(CalculationException.ErrorType.ErrorValue, 
                            $"関数 {args.Identifier} にて文字が指定されていません。");

                    try
                    {
                        // ConvertToUtf32 reads only the character at index 0, combining a
                        // surrogate pair into one code point. A lone surrogate throws
                        // ArgumentException, which is reported below.
                        return Value(char.ConvertToUtf32(str, 0));
                    }
                    catch (ArgumentException)
                    {
                        throw RuntimeError(CalculationException.ErrorType.ErrorValue, 
                            $"関数 {args.Identifier} にて文字(={str})のUNICODEが取得出来ません。");
                    }
                });
            }, CellInfo(DataType.Number), argValues.MaxLayer, args);
        }
        /// <summary>
        /// 大文字化(Upper)を定義している
        /// </summary>
        /// <param name="args">パース対象の引数</param>
        /// <returns>パースの結果</returns>
        [Function(ParamCount = 1)]
        [FunctionUsage("大文字化", "文字列*", "文字列*",
            "文字列に含まれる小文字をすべて大文字に変換します。")]
        public static ParseResult Upper(FunctionArgs args)
        {
            // ToUpper() without arguments follows the current culture's casing rules.
            return ConvertStringFunc(args, str => str.ToUpper());
        }

        /// <summary>
        /// 文字列数値化(Value)を定義している
        /// </summary>
        /// <param name="args">パース対象の引数</param>
        /// <returns>パースの結果</returns>
        [Function(ParamCount = 1)]
        [FunctionUsage("数値へ変換", "文字列*", "数値*",
            "数値を表す文字列を数値に変換します。")]
        public static ParseResult VAlue(FunctionArgs args)
        {
            var argValues = args.GetArgValues(true, CalcValueType.Text);

            return FunctionHelper.GetParseResultForFunction(context =>
            {
                return ArrayConvert(context, argValues, values =>
                {
                    var value = values[0];
                    // An empty input stays empty instead of becoming 0 or an error.
                    if (value.IsEmpty)
                        return EmptyValue();

                    // The text-to-number conversion and its failure handling are done by
                    // ParseResult.ConvertTextToNumber.
                    return ParseResult.ConvertTextToNumber(value);
                });
            }, CellInfo(DataType.Number), argValues.MaxLayer, args);
        }

        #endregion
    }
}
