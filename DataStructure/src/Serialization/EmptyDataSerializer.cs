/*
 * IDataSerializer that stores nothing. Writes succeed and discard their data, reads return null,
 * name lookups return empty results, and CheckFile always reports true. Callers can run the normal
 * save and load paths with no backing directory.
 */
using UtilitiesLib.IO;

namespace DataStructure.Serialization
{
    /// <summary>
    /// 空データ用シリアライザー。
    /// 
    /// IDataSerializerの具現クラス。
    /// </summary>
    public class EmptyDataSerializer : IDataSerializer
    {
        #region IDataSerializer members

        public IWriter DumpWriter { get; set; }

        public string GetFilePath(string name, string ext = null)
        {
            return null;
        }

        public string[] GetNames(string prefix)
        {
            return new string[0];
        }

        public void WriteBytes(string name, int fileTypeId, byte[] bytes, bool compress = true)
        {
        }

        public byte[] ReadBytes(string name, int fileTypeId)
        {
            return null;
        }

        public bool WriteContent<T>(string name, int fileTypeId, T content, bool compress = true) where T : class
        {
            return true;
        }

        public T ReadContent<T>(string name, int fileTypeId) where T : class
        {
            return null;
        }

        public bool WriteDbSchemata(string name, DbSchemaContent content, bool compress = true)
        {
            return true;
        }

        public DbSchemaContent ReadDbSchemata(string name)
        {
            return null;
        }

        public DataSerializerContext BeginWrite(string name, int fileTypeId, bool compress = true)
        {
            // Writes go to an EmptyStream, and there is no cleanup delegate, so disposing this
            // context does nothing.
            return new DataSerializerContext(new BinaryEncoder(new EmptyStream()), null);
        }

        public DataSerializerContext BeginRead(string name, int fileTypeId)
        {
            // Null matches what DataSerializer returns for a missing file.
            return null;
        }

        public bool CheckFile(string name)
        {
            return true;
        }

        #endregion
    }
}
