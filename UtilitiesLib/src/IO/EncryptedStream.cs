using System;
using System.IO;
using System.Security.Cryptography;

namespace UtilitiesLib.IO {
	/// <summary>
	/// 書き込み専用または読み込み専用の、内容を撹拌するストリーム。
	/// 先頭に4バイトの乱数シードを置き、以降の各バイトをシードから作る擬似乱数列(xorshift32)と排他論理和する。
	/// 同じ鍵列で読み戻せば元に戻る。改ざんの検出はしない(上位のチェックサムや圧縮形式で検出する)。
	/// </summary>
	public class EncryptedStream : Stream {
		private const int SeedLength = 4;

		private readonly Stream _inner;
		private readonly bool _write;
		private uint _state;
		private uint _current;
		/// <summary>
		/// Starting at 4 makes the first NextKey generate a fresh word.
		/// </summary>
		private int _used = 4;
		private long _position;

		public EncryptedStream(Stream inner, bool write) {
			_inner = inner;
			_write = write;
			var seed = new byte[SeedLength];
			if (write) {
				using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(seed);
				// The seed goes out before any data, unchanged.
				_inner.Write(seed, 0, SeedLength);
			} else {
				var read = 0;
				while (read < SeedLength) {
					var n = _inner.Read(seed, read, SeedLength - read);
					// Input that ends inside the seed fails in the constructor.
					if (n <= 0) throw new EndOfStreamException("シードがありません。");
					read += n;
				}
			}
			// xorshift32 must not start at 0.
			_state = BitConverter.ToUInt32(seed, 0) | 1;
		}

		private byte NextKey() {
			if (_used == 4) {
				_state ^= _state << 13;
				_state ^= _state >> 17;
				_state ^= _state << 5;
				_current = _state;
				_used = 0;
			}
			// Low byte first: 0x11223344 yields 0x44, 0x33, 0x22, 0x11.
			return (byte)(_current >> (8 * _used++));
		}

		public override bool CanRead => !_write;
		public override bool CanSeek => false;
		public override bool CanWrite => _write;
		public override long Length => throw new NotSupportedException();

		public override long Position {
			get => _position;
			set => throw new NotSupportedException();
		}

		public override void Flush() {
			if (_write) _inner.Flush();
		}

		public override int Read(byte[] buffer, int offset, int count) {
			if (_write) throw new NotSupportedException();
			var n = _inner.Read(buffer, offset, count);
			// Key bytes are used only for bytes actually read, so any chunking stays in step with
			// the writer.
			for (var i = offset; i < offset + n; i++)
				buffer[i] ^= NextKey();
			_position += n;
			return n;
		}

		public override void Write(byte[] buffer, int offset, int count) {
			if (!_write) throw new NotSupportedException();
			// Works on a copy, so the caller's buffer is not altered.
			var buf = new byte[count];
			for (var i = 0; i < count; i++)
				buf[i] = (byte)(buffer[offset + i] ^ NextKey());
			_inner.Write(buf, 0, count);
			_position += count;
		}

		public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

		public override void SetLength(long value) => throw new NotSupportedException();

		protected override void Dispose(bool disposing) {
			try {
				if (disposing) _inner.Dispose();
			} finally {
				base.Dispose(disposing);
			}
		}
	}
}
