/*
 * Every member returns a task except GetTempDir and DownloadToFile. Helpers for endpoints and the
 * secure terminal supply the URLs and terminal data that other calls depend on. Blob operations
 * come in two addressing forms: a container URI plus a blob name, or a single blob URI. Topic
 * subscriptions deliver bytes, a property dictionary and message info to a callback. API posts are
 * typed by request and response.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;

using WebApiCommon;
using WebApiCommon.Db;

namespace DataStructure.Net
{
    /// <summary>
    /// ランタイム・コンポーネントからネットワークの処理を行うインターフェース
    /// </summary>
    public interface INetHelper
    {
        string GetTempDir();
        Task<string> GetShareDbApiUrlAsync();
        Task<string> GetShareSpaceApiUrlAsync();
        Task<SecureTerminalResult> GetSecureTerminalAsync();

        // メッセージ受信
        Task<IMessageReceiver> TopicOnMessageAsync(
            TopicSubscriptionContent content,
            Action<byte[], IDictionary<string, object>, DbMessageInfo> action);

        // ファイルのアップロード・ダウンロード
        Task UploadFromByteArrayAsync(string containerUri, string blobName, byte[] bytes);
        Task UploadFromFileAsync(string containerUri, string blobName, string path);
        Task UploadFromFileAsync(string blobUri, string path);

        Task DeleteBlobAsync(string containerUri, string blobName);
        Task<byte[]> DownloadBytesAsync(string containerUri, string blobName);
        /// <summary>
        /// The constraint requires T to be a reference type with a public parameterless
        /// constructor.
        /// </summary>
        Task<T> DownloadBlobAsync<T>(string containerUri, string blobName) where T : class, new();
        /// <summary>
        /// Unlike the other download members, this one is synchronous and writes to a local path.
        /// </summary>
        void DownloadToFile(string containerUri, string blobName, string path);

        Task DeleteBlobAsync(string blobUri);
        /// <summary>
        /// func receives the blob content as T and returns a bool; the task also yields a bool.
        /// </summary>
        Task<bool> UpdateBlobAsync<T>(string blobUri, Func<T, bool> func) where T : class, new();

        /// <summary>
        /// usePcConfig defaults to true; the generic types must derive from WebApiResponse and
        /// WebApiRequest.
        /// </summary>
        Task<TResponse> ApiPostAsync<TResponse, TRequest>(Uri uri, TRequest request, bool usePcConfig = true)
            where TResponse : WebApiResponse
            where TRequest : WebApiRequest;
    }
}
