/*
 * Saves and loads named files in a base directory. Each file has a fixed header written
 * uncompressed: a four-byte signature that marks whether the rest is compressed, an int format
 * version and an int file type id. The body follows, optionally Deflate-compressed and always
 * passed through a ChecksumStream. BeginWrite and BeginRead return a DataSerializerContext. The
 * checksum is written or verified, and end of file is checked, only when the caller calls Complete
 * before disposing. WriteBytes and ReadBytes wrap this in a length-prefixed byte block, and the
 * content methods carry JSON in that block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UtilitiesLib;
using UtilitiesLib.IO;

namespace DataStructure.Serialization
{
    /// <summary>
    /// データベースのスキーマとデータを保存および読み込みを行う。
    /// 
    /// セキュリティ的に必要な場合、
    /// 暗号化処理を追加できる構造にしておくこと。
    /// </summary>
    public class DataSerializer : IDataSerializer
    {
        /// <summary>
        /// The two signatures differ only in their last byte; ReadSignature uses that difference to
        /// decide whether the body must be decompressed.
        /// </summary>
        private static readonly byte[] FileSignature = new byte[] { 0x66, 0x69, 0x74, 0x31 };
        private static readonly byte[] FileSignatureCompressed = new byte[] { 0x66, 0x69, 0x74, 0x32 };

        private readonly string _baseDir;

        private const string DataExt = ".tdb";
        /// <summary>
        /// Written into every file header; BeginReadInternal accepts files with this version or any
        /// lower one, and rejects higher ones.
        /// </summary>
        private const int FormatVersion = 10;
        public const int FileTypeAllSchemata = 1;
        public const int FileTypeRecords = 2;

        public DataSerializer(string baseDir)
        {
            this._baseDir = baseDir;
        }

        public IWriter DumpWriter { get; set; }

        public string GetFilePath(string name, string ext = null)
        {
            // A null name returns the base directory itself; otherwise the extension defaults to
            // DataExt.
            if (name == null) return this._baseDir;
            return System.IO.Path.Combine(this._baseDir, name + (ext ?? DataExt));
        }

        public string[] GetNames(string prefix)
        {
            const SearchOption so = SearchOption.TopDirectoryOnly;
            // Trailing separators are trimmed so the prefix length is exact. For example, baseDir
            // "data/" gives dir "data" and dirLen 5, so "data/t_1.tdb" (length 12) becomes
            // Substring(5, 12 - 5 - 4) = "t_1".
            var dir = this._baseDir.TrimEnd('/', '\\');
            var dirLen = dir.Length + 1;
            return System.IO.Directory.GetFiles(dir, prefix + "*" + DataExt, so)
                .Where(p => p.StartsWith(dir))
                .Select(p => p.Substring(dirLen, p.Length - dirLen - DataExt.Length))
                .ToArray();
        }

        public void WriteBytes(string name, int fileTypeId, byte[] bytes, bool compress = true)
        {
            using (var context = this.BeginWrite(name, fileTypeId, compress))
            {
                var encoder = context.BinaryEncoder;
                // The length prefix lets ReadBytes know how many bytes to read back before the
                // checksum.
                encoder.WriteInt(bytes.Length);
                encoder.WriteBytes(bytes);
                context.Complete();
            }
        }

        public byte[] ReadBytes(string name, int fileTypeId)
        {
            using (var context = this.BeginRead(name, fileTypeId))
            {
                // BeginRead returns null for a missing file, and a using block over null calls no
                // Dispose, so a missing file reads as null.
                if (context == null) return null;
                var encoder = context.BinaryEncoder;
                var len = encoder.ReadInt();
                var bytes = encoder.ReadBytes(len);
                context.Complete();
                return bytes;
            }
        }

        public bool WriteContent<T>(string name, int fileTypeId, T content, bool compress = true) where T : class
        {
            // Serialized with the static type T rather than the runtime type of content.
            var json = UtilitiesLib.Basic.JsonUtility.Serialize(content, false, typeof(T));
            this.WriteBytes(name, fileTypeId, json, compress);
            return true;
        }

        public T ReadContent<T>(string name, int fileTypeId) where T : class
        {
            var json = this.ReadBytes(name, fileTypeId);
            if (json == null) return null;
            return UtilitiesLib.Basic.JsonUtility.Deserialize<T>(json, false);
        }

        public bool WriteDbSchemata(string name, DbSchemaContent content, bool compress = true)
        {
            return this.WriteContent(name, FileTypeAllSchemata, content, compress);
        }

        public DbSchemaContent ReadDbSchemata(string name)
        {
            return this.ReadContent<DbSchemaContent>(name, FileTypeAllSchemata);
        }

        public DataSerializerContext BeginWrite(string name, int fileTypeId, bool compress = true)
        {
            var path = this.GetFilePath(name);
            var sumStream = BeginWriteInternal(fileTypeId, compress, path);
            // Runs at dispose time. Only a completed context writes the checksum, and the stream
            // is closed in every case, even if writing the checksum throws.
            Action<bool> disposingAction = isCompleted =>
            {
                try
                {
                    if (isCompleted) sumStream.WriteChecksum();
                }
                finally
                {
                    sumStream.Close();
                }
            };
            return new DataSerializerContext(new BinaryEncoder(sumStream), disposingAction);
        }

        private static ChecksumStream BeginWriteInternal(int fileTypeId, bool compress, string path)
        {
            Stream fs = null;
            try
            {
                // The header below goes straight to the file stream, so it stays uncompressed and
                // outside the checksum.
                fs = FileUtility.OpenOutputStream(path);

                // ファイルシグネチャ
                var sig = compress ? FileSignatureCompressed : FileSignature;

                fs.Write(sig, 0, sig.Length);

                // フォーマットバージョン
                var encoder = new BinaryEncoder(fs);
                encoder.WriteInt(FormatVersion);

                // ファイル種別ID
                encoder.WriteInt(fileTypeId);

                // 以降、圧縮されるストリームをかませる
                if (compress)
                {
                    // From here on, fs refers to the compressing wrapper, so both the checksum
                    // stream and the finally block act on the outer stream.
                    fs = new DeflateStream(fs, CompressionMode.Compress);
                }

                var streamHash = new ChecksumStream(fs);
                // Clearing fs hands ownership to the returned ChecksumStream; if anything above
                // throws, fs is still set and the finally block closes the partly built stream.
                fs = null; // 正常に作成できたら解放しないようにする。
                return streamHash;
            }
            finally
            {
                if (fs != null) fs.Close();
            }
        }

        public DataSerializerContext BeginRead(string name, int fileTypeId)
        {
            var path = this.GetFilePath(name);

            // A missing file is not an error here; callers get null and must check for it.
            if (!System.IO.File.Exists(path)) return null;

            var sumStream = BeginReadInternal(fileTypeId, path);
            Action<bool> disposingAction = isCompleted =>
            {
                try
                {
                    if (isCompleted)
                    {
                        sumStream.VerifyChecksum();

                        // EOF確認
                        if (sumStream.ReadByte() >= 0) throw new System.IO.IOException("EOFではない。");
                    }
                }
                finally
                {
                    sumStream.Close();
                }
            };
            return new DataSerializerContext(new BinaryEncoder(sumStream), disposingAction);
        }

        private static ChecksumStream BeginReadInternal(int fileTypeId, string path)
        {
            Stream fs = null;
            try
            {
                fs = FileUtility.OpenInputStream(path);

                // ファイルシグネチャ
                var compressed = ReadSignature(fs);

                // フォーマットバージョン
                var encoder = new BinaryEncoder(fs);
                var ver = encoder.ReadInt();

                // ファイル種別ID
                var readFileTypeId = encoder.ReadInt();

                // Version and type are both read before either is checked. For example, with
                // FormatVersion 10, version 9 is accepted and version 11 throws.
                if (ver > FormatVersion) throw new System.IO.IOException("未対応のフォーマット");
                if (readFileTypeId != fileTypeId) throw new System.IO.IOException("不正なファイル種別");

                // 以降、圧縮されたストリームをかませる
                if (compressed)
                {
                    fs = new DeflateStream(fs, CompressionMode.Decompress);
                }

                var streamHash = new ChecksumStream(fs);
                fs = null; // 正常に作成できたら解放しないようにする。
                return streamHash;
            }
            finally
            {
                if (fs != null) fs.Close();
            }
        }

        public bool CheckFile(string name)
        {
            try
            {
                using (var fs = FileUtility.OpenInputStream(this.GetFilePath(name)))
                {
                    ReadSignature(fs);
                    return true;
                }
            }
            catch (Exception ex) when (ex.CanCatch())
            {
                return false;
            }
        }

        /// <summary>
        /// ファイルタイプIDを取得する。
        /// 
        /// ファイルの存在確認無しに呼び出してはならない。
        /// </summary>
        public int GetFileTypeId(string name)
        {
            var path = this.GetFilePath(name);

            // Returns -1 rather than throwing when the file does not exist.
            if (!System.IO.File.Exists(path)) return -1;

            using (var fs = FileUtility.OpenInputStream(path))
            {
                // ファイルシグネチャ
                ReadSignature(fs);

                // フォーマットバージョン
                var encoder = new BinaryEncoder(fs);
                encoder.ReadInt();

                // ファイル種別ID
                return encoder.ReadInt();
            }
        }

        /// <summary>
        /// ファイルシグネチャ読み込み。
        /// </summary>
        private static bool ReadSignature(Stream stream)
        {
            // Throws if the first four bytes match neither signature; true means the body is
            // compressed.
            var bytes = ReadBytes(stream, 4);
            if (bytes.SequenceEqual(FileSignatureCompressed)) return true;
            if (bytes.SequenceEqual(FileSignature)) return false;
            throw new System.IO.IOException("シグニチャ不正");
        }

        /// <summary>
        /// バイト列を読み込む。希望バイト数読めなかったら例外。
        /// </summary>
        private static byte[] ReadBytes(Stream stream, int count)
        {
            var bytes = new byte[count];
            var ret = stream.Read(bytes, 0, count);
            if (ret != count) throw new System.IO.EndOfStreamException();
            return bytes;
        }

        /// <summary>
        /// With ConditionalAttribute, calls to this method are left out of builds where DEBUG is
        /// not defined; the bytes are decoded as UTF-8 text.
        /// </summary>
        [Conditional("DEBUG")]
        public void DumpBytes(byte[] bytes, string title)
        {
            var dw = this.DumpWriter;
            if (dw is null) return;

            dw.WriteLine("--- {0} ---", title);
            var str = System.Text.Encoding.UTF8.GetString(bytes);
            dw.WriteLine(str);
        }
    }
}
