using System.Net;
using System.Runtime.Serialization;

namespace Cti.Sip
{
	/// <summary>
	/// CtiType を内包した Sip 用 Host／認証情報用クラス
	///
	/// 相違点
	/// 		ひかり	ひかりメタル	ISDN
	/// “#”設定		–	    –	    設定する
	/// 内線番号	要	    –	    要
	/// ポート番号	変更不可	    要。標準は”5060”	変更不可
	///
	/// 接続情報
	/// host        proxy
	/// ひかりルーター機能	192.168.1.1	↑
	/// ひかり回線接続（ひかりメタル/ひかりネクスト共通）	002710192192.ntt.iptel（１）	001055192192.lynx.iptel（２）
	/// ISDN（メタル直収（MNP）／ISDN／WAKWAK）	外線前電話番号＋#＋002700192192．ntt．iptel	外線前電話番号＋#＋001070192192．ntt．iptel
	/// 外線前電話番号が不明な場合　#＋002700192192．ntt．iptel	#＋001070192192．ntt．iptel
	/// </summary>
	public class SipInfo
	{
		public CtiType CtiType { get; set; }
		public string Host { get; set; }     

		/// <summary>
		/// ひかり IP 対応ルーターのとき設定画面「詳細→SIPサーバのポート番号」
		/// </summary>
		public string SipPort { get; set; }

		/// <summary>
		/// ひかり IP 対応ルーターのとき設定画面「詳細→SIPサーバのアドレス」
		/// proxy IP
		/// </summary>
		public string Proxy { get; set; }
		public string ProxyPort { get; set; }
		
		/// <summary>
		/// 技術参考資料の登録
		/// user_name
		/// </summary>
		public string UserName { get; set; }
		
		/// <summary>
		/// 技術参考資料の登録
		/// password
		/// </summary>
		public string Password { get; set; }

		/// <summary>
		/// 技術参考資料の登録
		/// 認証ユーザID
		/// 省略時は user_name と同じ値として扱う
		/// </summary>
		public string AuthorizationUser { get; set; }

		/// <summary>
		/// SIP 利用ソフトの多重起動を可能にする
		/// </summary>
		public bool DoNotUse5060ClientPort { get; set; }

		/// <summary>
		/// 内線番号
		/// UserName
		/// </summary>
		[IgnoreDataMember]
		public string ExtensionNumber
		{
			get => UserName;
			set => UserName = value;
		}

		/// <summary>
		/// 認証ユーザ ID
		/// AuthorizationUser
		/// </summary>
		[IgnoreDataMember]
		public string UserId
		{
			get => AuthorizationUser;
			set => AuthorizationUser = value;
		}

		public string GetServerUri()
		{
			return $"sip:{Host}";
		}

		/// <summary>
		/// Empty means the standard 5060; an unparsable or out-of-range value returns -1, which
		/// callers pass on unchecked.
		/// </summary>
		public int GetSipPort()
		{
			if( string.IsNullOrEmpty( SipPort ) ) {
				return 5060; // Default
			}
			if( int.TryParse( SipPort , out var port ) == false ) {
				return -1;
			}
			if( port < SipPortMin || port > SipPortMax ) {
				return -1;
			}
			return port;
		}

		public bool IsExistProxy()
		{
			return !string.IsNullOrEmpty( Proxy );
		}

		public string GetRouteValue()
		{
			return $"<sip:{Proxy}:{GetProxyPort()};lr>";
		}

		public int GetProxyPort()
		{
			if( string.IsNullOrEmpty( ProxyPort ) ) {
				return 5060; // Default
			}
			if( int.TryParse( ProxyPort , out var port ) == false ) {
				return -1;
			}
			if( port < SipPortMin || port > SipPortMax ) {
				return -1;
			}
			return port;
		}

		public string GetFrom()
		{
			return $"sip:{UserName}@{Host}:{GetSipPort()}";
		}

		public string GetContact( IPEndPoint ipEndPoint )
		{
			return $"sip:{UserName}@{ipEndPoint}";
		}

		/// <summary>
		/// Falls back to UserName when no separate authorization user is set.
		/// </summary>
		public string GetAuthorizationUser()
		{
			return string.IsNullOrEmpty( AuthorizationUser ) == false ? AuthorizationUser : UserName;
		}

		public const int SipPortMin = 0;
		public const int SipPortMax = 65535;
	}
}
