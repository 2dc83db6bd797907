/*
 * Detects and drives caller-ID units on serial ports. Each unit is told apart by how it answers a
 * fixed series of text commands. CheckSupportInternal opens a throwaway connection, probes the
 * unit and reports the model that fits its answers. StartInternal opens a lasting connection and,
 * for the model already chosen, repeats the matching subset of that probe in CheckCom. If the
 * check and the optional phone-kind setting both pass, it begins reading and turns each
 * well-formed incoming-call line into a TelCalled notification.
 */
using System;
using System.IO.Ports;
using System.Text.RegularExpressions;

namespace Cti.Com
{
	internal class AlohaCti : ComCti
	{
		/// <summary>
		/// Both detection and start use these settings: 9600 bps, even parity, 7 data bits and one
		/// stop bit, with each message framed by one fixed start byte and one fixed end byte in
		/// both directions.
		/// </summary>
		private ComAccess CreateComAccess( string portName )
		{
			var com = new ComAccess( portName , 9600 , Parity.Even , 7 , StopBits.One );
			com.Logout = Logout;
			com.ReadStartBytes = new byte[] {0x02};
			com.ReadEndBytes = new byte[] {0x03};
			com.WriteStartBytes = new byte[] {0x02};
			com.WriteEndBytes = new byte[] {0x03};
			return com;
		}

		/// <summary>
		///     シリアルポートの使用可用性を判定する
		/// </summary>
		/// <returns>null 以外の場合は使用可能なポート（オープンはされていない）</returns>
		protected override DetectedResult CheckSupportInternal( PortInfo portInfo )
		{
			// 9600bps, 偶数パリティ, 7ビット, 1ストップビット
			if( portInfo.Description != "Prolific USB-to-Serial Comm Port" && portInfo.Description != "Prolific PL2303GC USB Serial COM Port" ) {
				// Only ports with one of the two listed adapter descriptions are probed; any other
				// port is rejected without being opened.
				return null;
			}

			// The probe order decides the model. If there is no 29-character call line after M01,
			// nothing is detected. An ALOHA reply to CON means ND5. Otherwise MT01 is sent, and
			// silence means ND4 while a 40-character line means ND3.
			using( var com = CreateComAccess( portInfo.PortName ) ) {
				com.Open();
				com.RefreshRts();
				com.Write( "M01" );

				if( com.WaitFor( IsCallString , 500 ) == false ) {
					return null;
				}

				com.Write( "CON" );
				if( com.WaitFor( IsAlohaString , 500 ) ) {
					// OK ACK 通信 ND5
					return new DetectedResult( CtiType.AlohaND5 , "アロハND5/6" );
				}

				com.Write( "MT01" );
                // MT01 gets a longer 1500 ms window than the 500 ms used for the other replies.
                if( com.WaitFor( IsCallAndOffhookString , 1500 ) == false ) {
					// 反応がない ND4
					return new DetectedResult( CtiType.AlohaND4 , "アロハND4/USB" );
				}

				// 反応がある ND3
				return new DetectedResult( CtiType.AlohaND3 , "アロハND3" );
			}
		}

		/// <summary>
		///     シリアルポートを使用する CTI アプリケーションを起動する
		/// </summary>
		/// <param name="comInfo"></param>
		/// <returns>成功すれば null</returns>
		protected override CtiError StartInternal( ComInfo comInfo )
		{
			var portName = comInfo.PortName;
			var com = CreateComAccess( portName );
			com.Open();
			// The port is stored as OpenedCom before any check runs, so it is already recorded
			// when the early error returns below are taken.
			OpenedCom = com;

			{
				// チェック
				if( CheckCom( com , CtiType ) == false ) {
					return ErrorProcessInStartWithSetting( portName );
				}

				// 電話機の種別を送信
				if( IsRetry == false ) {
					// On a retry the phone kind is not sent again; only the device check is
					// repeated.
					if( SetPhoneKind( com , comInfo.PhoneKind ) == false ) {
						return ErrorProcessInStart( portName , "電話機種別の設定に失敗しました。" );
					}
				}

				// Incoming data is first filtered by exact length and then by the call pattern.
				// Anything else, such as OK replies, is ignored silently.
				com.DataRead += ( name , dataStr ) => {
					if( dataStr.Length != CallLength ) {
						return;
					}

					var match = CallRegex.Match( dataStr );
					if( match.Success == false ) {
						return;
					}

					// ND4 では、着信を受けたら ACK を送信する
					if( CtiType == CtiType.AlohaND4 ) {
						// For ND4 the acknowledgement byte is written before subscribers are
						// notified, so the unit gets its reply even if a handler throws.
						com.RefreshRts();
						com.WriteBody( new byte[] {0x06} );
					}

					var tel = match.Groups[ "tel" ].Value;
					TelCalledInvoke(
							name ,
							new TelInfo( CtiType , tel , null , null , GetComPort() )
					);
				};

				// The handler is attached before reading starts so that no early call line is
				// missed.
				com.BeginRead();
			}

			return null;
		}

		private bool SetPhoneKind( ComAccess com , AlohaPhoneKind phoneKind )
		{
			// None changes nothing and succeeds at once. NumberDisplay writes OFF and
			// NotNumberDisplay writes ON. Any other value throws instead of returning false.
			switch( phoneKind ) {
				case AlohaPhoneKind.None:
					return true;
				case AlohaPhoneKind.NumberDisplay:
					com.Write( "OFF" );
					break;
				case AlohaPhoneKind.NotNumberDisplay:
					com.Write( "ON" );
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}

			// Success needs the exact reply OK within 500 ms.
			return com.WaitFor( str => str == "OK" , 500 );
		}

		private bool CheckCom( ComAccess com , CtiType ctiType )
		{
			com.RefreshRts();

			switch( ctiType ) {
				case CtiType.AlohaND3:
					com.Write( "MT01" );
					return com.WaitFor( IsCallAndOffhookString , 1500 );
				case CtiType.AlohaND4:
					com.Write( "M01" );
					if( com.WaitFor( IsCallString , 500 ) == false ) {
						return false;
					}

					com.Write( "MT01" );
					// ND4 passes only if it answers M01 and then stays silent to MT01. This
					// mirrors the detection rule that separates it from ND3.
					return com.WaitFor( IsCallAndOffhookString , 1500 ) == false;
				case CtiType.AlohaND5:
					com.Write( "CON" );
					return com.WaitFor( IsAlohaString , 500 );
				default:
					return false;
			}
		}

		private static bool IsAlohaString( string str )
		{
			return str == "ALOHA";
		}

		private static bool IsCallString( string str )
		{
			// Example: nine digits, then 0312345678, then ten spaces gives 29 characters, which
			// matches and leaves tel as 0312345678.
			if( str == null || str.Length != CallLength ) {
				return false;
			}

			return CallRegex.IsMatch( str );
		}

		private static bool IsCallAndOffhookString( string str )
		{
			if( str == null || str.Length != CallAndOffhook ) {
				return false;
			}

			return CallAndOffhookRegex.IsMatch( str );
		}

		// ReSharper disable once InconsistentNaming
		protected override CtiType[] SupportedTypes =>
				new[] {CtiType.AlohaND3 , CtiType.AlohaND4 , CtiType.AlohaND5};

		/// <summary>
		/// Exact lengths in characters of a call line and of a call-and-offhook line. Lines of any
		/// other length are rejected before the regex is tried.
		/// </summary>
		const int CallLength = 29;
		const int CallAndOffhook = 40;

		/// <summary>
		/// アロハ番号通知の着信文字列
		/// </summary>
		private static readonly Regex CallRegex = new Regex( @"^\d{9}(?<tel>\w*)\s*$" , RegexOptions.Compiled );
		// ReSharper disable once InconsistentNaming
		private static readonly Regex CallAndOffhookRegex = new Regex( @"^\d{9}" , RegexOptions.Compiled );
	}
}
