using System;
using System.Linq;
using System.Threading;

namespace UtilitiesLib {
	/// <summary>例外に対する拡張メソッド</summary>
	public static class ExceptionExtensions {
		/// <summary>catchして処理を続けてよい例外かを判定する。プロセスの継続が危うい例外はfalse</summary>
		public static bool CanCatch(this Exception e) =>
			!(e is OutOfMemoryException || e is StackOverflowException || e is ThreadAbortException || e is AccessViolationException);

		/// <summary>自身または内部例外に、指定した型の例外があるかを判定する</summary>
		public static bool HasInnerException(this Exception? e, Type type) {
			// InnerException of an AggregateException holds only its first inner exception, so
			// every one is searched recursively.
			for (; e != null; e = e.InnerException) {
				if (type.IsInstanceOfType(e)) return true;
				if (e is AggregateException ae && ae.InnerExceptions.Any(inner => inner.HasInnerException(type))) return true;
			}
			return false;
		}
	}
}
