using System.Diagnostics;
using UtilitiesLib.IO;

namespace UtilitiesLib.Debugging {
	/// <summary>デバッグ出力(Debug)に書き出すIWriter</summary>
	public class DumpWriter : IWriter {
		/// <summary>
		/// Debug calls are removed when the build lacks DEBUG, string.Format included, so this
		/// writer then prints nothing.
		/// </summary>
		public void WriteLine(string str) => Debug.WriteLine(str);

		public void Write(string str) => Debug.Write(str);

		public void WriteLine(string format, params object[] args) => Debug.WriteLine(string.Format(format, args));

		public void Write(string format, params object[] args) => Debug.Write(string.Format(format, args));
	}
}
