using System;
using System.IO;
using UtilitiesLib.Basic;

namespace UtilitiesLib.IO {
	/// <summary>
	/// 通過したバイトのCRC-32を数えるストリーム。書き込み側は最後にWriteChecksumで4バイトを書き足し、
	/// 読み込み側は同じ位置でVerifyChecksumを呼ぶと、一致しなければIOExceptionになる。
	/// </summary>
	public class ChecksumStream : Stream {
		private readonly Stream _inner;
		private uint _crc;
		/// <summary>
		/// Counts payload bytes only; the checksum bytes never move it.
		/// </summary>
		private long _position;

		public ChecksumStream(Stream inner) {
			_inner = inner;
		}

		public override bool CanRead => _inner.CanRead;
		/// <summary>
		/// Not seekable, because the CRC depends on bytes passing once and in order.
		/// </summary>
		public override bool CanSeek => false;
		public override bool CanWrite => _inner.CanWrite;
		public override long Length => throw new NotSupportedException();

		public override long Position {
			get => _position;
			set => throw new NotSupportedException();
		}

		public override void Flush() => _inner.Flush();

		public override int Read(byte[] buffer, int offset, int count) {
			var n = _inner.Read(buffer, offset, count);
			// Counts only the n bytes actually read.
			_crc = Checksum.Update(_crc, buffer, offset, n);
			_position += n;
			return n;
		}

		public override void Write(byte[] buffer, int offset, int count) {
			_inner.Write(buffer, offset, count);
			// Updated after the inner write, so a failed write leaves the CRC unchanged.
			_crc = Checksum.Update(_crc, buffer, offset, count);
			_position += count;
		}

		/// <summary>ここまでに書いたバイトのチェックサムを書き込む(チェックサム自身は数えない)</summary>
		public void WriteChecksum() {
			var bytes = BitConverter.GetBytes(_crc);
			// Writes straight to the inner stream, so these bytes stay out of the CRC and
			// Position.
			_inner.Write(bytes, 0, bytes.Length);
		}

		/// <summary>ここまでに読んだバイトのチェックサムと、続く4バイトを比べる</summary>
		public void VerifyChecksum() {
			// Taken before the trailing 4 bytes, which bypass the CRC by being read from the inner
			// stream.
			var expected = _crc;
			var bytes = new byte[4];
			var read = 0;
			while (read < 4) {
				var n = _inner.Read(bytes, read, 4 - read);
				if (n <= 0) throw new IOException("チェックサムがありません。");
				read += n;
			}
			if (BitConverter.ToUInt32(bytes, 0) != expected)
				throw new IOException("チェックサムが一致しません。");
		}

		public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

		public override void SetLength(long value) => throw new NotSupportedException();

		protected override void Dispose(bool disposing) {
			try {
				// Disposing this stream also disposes the inner one.
				if (disposing) _inner.Dispose();
			} finally {
				base.Dispose(disposing);
			}
		}
	}
}
