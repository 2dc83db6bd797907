/*
 * Reversibly scrambles bytes with a random 4-byte seed. The output is the seed followed by the
 * data XORed with the seed, with each full 4-byte block reversed and the remaining bytes kept in
 * order. Descramble reads the seed back from the first 4 bytes, so output is always 4 bytes longer
 * than input.
 */
using System;

namespace UtilitiesLib.Basic {
	public static class Scrambler {
		public const int SeedLength = 4;

		/// <summary>指定した長さの文字列をシード以降で逆順にして排他論理和をとる</summary>
		public static byte[] Scramble(byte[] data) {
			var seed = GetSeed();
			var encode = new byte[data.Length + SeedLength];

			var loopLen = data.Length / SeedLength;
			Array.Copy(seed, encode, SeedLength);
			var ptEnc = SeedLength;
			for (var loop = 0; loop < loopLen; loop++) {
				for (var i = 0; i < SeedLength; i++) {
					var iRev = SeedLength - i - 1;
					// Example: data A B C D E with seed s0..s3 gives s0 s1 s2 s3, D^s0, C^s1,
					// B^s2, A^s3, E^s0.
					encode[ptEnc++] = (byte)(data[loop * SeedLength + iRev] ^ seed[i]);
				}
			}

			for (var i = SeedLength * loopLen; i < data.Length; i++) {
				encode[ptEnc++] = (byte)(data[i] ^ seed[i % SeedLength]);
			}

			return encode;
		}

		/// <summary>指定した長さの文字列をシード以降で逆順に排他論理和をとる</summary>
		public static byte[] Descramble(byte[] data) => Descramble(data, 0, data.Length);
		/// <summary>指定した長さの文字列をシード以降で逆順に排他論理和をとる</summary>
		public static byte[] Descramble(byte[] data, int offset, int length) {
			// Inputs shorter than the seed give an empty array.
			if (data == null || length < SeedLength) {
				return Array.Empty<byte>();
			}

			var buf = new byte[length - SeedLength];
			// The seed is the input's first 4 bytes; XOR with the same seed byte restores each
			// data byte, and the index reversal undoes the block reversal.
			var seed = data;
			var loopLen = buf.Length / SeedLength;
			var ptr = SeedLength;
			for (var loop = 0; loop < loopLen; loop++) {
				for (var i = 0; i < SeedLength; i++) {
					var iRev = SeedLength - i - 1;
					buf[loop * SeedLength + iRev] = (byte)(data[ptr++] ^ seed[i]);
				}
			}

			for (var i = SeedLength * loopLen; i < buf.Length; i++) {
				buf[i] = (byte)(data[ptr++] ^ seed[i % SeedLength]);
			}

			return buf;
		}

		/// <summary>シードを作成する</summary>
		private static byte[] GetSeed() {
			var seed = new byte[SeedLength];
			var rnd = new Random();
			for (var i = 0; i < seed.Length; i++) {
				// Seed bytes range from 1 to 255. A zero byte would leave its positions unchanged
				// by the XOR.
				seed[i] = (byte)rnd.Next(1, 256);
			}

			return seed;
		}
	}

}
