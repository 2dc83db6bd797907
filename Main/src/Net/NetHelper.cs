/*
 * Handles the client's network work: reaching the license and share web APIs, registering this
 * terminal, subscribing to Service Bus topics, and reading and writing Azure blobs. Every HTTP
 * call goes through HttpGetAsync or HttpPostAsync, which may try a direct connection before the
 * system proxy. Whichever route succeeds is stored in the PC config, so later calls start with the
 * route that worked. Terminal registration posts this PC's identity to the license API and writes
 * the returned id and password into the shared term data. The share URLs are cached in fields
 * after the first lookup and are fetched from the license API only when settings have none.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using DataStructure.Net;
using JetBrains.Annotations;

using Microsoft.ServiceBus;
using Microsoft.ServiceBus.Messaging;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;

using UtilitiesLib;
using UtilitiesLib.Basic;
using UtilitiesLib.Log;
using UtilitiesLib.Net;

using WebApiCommon;
using WebApiCommon.Azure.Storage;
using WebApiCommon.Db;
using WebApiCommon.License;

using Main.Data;
using Main.Data.Sub;


using ContractIf;

namespace Main.Net
{
	public class NetHelper : DataStructure.Net.INetHelper, IContractHttpHelper
	{
		/// <summary>
		/// Base address of the license API. Action names are appended to it directly, so it must
		/// already end where an action name can follow.
		/// </summary>
		private readonly string _licenseApiUrl;

		/// <summary>
		/// Filled on first use by the getters below and kept for the life of this instance.
		/// </summary>
		private string _shareDbApiUrl;
		private string _shareSpaceApiUrl;

		public NetHelper()
		{
			_licenseApiUrl = AppData.AppSetting.GetLicenseApiUrl();
		}

		public string GetTempDir()
		{
			return AppData.TempDirInfo.TempDir;
		}

		/// <summary>
		/// Tries three sources in turn: the cached field, the stored setting, then a license API
		/// lookup after which the setting is read again. Debug builds assert that a value was found
		/// by then.
		/// </summary>
		public async Task<string> GetShareDbApiUrlAsync()
		{
			if (_shareDbApiUrl != null)
			{
				return _shareDbApiUrl;
			}

			_shareDbApiUrl = AppData.AppSetting.GetShareDbApiUrl();
			if (_shareDbApiUrl != null)
			{
				return _shareDbApiUrl;
			}

			await UpdateShareSpaceDbUrl();
			_shareDbApiUrl = AppData.AppSetting.GetShareDbApiUrl();
			Debug.Assert(_shareDbApiUrl != null);
			return _shareDbApiUrl;
		}

		public async Task<string> GetShareSpaceApiUrlAsync()
		{
			if (_shareSpaceApiUrl != null)
			{
				return _shareSpaceApiUrl;
			}

			_shareSpaceApiUrl = AppData.AppSetting.GetShareSpaceApiUrl();
			if (_shareSpaceApiUrl != null)
			{
				return _shareSpaceApiUrl;
			}

			await UpdateShareSpaceDbUrl();
			_shareSpaceApiUrl = AppData.AppSetting.GetShareSpaceApiUrl();
			Debug.Assert(_shareSpaceApiUrl != null);
			return _shareSpaceApiUrl;
		}

		/// <summary>
		/// Runs inside the settings block, so callers cannot both fetch the URL at once. The second
		/// caller sees the URL already stored and returns. When the stored URL is already present,
		/// the terminal cannot be obtained, or the API fails, it returns without storing anything.
		/// </summary>
		private async Task UpdateShareSpaceDbUrl()
		{
			using (AppData.AppSetting.Block())
			{
				if (!string.IsNullOrEmpty(AppData.AppSetting.ShareSpaceDbUrl))
				{
					return;
				}

				var secureTerminal = (await GetSecureTerminalAsync()).SecureTerminal;
				if (secureTerminal == null)
				{
					return;
				}

				var uri = new Uri(_licenseApiUrl + "GetDefaultShareSpaceDbUrl");
				var request = new TerminalRequest { Requester = secureTerminal.GetTerminalId() };
				var response = await this.ApiPostAsync<TerminalResponse, TerminalRequest>(uri, request);
				if (response == null || response.HasError)
				{
					return;
				}

				var svrUrl = response.Url;
				AppData.AppSetting.SetShareSpaceDbUrl(svrUrl);
			}
		}

		/// <summary>
		/// Uses the saved terminal name when there is one and falls back to the machine's DNS host
		/// name. The current PC property is loaded when none is passed.
		/// </summary>
		public static string GetTerminalName([CanBeNull] PcProperty pcProperty = null)
		{
			if (pcProperty == null)
			{
				pcProperty = AppData.GetPcProperty();
			}

			if (!string.IsNullOrEmpty(pcProperty.TerminalName))
			{
				return pcProperty.TerminalName;
			}

			return Dns.GetHostName();
		}

		/// <summary>
		/// An already initialized term data is turned into a secure terminal right away. Otherwise
		/// the terminal is registered with the license API first.
		/// </summary>
		public async Task<SecureTerminalResult> GetSecureTerminalAsync()
		{
			var dps = AppData.GetDps();

			var data = AppData.GetTermData();
			if (data.IsInitialized())
			{
				var st = data.GetSecureTerminal(dps);
				return SecureTerminalResult.Success(st);
			}

			return await UpdateTerminalAsync(data, dps);
		}

		/// <summary>
		/// An empty or null code is rejected here. UpdateTerminalAsync would otherwise take it for
		/// a first registration rather than a re-certification.
		/// </summary>
		public async Task<SecureTerminalResult> ReCertifyTerminal([CanBeNull] string reCertCode)
		{
			if (string.IsNullOrEmpty(reCertCode))
			{
				throw new ArgumentException("reCertCode の指定がない。");
			}

			var data = AppData.GetTermData();
			var dps = AppData.GetDps();
			return await UpdateTerminalAsync(data, dps, reCertCode);
		}

		/// <summary>
		/// Posts either a first registration or a re-certification. On success it stores the
		/// returned terminal id and password and keeps the terminal name that was sent.
		/// </summary>
		private async Task<SecureTerminalResult> UpdateTerminalAsync(TermData termData, long[] dps, string reCertCode = null)
		{
			var isReCert = !string.IsNullOrEmpty(reCertCode);

			var action = isReCert ? "ReCertifyTerminal" : "InitializeTerminal";
			var uri = new Uri(_licenseApiUrl + action);
			var request = new TerminalRequest
			              {
			              Requester = termData.Terminal,
			              Dps = dps,
			              TerminalName = GetTerminalName(),
			              ReCertCode = reCertCode,
			              };

			var response = await this.ApiPostAsync<TerminalResponse, TerminalRequest>(uri, request);
			// Re-certification has no prefix. Concatenating null in C# gives just the message, so
			// with a null prefix the result is the plain error text.
			var errorPrefix = isReCert ? null : "初期通信エラーです。";
			if (response == null)
			{
				return SecureTerminalResult.Fail(errorPrefix + "インターネット接続に問題がない場合は、しばらくしてからやり直して下さい。");
			}

			if (response.HasError)
			{
				return SecureTerminalResult.Fail(errorPrefix + response.Error);
			}

			// On a first registration, term data may have become initialized during the request.
			// That existing terminal is returned, and the new response is not written over it.
			if (!isReCert)
			{
				termData = AppData.GetTermData();
				if (termData.IsInitialized())
				{
					var st = termData.GetSecureTerminal(dps);
					return SecureTerminalResult.Success(st);
				}
			}

			AppData.UpdateTermData(data =>
			                       {
			                       data.Terminal = response.TerminalId;
			                       data.Ps = response.TerminalPass;
			                       return true;
			                       });

			// The updater returns false when the stored name already matches and true after
			// changing it.
			AppData.UpdatePcProperty(data =>
			                         {
			                         if (data.TerminalName == request.TerminalName)
			                         {
			                         return false;
			                         }

			                         data.TerminalName = request.TerminalName;
			                         return true;
			                         });

			// Re-read after the update, so the result reflects what was actually stored.
			termData = AppData.GetTermData();
			if (termData.IsInitialized())
			{
				var st = termData.GetSecureTerminal(dps);
				return SecureTerminalResult.Success(st);
			}

			return SecureTerminalResult.Fail(errorPrefix + "想定外のエラーです。");
		}

		//-----

		public async Task<IMessageReceiver> TopicOnMessageAsync([NotNull] TopicSubscriptionContent content,
		                                                        [NotNull] Action<byte[], IDictionary<string, object>, DbMessageInfo> action)
		{
			// Any failure while building the token provider, factory or client is swallowed, and
			// null is returned. Exceptions thrown later inside the message callback are not
			// covered by this catch.
			try
			{
				var tokenProvider = TokenProvider.CreateSharedAccessSignatureTokenProvider(content.Token);
				var messageFactory = await MessagingFactory.CreateAsync(content.Uri, tokenProvider);
				var client = messageFactory.CreateSubscriptionClient(content.Topic,
				                                                     content.Subscription,
				                                                     ReceiveMode.PeekLock);

				// With AutoComplete, each peek-locked message is completed after the callback
				// returns, so the action does not complete messages itself.
				var options = new OnMessageOptions
				              {
				              AutoComplete = true
				              };

				client.OnMessage(message =>
				                 {
				                 var bodyText = message.GetBody<byte[]>();
				                 action(bodyText, message.Properties, GetInfo(message));
				                 },
				                 options);
				// The wrapper lets the caller stop receiving through IMessageReceiver.Close.
				return new TopicMessageReceiver(client);
			}
			catch (Exception)
			{
				return null;
			}
		}

		private static DbMessageInfo GetInfo(BrokeredMessage message)
		{
			return new DbMessageInfo
			       {
			       MessageId = message.MessageId,
			       };
		}

		/// <summary>
		/// Builds the blob reference from the container URI and blob name, then reuses the overload
		/// below so the exception mapping lives in one place.
		/// </summary>
		public async Task UploadFromByteArrayAsync(string containerUri, string blobName, byte[] bytes)
		{
			var squareBlob = new CloudBlobContainer(new Uri(containerUri)).GetBlockBlobReference(blobName);
			await UploadFromByteArrayAsync(squareBlob, bytes);
		}

		/// <summary>
		/// Forbidden storage responses become an AccessError NetHelperException. Any other
		/// StorageException becomes Unknown. All other exception types pass through unchanged.
		/// </summary>
		public async Task UploadFromByteArrayAsync(CloudBlockBlob blob, byte[] bytes)
		{
			try
			{
				await blob.UploadFromByteArrayAsync(bytes, 0, bytes.Length);
			}
			catch (StorageException ex) when (ex.IsForbidden())
			{
				throw new NetHelperException(NetHelperException.ErrorCause.AccessError, ex, "SASエラー");
			}
			catch (StorageException ex)
			{
				throw new NetHelperException(NetHelperException.ErrorCause.Unknown, ex);
			}
		}


		public async Task UploadFromFileAsync(string containerUri, string blobName, string path)
		{
			var squareBlob = new CloudBlobContainer(new Uri(containerUri)).GetBlockBlobReference(blobName);
			await UploadFromFileAsync(squareBlob, path);
		}

		/// <summary>
		/// Takes a full blob URI, which can carry its own access signature, instead of a container
		/// URI plus a name.
		/// </summary>
		public async Task UploadFromFileAsync(string blobUri, string path)
		{
			var squareBlob = new CloudBlockBlob(new Uri(blobUri));
			await UploadFromFileAsync(squareBlob, path);
		}

		public async Task UploadFromFileAsync(CloudBlockBlob blob, string path)
		{
			try
			{
				await blob.UploadFromFileAsync(path);
			}
			catch (StorageException ex) when (ex.IsForbidden())
			{
				throw new NetHelperException(NetHelperException.ErrorCause.AccessError, ex, "SASエラー");
			}
			catch (StorageException ex)
			{
				throw new NetHelperException(NetHelperException.ErrorCause.Unknown, ex);
			}
		}

		public async Task<byte[]> DownloadBytesAsync(string containerUri, string blobName)
		{
			// The reference is built outside the try, so a malformed URI throws its own exception
			// rather than a NetHelperException.
			var blob = new CloudBlobContainer(new Uri(containerUri)).GetBlockBlobReference(blobName);
			try
			{
				return await blob.DownloadBytesAsync();
			}
			catch (StorageException ex) when (ex.IsForbidden())
			{
				throw new NetHelperException(NetHelperException.ErrorCause.AccessError, ex, "SASエラー");
			}
			catch (StorageException ex)
			{
				throw new NetHelperException(NetHelperException.ErrorCause.Unknown, ex);
			}
		}

		public async Task<T> DownloadBlobAsync<T>(string containerUri, string blobName) where T : class, new()
		{
			var blob = new CloudBlobContainer(new Uri(containerUri)).GetBlockBlobReference(blobName);
			try
			{
				return await blob.DownloadObjectAsync<T>();
			}
			catch (StorageException ex) when (ex.IsForbidden())
			{
				throw new NetHelperException(NetHelperException.ErrorCause.AccessError, ex, "SASエラー");
			}
			catch (StorageException ex)
			{
				throw new NetHelperException(NetHelperException.ErrorCause.Unknown, ex);
			}
		}

		/// <summary>
		/// Synchronous download; FileMode.Create overwrites any existing file at the path.
		/// </summary>
		public void DownloadToFile(string containerUri, string blobName, string path)
		{
			var blob = new CloudBlobContainer(new Uri(containerUri)).GetBlockBlobReference(blobName);
			try
			{
				blob.DownloadToFile(path, FileMode.Create);
			}
			catch (StorageException ex) when (ex.IsForbidden())
			{
				throw new NetHelperException(NetHelperException.ErrorCause.AccessError, ex, "SASエラー");
			}
			catch (StorageException ex)
			{
				throw new NetHelperException(NetHelperException.ErrorCause.Unknown, ex);
			}
		}

		public async Task DeleteBlobAsync(string containerUri, string blobName)
		{
			var blob = new CloudBlobContainer(new Uri(containerUri)).GetBlockBlobReference(blobName);
			await DeleteBlobAsync(blob);
		}

		public async Task DeleteBlobAsync(string blobUri)
		{
			var blob = new CloudBlockBlob(new Uri(blobUri));
			await DeleteBlobAsync(blob);
		}

		/// <summary>
		/// Uses DeleteIfExists, so a missing blob does not raise an error.
		/// </summary>
		public async Task DeleteBlobAsync(CloudBlockBlob blob)
		{
			try
			{
				await blob.DeleteIfExistsAsync();
			}
			catch (StorageException ex) when (ex.IsForbidden())
			{
				throw new NetHelperException(NetHelperException.ErrorCause.AccessError, ex, "SASエラー");
			}
			catch (StorageException ex)
			{
				throw new NetHelperException(NetHelperException.ErrorCause.Unknown, ex);
			}
		}

		/// <summary>
		/// Returns whatever UpdateObjectAsync reports. The URI is parsed inside the try, but only
		/// StorageException is caught, so a malformed URI still escapes unwrapped.
		/// </summary>
		public async Task<bool> UpdateBlobAsync<T>(string blobUri, Func<T, bool> func) where T : class, new()
		{
			try
			{
				var blob = new CloudBlockBlob(new Uri(blobUri));
				return await blob.UpdateObjectAsync(func, 20);
			}
			catch (StorageException ex) when (ex.IsForbidden())
			{
				throw new NetHelperException(NetHelperException.ErrorCause.AccessError, ex, "SASエラー");
			}
			catch (StorageException ex)
			{
				throw new NetHelperException(NetHelperException.ErrorCause.Unknown, ex);
			}
		}

		/// <summary>
		/// The proxy callback records whether the proxy the client actually used bypasses this URI.
		/// When a direct start is preferred but fails, the proxied start is tried. Null is returned
		/// only when the proxied start also fails.
		/// </summary>
		public DownloadClient DownloadFileAsync(Uri uri,
		                                        string path,
		                                        AsyncCompletedEventHandler downloadFileCompleted = null,
		                                        DownloadProgressChangedEventHandler downloadProgressChanged = null)
		{
			var bypassProxy = AppData.GetPcConfig().BypassProxy;

			Action<IWebProxy> saveProxy = proxy =>
			                              {
			                              SaveProxyResult(proxy, uri, bypassProxy);
			                              };

			var client = new DownloadClient(uri,
			                                path,
			                                downloadFileCompleted,
			                                downloadProgressChanged,
			                                saveProxy);

			if (bypassProxy)
			{
				if (client.Start(true))
				{
					return client;
				}
			}

			if (!client.Start(false))
			{
				return null;
			}

			return client;
		}


		/// <summary>
		/// Runs the async call on the thread pool and blocks until it finishes. The result is null
		/// whenever HttpGetAsync fails.
		/// </summary>
		public TResponse HttpGet<TResponse>(Uri uri) where TResponse : class
		{
			TResponse response = null;
			Task.Run(async () => { response = await this.HttpGetAsync<TResponse>(uri); }).Wait();
			return response;
		}

		/// <summary>
		/// Example: bypass is stored as true, the direct call returns null, and the proxied call
		/// succeeds. If the default proxy does not bypass this URI, false is saved, and later calls
		/// skip the direct attempt.
		/// </summary>
		public async Task<TResponse> HttpGetAsync<TResponse>(Uri uri) where TResponse : class
		{
			var bypassProxy = AppData.GetPcConfig().BypassProxy;
			if (bypassProxy)
			{
				var ret = await HttpGetAsyncInternal<TResponse>(uri, true);
				if (ret != null)
				{
					return ret;
				}
			}

			var newRet = await HttpGetAsyncInternal<TResponse>(uri, false);
			if (newRet != null)
			{
				var newBypassProxy = WebRequest.DefaultWebProxy.IsBypassed(uri);
				if (bypassProxy != newBypassProxy)
				{
					SaveBypassProxy(newBypassProxy);
				}
			}

			return newRet;
		}

		/// <summary>
		/// A non-200 status, an HTTP request failure, or a cancellation or timeout all produce
		/// null, so callers cannot tell them apart. Other exceptions propagate.
		/// </summary>
		private static async Task<TResponse> HttpGetAsyncInternal<TResponse>(Uri uri, bool bypassProxy) where TResponse : class
		{
			try
			{
				using (var client = GetHttpClient(bypassProxy))
				{
					using (var response = await client.GetAsync(uri))
					{
						if (response.StatusCode != HttpStatusCode.OK)
						{
							return null;
						}

						return await response.Content.GetObject<TResponse>();
					}
				}
			}
			catch (HttpRequestException)
			{
			}
			catch (OperationCanceledException)
			{
			}
			catch (AggregateException ex) when (ex.HasInnerException(typeof(OperationCanceledException)))
			{
			}

			return null;
		}

		[SuppressMessage("ReSharper", "UnusedParameter.Local")]
		[Conditional("DEBUG")]
		private static async void DumpError(object ret, HttpContent content)
		{
			if (ret != null)
			{
				return;
			}

			var text = await content.ReadAsStringAsync();
		}

		/// <summary>
		/// Blocking wrapper around HttpPostAsync, built the same way as HttpGet.
		/// </summary>
		public TResponse HttpPost<TResponse, TRequest>(Uri uri, TRequest obj)
			where TResponse : class where TRequest : class
		{
			TResponse response = null;
			Task.Run(async () => { response = await this.HttpPostAsync<TResponse, TRequest>(uri, obj); }).Wait();
			return response;
		}

		/// <summary>
		/// Stamps the product version into the request before sending, which changes the caller's
		/// request object.
		/// </summary>
		public async Task<TResponse> ApiPostAsync<TResponse, TRequest>(Uri uri, TRequest request, bool usePcConfig = true)
			where TResponse : WebApiResponse where TRequest : WebApiRequest
		{
			request.Ver = AppData.ProductVersion.ToString();
			return await this.HttpPostAsync<TResponse, TRequest>(uri, request, usePcConfig);
		}

		public async Task<TResponse> HttpPostAsync<TResponse, TRequest>(Uri uri, TRequest obj) where TResponse : class
		                                                                                       where TRequest : class
		{
			return await this.HttpPostAsync<TResponse, TRequest>(uri, obj, true);
		}

		/// <summary>
		/// With usePcConfig false, the call never tries the direct route and never saves a new
		/// bypass setting.
		/// </summary>
		public async Task<TResponse> HttpPostAsync<TResponse, TRequest>(Uri uri, TRequest obj, bool usePcConfig)
			where TResponse : class where TRequest : class
		{
			var bypassProxy = usePcConfig && AppData.GetPcConfig().BypassProxy;
			if (bypassProxy)
			{
				var ret = await HttpPostAsyncInternal<TResponse, TRequest>(uri, obj, true);
				if (ret != null)
				{
					return ret;
				}
			}

			var newRet = await HttpPostAsyncInternal<TResponse, TRequest>(uri, obj, false);
			if (newRet != null && usePcConfig)
			{
				var newBypassProxy = WebRequest.DefaultWebProxy.IsBypassed(uri);
				if (bypassProxy != newBypassProxy)
				{
					SaveBypassProxy(newBypassProxy);
				}
			}

			return newRet;
		}

		private static async Task<TResponse> HttpPostAsyncInternal<TResponse, TRequest>(Uri uri, TRequest obj, bool bypassProxy)
			where TResponse : class where TRequest : class
		{
			try
			{
				// The body is built before the client exists, so a serialization failure is not
				// caught by the handlers below unless it is one of their types.
				var content = obj.GetContent();
				using (var client = GetHttpClient(bypassProxy))
				{
					using (var response = await client.PostAsync(uri, content))
					{
						if (response.StatusCode != HttpStatusCode.OK)
						{
							return null;
						}

						return await response.Content.GetObject<TResponse>();
					}
				}
			}
			catch (HttpRequestException)
			{
			}
			catch (OperationCanceledException)
			{
			}
			catch (AggregateException ex) when (ex.HasInnerException(typeof(OperationCanceledException)))
			{
			}

			return null;
		}

		/// <summary>
		/// Creates a new client for each call, and callers dispose it. The direct variant turns
		/// proxy use off in its handler.
		/// </summary>
		private static HttpClient GetHttpClient(bool bypassProxy)
		{
			if (!bypassProxy)
			{
				return new HttpClient();
			}

			var handler = new HttpClientHandler
			              {
			              UseProxy = false,
			              };

			return new HttpClient(handler);
		}

		/// <summary>
		/// A null proxy counts as a direct connection, so bypass is saved as true. Nothing is
		/// written when the value is unchanged.
		/// </summary>
		private static void SaveProxyResult(IWebProxy proxy, Uri uri, bool oldValue)
		{
			var newValue = true;
			if (proxy != null)
			{
				newValue = proxy.IsBypassed(uri);
			}

			if (newValue == oldValue)
			{
				return;
			}

			SaveBypassProxy(newValue);
		}

		/// <summary>
		/// The updater returns false when the config already holds the value and true after
		/// changing it.
		/// </summary>
		private static void SaveBypassProxy(bool bypassProxy)
		{
			AppData.UpdatePcConfig(config =>
			                       {
			                       if (config.BypassProxy == bypassProxy)
			                       {
			                       return false;
			                       }

			                       config.BypassProxy = bypassProxy;
			                       return true;
			                       });
		}

		#region ログ

		[Conditional("DUMP")]
		private static void DumpRequest(string method, Uri uri, object obj, ByteArrayContent content, bool bypassProxy)
		{
		}

		[Conditional("DUMP")]
		private static void DumpResponse(string method, HttpResponseMessage response)
		{
			var content = response.Content;

			if (content.Headers?.ContentType?.MediaType == "text/plain")
			{
				var task = content.ReadAsStringAsync();
				task.Wait();
				var text = task.Result;
			}
		}

		private static string GetLongStr(long? l)
		{
			if (!l.HasValue)
			{
				return "-";
			}

			return l.Value.ToCommaString();
		}

		#endregion

		private static readonly Logger Log = Logger.Get("NetHelper");
	}

	/// <summary>
	/// Wraps a subscription client so callers can stop receiving without depending on Service Bus
	/// types.
	/// </summary>
	[SuppressMessage("ReSharper", "SuggestBaseTypeForParameter")]
	internal class TopicMessageReceiver : IMessageReceiver
	{
		private readonly SubscriptionClient _client;

		public TopicMessageReceiver([NotNull] SubscriptionClient client)
		{
			_client = client;
		}

		/// <summary>
		/// Safe to call more than once: an already closed client is skipped, and errors during
		/// close are swallowed.
		/// </summary>
		public void Close()
		{
			if (_client.IsClosed)
			{
				return;
			}

			try
			{
				_client.Close();
			}
			catch (Exception)
			{
			}
		}
	}
}
