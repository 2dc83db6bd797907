using System.Security.Cryptography;
using System.Text;

namespace UtilitiesLib.Generators {
	/// <summary>読み違えやすい文字(0/O, 1/l/I)を除いた英数字で、ランダムなパスワードを作る</summary>
	public class PasswordGenerator {
		private const string Chars = "abcdefghijkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789";

		private readonly int _length;

		/// <summary>
		/// A length of 0 gives an empty string. A negative length throws in GetPassword when the
		/// StringBuilder is created.
		/// </summary>
		public PasswordGenerator(int length) {
			_length = length;
		}

		public string GetPassword() {
			var buf = new StringBuilder(_length);
			var bytes = new byte[4];
			using var rng = RandomNumberGenerator.Create();
			for (var i = 0; i < _length; i++) {
				rng.GetBytes(bytes);
				// Each character uses four new random bytes, read as a uint and reduced modulo the
				// alphabet length.
				buf.Append(Chars[(int)(System.BitConverter.ToUInt32(bytes, 0) % (uint)Chars.Length)]);
			}
			return buf.ToString();
		}
	}
}
