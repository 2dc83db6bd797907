/*
 * Wraps INetHelper for cloud share-space work: blob upload, download and delete, plus posting
 * named commands to the share-space API. The blob methods turn NetHelperException into false or
 * null instead of throwing. SafeDeleteBlobAsync swallows every exception. API calls go through
 * PostAsync, which obtains and caches a SecureTerminal, attaches credentials and user logins, and
 * posts to the API base URL plus the command name. It retries once when the response carries
 * ReTicks.
 */
using System;
using System.Threading.Tasks;
using DataStructure.Net;
using Main.Data;
using UtilitiesLib.Log;
using WebApiCommon.Db;
using WebApiCommon.ShareSpace;

namespace Main.DbShare
{
    // ShareSpaceAPIアクセスクラス

    public class ShareSpaceApiHelper
    {
        private readonly INetHelper _netHelper;
        /// <summary>
        /// Cached after the first successful fetch. A failed fetch leaves it null, so the next call
        /// tries again.
        /// </summary>
        private SecureTerminal _secureTerminal;

        public string TempDir => _netHelper.GetTempDir();

        public ShareSpaceApiHelper(INetHelper netHelper)
        {
            _netHelper = netHelper;
        }

        /// <summary>
        /// ファイルをクラウドへアップロードする。  
        /// クラウドのファイル(blob)はかならず作成済みであること。  
        /// </summary>
        /// <param name="blobUri">対象BLOBのURI文字列</param>
        /// <param name="path">対象ファイルのローカルパス</param>
        /// <returns>成功失敗</returns>
        public async Task<bool> UploadFromFileAsync(string blobUri, string path)
        {
            try {
                await _netHelper.UploadFromFileAsync(blobUri, path);
                return true;
            }
            catch (NetHelperException) {
                // Only NetHelperException becomes false, and any other exception still propagates.
                return false;
            }
        }
        
        /// <summary>
        /// 指定の Blob のダウンロード
        /// </summary>
        /// <param name="containerUri"></param>
        /// <param name="blobName"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        public bool DownloadToFile(string containerUri, string blobName, string path)
        {
            try {
                _netHelper.DownloadToFile(containerUri, blobName, path);
                return true;
            }
            catch (NetHelperException) {
                return false;
            }
        }
        
        public async Task<T> DownloadBlobAsync<T>(string containerUri, string blobName) where T : class, new()
        {
            try {
                return await _netHelper.DownloadBlobAsync<T>(containerUri, blobName);
            }
            catch (NetHelperException) {
                // Null signals a failed download to the caller.
                return null;
            }            
        }

        public async Task<ShareSpaceResponse> RegisterDbAsync(string workFileName, DbInfoContent dbInfo, SpaceId spaceId)
        {
            var request = new ShareSpaceRequest {
                TargetName = workFileName,
                TargetSpace = spaceId.Value,
                DbInfo = dbInfo,
            };
            return await PostAsync<ShareSpaceResponse, ShareSpaceRequest>("RegisterDb", request);
        }

        public async Task<ShareSpaceResponse> RunAsync(string command, ShareSpaceRequest request = null)
        {
            // An empty request is substituted because PostAsync writes credentials and logins into
            // it.
            request = request ?? new ShareSpaceRequest();
            return await PostAsync<ShareSpaceResponse, ShareSpaceRequest>(command, request);
        }

        public async Task SafeDeleteBlobAsync(string blobUri)
        {
            // A null or empty URI is a no-op.
            if (string.IsNullOrEmpty(blobUri))
                return;
            try {
                await _netHelper.DeleteBlobAsync(blobUri);
            }
            catch (Exception) {
            }
        }

        private async Task<TResponse> PostAsync<TResponse, TRequest>(string command, TRequest request, [System.Runtime.CompilerServices.CallerMemberName]string method = null)
            where TResponse : ShareSpaceResponse, new()
            where TRequest : ShareSpaceRequest
        {
            if (_secureTerminal == null) {
                var result = await _netHelper.GetSecureTerminalAsync();
                _secureTerminal = result.SecureTerminal;
                if (_secureTerminal == null) {
                    var res = new TResponse();
                    // Failure is reported inside a response object rather than thrown.
                    res.SetError(result.ErrorMessage, "[ShareSpaceApiHelper] SecureTerminal取得失敗。");
                    return res;
                }
            }
            // Zero is passed on the first attempt. The retry below uses the ReTicks value returned
            // by the server.
            request.Credentials = _secureTerminal.GetCredentials(0);

            // Logins the caller already supplied are kept.
            if (request.UserLogins == null)
                request.UserLogins = AppData.UserLoginManager.GetUserLoginContent();

            var urlString = await _netHelper.GetShareSpaceApiUrlAsync();
            // A missing API URL returns null rather than an error response, so callers must handle
            // both.
            if (urlString == null)
                return null;
            // The command name is appended directly, so the base URL must already end where a
            // command name can follow.
            var uri = new Uri(urlString + command);

            var response = await _netHelper.ApiPostAsync<TResponse, TRequest>(uri, request);
            // A non-zero ReTicks triggers exactly one retry with fresh credentials. The second
            // response is returned as-is.
            if (response != null && response.ReTicks != 0) {
                request.Credentials = _secureTerminal.GetCredentials(response.ReTicks);
                response = await _netHelper.ApiPostAsync<TResponse, TRequest>(uri, request);
            }
            return response;
        }

        /// <summary>
        /// Calls to this method are compiled only into DEBUG builds.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        private static void DumpError(ShareSpaceResponse response, string method)
        {
            if (response == null || !response.HasError)
                return;
            var detail = string.IsNullOrEmpty(response.ErrorDetail) ? null : "\n<詳細>" + response.ErrorDetail;
        }

        private static readonly Logger Log = Logger.Get("ShareSpaceApiHelper");
    }
}
