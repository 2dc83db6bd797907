/*
 * Defines the calculation exception family: an abstract base carrying an ErrorType and a
 * user-facing message, with program, parse and runtime subclasses. The parse and runtime
 * subclasses rebuild Message by joining the base message, UserMsg and, for parse errors, each
 * diagnostic message, separated by newlines.
 */
using Infragistics.Documents.Parsing;
using System.Collections.Generic;

namespace DataStructure.Calculation
{
	public abstract class CalculationException : DataStructureException
	{
		public override Kind ExceptionKind => Kind.Calculation;

		public enum ErrorType
		{
			InvalidSyntax,
			InvalidOperation,
			InvalidArgument,
			InvalidResult,
			CircularReference,
			NotApplicable,
			DoubleNaN,
			DoubleInfinity,
			ErrorValue,
			RefItem,
			User,						                    //ユーザーエラーは、現在(2020/1/27)の規約だと使わないと思われます。
			Fatal,						                    //Bug報告してしまう。
		}

		public ErrorType Type { get; }

		/// <summary>ユーザ向けメッセージ</summary>
		public string UserMsg { get; set; }

		protected CalculationException(ErrorType type) { Type = type; }
		protected CalculationException(ErrorType type, string msg) : base(msg) { Type = type; }
	}

	/// <summary>
	/// プログラムのエラー。
	/// </summary>
	public class CalculationProgramException : CalculationException
	{
		public CalculationProgramException(string msg) : base(ErrorType.Fatal, msg)
		{
			// The technical msg goes to the base message, while UserMsg is always this fixed text.
			UserMsg = "予期せぬ計算エラーです。";
		}
	}

	/// <summary>演算式が解析できない</summary>
	public class CalculationParseException : CalculationException
	{
		public IField Field { get; set; }
		public bool HasCircularReference { get; set; }
		public NodeDiagnostic[] Diagnostics { get; set; }

		public override string Message
		{
			get
			{
				var builder = new List<string>();

				var msg = base.Message;
				// Empty parts are skipped, so a parse error with only UserMsg set yields just that
				// text; diagnostic messages are added without this check.
				if(!string.IsNullOrEmpty(msg))
					builder.Add(msg);

				if(!string.IsNullOrEmpty(this.UserMsg))
					builder.Add(this.UserMsg);

				if(this.Diagnostics != null)
				{
					foreach(var diagnostic in this.Diagnostics)
						builder.Add(diagnostic.Message);
				}
				// Example: base message "A", UserMsg "B" and one diagnostic "C" give "A\nB\nC".
				return string.Join("\n", builder);
			}
		}

		public CalculationParseException(ErrorType type) : base(type) { }
	}

	/// <summary>
	/// 実行のエラー。ユーザーが入力した式が悪い。(リテラルとか、日付の大小とか)
	/// </summary>
	public class CalculationRuntimeException : CalculationException
	{
		public override string Message
		{
			get
			{
				var builder = new List<string>();

				var msg = base.Message;
				if(!string.IsNullOrEmpty(msg))
					builder.Add(msg);

				if(!string.IsNullOrEmpty(this.UserMsg))
					builder.Add(this.UserMsg);

				return string.Join("\n", builder);
			}
		}

		/// <summary>
		/// Takes only a type; the text comes from UserMsg, which callers set afterwards, as
		/// CalculationHelper.RuntimeError does.
		/// </summary>
		public CalculationRuntimeException(ErrorType type) : base(type) { }
	}
}
