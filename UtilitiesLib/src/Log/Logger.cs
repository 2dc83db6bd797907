using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace UtilitiesLib.Log {
	/// <summary>
	/// 名前付きのデバッグログ。出力先はTrace。子ロガーは親の名前と有効/無効を引き継ぐ。
	/// </summary>
	public class Logger {
		/// <summary>
		/// LockObj guards LoggerDic and also every logger's _lastTime, so Get and WriteLine share
		/// one lock.
		/// </summary>
		private static readonly object LockObj = new object();
		private static readonly Dictionary<string, Logger> LoggerDic = new Dictionary<string, Logger>();
		private static Thread? _dispatcherThread;

		/// <summary>すべてのロガーの親。TimeとSpanの設定は全ロガーの出力に使われる</summary>
		public static Logger Root { get; } = new Logger(null, "", true);

		private readonly Logger? _parent;
		/// <summary>
		/// Null means inherit from the parent. Root is created with true, so the chain always ends
		/// in a value.
		/// </summary>
		private readonly bool? _enabled;
		/// <summary>
		/// The first line's Span is measured from when this logger was created.
		/// </summary>
		private DateTime _lastTime = DateTime.Now;

		public string Name { get; }

		/// <summary>行頭に時刻を付けるか</summary>
		public bool Time { get; set; } = true;

		/// <summary>行頭に前回出力からの経過時間を付けるか</summary>
		public bool Span { get; set; } = true;

		/// <summary>自身の指定がなければ親の設定を使う</summary>
		public bool Enabled => _enabled ?? _parent?.Enabled ?? true;

		private Logger(Logger? parent, string name, bool? enabled) {
			_parent = parent;
			Name = name;
			_enabled = enabled;
		}

		public static Logger Get() => Root;

		/// <summary>名前ごとに一つのロガーを返す。enabledがnullなら親(Root)に従う</summary>
		public static Logger Get(string name, bool? enabled = null) {
			lock (LockObj) {
				if (!LoggerDic.TryGetValue(name, out var logger)) {
					// A logger from Get is always a direct child of Root, even if its name
					// contains dots.
					logger = new Logger(Root, name, enabled);
					LoggerDic[name] = logger;
				}
				return logger;
			}
		}

		/// <summary>
		/// GetChild is not cached: each call returns a new logger with its own _lastTime, and it is
		/// not registered in LoggerDic.
		/// </summary>
		public Logger GetChild(string name, bool? enabled = null) =>
			new Logger(this, Name.Length == 0 ? name : Name + "." + name, enabled);

		/// <summary>UIスレッドを登録する。そのスレッドからの出力には[UI]が付く</summary>
		public static void SetDispatcher(Thread thread) {
			_dispatcherThread = thread;
		}

		/// <summary>ログ行の時刻表記</summary>
		public static string GetLogString(DateTime dateTime) => dateTime.ToString("yyyy/MM/dd HH:mm:ss.fff");

		public void WriteLine(string str) {
			if (!Enabled) return;
			var now = DateTime.Now;
			var buf = new StringBuilder();
			lock (LockObj) {
				// Time and Span are read from Root, not from this logger, so setting them on a
				// child has no effect.
				if (Root.Time) buf.Append(GetLogString(now)).Append(' ');
				// The cast truncates, so 1.9 ms is printed as "+1ms".
				if (Root.Span) buf.Append('+').Append((int)(now - _lastTime).TotalMilliseconds).Append("ms ");
				_lastTime = now;
			}
			var thread = Thread.CurrentThread;
			// Until SetDispatcher is called, every line shows the managed thread id.
			buf.Append(thread == _dispatcherThread ? "[UI]" : "[" + thread.ManagedThreadId + "]");
			if (Name.Length > 0) buf.Append('[').Append(Name).Append(']');
			buf.Append(' ').Append(str);
			Trace.WriteLine(buf.ToString());
		}

		public void WriteLine(string format, params object[] args) {
			// Enabled is checked before formatting, so a disabled logger skips string.Format.
			if (!Enabled) return;
			WriteLine(string.Format(format, args));
		}
	}
}
