/*
 * Builds the comparison for one operator token while a conditional expression is parsed.
 * GetOperator first limits record operands to equality, then picks text or numeric comparison and
 * returns the matching run function plus left and right value getters that convert operands to the
 * chosen kind. Text comparison upper-cases both sides before String.Compare; numeric comparison
 * rounds both sides and orders empty values below every other value. Each run function turns the
 * -1/0/1 style result into a boolean calculation value.
 */
using System;
using DataStructure;
using DataStructure.Calculation;
using UtilitiesLib.Basic;

namespace DataStructure.Calculation
{
	/// <summary>
	/// 条件式の構文解析中に使用する比較演算子情報
	/// </summary>
	internal class ComparingOperator
	{
		public Func<ICalculationValue, ICalculationValue, ICalculationValue> RunFunc { get; private set; }

		/// <summary>左辺の値を取得</summary>
		public CalculationHelper.CalculationFunc LeftFunc { get; private set; }

		/// <summary>右辺の値を取得</summary>
		public CalculationHelper.CalculationFunc RightFunc { get; private set; }

		public static ComparingOperator GetOperator(string opName, ParseResult left, ParseResult right)
		{
			// Records can only be tested for equality; VerifyRecordCompare throws a parse error
			// for any other operator.
			if (left.CalcType == CalcValueType.Record || right.CalcType == CalcValueType.Record)
			{
				VerifyRecordCompare(opName);
			}

			//文字列型のデータは文字列として比較する
			bool isStringCompare = (
				(left.CalcType == CalcValueType.Text || right.CalcType == CalcValueType.Text) &&
				(left.CalcType == CalcValueType.Text || left.CellInfo.IsDataTypeUnspecified) &&
				(right.CalcType == CalcValueType.Text || right.CellInfo.IsDataTypeUnspecified));

			// Text comparison needs at least one Text side, and each side must be Text or of
			// unspecified type; e.g. Text vs Number compares as numbers, while Text vs an
			// unspecified operand compares as text.
			CalcValueType cellType = isStringCompare ? CalcValueType.Text : CalcValueType.Number;
			return new ComparingOperator
			{
				RunFunc = GetComparingRunFunc(opName, isStringCompare),
				// A record is compared by its id, which its Number gives, so it is taken as it is.
				LeftFunc = left.GetCalcFunc(left.CalcType == CalcValueType.Record ? null : cellType),
				RightFunc = right.GetCalcFunc(right.CalcType == CalcValueType.Record ? null : cellType)
			};
		}

		private static void VerifyRecordCompare(string opName)
		{
			// Only CompEQ and CompNE get through; every other token is rejected.
			if (opName == "CompEQ" || opName == "CompNE") { return; }

			throw ParserHelper.ParseError(CalculationException.ErrorType.InvalidOperation,
				"レコードの大小比較は出来ません。レコード比較は =, <> のみ可能です。");
		}

		private static Func<ICalculationValue, ICalculationValue, ICalculationValue> GetComparingRunFunc(
			string opName, bool isStringCompare)
		{
			// An unknown token name throws a program error, not a parse error, in both branches.
			if (isStringCompare)
			{
				switch (opName)
				{
					case "CompEQ":
						return RunEqString;
					case "CompGT":
						return RunGtString;
					case "CompGE":
						return RunGeString;
					case "CompLT":
						return RunLtString;
					case "CompLE":
						return RunLeString;
					case "CompNE":
						return RunNeString;
					default:
						throw CalculationHelper.ProgramError("比較Token不正: " + opName);
				}
			}
			else
			{
				switch (opName)
				{
					case "CompEQ":
						return RunEqDouble;
					case "CompGT":
						return RunGtDouble;
					case "CompGE":
						return RunGeDouble;
					case "CompLT":
						return RunLtDouble;
					case "CompLE":
						return RunLeDouble;
					case "CompNE":
						return RunNeDouble;
					default:
						throw CalculationHelper.ProgramError("比較Token不正: " + opName);
				}
			}
		}

		private static int CompareText(ICalculationValue leftVal, ICalculationValue rightVal)
		{
			// Upper-casing both sides makes the comparison ignore letter case; String.Compare then
			// orders by the current culture.
			return CompareString(leftVal.Text.ToUpper(), rightVal.Text.ToUpper());
		}

		public static int CompareString(string str1, string str2)
		{
			return String.Compare(str1, str2);
		}

		/// <summary>
		/// Each string/double pair differs only in the converter used and shares the same test on
		/// the sign of the comparison result.
		/// </summary>
		private static ICalculationValue RunEqString(ICalculationValue leftVal, ICalculationValue rightVal)
		{
			return CalculationValue.Get(CompareText(leftVal, rightVal) == 0);
		}

		private static ICalculationValue RunEqDouble(ICalculationValue leftVal, ICalculationValue rightVal)
		{
			return CalculationValue.Get(NumberCompare(leftVal, rightVal) == 0);
		}

		private static ICalculationValue RunGtString(ICalculationValue leftVal, ICalculationValue rightVal)
		{
			return CalculationValue.Get(CompareText(leftVal, rightVal) > 0);
		}

		private static ICalculationValue RunGtDouble(ICalculationValue leftVal, ICalculationValue rightVal)
		{
			return CalculationValue.Get(NumberCompare(leftVal, rightVal) > 0);
		}

		private static ICalculationValue RunGeString(ICalculationValue leftVal, ICalculationValue rightVal)
		{
			return CalculationValue.Get(CompareText(leftVal, rightVal) >= 0);
		}

		private static ICalculationValue RunGeDouble(ICalculationValue leftVal, ICalculationValue rightVal)
		{
			return CalculationValue.Get(NumberCompare(leftVal, rightVal) >= 0);
		}

		private static ICalculationValue RunLtString(ICalculationValue leftVal, ICalculationValue rightVal)
		{
			return CalculationValue.Get(CompareText(leftVal, rightVal) < 0);
		}

		private static ICalculationValue RunLtDouble(ICalculationValue leftVal, ICalculationValue rightVal)
		{
			return CalculationValue.Get(NumberCompare(leftVal, rightVal) < 0);
		}

		private static ICalculationValue RunLeString(ICalculationValue leftVal, ICalculationValue rightVal)
		{
			return CalculationValue.Get(CompareText(leftVal, rightVal) <= 0);
		}

		private static ICalculationValue RunLeDouble(ICalculationValue leftVal, ICalculationValue rightVal)
		{
			return CalculationValue.Get(NumberCompare(leftVal, rightVal) <= 0);
		}

		private static ICalculationValue RunNeString(ICalculationValue leftVal, ICalculationValue rightVal)
		{
			return CalculationValue.Get(CompareText(leftVal, rightVal) != 0);
		}

		private static ICalculationValue RunNeDouble(ICalculationValue leftVal, ICalculationValue rightVal)
		{
			return CalculationValue.Get(NumberCompare(leftVal, rightVal) != 0);
		}

		private static int NumberCompare(ICalculationValue leftVal, ICalculationValue rightVal)
		{
			// Both sides pass through ObjectUtility.RoundToCompare before subtracting, and the
			// sign of the difference gives the result; e.g. 2.5 vs 3 gives -1. Empties here are
			// the smallest values, unlike the sorter, which puts them last.
			if (!leftVal.IsEmpty && !rightVal.IsEmpty)
			{
				double diff = ObjectUtility.RoundToCompare(leftVal.Number) - ObjectUtility.RoundToCompare(rightVal.Number);
				return diff < 0 ? -1 : diff > 0 ? 1 : 0;
			}
			else if (leftVal.IsEmpty && rightVal.IsEmpty)
			{
				return 0;
			}
			else
			{
				// エンプティはその他全ての値より小さい
				return leftVal.IsEmpty ? -1 : 1;
			}
		}
	}
}
