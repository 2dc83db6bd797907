/*
 * Implements the math functions of the formula language. Each public method carries attributes
 * that give its argument-count limits and usage text, and it turns FunctionArgs into a
 * ParseResult, mostly by handing a plain double function to FunctionHelper.ParseMathFunc,
 * ParseMathFunc2 or ParseMathFunc3 according to how many arguments were given. The rounding
 * functions share CeilingEx, FloorEx, TruncateEx and RoundEx, which pass the value through
 * RoundToCompare before the Math call. Two scaling helpers let one rounding step serve several
 * functions: AdjustDigits shifts the decimal point by a power of ten, and AdjustUnits divides by a
 * unit step. SUM and PRODUCT fold every non-empty value with a closure over
 * FunctionHelper.ArrayTraverse, TRUNC goes through ArrayConvert, and SUMIF, SUMIFS and SUMPRODUCT
 * reject the call with a help message.
 */
using System;
using UtilitiesLib.Basic;

namespace DataStructure.Calculation.Function {
    /// <summary>
    /// 関数群 (Math)
    /// </summary>
    [FunctionCategory(FunctionCategory.Math)]
    class MathFunctions {
        /// <summary>
        /// Help texts for the three functions that are not provided; each one serves both as the
        /// usage description and as the message of the syntax error raised when that name is
        /// called.
        /// </summary>
        private const string SumIfHelp = "SUMIF 関数はありません。SUM(IF(条件, 値, 0)) のように SUM と IF を組み合わせて下さい。";
        private const string SumIfsHelp = "SUMIFS 関数はありません。SUM(IF(AND(条件1, 条件2), 値, 0)) のように SUM, IF, AND を組み合わせて下さい。";
        private const string SumProductHelp = "SUMPRODUCT 関数はありません。SUMPRODUCT(配列1, 配列2) は SUM(配列1 * 配列2) のようにして下さい。配列には ([数量] > 5) のような条件も指定出来ます。";

        #region 基本数学関数
        [Function(ParamCount = 1)]
        [FunctionUsage("絶対値", "数値*", "数値*", "絶対値を返します。", true)]
        public static ParseResult Abs(FunctionArgs args) {
            return FunctionHelper.ParseMathFunc(args, Math.Abs);
        }

        [Function(ParamMin = 1, ParamMax = 2)]
        [FunctionUsage("切り上げ(単位指定)", "数値*, [基準値*]", "数値*", "基準値の単位で切り上げます。例えば、基準値に500を指定すると、0, 500, 1000, 1500 といった単位で切り上げます。基準値を省略すると 1 と見なし整数への切り上げとなります。数値が負の場合は値が大きくなる方向へ切り上げますが、基準値に負の値を指定すると 0 から遠い方向へ切り上げ(絶対値で考えての切り上げ)を行います。この関数は Excel の CEILING.MATH(数値, 基準値, 基準値<0) と同じ振る舞いをします。", true)]
        public static ParseResult Ceiling(FunctionArgs args) {
            // With one argument the value is rounded up to an integer; with two, the unit goes
            // through AdjustUnits, e.g. CEILING(1234, 500): 1234/500 = 2.468, ceiling 3, times 500
            // gives 1500.
            if (args.ParamCount == 1) {
                return FunctionHelper.ParseMathFunc(args, CeilingEx);
            } else {
                return FunctionHelper.ParseMathFunc2(args, CeilingFunc);
            }
        }

        /// <summary>
        /// The sign rules come from AdjustUnits: for -1234 with unit 500 the quotient is -2.468,
        /// which rounds up to -2, giving -1000; for -1234 with unit -500 the quotient is 2.468,
        /// which rounds up to 3, giving -1500, away from zero.
        /// </summary>
        private static double CeilingFunc(double num, double unit) {
            return AdjustUnits(num, unit, CeilingEx);
        }

        [Function(ParamCount = 1)]
        [FunctionUsage("ラジアン→度", "ラジアン*", "数値*", "ラジアンを度に変換します。", true)]
        public static ParseResult Degrees(FunctionArgs args) {
            return FunctionHelper.ParseMathFunc(args, DegreesFunc);
        }

        private static double DegreesFunc(double rad) {
            // For example π radians gives 180.
            return rad * 180.0 / Math.PI;
        }

        [Function(ParamCount = 1)]
        [FunctionUsage("e のべき乗", "数値*", "数値*", "自然対数の底 e のべき乗を返します。", true)]
        public static ParseResult Exp(FunctionArgs args) {
            return FunctionHelper.ParseMathFunc(args, Math.Exp);
        }

        [Function(ParamCount = 1)]
        [FunctionUsage("階乗", "数値*", "数値*", "数値の階乗を返します。例えば 5 の場合は 1*2*3*4*5=120 となります。", true)]
        public static ParseResult Fact(FunctionArgs args) {
            return FunctionHelper.ParseMathFunc(args, FactFunc);
        }

        /// <summary>
        /// The loop multiplies 2, 3, … while i does not exceed d, so a fractional argument acts as
        /// if truncated: 3.5 gives 2*3 = 6, and 0 or 1 give 1. The loop stops once the product
        /// overflows to infinity, which happens past 170, so a huge argument ends early instead of
        /// counting all the way to d.
        /// </summary>
        private static double FactFunc(double d) {
            if (d < 0) {
                throw CalculationHelper.ArgumentRuntimeError("FACT の引数が負です。");
            }
            double result = 1;
            for (int i = 2; i <= d && !double.IsInfinity(result); i++) {
                result *= i;
            }
            return result;
        }

        [Function(ParamMin = 1, ParamMax = 2)]
        [FunctionUsage("切り捨て(単位指定)", "数値*, [基準値*]", "数値*", "基準値の単位で切り捨てます。例えば、基準値に500を指定すると、0, 500, 1000, 1500 といった単位で切り捨てます。基準値を省略すると 1 と見なし整数への切り捨てとなります。数値が負の場合は値が小さくなる方向へ切り捨てますが、基準値に負の値を指定すると 0 に近い方向へ切り捨て(絶対値で考えての切り捨て)を行います。この関数は Excel の FLOOR.MATH(数値, 基準値, 基準値<0) と同じ振る舞いをします。", true)]
        public static ParseResult Floor(FunctionArgs args) {
            if (args.ParamCount == 1) {
                return FunctionHelper.ParseMathFunc(args, FloorEx);
            } else {
                return FunctionHelper.ParseMathFunc2(args, FloorFunc);
            }
        }

        /// <summary>
        /// Mirror of CeilingFunc: -1234 with unit 500 gives floor(-2.468) = -3, so -1500; with unit
        /// -500 the quotient is 2.468, floor 2, giving -1000, toward zero.
        /// </summary>
        private static double FloorFunc(double num, double unit) {
            return AdjustUnits(num, unit, FloorEx);
        }

        [Function(ParamCount = 1)]
        [FunctionUsage("整数", "数値*", "数値*", "指定の数値を超えない最も大きな整数を返します。例えば、INT(2.9)=2, INT(-1.8)=-2 です。-1.8 を -1 にするには TRUNC を使って下さい。", true)]
        public static ParseResult Int(FunctionArgs args) {
            // INT is the one-argument FLOOR: FloorEx(-1.8) is -2, whereas TRUNC gives -1.
            return FunctionHelper.ParseMathFunc(args, FloorEx);
        }

        [Function(ParamCount = 1)]
        [FunctionUsage("自然対数", "数値*", "数値*", "自然対数(eを底とする対数)を返します。", true)]
        public static ParseResult Ln(FunctionArgs args) {
            return FunctionHelper.ParseMathFunc(args, Math.Log);
        }

        [Function(ParamMin = 1, ParamMax = 2)]
        [FunctionUsage("対数", "数値*, [底*]", "数値*", "指定された数を底とする数値の対数を返します。 底を省略すると、10を指定したと見なされます。", true)]
        public static ParseResult Log(FunctionArgs args) {
            if (args.ParamCount == 1) {
                return FunctionHelper.ParseMathFunc(args, Math.Log10); // 自然対数ではないので注意!
            } else {
                // Two arguments map to Math.Log(value, base), so the first argument is the number
                // and the second is the base.
                return FunctionHelper.ParseMathFunc2(args, Math.Log);
            }
        }

        [Function(ParamCount = 1)]
        [FunctionUsage("常用対数", "数値*", "数値*", "常用対数(10を底とする対数)を返します。", true)]
        public static ParseResult Log10(FunctionArgs args) {
            return FunctionHelper.ParseMathFunc(args, Math.Log10);
        }

        [Function(ParamCount = 2)]
        [FunctionUsage("剰余", "数値*, 除数*", "数値*", "数値を除数で割ったときの剰余を返します。 戻り値は除数と同じ符号になります。", true)]
        public static ParseResult Mod(FunctionArgs args) {
            return FunctionHelper.ParseMathFunc2(args, ModFunc);
        }

        /// <summary>
        /// C#'s % keeps the sign of the dividend, so a remainder whose sign differs from the
        /// divisor's is shifted by one divisor: -7 mod 3 gives -1 from %, then 3 + -1 = 2; 7 mod -3
        /// gives 1, then -3 + 1 = -2. A zero divisor is rejected before dividing.
        /// </summary>
        private static double ModFunc(double d1, double d2) {
            if (d2 == 0) {
                throw CalculationHelper.ArgumentRuntimeError("MOD の除数が 0 です。");
            }
            double ret = d1 % d2;
            if (ret * d2 < 0) {
                return d2 + ret;
            } else {
                return ret;
            }
        }

        [Function(ParamCount = 2)]
        [FunctionUsage("指定倍数に丸め", "数値*, 倍数*", "数値*", "指定された値の倍数になるように数値を丸めます。数値を倍数で割った余りが倍数の半分以上である場合は、0 から遠い方の値に丸められます。", true)]
        public static ParseResult Mround(FunctionArgs args) {
            return FunctionHelper.ParseMathFunc2(args, MroundFunc);
        }

        private static double MroundFunc(double num, double unit) {
            // The quotient is rounded half away from zero: 7 with multiple 3 gives 2.333 → 2 → 6,
            // and 7.5 gives 2.5 → 3 → 9. A multiple of 0 yields 0 through AdjustUnits.
            return AdjustUnits(num, unit, d => RoundEx(d, 0, MidpointRounding.AwayFromZero));
        }

        [Function(ParamCount = 0)]
        [FunctionUsage("円周率", "", "数値", "円周率πの近似値を返します。", true)]
        public static ParseResult Pi(FunctionArgs args) {
            // Takes no arguments: the value is the constant Math.PI, with number cell info and
            // layer 0.
            return FunctionHelper.GetParseResultForFunction(context => CalculationValue.Get(Math.PI), FunctionHelper.CellInfo(DataType.Number), 0, args, false);
        }

        [Function(ParamCount = 2)]
        [FunctionUsage("べき乗", "数値*, 指数*", "数値*", "数値のべき乗を返します。", true)]
        public static ParseResult Power(FunctionArgs args) {
            return FunctionHelper.ParseMathFunc2(args, Math.Pow);
        }

        [Function(ParamMin = 1)]
        [FunctionUsage("積算", "数値1*, [数値2*], ...", "数値", "すべての数値を積算した値を返します。空白セルは無視します。", true)]
        public static ParseResult Product(FunctionArgs args) {
            // Empty cells are skipped inside the closure rather than multiplied in, and product
            // and hasValue are declared inside the evaluation lambda, so each evaluation starts
            // again from 1 and false.
            var ptArgDic = args.GetArgValues(true, CalcValueType.Number);

            return FunctionHelper.GetParseResultForFunction(context => {
                double product = 1.0;
                bool hasValue = false;
                Action<ICalculationValue> func = value => {
                    if (value.IsEmpty) {
                        return;
                    }
                    product *= value.Number;
                    hasValue = true;
                };
                FunctionHelper.ArrayTraverse(context, ptArgDic, func);
                // If every value was empty, the result is the empty value, not 1.
                if (!hasValue) {
                    return FunctionHelper.EmptyValue();
                }
                return FunctionHelper.Value(product);
            }, FunctionHelper.CellInfo(DataType.Number), 0, args, false);
        }

        [Function(ParamCount = 1)]
        [FunctionUsage("度→ラジアン", "度*", "数値*", "度をラジアンに変換します。", true)]
        public static ParseResult Radians(FunctionArgs args) {
            return FunctionHelper.ParseMathFunc(args, RadiansFunc);
        }

        private static double RadiansFunc(double deg) {
            return deg * Math.PI / 180.0;
        }

        [Function(ParamMin = 1, ParamMax = 3)]
        [FunctionUsage("四捨五入/偶数丸め", "数値*, [小数点以下桁数*], [モード*]", "数値*", "数値を指定の桁数で四捨五入、または、最近接偶数への丸め(銀行丸め)を行います。小数点以下桁数を省略すると 0(整数)と見なします。モードで四捨五入か偶数丸めかを指定します。省略時は四捨五入です。\n0 → 四捨五入 (Excel 関数の動作)\n1 → 偶数丸め (Excel VBA の動作)", true)]
        public static ParseResult Round(FunctionArgs args) {
            // Each count from ParamMin to ParamMax has its own case; any other count falls through
            // to the program error below.
            switch (args.ParamCount) {
            case 1:
                return FunctionHelper.ParseMathFunc(args, d => RoundEx(d, 0, MidpointRounding.AwayFromZero));
            case 2:
                return FunctionHelper.ParseMathFunc2(args, RoundFunc2, 1);
            case 3:
                return FunctionHelper.ParseMathFunc3(args, RoundFunc3, 1);
            }
            throw CalculationHelper.ProgramError($"引数の数が不正：{args.ParamCount}");
        }

        private static double RoundFunc2(double num, double keta) {
            // The cast cuts the digit count toward zero, so 1.9 digits behaves as 1.
            int ketaInt = (int)keta;
            return RoundFuncInternal(num, ketaInt, MidpointRounding.AwayFromZero);
        }

        private static double RoundFunc3(double num, double keta, double mode) {
            int ketaInt = (int)keta;
            // Only a mode of exactly 0 selects half away from zero; any other value, such as 2 or
            // 0.5, selects rounding to even.
            MidpointRounding type = (mode == 0) ? MidpointRounding.AwayFromZero : MidpointRounding.ToEven;
            return RoundFuncInternal(num, ketaInt, type);
        }

        /// <summary>
        /// Non-negative digits go straight to Math.Round, which throws ArgumentOutOfRangeException
        /// above 15, and that exception becomes a ROUND argument error. Negative digits round to
        /// tens, hundreds and so on through AdjustDigits: 1250 with -2 is scaled by 0.01 to 12.5,
        /// rounded to 13 (or to 12 when rounding to even), then scaled back to 1300 (or 1200).
        /// </summary>
        private static double RoundFuncInternal(double num, int ketaInt, MidpointRounding midpointRounding) {
            try {
                if (ketaInt >= 0) {
                    return RoundEx(num, ketaInt, midpointRounding);
                }
                return AdjustDigits(num, ketaInt, d => RoundEx(d, 0, midpointRounding));
            } catch (ArgumentOutOfRangeException) {
                throw CalculationHelper.ArgumentRuntimeError($"ROUND の桁数が不正です：{ketaInt}");
            }
        }

        private static double RoundEx(double d, int digits, MidpointRounding mode) {
            // ROUND, MROUND and the digit-scaled cases all reach Math.Round through this method,
            // so every one of them applies RoundToCompare first.
            return Math.Round(d.RoundToCompare(), digits, mode);
        }

        [Function(ParamMin = 1, ParamMax = 2)]
        [FunctionUsage("切り捨て(桁数指定)", "数値*, [小数点以下桁数*]", "数値*", "数値を指定の桁数で切り捨てます。小数点以下桁数を省略すると 0(整数)と見なします。数値が負の場合、0 に近い方へ切り捨てます。負の場合の切り捨て動作を指定するには FLOOR 関数を使って下さい。", true)]
        public static ParseResult RoundDown(FunctionArgs args) {
            if (args.ParamCount == 1) {
                return FunctionHelper.ParseMathFunc(args, TruncateEx);
            } else {
                return FunctionHelper.ParseMathFunc2(args, RoundDownFunc, 1);
            }
        }

        private static double RoundDownFunc(double num, double keta) {
            // Truncation goes toward zero after scaling: 3.147 with 2 digits → 314.7 → 314 → 3.14,
            // and -3.147 gives -3.14.
            return AdjustDigits(num, (int)keta, TruncateEx);
        }

        private static double TruncateEx(double d) {
            return Math.Truncate(d.RoundToCompare());
        }

        [Function(ParamMin = 1, ParamMax = 2)]
        [FunctionUsage("切り上げ(桁数指定)", "数値*, [小数点以下桁数*]", "数値*", "数値を指定の桁数で切り上げます。小数点以下桁数を省略すると 0(整数)と見なします。数値が負の場合、0 から遠い方へ切り上げます。負の場合の切り上げ動作を指定するには CEILING 関数を使って下さい。", true)]
        public static ParseResult RoundUp(FunctionArgs args) {
            if (args.ParamCount == 1) {
                return FunctionHelper.ParseMathFunc(args, RoundUpFunc1);
            } else {
                return FunctionHelper.ParseMathFunc2(args, RoundUpFunc2, 1);
            }
        }

        /// <summary>
        /// Rounds away from zero: positive values go up with CeilingEx, while zero and negative
        /// values go down with FloorEx, so -1.2 becomes -2.
        /// </summary>
        private static double RoundUpFunc1(double num) {
            if (num > 0) {
                return CeilingEx(num);
            }
            return FloorEx(num);
        }

        private static double CeilingEx(double d) {
            return Math.Ceiling(d.RoundToCompare());
        }

        private static double FloorEx(double d) {
            return Math.Floor(d.RoundToCompare());
        }

        private static double RoundUpFunc2(double num, double keta) {
            // The direction is chosen from the unscaled number, which has the same sign as the
            // scaled one because pow is positive: 1.231 with 2 digits → 123.1 → 124 → 1.24, and
            // -1.231 gives -1.24.
            Func<double, double> calcFunc;
            if (num > 0) {
                calcFunc = CeilingEx;
            } else {
                calcFunc = FloorEx;
            }
            return AdjustDigits(num, (int)keta, calcFunc);
        }

        [Function(ParamCount = 1)]
        [FunctionUsage("正負調査", "数値*", "数値*", "数値の正負を調べます。戻り値は数値が正の数のときは 1、0 のときは 0、負の数のときは -1 となります。", true)]
        public static ParseResult Sign(FunctionArgs args) {
            // Math.Sign returns an int of -1, 0 or 1, which is widened here to double.
            return FunctionHelper.ParseMathFunc(args, num => Math.Sign(num));
        }

        [Function(ParamCount = 1)]
        [FunctionUsage("平方根", "数値*", "数値*", "平方根を返します。", true)]
        public static ParseResult Sqrt(FunctionArgs args) {
            return FunctionHelper.ParseMathFunc(args, Math.Sqrt);
        }

        [Function(ParamCount = 1)]
        [FunctionUsage("π倍の平方根", "数値*", "数値*", "(数値 * π) の平方根を返します。", true)]
        public static ParseResult SqrtPi(FunctionArgs args) {
            // The product is taken before the square root, so SQRTPI(2) is √(2π), about 2.507.
            return FunctionHelper.ParseMathFunc(args, num => Math.Sqrt(num * Math.PI));
        }

        [Function(ParamMin = 1)]
        [FunctionUsage("合計", "数値1*, [数値2*], ...", "数値", "数値の合計を返します。", true)]
        public static ParseResult Sum(FunctionArgs args) {
            // Works like PRODUCT, but the cell info comes from the arguments through
            // GetNumberCellDataInfo instead of a fixed number type.
            var ptArgDic = args.GetArgValues(true, CalcValueType.Number);
            var cellInfo = args.GetNumberCellDataInfo();

            return FunctionHelper.GetParseResultForFunction(context => {
                double sum = 0.0;
                bool hasValue = false;
                Action<ICalculationValue> func = value => {
                    if (value.IsEmpty) {
                        return;
                    }
                    sum += value.Number;
                    hasValue = true;
                };
                FunctionHelper.ArrayTraverse(context, ptArgDic, func);
                // A sum over only empty values gives the empty value, not 0.
                if (!hasValue) {
                    return FunctionHelper.EmptyValue();
                }
                return FunctionHelper.Value(sum);
            }, cellInfo, 0, args, false);
        }

        [Function]
        [FunctionUsage("条件付き合計", "", "", SumIfHelp)]
        public static ParseResult SumIf(FunctionArgs args) {
            // Thrown as a syntax error, so the formula fails while parsing, and the help text
            // points to the SUM and IF form.
            throw ParserHelper.SyntaxParseError(SumIfHelp);
        }

        [Function]
        [FunctionUsage("複数条件付き合計", "", "", SumIfsHelp)]
        public static ParseResult SumIfs(FunctionArgs args) {
            throw ParserHelper.SyntaxParseError(SumIfsHelp);
        }

        [Function]
        [FunctionUsage("積の合計", "", "", SumProductHelp)]
        public static ParseResult SumProduct(FunctionArgs args) {
            throw ParserHelper.SyntaxParseError(SumProductHelp);
        }

        [Function(ParamMin = 1, ParamMax = 2)]
        [FunctionUsage("小数部切り捨て", "数値*, [小数点以下桁数*]", "数値*", "指定桁数以降の小数部を切り捨てた値を返します。桁数を省略すると 0(整数) と見なします。例えば、TRUNC(2.9)=2, TRUNC(-1.8)=-1 です。", true)]
        public static ParseResult Trunc(FunctionArgs args) {
            var ptArgDic = args.GetArgValues(true, CalcValueType.Number);

            bool hasKeta = args.ParamCount > 1;
            // The result's cell info uses the digit count only when GetConstSingleValue(1) returns
            // a value; otherwise the null-conditional passes null.
            var cellInfo = FunctionHelper.GetNumberCellInfo((int?)ptArgDic.GetConstSingleValue(1)?.Number);

            return FunctionHelper.GetParseResultForFunction(context => {
                // Rather than folding all the values, TRUNC hands this lambda to ArrayConvert
                // together with ptArgDic.MaxLayer. The lambda reads the number at index 0 and,
                // only when a second argument was given, the digits at index 1.
                Func<ICalculationValue[], ICalculationValue> func = array => {
                    double num = array[0].Number;
                    if (hasKeta) {
                        double keta = array[1].Number;
                        return FunctionHelper.Value(TruncFunc(num, keta));
                    } else {
                        return FunctionHelper.Value(TruncateEx(num));
                    }
                };
                return FunctionHelper.ArrayConvert(context, ptArgDic, func);
            }, cellInfo, ptArgDic.MaxLayer, args, false);
        }

        private static double TruncFunc(double num, double keta) {
            // Truncates the same way as ROUNDDOWN: -1.89 with 1 digit → -18.9 → -18 → -1.8.
            return AdjustDigits(num, (int)keta, TruncateEx);
        }

        /// <summary>
        /// 小数点の位置を調整して int, double の切り上げ・切り捨てを行う場合の共通処理
        /// </summary>
        private static double AdjustDigits(double num, int keta, Func<double, double> calcFunc) {
            // A nonzero keta shifts the decimal point by 10^keta before calcFunc and shifts it
            // back afterward. A positive keta keeps decimals, and a negative keta works on tens
            // and above (keta -1 gives pow 0.1). A keta of zero calls calcFunc directly.
            if (keta == 0) {
                return calcFunc.Invoke(num);
            }
            double pow = Math.Pow(10, keta);
            return calcFunc.Invoke(num * pow) / pow;
        }

        /// <summary>
        /// 単位数の倍数で丸めを行う場合の共通処理
        /// </summary>
        private static double AdjustUnits(double num, double units, Func<double, double> calcFunc) {
            // A unit of 1 calls calcFunc directly, and a unit of 0 returns 0 without dividing.
            if (units == 1) {
                return calcFunc.Invoke(num);
            }
            if (units == 0) {
                return 0;
            }
            // The unit's sign is dropped only for positive numbers. For zero or negative numbers,
            // a negative unit flips the quotient's sign, which turns ceiling into rounding away
            // from zero and floor into rounding toward zero.
            if (num > 0) {
                units = Math.Abs(units);
            }
            return calcFunc.Invoke(num / units) * units;
        }
        #endregion
    }
}
