namespace UtilitiesLib.IO {
	/// <summary>FileUtility.WriteContent/ReadContentで読み書きする、バージョン付きのバイト列の並び</summary>
	public class FileContent {
		public short Version { get; }

		/// <summary>
		/// Each element is stored with its own 4-byte length. ReadContent does not check Version.
		/// </summary>
		public byte[][] DataArray { get; }

		public FileContent(short version, byte[][] dataArray) {
			Version = version;
			DataArray = dataArray;
		}
	}
}
