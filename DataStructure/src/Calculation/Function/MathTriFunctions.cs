/*
 * Exposes the trigonometric and hyperbolic formula functions by passing the matching System.Math
 * method to FunctionHelper.ParseMathFunc, or to ParseMathFunc2 for ATAN2, which builds the result
 * from the arguments. Angles are in radians, as in System.Math; DEGREES and RADIANS in the math
 * functions convert them.
 */
using System;

namespace DataStructure.Calculation.Function {
	/// <summary>
	/// 関数群 (MathTri)
	/// </summary>
	[FunctionCategory(FunctionCategory.Math)]
	class MathTriFunctions {

		#region 三角関数
		[Function(ParamCount = 1)]
		[FunctionUsage("逆余弦", "数値*", "数値*", "逆余弦(アークコサイン)を返します。", true)]
		public static ParseResult Acos(FunctionArgs args) {
			// Math.Acos and Math.Asin return NaN for inputs outside -1 to 1 rather than throwing.
			return FunctionHelper.ParseMathFunc(args, Math.Acos);
		}

		[Function(ParamCount = 1)]
		[FunctionUsage("逆正弦", "数値*", "数値*", "逆正弦(アークサイン)を返します。", true)]
		public static ParseResult Asin(FunctionArgs args) {
			return FunctionHelper.ParseMathFunc(args, Math.Asin);
		}

		[Function(ParamCount = 1)]
		[FunctionUsage("逆正接", "数値*", "数値*", "逆正接(アークタンジェント)を返します。", true)]
		public static ParseResult Atan(FunctionArgs args) {
			// ATAN returns an angle between -π/2 and π/2, while ATAN2 below covers the full circle
			// using the point's quadrant.
			return FunctionHelper.ParseMathFunc(args, Math.Atan);
		}

		[Function(ParamCount = 2)]
		[FunctionUsage("逆正接(x,y座標)", "x座標*, y座標*", "数値*", "指定された x 座標と y 座標の逆正接(アークタンジェント)を返します。", true)]
		public static ParseResult Atan2(FunctionArgs args) {
			// The first formula argument is x and the second is y, so they are passed to
			// Math.Atan2 in (y, x) order.
			return FunctionHelper.ParseMathFunc2(args, (x, y) => Math.Atan2(y, x));
		}

		[Function(ParamCount = 1)]
		[FunctionUsage("余弦", "数値*", "数値*", "余弦(コサイン)を返します。", true)]
		public static ParseResult Cos(FunctionArgs args) {
			return FunctionHelper.ParseMathFunc(args, Math.Cos);
		}

		[Function(ParamCount = 1)]
		[FunctionUsage("双曲線余弦", "数値*", "数値*", "双曲線余弦(ハイパーボリックコサイン)を返します。", true)]
		public static ParseResult Cosh(FunctionArgs args) {
			// Math.Cosh and Math.Sinh overflow to infinity for large inputs such as 1000.
			return FunctionHelper.ParseMathFunc(args, Math.Cosh);
		}

		[Function(ParamCount = 1)]
		[FunctionUsage("正弦", "数値*", "数値*", "正弦(サイン)を返します。", true)]
		public static ParseResult Sin(FunctionArgs args) {
			return FunctionHelper.ParseMathFunc(args, Math.Sin);
		}

		[Function(ParamCount = 1)]
		[FunctionUsage("双曲線正弦", "数値*", "数値*", "双曲線正弦(ハイパーボリックサイン)を返します。", true)]
		public static ParseResult Sinh(FunctionArgs args) {
			return FunctionHelper.ParseMathFunc(args, Math.Sinh);
		}

		[Function(ParamCount = 1)]
		[FunctionUsage("正接", "数値*", "数値*", "正接(タンジェント)を返します。", true)]
		public static ParseResult Tan(FunctionArgs args) {
			// π/2 is not exact in double, so Math.Tan of it gives a very large finite value rather
			// than infinity.
			return FunctionHelper.ParseMathFunc(args, Math.Tan);
		}

		[Function(ParamCount = 1)]
		[FunctionUsage("双曲線正接", "数値*", "数値*", "双曲線正接(ハイパーボリックタンジェント)を返します。", true)]
		public static ParseResult Tanh(FunctionArgs args) {
			return FunctionHelper.ParseMathFunc(args, Math.Tanh);
		}
		#endregion

	}
}
