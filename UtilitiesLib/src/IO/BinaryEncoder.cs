using System;
using System.IO;
using System.Text;

namespace UtilitiesLib.IO {
	/// <summary>
	/// ストリームへ値を詰めて書き、同じ順に読み戻す。
	/// int/longはzigzag変換した7ビット可変長、doubleは8バイト、文字列とバイト列は長さ(-1はnull)付き。
	/// 読み終わりを越えるとEndOfStreamException、値の検査に失敗するとIOException。
	/// </summary>
	public class BinaryEncoder {
		/// <summary>
		/// These IDs are the stored format; renumbering makes existing data unreadable.
		/// </summary>
		private const byte TypeNull = 0;
		private const byte TypeString = 1;
		private const byte TypeInt = 2;
		private const byte TypeLong = 3;
		private const byte TypeDouble = 4;
		private const byte TypeBool = 5;
		private const byte TypeDateTime = 6;
		private const byte TypeBytes = 7;
		/// <summary>SetTypeToIdConverterで変換する型のID(0..0x3f)に足す値</summary>
		private const byte TypeCustom = 0x40;
		/// <summary>配列(多値)のとき要素の型IDに足す値</summary>
		private const byte TypeArray = 0x80;

		/// <summary>
		/// No BOM, so string bytes hold only the text.
		/// </summary>
		private static readonly Encoding Utf8N = new UTF8Encoding(false);

		private readonly Stream _stream;
		private Func<object, Type, int>? _objectToInt;
		private Func<int, Type, object>? _intToObject;
		private Func<Type, byte>? _typeToId;
		private Func<byte, Type>? _idToType;

		/// <summary>設定すると、読み書きした値を1行ずつ書き出す(デバッグ用)</summary>
		public IWriter? DumpWriter { get; set; }

		public BinaryEncoder(Stream stream) {
			_stream = stream;
		}

		/// <summary>基本型以外の値を、intとして読み書きする変換を設定する</summary>
		public void SetObjectToIntConverter(Func<object, Type, int> objectToInt, Func<int, Type, object> intToObject) {
			_objectToInt = objectToInt;
			_intToObject = intToObject;
		}

		/// <summary>WriteTypeAndObjectで基本型以外の型を書くときの、型とIDの変換を設定する</summary>
		public void SetTypeToIdConverter(Func<Type, byte> typeToId, Func<byte, Type> idToType) {
			_typeToId = typeToId;
			_idToType = idToType;
		}

		#region Write

		public void WriteInt(int value) {
			Dump("int", value);
			// Zigzag maps 0, -1, 1, -2 to 0, 1, 2, 3, so small negatives stay short. For example,
			// 300 becomes 600 and is written as 0xD8 0x04.
			WriteVarUInt64((uint)((value << 1) ^ (value >> 31)));
		}

		public void WriteLong(long value) {
			Dump("long", value);
			WriteVarUInt64((ulong)((value << 1) ^ (value >> 63)));
		}

		/// <summary>長さを付けずにそのまま書く。読むときはReadBytes(長さ)</summary>
		public void WriteBytes(byte[] bytes) {
			// Dumps only the length, not the contents.
			Dump("bytes", bytes.Length);
			_stream.Write(bytes, 0, bytes.Length);
		}

		/// <summary>型を書かずに値を書く。読むときは同じ型と isMultiValue でReadObject</summary>
		public void WriteObject(object? value, Type type, bool isMultiValue) {
			if (!isMultiValue) {
				WriteValue(value, type);
				return;
			}
			if (value == null) {
				// A null array is stored as length -1.
				WriteInt(-1);
				return;
			}
			var array = (Array)value;
			WriteInt(array.Length);
			foreach (var element in array)
				WriteValue(element, type);
		}

		/// <summary>型IDを付けて値を書く。配列は多値として書く</summary>
		public void WriteTypeAndObject(object? value) {
			if (value == null) {
				WriteTypeId(TypeNull);
				return;
			}
			var type = value.GetType();
			// byte[] is excluded so it is stored as TypeBytes with a length, not as an array of
			// bytes.
			if (type.IsArray && type != typeof(byte[])) {
				var elementType = type.GetElementType()!;
				WriteTypeId((byte)(TypeArray | GetTypeId(elementType)));
				WriteObject(value, elementType, true);
			} else {
				WriteTypeId(GetTypeId(type));
				WriteValue(value, type);
			}
		}

		private void WriteTypeId(byte id) {
			Dump("type", id);
			_stream.WriteByte(id);
		}

		private byte GetTypeId(Type type) {
			if (type == typeof(string)) return TypeString;
			if (type == typeof(int)) return TypeInt;
			if (type == typeof(long)) return TypeLong;
			if (type == typeof(double)) return TypeDouble;
			if (type == typeof(bool)) return TypeBool;
			if (type == typeof(DateTime)) return TypeDateTime;
			if (type == typeof(byte[])) return TypeBytes;
			if (_typeToId == null) throw new NotSupportedException("書き込めない型: " + type);
			var id = _typeToId(type);
			// IDs of 0x40 or more would overlap the TypeCustom and TypeArray bits.
			if (id >= TypeCustom) throw new NotSupportedException("型IDが大きすぎる: " + id);
			return (byte)(TypeCustom | id);
		}

		private void WriteValue(object? value, Type type) {
			if (type == typeof(string)) {
				WriteLengthAndBytes(value == null ? null : Utf8N.GetBytes((string)value));
			} else if (type == typeof(byte[])) {
				WriteLengthAndBytes((byte[]?)value);
			} else if (type == typeof(int)) {
				WriteInt((int)value!);
			} else if (type == typeof(long)) {
				WriteLong((long)value!);
			} else if (type == typeof(double)) {
				Dump("double", value);
				// BitConverter uses machine byte order, so the reader must share the writer's
				// endianness.
				_stream.Write(BitConverter.GetBytes((double)value!), 0, 8);
			} else if (type == typeof(bool)) {
				Dump("bool", value);
				_stream.WriteByte((bool)value! ? (byte)1 : (byte)0);
			} else if (type == typeof(DateTime)) {
				// ToBinary keeps the Kind, and FromBinary restores it.
				WriteLong(((DateTime)value!).ToBinary());
			} else if (_objectToInt != null) {
				// Any other type, including a null value, goes through the converter as an int.
				WriteInt(_objectToInt(value!, type));
			} else {
				throw new NotSupportedException("書き込めない型: " + type);
			}
		}

		private void WriteLengthAndBytes(byte[]? bytes) {
			if (bytes == null) {
				WriteInt(-1);
				return;
			}
			WriteInt(bytes.Length);
			_stream.Write(bytes, 0, bytes.Length);
		}

		private void WriteVarUInt64(ulong value) {
			while (value >= 0x80) {
				// Low 7 bits first, with the high bit set while more bytes follow.
				_stream.WriteByte((byte)(value | 0x80));
				value >>= 7;
			}
			_stream.WriteByte((byte)value);
		}

		#endregion

		#region Read

		public int ReadInt() {
			var v = ReadVarUInt64(5);
			// Five groups can carry 35 bits, so anything past 32 bits is rejected.
			if (v > uint.MaxValue) throw new IOException("intの範囲外の値");
			var u = (uint)v;
			// Inverse zigzag: u = 3 gives 1 ^ -1 = -2.
			var value = (int)(u >> 1) ^ -(int)(u & 1);
			Dump("int", value);
			return value;
		}

		/// <summary>読んだ値がcheckを満たさなければIOException</summary>
		public int ReadInt(Func<int, bool> check) {
			var value = ReadInt();
			if (!check(value)) throw new IOException("不正な値: " + value);
			return value;
		}

		public long ReadLong() {
			var u = ReadVarUInt64(10);
			var value = (long)(u >> 1) ^ -(long)(u & 1);
			Dump("long", value);
			return value;
		}

		/// <summary>読んだ値がcheckを満たさなければIOException</summary>
		public long ReadLong(Func<long, bool> check) {
			var value = ReadLong();
			if (!check(value)) throw new IOException("不正な値: " + value);
			return value;
		}

		/// <summary>読んだ値がexpectedでなければ、messageのIOException</summary>
		public void CheckInt(int expected, string message) {
			if (ReadInt() != expected) throw new IOException(message);
		}

		/// <summary>読んだ値がexpectedでなければ、messageのIOException</summary>
		public void CheckLong(long expected, string message) {
			if (ReadLong() != expected) throw new IOException(message);
		}

		/// <summary>長さ分を読む。足りなければEndOfStreamException</summary>
		public byte[] ReadBytes(int length) {
			var bytes = new byte[length];
			var read = 0;
			while (read < length) {
				// Read may return fewer bytes than asked for, so it loops until the buffer is
				// full.
				var n = _stream.Read(bytes, read, length - read);
				if (n <= 0) throw new EndOfStreamException();
				read += n;
			}
			Dump("bytes", length);
			return bytes;
		}

		public object? ReadObject(Type type, bool isMultiValue) {
			if (!isMultiValue) return ReadValue(type);
			// -1 means a null array; anything lower is rejected.
			var length = ReadInt(len => len >= -1);
			if (length < 0) return null;
			var array = Array.CreateInstance(type, length);
			for (var i = 0; i < length; i++)
				array.SetValue(ReadValue(type), i);
			return array;
		}

		public object? ReadTypeAndObject() {
			var id = ReadByte();
			Dump("type", id);
			if (id == TypeNull) return null;
			// Clears the array bit and reads the element ID as usual, custom IDs included.
			if ((id & TypeArray) != 0) return ReadObject(GetType((byte)(id & ~TypeArray)), true);
			return ReadValue(GetType(id));
		}

		private Type GetType(byte id) {
			switch (id) {
				case TypeString: return typeof(string);
				case TypeInt: return typeof(int);
				case TypeLong: return typeof(long);
				case TypeDouble: return typeof(double);
				case TypeBool: return typeof(bool);
				case TypeDateTime: return typeof(DateTime);
				case TypeBytes: return typeof(byte[]);
			}
			// Custom IDs need idToType; IDs 8 to 0x3f without the custom bit are invalid.
			if ((id & TypeCustom) != 0 && _idToType != null) return _idToType((byte)(id & ~TypeCustom));
			throw new IOException("不正な型ID: " + id);
		}

		private object? ReadValue(Type type) {
			if (type == typeof(string)) {
				var bytes = ReadLengthAndBytes();
				return bytes == null ? null : Utf8N.GetString(bytes);
			}
			if (type == typeof(byte[])) return ReadLengthAndBytes();
			if (type == typeof(int)) return ReadInt();
			if (type == typeof(long)) return ReadLong();
			if (type == typeof(double)) {
				var value = BitConverter.ToDouble(ReadBytes(8), 0);
				Dump("double", value);
				return value;
			}
			if (type == typeof(bool)) {
				var b = ReadByte();
				// Only 0 and 1 are accepted.
				if (b > 1) throw new IOException("不正なbool値: " + b);
				Dump("bool", b == 1);
				return b == 1;
			}
			if (type == typeof(DateTime)) return DateTime.FromBinary(ReadLong());
			if (_intToObject != null) return _intToObject(ReadInt(), type);
			throw new NotSupportedException("読み込めない型: " + type);
		}

		private byte[]? ReadLengthAndBytes() {
			var length = ReadInt(len => len >= -1);
			return length < 0 ? null : ReadBytes(length);
		}

		private byte ReadByte() {
			var b = _stream.ReadByte();
			if (b < 0) throw new EndOfStreamException();
			return (byte)b;
		}

		private ulong ReadVarUInt64(int maxBytes) {
			ulong value = 0;
			for (var i = 0; i < maxBytes; i++) {
				var b = ReadByte();
				value |= (ulong)(b & 0x7f) << (7 * i);
				if ((b & 0x80) == 0) return value;
			}
			// Rejects a varint with more continuation bytes than the type allows.
			throw new IOException("可変長整数が長すぎる");
		}

		#endregion

		private void Dump(string kind, object? value) {
			DumpWriter?.WriteLine("{0}: {1}", kind, value!);
		}
	}
}
