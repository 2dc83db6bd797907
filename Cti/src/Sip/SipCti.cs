/*
 * Registers with a SIP server or router and watches for incoming calls. Start builds a SipClient,
 * retrying over IPv4 when needed, binds it to the chosen local address and port, and registers.
 * When registration succeeds it hands the client to a SipConnection, which later reports failures
 * through ConnectionErrorAction. OnReceiveRequest raises TelCalled for each INVITE and answers
 * busy, so the call is never taken. Stop tears down both objects. Failures become CtiError values
 * with user-facing messages, chosen by status code or exception type and logged through LogLine.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Independentsoft.Sip;
using UtilitiesLib.Net;
using UtilitiesLib.Tasks;
using Request = Independentsoft.Sip.Request;

namespace Cti.Sip
{
	/// <summary>
	/// Owns one SIP client at a time; _client being non-null means a session is open or being
	/// started; it is cleared by Stop or when Start fails after setting it.
	/// </summary>
	internal class SipCti : ISipCti
	{
		public SipCti( CtiType ctiType , string userAgent )
		{
			CtiType = ctiType;
			_userAgent = userAgent;
		}

		/// <summary>
		/// The client targets the proxy host and port when a proxy is set, and the server host and
		/// SIP port otherwise.
		/// </summary>
		private SipClient CreateSipClient( SipInfo sipInfo , bool resolveIPv4 = false )
		{
			string host;
			int port;
			if( sipInfo.IsExistProxy() == false ) {
				host = sipInfo.Host;
				port = sipInfo.GetSipPort();
			}
			else {
				host = sipInfo.Proxy;
				port = sipInfo.GetProxyPort();
			}

			// If IPv4 resolution returns null, the host name is kept unchanged.
			if( resolveIPv4 ) {
				// IPv4 アドレスを解決する
				var ip = NetUtility.GetIPv4Address( host );
				if( ip != null ) {
					host = ip.ToString();
				}
			}

			var client = new SipClient( host , port , sipInfo.GetAuthorizationUser() , sipInfo.Password );
			if( string.IsNullOrEmpty( _userAgent ) == false ) {
				client.UserAgent = _userAgent;
			}

			return client;
		}

		/// <inheritdoc />
		public bool IsRetry { get; set; }

		/// <inheritdoc />
		public CtiError Start( SipInfo sipInfo )
		{
			if( CtiType != sipInfo.CtiType ) {
				throw new ArgumentException( "CtiType が不正。" , nameof( sipInfo ) );
			}

			// A second Start while a client exists returns an error instead of replacing the
			// session.
			if( _client != null ) {
				return GetCtiError( sipInfo , "既に接続済みです。" );
			}

			// A null address here stops Start early, before any client is created or connected.
			var localAddress = NetUtility.GetSenderHostAddress( sipInfo.Host );
			if( localAddress == null ) {
				return GetCtiError( sipInfo , "パソコンにネット接続環境がありません。" );
			}

			_host = sipInfo.Host;
			SipClient client = null;
			try {
				client = CreateSipClient( sipInfo );
				client.Connect();
				// The first connection lets name resolution pick the address family. An IPv6
				// endpoint triggers one retry against a resolved IPv4 address, and a second IPv6
				// result is reported as an error.
				if( client.RemoteIPEndPoint.AddressFamily == AddressFamily.InterNetworkV6 ) {
					// IPv6 アドレスの場合は IPv4 向けに再接続を試みる
					SafeDisconnect( client );
					client = CreateSipClient( sipInfo , true );
					client.Connect();
					if( client.RemoteIPEndPoint.AddressFamily == AddressFamily.InterNetworkV6 ) {
						// IPv4 アドレスに対して IPv6 で接続されてしまった
						SafeDisconnect( client );
						return GetCtiError( sipInfo , "接続先がIPv4に対応していません。" );
					}
				}

				// With DoNotUse5060ClientPort the port the client already got is kept; otherwise
				// the client must sit on 5060. A rebind happens whenever the local address or the
				// port differs. If 5060 is already taken, Bind throws a socket error that is
				// turned into the conflict message.
				var port = sipInfo.DoNotUse5060ClientPort ? client.LocalIPEndPoint.Port : 5060;

				// LocalIPEndPoint は sipClient.LocalIPEndPoint を使ってはいけない
				if( localAddress.Equals( client.LocalIPEndPoint.Address ) == false
					|| client.LocalIPEndPoint.Port != port ) {
					try {
						var localEndPoint = new IPEndPoint( localAddress , port );
						client.Bind( localEndPoint );
					}
					catch( SocketException ex ) {
						SafeDisconnect( client );
						return CreateRegisterErrorInBind( sipInfo , ex );
					}
				}

				// ログ出力の設定
				var sipLog = SipLogout;
				if( sipLog != null ) {
					var logger = new Logger();
					logger.WriteLog += ( sender , args ) => sipLog( args.Log );
					client.Logger = logger;
				}

				client.ReceiveRequest += OnReceiveRequest;

				// _client is set before Register because OnReceiveRequest ignores requests while
				// _client is null.
				_client = client;

				var result = SipConnection.Register( client , sipInfo );
				var response = result.Response;
				// On a failed register the client is disconnected and _client is cleared again.
				if( SipConnection.IsRegistered( response ) == false ) {
					_client = null;
					SafeDisconnect( client );
					return CreateRegisterError( sipInfo , response );
				}

				// The expiry read from the register response is passed on to the new
				// SipConnection.
				var expires = GetExpires( response );
				_connection = new SipConnection( sipInfo , client , expires , ConnectionErrorAction , _taskRunner );
			}
			catch( Exception ex ) {
				// Every exception from connect, bind or register clears the half-built session, so
				// a later Start can try again.
				_client = null;
				SafeDisconnect( client );
				return CreateRegisterError( sipInfo , ex );
			}

			return null;
		}

		/// <summary>
		/// The Contact expiry is checked before the Expires header. A value that does not parse,
		/// such as abc, becomes 0, and 0 is also returned when neither is present.
		/// </summary>
		private static int GetExpires( Response response )
		{
			if( string.IsNullOrEmpty( response?.Contact?.Expires ) == false ) {
				int.TryParse( response.Contact.Expires , out var expires );
				return expires;
			}

			var header = response?.Header;
			if( header != null ) {
				var value = header[ StandardHeader.Expires ];
				if( string.IsNullOrEmpty( value ) == false ) {
					int.TryParse( value , out var expires );
					return expires;
				}
			}

			return 0;
		}

		private CtiError CreateRegisterErrorInBind( SipInfo sipInfo , SocketException socketException )
		{
			var msg = "接続エラーです。";
			if( socketException.SocketErrorCode == SocketError.AddressAlreadyInUse
				&& sipInfo.DoNotUse5060ClientPort == false ) {
				msg = "SIP接続が競合しています。他のSIP利用ソフトを終了するか、\n" +
						"「SIPの多重利用を可能にする」を ON にして下さい。";
			}
			LogLine( "Start({0}=>{1}) msg:{2}, socketException:{3}" , sipInfo.Host , CtiType , msg , socketException.Message );
			return new CtiError( sipInfo.Host , CtiType , msg );
		}

		private CtiError CreateRegisterError( SipInfo sipInfo , Response response )
		{
			var statusCode = response.StatusCode;
			var hasContact = ( response.Contact != null );
			// The default message carries the status code in angle brackets; for example, 404
			// gives the connection-failed text followed by <404>.
			var finalMsg = ( CtiType == CtiType.Hikari ? "ルーターとの接続に失敗しました。" : "SIPサーバーとの接続に失敗しました。" )
				+ $"<{statusCode}>";
			var destinationDisplayName = ( CtiType == CtiType.Hikari ? "ひかりルーター" : "SIPサーバー" );
			switch( statusCode ) {
				// A 200 reply without a Contact gets the disconnected message. A 200 reply with a
				// Contact, and any 423 reply, keep the default text.
				case 200:
					if( hasContact == false ) {
						finalMsg = $"{destinationDisplayName}に切断されました。";
					}
					break;
				case 401:
					finalMsg = ( CtiType == CtiType.Hikari ? "ユーザIDまたはパスワードが違います。" : "ユーザ名、認証ユーザ、またはパスワードが違います。" );
					break;
				case 403:
					finalMsg = ( CtiType == CtiType.Hikari ? "内線番号が見つからないか、ひかりルーターで利用可能に設定されていません。" : "ユーザ名が見つからないか、サーバーで利用が禁止されています。" );
					break;
				case 503:
					finalMsg = $"一時的に{destinationDisplayName}が利用できなくなっています。\nしばらくしてからやり直して下さい。";
					break;
				case 423:
					break;
			}

			LogLine( "Start({0}=>{1}) msg:{2}, statusCode:{3}, hasContact:{4}" , sipInfo.Host , CtiType , finalMsg , statusCode , hasContact );
			return new CtiError( sipInfo.Host , CtiType , finalMsg );
		}

		private CtiError CreateRegisterError( SipInfo sipInfo , Exception exception )
		{
			var msg = "接続に失敗しました。";
			// For CtiNotSupportedException the exception's own message is shown, unless it is
			// empty.
			if( exception is CtiNotSupportedException ) {
				if( string.IsNullOrEmpty( exception.Message ) == false ) {
					msg = exception.Message;
				}
			}
			else if( exception is Independentsoft.Sip.TimeoutException ) {
				if( CtiType == CtiType.Hikari ) {
					if( SipCtiManager.IsHikariRouter( sipInfo.Host ) ) {
						msg = "ひかりルーターとの間に別のルーターがあるようです。\nひかりルーターとパソコンを直接 LAN 接続して下さい。";
					}
					else {
						msg = "ルーターが見つかりませんでした。";
					}
				}
				else {
					msg = "SIPサーバーが見つかりませんでした。";
				}
			}
			else if( exception is SocketException && CtiType == CtiType.Hikari ) {
				msg = "接続先の機器はひかりルーターではないか IP が不正です。";
			}

			LogLine( "Start({0}=>{1}) msg:{2}, {3}: {4}" , sipInfo.Host , CtiType , msg , exception?.GetType().Name ?? "例外なし" , exception?.Message ?? "-" );
			return new CtiError( sipInfo.Host , CtiType , msg , exception );
		}

		private CtiError GetCtiError( SipInfo sipInfo , string msg , Exception exception = null )
		{
			return new CtiError( sipInfo.Host , CtiType , msg , exception );
		}

		private void OnReceiveRequest( object sender , RequestEventArgs e )
		{
			// The local copy keeps one client for the whole request, even if Stop clears _client
			// meanwhile.
			var client = _client;
			if( client == null ) {
				return;
			}

			_connection?.Received();

			using( _taskRunner.Begin( true ) ) {
				var request = e.Request;
				switch( request.Method ) {
					case SipMethod.INVITE:
						var result = new TelInfo( CtiType , GetTelNo( request.From ) , null , GetTelNo( request.To ) , null );
						LogLine( "TelCalled({0}, {1}, \"{2}\" => \"{3}\") [{4}|{5}|{6}|{7}]" , _host , result.CallType , result.TelNo , result.TelNoTo
								, request.From.Name , request.From.Address , request.To.Name , request.To.Address );
						TelCalled( this , _host , result );

						// Each INVITE is raised as TelCalled and remembered, then answered with
						// Trying followed by Busy Here. Only the latest INVITE is kept for a later
						// CANCEL.
						_inviteRequest = request;
						client.SendResponseTrying( request );
						client.SendResponseBusyHere( request );
						break;
					case SipMethod.CANCEL:
						client.AcceptRequest( request );
						// A CANCEL is accepted in every case. The terminated reply goes out only
						// when its CallID matches the stored INVITE, which is then cleared so it
						// is answered only once.
						var target = _inviteRequest;
						if( target != null && target.CallID == request.CallID ) {
							_inviteRequest = null;
							client.SendResponseRequestTerminated( target );
						}
						break;
					default:
						client.AcceptRequest( request );
						break;
				}
			}
		}

		// ReSharper disable once InconsistentNaming
		private static readonly Regex TelNoRegex = new Regex( "^sip:(?<tel>.+)@" , RegexOptions.Compiled );

		// for コインボックス（4100000[tel]@... ）
		private static string GetTelNo( ContactInfo info )
		{
			// The greedy pattern takes everything between sip: and the last @; for example,
			// sip:0312345678@host gives 0312345678. An address without that form gives an empty
			// string.
			var match = TelNoRegex.Match( info.Address );
			if( match.Success == false ) {
				return "";
			}

			var tel = match.Groups[ "tel" ].Value;
			// For an anonymous caller, a display name that starts with a coin-box prefix is
			// returned as written. The test upper-cases the name, so it ignores case.
			if( tel.ToUpper() == "ANONYMOUS" ) {
				var upperName = ( info.Name ?? "" ).ToUpper();
				if( TelInfo.CoinBoxCallPrefixes.Any( prefix => upperName.StartsWith( prefix ) ) ) {
					return info.Name;
				}
			}

			return tel;
		}

		private void ConnectionErrorAction( SipInfo info , Response response , Exception exception )
		{
			var msg = ( CtiType == CtiType.Hikari ? "ルーターとの接続にエラーが発生しました。" : "SIPサーバーとの接続にエラーが発生しました。" );
			var host = info.Host;
			var statusCode = response?.StatusCode;
			var contact = ( response?.Contact != null );
			LogLine( "ErrorOccurredHandler({0}, {1}) msg:{2}, statusCode:{3}, contact:{4}, ex:{5}" ,
					host , CtiType , msg , statusCode , contact , exception?.GetType().Name ?? "例外なし" );
			// Stop(true) returns false once the session is already gone, so ErrorOccurred fires at
			// most once per session and no unregister is attempted.
			if( Stop( true ) ) {
				ErrorOccurred.Invoke( this , host , new CtiError( host , CtiType , msg ) );
			}
		}

		/// <inheritdoc />
		public bool Stop( bool hasError )
		{
			var client = _client;
			if( client == null ) {
				return false;
			}

			// _client is cleared first, so requests arriving during teardown are ignored by
			// OnReceiveRequest.
			_client = null;
			_connection?.Stop();

			// A normal stop unregisters; a stop caused by an error skips it. Unregister failures
			// are only logged, so disconnect still runs.
			if( hasError == false ) {
				try {
					_connection?.Unregister();
				}
				catch( Exception ex ) {
					LogLine( "Stop({0}) {1}: {2}" , _host , ex.GetType().Name , ex.Message );
				}
			}

			SafeDisconnect( client );

			_connection = null;

			return true;
		}

		private static void SafeDisconnect( SipClient client )
		{
			if( client == null ) {
				return;
			}

			try {
				client.Disconnect();
			}
			catch {
				// ignored
			}
		}

		/// <inheritdoc />
		public CtiType CtiType { get; }

		/// <inheritdoc />
		public bool IsOpened => _connection != null;

		protected void LogLine( string format , params object[] args )
		{
			// Each line ends with CRLF. The SIP log gets it with a [ctilog] prefix, and the
			// general log gets it without one.
			var log = string.Format( format + "\r\n" , args );
			SipLogout?.Invoke( "[ctilog] " + log );
			Logout?.Invoke( log );
		}

		/// <inheritdoc />
		/// <see cref="Logout" />
		/// <see cref="ICti.Logout" />
		public Action<string> Logout { get; set; }

		/// <inheritdoc />
		/// <see cref="ISipCti.SipLogout" />
		public Action<string> SipLogout { get; set; }

		private readonly SerialTaskRunner _taskRunner = new SerialTaskRunner();

		/// <inheritdoc />
		public event Action<ICti , string , TelInfo> TelCalled = delegate { };

		/// <inheritdoc />
		public event Action<ICti , string , CtiError> ErrorOccurred = delegate { };

		private readonly string _userAgent;
		private SipClient _client;
		private SipConnection _connection;
		private Request _inviteRequest;
		private string _host;

		/// <inheritdoc />
		public void Dispose()
		{
			// Dispose is a normal stop, so an open session is unregistered before the disconnect.
			Stop( false );
		}
	}
}
