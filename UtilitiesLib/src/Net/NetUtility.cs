using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace UtilitiesLib.Net {
	/// <summary>ネットワークのユーティリティ</summary>
	public static class NetUtility {
		/// <summary>ホスト名のIPv4アドレス。解決できないときはnull</summary>
		public static IPAddress? GetIPv4Address(string host) {
			try {
				// Only IPv4 addresses count; a host that resolves only to IPv6 gives null.
				return Dns.GetHostAddresses(host).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
			} catch (SocketException) {
				return null;
			} catch (ArgumentException) {
				return null;
			}
		}

		/// <summary>
		/// hostへ送るときに使われる、このパソコンのアドレス。経路がない(ネット接続がない)ときはnull。
		/// UDPソケットの接続先を決めるだけで、パケットは送らない。
		/// </summary>
		public static IPAddress? GetSenderHostAddress(string host) {
			try {
				// A literal IP skips DNS. Otherwise the first address of any family is used.
				var address = IPAddress.TryParse(host, out var parsed) ? parsed : Dns.GetHostAddresses(host).FirstOrDefault();
				if (address == null) return null;
				using var socket = new Socket(address.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
				// Connect on a datagram socket sends nothing. It only selects a route, and that
				// sets LocalEndPoint.
				socket.Connect(address, 9);
				return (socket.LocalEndPoint as IPEndPoint)?.Address;
			} catch (SocketException) {
				return null;
			} catch (ArgumentException) {
				return null;
			}
		}
	}
}
