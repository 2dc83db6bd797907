using System;

namespace UtilitiesLib.Basic {
	/// <summary>CRC-32によるチェックサム。付加する場合は末尾に4バイト(リトルエンディアン)</summary>
	public static class Checksum {
		private static readonly uint[] Table = CreateTable();

		private static uint[] CreateTable() {
			var table = new uint[256];
			for (uint n = 0; n < 256; n++) {
				var c = n;
				for (var k = 0; k < 8; k++)
					c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
				table[n] = c;
			}
			return table;
		}

		/// <summary>途中経過の値に続きのバイト列を加える。初期値は0</summary>
		public static uint Update(uint crc, byte[] bytes, int offset, int count) {
			// Inverting on entry and exit lets calls chain: feeding the result for one block into
			// the next gives the CRC of both blocks joined.
			var c = ~crc;
			for (var i = offset; i < offset + count; i++)
				c = Table[(c ^ bytes[i]) & 0xff] ^ (c >> 8);
			return ~c;
		}

		public static int GetChecksum(byte[] bytes) => GetChecksum(bytes, 0, bytes.Length);

		/// <summary>
		/// unchecked keeps all 32 bits, so CRC values above int.MaxValue come out negative.
		/// </summary>
		public static int GetChecksum(byte[] bytes, int offset, int count) => unchecked((int)Update(0, bytes, offset, count));

		/// <summary>末尾に4バイトのチェックサムを付けた新しい配列を返す</summary>
		public static byte[] AddChecksum(byte[] bytes) {
			var result = new byte[bytes.Length + 4];
			Array.Copy(bytes, result, bytes.Length);
			WriteInt(result, bytes.Length, GetChecksum(bytes));
			return result;
		}

		/// <summary>末尾4バイトのチェックサムが、それより前のデータと一致するか</summary>
		public static bool CheckChecksum(byte[] bytes) {
			if (bytes == null || bytes.Length < 4) return false;
			var len = bytes.Length - 4;
			return ReadInt(bytes, len) == GetChecksum(bytes, 0, len);
		}

		private static void WriteInt(byte[] bytes, int pos, int value) {
			for (var i = 0; i < 4; i++)
				bytes[pos + i] = (byte)(value >> (8 * i));
		}

		private static int ReadInt(byte[] bytes, int pos) =>
			bytes[pos] | (bytes[pos + 1] << 8) | (bytes[pos + 2] << 16) | (bytes[pos + 3] << 24);
	}
}
