/*
 * Holds a non-negative offset stored as three little-endian bytes, so a serialized table of
 * positions can be read back one entry at a time by index. Any read outside the byte array yields
 * a zero position.
 */
namespace InfoBase
{
    internal class ArrayPosition
    {
        private const int SerializedSize = 3;

        /// <summary>
        /// Each access builds a new instance, so a caller may change it without affecting other
        /// callers.
        /// </summary>
        public static ArrayPosition Zero
        {
            get
            {
                return new ArrayPosition
                {
                    Position = 0,
                };
            }
        }

        public int Position { get; set; }

        public bool IsZero
        { get { return this.Position == 0; } }

        /// <summary>
        /// Only the low 24 bits are written. For example, Position 0x012345 gives the bytes 45 23
        /// 01.
        /// </summary>
        public byte[] Serialize()
        {
            return new[]
            {
                (byte)(this.Position & 0xff),
                (byte)((this.Position >> 8) & 0xff),
                (byte)((this.Position >> 16) & 0xff),
            };
        }

        public static ArrayPosition Deserialize(byte[] bytes, int bytesPos, int index)
        {
            // Each entry is three bytes wide, so bytesPos 10 with index 2 reads bytes 16 to 18.
            var pos = bytesPos + index * SerializedSize;
            if (bytesPos < 0 || index < 0 || bytes.Length < pos + SerializedSize)
            {
                return ArrayPosition.Zero;
            }

            var ba = bytes[pos + 0];
            var bb = bytes[pos + 1];
            var bc = bytes[pos + 2];
            return new ArrayPosition
            {
                Position = ba | (bb << 8) | (bc << 16),
            };
        }
    }
}
