/*
 * Gathers the factories for calculation exceptions with shared constants and the function delegate
 * type; the Throw variants throw the built exception and never return.
 */
using DataStructure.Calculation.Function;
using System;

namespace DataStructure.Calculation
{
	public static class CalculationHelper
	{
		public static readonly DateTime BaseDateTime = new DateTime(1899, 12, 30);//https://support.office.com/ja-jp/article/excel-と-quattro-pro-のシリアル値の違い-a6e1c2b6-b0a9-4b01-a9eb-806a66f3d30d

		public const string DeletedItemName = "###";

		public delegate ICalculationValue CalculationFunc(CalculationContext context);

		/// <summary>
		/// The generic return type lets a throw stand where a value of type T is expected, such as
		/// one arm of a conditional expression.
		/// </summary>
		public static T ThrowProgramError<T>(string msg)
		{
			throw ProgramError(msg);
		}

		public static CalculationProgramException ProgramError(string msg)
		{
			return new CalculationProgramException(msg);
		}

		public static T ThrowRuntimeError<T>(CalculationException.ErrorType type, string msg)
		{
			throw RuntimeError(type, msg);
		}

		public static CalculationRuntimeException RuntimeError(CalculationException.ErrorType type, string userMsg)
		{
			return new CalculationRuntimeException(type) {UserMsg = userMsg};
		}

		public static CalculationRuntimeException ArgumentRuntimeError(string userMsg)
		{
			return new CalculationRuntimeException(CalculationException.ErrorType.InvalidArgument) {UserMsg = userMsg};
		}

		internal static CalculationRuntimeException NARuntimeError(FunctionArgs args)
		{
			string message = "関数 " + args.Identifier + " にて該当する値が見つかりません。";
			return new CalculationRuntimeException(CalculationException.ErrorType.NotApplicable) {UserMsg = message};
		}

		/// <summary>
		/// Parse and program errors count as unexpected. Runtime errors, which come from the user's
		/// expression, do not, and neither does any other subclass.
		/// </summary>
		public static bool IsUnexpectedRuntimeException(CalculationException e)
		{
			if(e is CalculationParseException || e is CalculationProgramException)
				return true;
			return false;
		}
	}
}
