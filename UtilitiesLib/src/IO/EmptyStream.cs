using System;
using System.IO;

namespace UtilitiesLib.IO {
	/// <summary>書き込んだ内容を捨てるストリーム。書いたバイト数だけ数える</summary>
	public class EmptyStream : Stream {
		private long _length;

		public override bool CanRead => false;
		public override bool CanSeek => false;
		public override bool CanWrite => true;
		public override long Length => _length;

		public override long Position {
			// Writes only append, so Position always equals Length.
			get => _length;
			set => throw new NotSupportedException();
		}

		public override void Flush() {
		}

		public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

		public override void Write(byte[] buffer, int offset, int count) {
			// Only counts; the buffer is never touched.
			_length += count;
		}

		public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

		public override void SetLength(long value) => throw new NotSupportedException();
	}
}
