/*
 * Stores and reads a typed header object in a blob's metadata by delegating to MetadataAccess.
 * Also reports the blob's last-modified time as UTC ticks, returning 0 when properties or the
 * timestamp are not loaded.
 */
using Microsoft.WindowsAzure.Storage.Blob;

namespace WebApiCommon.Azure.Storage
{
    public static class CloudBlobExtensions
    {
        public static void SetHeadMeta(this CloudBlob blob, object headObj)
        {
            MetadataAccess.SetHeadMeta(blob.Metadata, headObj);
        }

        /// <summary>
        /// Returns null unless the stored type name equals typeof(T).FullName.
        /// </summary>
        public static T GetHeadMeta<T>(this CloudBlob blob) where T : class
        {
            return MetadataAccess.GetHeadMeta<T>(blob.Metadata);
        }
        public static string GetHeadMetaContentString<T>(this CloudBlob blob) where T : class
        {
            return MetadataAccess.GetHeadMetaContentString<T>(blob.Metadata);
        }

        // 最後に変更した時間。リースすると変わる。
        public static long GetLastModifiedUtcTicks(this CloudBlob blob)
        {
            // 読み取りしか使わないので、blob.Properties;
            return blob.Properties?.LastModified?.UtcTicks ?? 0;
        }

    }
}
