/*
 * Packs a database directory into a single file and reads it back. Pack copies the directory into
 * a fresh temporary folder and lets a caller-supplied function add to it and fill a summary. It
 * then writes a signature, the summary as JSON, one record per file and an end marker, and finally
 * appends an eight-byte XOR checksum. Unpack and GetSummary verify the checksum and signature
 * before reading, and wrap IO and access failures in PackingException.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace DataStructure.Util
{
	public class PackingHelper
	{
		public PackingHelper()
		{
		}

		/// <summary>
		/// Size of the trailing checksum; CheckChecksum folds every byte except these last eight.
		/// </summary>
		private const int ChecksumLength = 8;

		private static readonly byte[] PackFileSignature = new byte[] { (byte)'f', (byte)'p', (byte)'a', (byte)'c' };
		private const byte DataFileType = 1;
		private const byte EndOfFileType = 99;//ファイル終了

		/// <summary>
		/// The order is fixed: the summary function sees the copied files, packing needs the
		/// finished temp tree, and the checksum is appended only after the file is fully written.
		/// </summary>
		internal async Task Pack(IDatabase db, string baseDir, PackArgs args)
		{
			//Json添付データだけ共有DBからロード
			if (db.IsShare())
				await args.BinaryDataInfo.LoadData(db);

			var tempDir = MakeTempDir(args.TempBaseDir);
			var dbTempDir = String.IsNullOrEmpty(args.DbDirSubName) ? tempDir : Path.Combine(tempDir, args.DbDirSubName);

			//DBファイルコピー
			CopyFiles(baseDir, dbTempDir);

			//概要コンテンツ取得
			var summaryContent = new PackingSummaryContent { AppVer = args.AppVer.ToString(), DbName = args.DbName };
			await args.GetSummaryAsyncFunc(tempDir, summaryContent);

			//詰め処理
			PackFiles(summaryContent, tempDir, args.PackFilePath);

			//チェックサム追記
			AddChecksum(args.PackFilePath);

			//一時ディレクトリ削除
			UtilitiesLib.IO.FileUtility.SafeDeleteDirectory(tempDir);
		}

		public void Unpack(string packFilePath, string restoreDir)
		{
			try
			{
				// The checksum is computed first, but its failure is reported only after the
				// signature check, so a file of another kind gets the signature error.
				var checkedSum = CheckChecksum(packFilePath);
				using var reader = UtilitiesLib.IO.FileUtility.OpenBinaryReader(packFilePath);
				if (!UtilitiesLib.Basic.ObjectUtility.BytesEquals(reader.ReadBytes(PackFileSignature.Length), PackFileSignature))
					throw new PackingException("signature error", "DB梱包ファイルではありません。");
				if (!checkedSum)
					throw new PackingException("checksum error", "DB梱包ファイルが壊れています。");

				// The summary is written as a length-prefixed string, so ReadString skips it whole
				// before the file records begin.
				reader.ReadString(); //SummaryContentを読み飛ばす
				UnpackFilesInternal(reader, restoreDir);
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
			{
				throw new PackingException("Unpack error", "DB梱包ファイルの開梱に失敗しました。", ex);
			}
		}

		public PackingSummaryContent GetSummary(string packFilePath)
		{
			try
			{
				var checkedSum = CheckChecksum(packFilePath);
				using var reader = UtilitiesLib.IO.FileUtility.OpenBinaryReader(packFilePath);
				if (!UtilitiesLib.Basic.ObjectUtility.BytesEquals(reader.ReadBytes(PackFileSignature.Length), PackFileSignature))
					throw new PackingException("signature error", "DB梱包ファイルではありません。");
				if (!checkedSum)
					throw new PackingException("checksum error", "DB梱包ファイルが壊れています。");

				return UtilitiesLib.Basic.JsonUtility.StringDeserialize(reader.ReadString(), typeof(PackingSummaryContent)) as PackingSummaryContent;
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
			{
				throw new PackingException("GetSummary error", "DB梱包ファイルの概要取得に失敗しました。", ex);
			}
		}

		/// <param name="srcDir">末尾に"\\"または"/"は含めないこと</param>
		private static void PackFiles(PackingSummaryContent summaryContent, string srcDir, string dstPath)
		{
			//梱包処理
			srcDir = srcDir.TrimEnd('\\', '/');
			// The extra one skips the separator; with srcDir "C:\t" (length 4), the path
			// "C:\t\a.db" becomes "a.db".
			var srcBaseDirLen = srcDir.Length + 1;

			using BinaryWriter writer = OpenBinaryWriter(dstPath);
			writer.Write(PackFileSignature);
			writer.Write(UtilitiesLib.Basic.JsonUtility.StringSerialize(summaryContent));

			PackFilesInternal(writer, srcDir, srcBaseDirLen, null);

			writer.Write(EndOfFileType);
		}

		private static BinaryWriter OpenBinaryWriter(string path)
		{
			try
			{
				return UtilitiesLib.IO.FileUtility.OpenBinaryWriter(path);
			}
			catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException)
			{
				var message = $"パスが不正です。\n詳細：{ex.Message}";
				throw new PackingException("path error", message, ex);
			}
		}

		/// <summary>
		/// Each file becomes a type byte, its relative path, an Int32 length and its content. A
		/// directory's files are written before its subdirectories, which recurse with their
		/// relative path.
		/// </summary>
		private static void PackFilesInternal(BinaryWriter writer, string srcBaseDir, int srcBaseDirLen, string subDir)
		{
			var dirPath = subDir == null ? srcBaseDir : Path.Combine(srcBaseDir, subDir);
			foreach (var path in Directory.GetFiles(dirPath))
			{
				var relativePath = path.Substring(srcBaseDirLen);

				writer.Write(DataFileType);
				writer.Write(relativePath);
				var bytes = File.ReadAllBytes(path);
				writer.Write(bytes.Length);
				writer.Write(bytes);
			}

			foreach (var dirName in Directory.GetDirectories(dirPath))
			{
				var relativePath = dirName.Substring(srcBaseDirLen);
				PackFilesInternal(writer, srcBaseDir, srcBaseDirLen, relativePath);
			}
		}

		private static void UnpackFilesInternal(BinaryReader reader, string restoreDir)
		{
			// The trailing separator keeps the prefix check below from accepting a sibling folder
			// such as "restore2" for "restore".
			var baseFullDir = GetFullDirWithSeparator(restoreDir);
			while (true)
			{
				var dataType = reader.ReadByte();
				if (dataType == DataFileType)
				{
					var relativePath = reader.ReadString();
					var path = Path.GetFullPath(Path.Combine(baseFullDir, relativePath));
					// An entry whose resolved full path falls outside the restore directory, for
					// example through ".." segments, aborts the unpack.
					if (!path.StartsWith(baseFullDir, StringComparison.OrdinalIgnoreCase))
						throw new PackingException("path error", "DB梱包ファイルに不正なパスが含まれています。");

					var parent = Path.GetDirectoryName(path);
					if (!String.IsNullOrEmpty(parent)) //親ディレクトリが必要な場合は作成しておく
						Directory.CreateDirectory(parent);

					var length = reader.ReadInt32();
					var bytes = reader.ReadBytes(length);
					File.WriteAllBytes(path, bytes);
				}
				else if (dataType == EndOfFileType)
				{
					break; //終了
				}
			}
		}

		private static string GetFullDirWithSeparator(string dir)
		{
			var full = Path.GetFullPath(String.IsNullOrEmpty(dir) ? "." : dir);
			if (!full.EndsWith(Path.DirectorySeparatorChar.ToString()) && !full.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
				full += Path.DirectorySeparatorChar;
			return full;
		}

		private static void AddChecksum(string path)
		{
			// Reading to the end leaves the stream position there, so the Write below appends the
			// checksum after the packed data.
			using var openStream = File.Open(path, FileMode.Open, FileAccess.ReadWrite);
			byte[] checksum = GetInitialChecksum();
			var cnt = 0;
			while (true)
			{
				var b = openStream.ReadByte();
				if (b < 0) break; //終了
				// Byte n is XORed into slot n % 8; the tenth byte (n = 9) lands in slot 1.
				checksum[cnt % ChecksumLength] ^= (byte)b;
				++cnt;
			}

			openStream.Write(checksum, 0, checksum.Length);
		}

		private static bool CheckChecksum(string path)
		{
			using Stream openStream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
			byte[] checksum = GetInitialChecksum();
			// Only the bytes before the trailing checksum are folded; a 20-byte file folds 12
			// bytes and compares the last 8. A file shorter than 8 bytes folds nothing and fails
			// the read below.
			for (long i = 0, length = openStream.Length - ChecksumLength; i < length; ++i)
			{
				var b = openStream.ReadByte();
				if (b < 0) return false;
				checksum[i % ChecksumLength] ^= (byte)b;
			}

			var actual = new byte[ChecksumLength];
			if (openStream.Read(actual, 0, ChecksumLength) != ChecksumLength) return false;
			return UtilitiesLib.Basic.ObjectUtility.BytesEquals(checksum, actual);
		}

		private static byte[] GetInitialChecksum()
		{
			// Seeds the checksum with bytes 1 to 8, so packing and checking start from the same
			// state.
			return Enumerable.Range(1, ChecksumLength).Select(i => (byte)i).ToArray();
		}

		/// <summary>
		/// Recursively copies files and subdirectories, overwriting existing files at the
		/// destination.
		/// </summary>
		private static void CopyFiles(string srcDir, string dstDir)
		{
			Directory.CreateDirectory(dstDir);
			foreach (var srcPath in Directory.GetFiles(srcDir))
			{
				var name = Path.GetFileName(srcPath);
				File.Copy(srcPath, Path.Combine(dstDir, name), true);
			}

			foreach (var srcDirPath in Directory.GetDirectories(srcDir))
			{
				var name = Path.GetFileName(srcDirPath);
				CopyFiles(srcDirPath, Path.Combine(dstDir, name));
			}
		}

		/// <summary>
		/// Tries up to 100 names pack{n}, starting at n = UtcNow ticks mod 1000 and skipping
		/// existing folders and creation failures. For a start of 997 it tries pack997 through
		/// pack1096, then throws IOException.
		/// </summary>
		private static string MakeTempDir(string baseDir)
		{
			var rnd = (long)(DateTime.UtcNow.Ticks % 1000);
			for (var i = 0; i < 100; i++)
			{
				var dir = Path.Combine(baseDir, $"pack{rnd + i}");
				if (Directory.Exists(dir))
					continue;
				try
				{
					Directory.CreateDirectory(dir);
				}
				catch
				{
					continue; //リトライ
				}
				return dir;
			}

			throw new IOException("temp dir が作成不可: base=" + baseDir);
		}
	}
}
