/*
 * Finds a router on the local network and builds SIP settings for it, and creates SipCti objects.
 * DetectCtis sends a GET to the router's telephone-list page. If the result code is present, it
 * takes the first listed extension, posts this PC's MAC address to the configuration page and
 * reads back a user name and password. Each step that fails returns the SipInfo filled so far. One
 * shared instance is reached through GetInstance. Its log delegates are copied into each SipCti
 * when CreateCti makes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using Independentsoft.Sip;
using UtilitiesLib.Net;
using IPEndPoint = System.Net.IPEndPoint;
using SipRequest = Independentsoft.Sip.Request;

namespace Cti.Sip
{
	public class SipCtiManager
	{
		/// <summary>
		/// The constructor is private, so the static Manager field is the only instance.
		/// </summary>
		private SipCtiManager()
		{
			Logout = null;
			SipLogout = null;
		}

		/// <summary>
		/// Holds the strings 1 through 7.
		/// </summary>
		public static readonly string[] ExtensionNumbers = Enumerable.Range( 1 , 7 )
			.Select( i => i.ToString() )
			.ToArray();
		public const string DefaultHikariRouterIp = "192.168.1.1";

		private static readonly Regex ConfResultRegex = new Regex( "ResultCode=0000" , RegexOptions.Compiled );
		private static readonly Regex ConfListRegex = new Regex( @"ConfList=(?<num>[\w,]+)" , RegexOptions.Compiled );
		private static readonly Regex UsernameRegex = new Regex( "username=(?<user>[^\\r\\n]*)[\\r\\n]" , RegexOptions.Compiled );
		private static readonly Regex PasswordRegex = new Regex( "password=(?<pass>[^\\r\\n]*)[\\r\\n]" , RegexOptions.Compiled );

		//--------------------
		// ひかりルーター機能
		//--------------------
		// &ID={コンピューターのMACアドレス}	→	NIC固有情報（１２桁）
		// &ip_tel_num={内線番号}				→	TEL１〜７　設定ＵＩの「内線番号」と同じ　（１桁）
		// &term_type=1							→	ＰＣ（softphone）は「１」固定

		public static SipCtiManager GetInstance()
		{
			return Manager;
		}

		public SipInfo[] DetectCtis( bool verbose = false )
		{
			var list = new List<SipInfo>();

			// Only the address in HikariRouterIp is probed, so the result is empty or has exactly
			// one entry.
			var sipInfo = FindHikariRouter( HikariRouterIp );
			if( sipInfo != null ) {
				list.Add( sipInfo );
			}

			return list.ToArray();
		}

		public static bool IsHikariRouter( string routerIp )
		{
			// Only WebException is turned into false; other exceptions reach the caller.
			try {
				var html = HikariRouterTelList( routerIp );
				return ConfResultRegex.Match( html ).Success;
			}
			catch( WebException ) {
				return false;
			}
		}

		private static string HikariRouterTelList( string routerIp )
		{
			using( var webClient = new WebClient {Proxy = null} ) {
				var url = $"http://{routerIp}/cas_tel_list/";
				return webClient.DownloadString( url );
			}
		}

		private SipInfo FindHikariRouter( string routerIp )
		{
			SipInfo sipInfo = null;
			try {
				LogLine( "FindHikariRouter... ({0})" , routerIp );
				var html = HikariRouterTelList( routerIp );
				// A page without ResultCode=0000 returns null, so no SipInfo is made for this
				// address.
				if( ConfResultRegex.Match( html ).Success == false ) {
					// ひかりルーターは/cas_tel_list/でHTTP接続可能らしい
					return null;
				}

				LogLine( "HikariRouter found" );
				sipInfo = new SipInfo() {CtiType = CtiType.Hikari , Host = routerIp};

				// A router with no ConfList still returns a SipInfo with only CtiType and Host
				// set.
				var confListMatch = ConfListRegex.Match( html );
				if( confListMatch.Success == false ) {
					// フォンが登録されていないか使えない状態
					return sipInfo;
				}

				// Example: ConfList=3,5 gives the entries 3 and 5, and 3 becomes the extension
				// used.
				var confList = confListMatch.Groups[ "num" ].Value.Split( ',' );
				LogLine( "ConfList:{0}" , String.Join( "|" , confList ) );

				var listNumber = confList[ 0 ];
				var mac = GetMacAddress( routerIp );
				LogLine( "mac:{0}" , mac );
				// Without a MAC address the configuration request cannot be built, so the
				// host-only SipInfo is returned.
				if( string.IsNullOrEmpty( mac ) ) {
					return sipInfo;
				}

				using( var webClient = new WebClient {Proxy = null} ) {
					var url = $"http://{routerIp}/cas_tel_conf/";
					var dataString = $"id={mac}&ip_tel_num={listNumber}&term_type=1";
					webClient.Headers[ "Content-Type" ] = "application/x-www-form-urlencoded";
					var confHtml = webClient.UploadString( url , dataString );
					if( ConfResultRegex.Match( confHtml ).Success == false ) {
						return sipInfo;
					}

					LogLine( "conf success" );

					// Both patterns need a line ending after the value. A value on the last line
					// with no CR or LF fails to match and leaves the credentials unset.
					var userMatch = UsernameRegex.Match( confHtml );
					var passMatch = PasswordRegex.Match( confHtml );
					if( userMatch.Success == false || passMatch.Success == false ) {
						return sipInfo;
					}

					sipInfo.ExtensionNumber = listNumber;
					sipInfo.UserId = userMatch.Groups[ "user" ].Value;
					sipInfo.Password = passMatch.Groups[ "pass" ].Value;
					// The password is logged only as a mask.
					LogLine( "==> ExtensionNumber:{0}, UserId:{1}, Password:{2}" ,
							sipInfo.ExtensionNumber , sipInfo.UserId , string.IsNullOrEmpty( sipInfo.Password ) ? "" : "****" );
				}
			}
			catch( WebException ) {
			}

			// A WebException before the router is confirmed gives null. A later one returns the
			// partly filled SipInfo.
			return sipInfo;
		}

		private static string GetMacAddress( string gatewayIp )
		{
			// The MAC of an active interface with the given gateway is preferred. Otherwise the
			// first active interface with a non-empty MAC is used, or null if there is none. The
			// MAC is PhysicalAddress text, twelve hex digits without separators.
			var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();

			string first = null;
			foreach( var networkInterface in networkInterfaces ) {
				if( networkInterface.OperationalStatus != OperationalStatus.Up ) {
					continue;
				}

				var prop = networkInterface.GetIPProperties();
				var macAddress = networkInterface.GetPhysicalAddress().ToString();
				if( string.IsNullOrEmpty( macAddress ) ) {
					continue;
				}

				if( prop.GatewayAddresses.Any( gateway => gateway.Address.ToString() == gatewayIp ) ) {
					return macAddress;
				}

				if( first == null ) {
					first = macAddress;
				}
			}

			return first;
		}

		public ISipCti CreateCti( CtiType ctiType )
		{
			var cti = CreateCtiInternal( ctiType );
			if( cti == null ) {
				return null;
			}

			// The log delegates are copied when the object is created, so later changes here do
			// not reach ctis that already exist.
			cti.Logout = Logout;
			cti.SipLogout = SipLogout;

			return cti;
		}

		private ISipCti CreateCtiInternal( CtiType ctiType )
		{
			// Only Hikari and HikariMetal get a SipCti; any other type gives null, and CreateCti
			// passes that on.
			switch( ctiType ) {
				case CtiType.Hikari:
				case CtiType.HikariMetal:
					return new SipCti( ctiType , UserAgent );
			}

			return null;
		}

		private static readonly SipCtiManager Manager = new SipCtiManager();

		/// <summary>
		/// 検出で探すひかりルーターのアドレス (設定で変えられる)
		/// </summary>
		public string HikariRouterIp { get; set; } = DefaultHikariRouterIp;

		/// <summary>
		/// User-Agent ヘッダに設定する文字列
		/// </summary>
		public string UserAgent { get; set; }

		// <summary>
		// SIP 通信のログを出力する
		// </summary>
		private void LogLine( string format , params object[] args )
		{
			// ReSharper disable once ConvertIfStatementToNullCoalescingExpression
			if( Logout == null ) {
				return;
			}

			// The prefix and CRLF are added before formatting, so the format placeholders still
			// line up with args.
			var lineFormat = $"[SipCtiManager] {format}\r\n";
			Logout( string.Format( lineFormat , args ) );
		}

		/// <inheritdoc />
		public Action<string> Logout { get; set; }

		/// <inheritdoc />
		public Action<string> SipLogout { get; set; }
	}
}
