/*
 * Stores one typed header object in a blob metadata dictionary as two entries: the object's full
 * type name under HeadType and its JSON text under HeadObj. Readers check the type entry first and
 * then deserialize the JSON. The generic readers accept only an exact FullName match with T, while
 * the non-generic reader lets the caller map the name to a Type.
 */
using System;
using System.Collections.Generic;
using UtilitiesLib.Basic;

namespace WebApiCommon.Azure.Storage
{
    // CloudBlob.X.Metadata[X] には、そのコンテンツに関わるアプリのバージョン情報を書いておくこと。
    // アプリのバージョンが規定外ならコンテンツを変更しないこと。運営アプリが使う場合は、それで守られるはず。

    public class MetadataAccess
    {
        public const string HeadTypeMetadata = "HeadType";
        public const string HeadObjMetadata = "HeadObj";

        // アプリの特定バージョンで使うかの判断に使ってもらうのと、誰がデータを書いたかの情報を残すため。
        // gzip していないし、shift-jis とかじゃなくて、utf-8 にしとかないと、自分以外が、読むときに困りそう。
        public static string GetContentString(object content)
        {
            return JsonUtility.StringSerialize(content, true, null);
        }

        public static object ParseMetaString(string str, Type type)
        {
            return JsonUtility.StringDeserialize(str, type, true);
        }

        /// <summary>
        /// Overwrites both entries. content must be non-null because its runtime type is recorded,
        /// so a derived object is stored under the derived name and will not match reads for its
        /// base type.
        /// </summary>
        public static void SetHeadMeta(IDictionary<string, string> metadata, object content)
        {
            metadata[HeadTypeMetadata] = content.GetType().FullName;
            metadata[HeadObjMetadata] = MetadataAccess.GetContentString(content);
        }

        /// <summary>
        /// Returns null at each missing step: null metadata, no type name, a name typeFunc cannot
        /// resolve, or no JSON entry.
        /// </summary>
        public static object GetHeadMeta(IDictionary<string, string> metadata, Func<string, Type> typeFunc)
        {
            if (metadata == null)
            {
                return null;
            }

            metadata.TryGetValue(MetadataAccess.HeadTypeMetadata, out string metaHeadType);
            if (string.IsNullOrEmpty(metaHeadType))
            {
                return null;
            }

            Type type = typeFunc(metaHeadType);
            if (type == null)
            {
                return null;
            }

            metadata.TryGetValue(MetadataAccess.HeadObjMetadata, out string metaHeadObj);
            if (metaHeadObj == null)
            {
                return null;
            }

            return MetadataAccess.ParseMetaString(metaHeadObj, type);
        }

        /// <summary>
        /// Returns null when the stored type name differs from typeof(T).FullName or no JSON is
        /// stored; the as cast also yields null for an incompatible result.
        /// </summary>
        public static T GetHeadMeta<T>(IDictionary<string, string> metadata) where T : class
        {
            string metaStr = GetHeadMetaContentString<T>(metadata);
            if (metaStr == null)
            {
                return null;
            }
            return ParseMetaString(metaStr, typeof(T)) as T;
        }

        public static string GetHeadMetaContentString<T>(IDictionary<string, string> metadata) where T : class
        {
            metadata.TryGetValue(MetadataAccess.HeadTypeMetadata, out string metaHeadType);
            if (string.IsNullOrEmpty(metaHeadType))
            {
                return null;
            }

            // Example: an object of type App.Head written by SetHeadMeta stores HeadType App.Head,
            // which matches here only for T = App.Head, not for a base class or interface.
            if (metaHeadType != typeof(T).FullName)
            {
                return null;
            }

            metadata.TryGetValue(MetadataAccess.HeadObjMetadata, out string metaStr);
            return metaStr;
        }
    }
}
