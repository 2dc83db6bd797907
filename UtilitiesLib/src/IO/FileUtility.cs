using System;
using System.IO;
using System.Linq;
using System.Text;
using UtilitiesLib.Basic;

namespace UtilitiesLib.IO {
	/// <summary>ファイル操作のユーティリティ</summary>
	public static class FileUtility {
		/// <summary>WriteContentのファイルの先頭4バイト("BRCF")</summary>
		private const int ContentSignature = 0x46435242;

		private static readonly Encoding Utf8N = new UTF8Encoding(false);

		/// <summary>ファイルを置くフォルダがなければ作る</summary>
		public static void PreparePath(string path) {
			// GetFullPath makes a bare file name resolve to the current folder. dir is null only
			// for a root.
			var dir = Path.GetDirectoryName(Path.GetFullPath(path));
			if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
				Directory.CreateDirectory(dir);
		}

		/// <summary>ファイルを削除する。存在しないときや削除できないときは何もしない</summary>
		public static void SafeDeleteFile(string path) {
			try {
				if (File.Exists(path)) File.Delete(path);
			} catch (IOException) {
			} catch (UnauthorizedAccessException) {
			}
		}

		/// <summary>フォルダを中身ごと削除する。存在しないときや削除できないときは何もしない</summary>
		public static void SafeDeleteDirectory(string path) {
			try {
				if (Directory.Exists(path)) Directory.Delete(path, true);
			} catch (IOException) {
			} catch (UnauthorizedAccessException) {
			}
		}

		/// <summary>ファイルまたはフォルダ(中身ごと)を削除する。存在しなければ何もしない。失敗は例外</summary>
		public static void Delete(string path) {
			if (Directory.Exists(path)) Directory.Delete(path, true);
			else if (File.Exists(path)) File.Delete(path);
		}

		/// <summary>移動先にファイルがあれば置き換えて移動する</summary>
		public static void SafeMoveFile(string srcPath, string destPath) {
			PreparePath(destPath);
			// File.Move throws when the destination exists, so it is deleted first.
			if (File.Exists(destPath)) File.Delete(destPath);
			File.Move(srcPath, destPath);
		}

		/// <summary>ファイルのバイト数。ファイルがなければ0</summary>
		public static long GetFileSize(string path) => File.Exists(path) ? new FileInfo(path).Length : 0;

		/// <summary>ファイル名に使えない文字を「_」に置き換える</summary>
		public static string GetSafeFileName(string name) {
			var invalid = Path.GetInvalidFileNameChars();
			// Replaces one character for one, keeping the length: "a/b" becomes "a_b".
			return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
		}

		public static Stream OpenInputStream(string path) => new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);

		/// <summary>書き込み用に新しく作る(フォルダも作る)</summary>
		public static Stream OpenOutputStream(string path) {
			PreparePath(path);
			// FileMode.Create empties an existing file.
			return new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
		}

		/// <summary>encodingがnullならBOMなしUTF-8</summary>
		public static TextWriter OpenTextWriter(string path, Encoding? encoding) => new StreamWriter(OpenOutputStream(path), encoding ?? Utf8N);

		/// <summary>encodingがnullならBOMで判定し、なければUTF-8</summary>
		public static TextReader OpenTextReader(string path, Encoding? encoding) => new StreamReader(OpenInputStream(path), encoding ?? Encoding.UTF8, true);

		public static BinaryReader OpenBinaryReader(string path) => new BinaryReader(OpenInputStream(path));

		public static BinaryWriter OpenBinaryWriter(string path) => new BinaryWriter(OpenOutputStream(path));

		/// <summary>
		/// データ種別付きでバイト列の並びを保存する。
		/// 形式: 署名(4) 種別(2) 種別名(長さ付きUTF-8) バージョン(2) 個数(4) {長さ(4) データ}* CRC-32(4)
		/// </summary>
		public static void WriteContent(string path, short dataType, string dataTypeName, FileContent content) {
			using var ms = new MemoryStream();
			// leaveOpen keeps ms readable after the writer is disposed; disposing flushes it.
			using (var writer = new BinaryWriter(ms, Utf8N, true)) {
				writer.Write(ContentSignature);
				writer.Write(dataType);
				// BinaryWriter gives the string a 7-bit encoded length prefix; the Int32 and Int16
				// fields are always little-endian.
				writer.Write(dataTypeName);
				writer.Write(content.Version);
				writer.Write(content.DataArray.Length);
				foreach (var data in content.DataArray) {
					writer.Write(data.Length);
					writer.Write(data);
				}
			}
			// The CRC covers everything before it and is appended last.
			var bytes = Checksum.AddChecksum(ms.ToArray());
			PreparePath(path);
			File.WriteAllBytes(path, bytes);
		}

		/// <summary>WriteContentで保存したファイルを読む。壊れているとき、種別が違うときはIOException</summary>
		public static FileContent ReadContent(string path, short dataType, string dataTypeName) {
			var bytes = File.ReadAllBytes(path);
			// The whole file is checked before any field is parsed.
			if (!Checksum.CheckChecksum(bytes))
				throw new IOException("ファイルが壊れています: " + path);
			try {
				// The stream ends before the 4 checksum bytes, so reads never run into them.
				using var reader = new BinaryReader(new MemoryStream(bytes, 0, bytes.Length - 4), Utf8N);
				// Short-circuits, so later fields are read only when earlier ones match.
				if (reader.ReadInt32() != ContentSignature || reader.ReadInt16() != dataType || reader.ReadString() != dataTypeName)
					throw new IOException("ファイルの種別が違います: " + path);
				var version = reader.ReadInt16();
				var count = reader.ReadInt32();
				if (count < 0) throw new IOException("ファイルが壊れています: " + path);
				var dataArray = new byte[count][];
				for (var i = 0; i < count; i++) {
					var len = reader.ReadInt32();
					if (len < 0) throw new IOException("ファイルが壊れています: " + path);
					dataArray[i] = reader.ReadBytes(len);
					// ReadBytes returns fewer bytes at the end of input; this is treated as
					// truncation.
					if (dataArray[i].Length != len) throw new EndOfStreamException();
				}
				return new FileContent(version, dataArray);
			} catch (EndOfStreamException e) {
				throw new IOException("ファイルが壊れています: " + path, e);
			}
		}
	}
}
