/*
 * Static factories for the stream chains used for uncommitted and committed transaction data. A
 * writer compresses with Deflate and then passes the output to an EncryptedStream over a file or a
 * caller-supplied MemoryStream. A reader reverses this order over a byte array, decrypting and
 * then decompressing. Writers pass true and readers pass false to EncryptedStream.
 */
using System.IO;
using System.IO.Compression;
using UtilitiesLib.IO;

namespace DataStructure.Serialization
{
    /// <summary>
    /// ゲート層やロジック層からもIOストリームを取れるように
    /// データストリーム取得をゲート層相当から行う。
    /// </summary>
    public class DbStream
    {
        #region 未コミットトランザクション関連

        /// <summary>
        /// 未コミットトランザクション用ストリーム
        /// </summary>
        public static BinaryWriter GetTransactionWriter(string path)
        {
            // File.Create replaces any existing file at path. The Deflate data is only complete
            // after the writer is disposed, because the DeflateStream writes its final block on
            // dispose.
            return new BinaryWriter(new DeflateStream(new EncryptedStream(File.Create(path), true), CompressionMode.Compress));
        }

        /// <summary>
        /// 未コミットトランザクション用ストリーム
        /// </summary>
        public static BinaryReader GetTransactionReader(byte[] bytes)
        {
            return new BinaryReader(new DeflateStream(new EncryptedStream(new MemoryStream(bytes), false), CompressionMode.Decompress));
        }

        #endregion

        #region コミット済みトランザクション関連

        /// <summary>
        /// コミット済みトランザクション用ストリーム
        /// </summary>
        public static BinaryWriter GetCommittedTransactionWriter(MemoryStream outputMemoryStream)
        {
            return new BinaryWriter(new DeflateStream(new EncryptedStream(outputMemoryStream, true), CompressionMode.Compress));
        }

        /// <summary>
        /// コミット済みトランザクション用ストリーム
        /// </summary>
        public static BinaryReader GetCommittedTransactionReader(byte[] bytes)
        {
            return new BinaryReader(new DeflateStream(new EncryptedStream(new MemoryStream(bytes), false), CompressionMode.Decompress));
        }

        #endregion
    }
}
