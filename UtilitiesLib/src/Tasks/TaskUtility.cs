using System;
using System.Threading.Tasks;

namespace UtilitiesLib.Tasks {
	/// <summary>Taskのユーティリティ</summary>
	public static class TaskUtility {
		/// <summary>
		/// 非同期処理を同期的に完了まで待つ。呼び出し元の同期コンテキストを使わないよう、スレッドプールで実行する。
		/// 例外はAggregateExceptionに包まずにそのまま投げる。
		/// </summary>
		public static void RunSync(Func<Task> func) => Task.Run(func).GetAwaiter().GetResult();

		/// <inheritdoc cref="RunSync(Func{Task})"/>
		public static T RunSync<T>(Func<Task<T>> func) => Task.Run(func).GetAwaiter().GetResult();
	}

	/// <summary>Taskに対する拡張メソッド</summary>
	public static class TaskExtensions {
		/// <summary>完了を待って結果を返す。呼び出し元の同期コンテキストに戻る</summary>
		public static async Task<T> WaitAsync<T>(this Task<T> task) => await task;
	}
}
