using System.IO;
using UtilitiesLib.Basic;

namespace UtilitiesLib.IO {
	/// <summary>
	/// バイト列とオブジェクト(JSON)を長さ付きで順に詰めた1つのバイト列にする。読むときは同じ順に取り出す。
	/// scrambleのときは全体をScramblerで撹拌してチェックサムを付け、読むときに壊れていればIOException。
	/// </summary>
	public class BinaryConverter {
		private readonly MemoryStream _stream;
		private readonly BinaryEncoder _encoder;
		private readonly bool _scramble;

		/// <summary>書き込み用</summary>
		public BinaryConverter(bool scramble) {
			_scramble = scramble;
			_stream = new MemoryStream();
			_encoder = new BinaryEncoder(_stream);
		}

		/// <summary>読み込み用</summary>
		public BinaryConverter(byte[] bytes, bool scramble) {
			_scramble = scramble;
			if (scramble) {
				// Needs at least the seed plus the 4-byte checksum. The checksum is verified
				// before anything is descrambled.
				if (bytes.Length < Scrambler.SeedLength + 4 || !Checksum.CheckChecksum(bytes))
					throw new IOException("データが壊れています。");
				// Leaves out the trailing 4 checksum bytes.
				bytes = Scrambler.Descramble(bytes, 0, bytes.Length - 4);
			}
			_stream = new MemoryStream(bytes);
			_encoder = new BinaryEncoder(_stream);
		}

		public void WriteBytes(byte[] bytes) {
			// The length prefix lets ReadBytes know how much follows; it is zigzag varint encoded.
			_encoder.WriteInt(bytes.Length);
			_encoder.WriteBytes(bytes);
		}

		public void WriteObject(object obj) => WriteBytes(JsonUtility.Serialize(obj));

		public byte[] GetBytes() {
			var bytes = _stream.ToArray();
			// Scrambles first and then adds a checksum over the scrambled bytes. The reading
			// constructor undoes this in reverse order.
			return _scramble ? Checksum.AddChecksum(Scrambler.Scramble(bytes)) : bytes;
		}

		/// <summary>終わりに達していればEndOfStreamException</summary>
		public byte[] ReadBytes() => _encoder.ReadBytes(_encoder.ReadInt(len => len >= 0));

		/// <summary>終わりに達していればEndOfStreamException。JSONとして読めなければnull</summary>
		public T? ReadObject<T>() where T : class => JsonUtility.Deserialize<T>(ReadBytes());
	}
}
