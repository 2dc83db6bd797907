/*
 * Name-addressed storage for bytes, typed content and database schemata. Byte and content calls
 * are keyed by a file name plus a numeric file type id. Writes compress by default unless compress
 * is passed as false. BeginWrite and BeginRead return a context for streamed access as an
 * alternative to the whole-object read and write calls.
 */
using WebApiCommon;
using UtilitiesLib.IO;

namespace DataStructure.Serialization
{
    // ファイルのリストやデータを読み込んだり書き出したりする

    // このインターフェースには破壊的な動作を含まない
    public interface IDataSerializer
    {
        IWriter DumpWriter { get; set; }

        // 指定したパスを取得する
        string GetFilePath(string name, string ext = null);

        // 指定した名前で始まるファイル一覧を取得する
        string[] GetNames(string prefix);

        // データを各種書き込み・読み込みする
        void WriteBytes(string name/*ファイル名*/, int fileTypeId, byte[] bytes, bool compress = true);
        byte[] ReadBytes(string name/*ファイル名*/, int fileTypeId);
        /// <summary>
        /// Returns a bool, unlike WriteBytes, which returns nothing; T must be a reference type.
        /// </summary>
        bool WriteContent<T>(string name/*ファイル名*/, int fileTypeId, T content, bool compress = true) where T : class;
        T ReadContent<T>(string name/*ファイル名*/, int fileTypeId) where T : class;
        /// <summary>
        /// Schema calls take only a name and no file type id, unlike the byte and content calls.
        /// </summary>
        bool WriteDbSchemata(string name/*ファイル名*/, DbSchemaContent content, bool compress = true);
        DbSchemaContent ReadDbSchemata(string name/*ファイル名*/);

        // Begin系は stream クローズが ReadContent / Content よりも遅い
        DataSerializerContext BeginWrite(string name/*ファイル名*/, int fileTypeId, bool compress = true);
        DataSerializerContext BeginRead(string name/*ファイル名*/, int fileTypeId);

        // 指定したデータの有無をチェックする
        bool CheckFile(string name);
    }
}
