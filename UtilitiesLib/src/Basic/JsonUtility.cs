/*
 * Converts objects to and from JSON bytes with DataContractJsonSerializer, keeping one serializer
 * per type. The Serialize and Deserialize overloads are the core. File save and load, string
 * forms, URL path forms and NetSerialize build on them, adding optional Deflate compression, UTF-8
 * text or Base64. With scrambling, NetSerialize and CompressJson pass the deflated bytes through
 * Scrambler and then Checksum.AddChecksum. The reverse path verifies the checksum, leaves out the
 * last 4 bytes, descrambles and inflates. Exceptions thrown while reading an object are turned
 * into null results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using UtilitiesLib.IO;
using UtilitiesLib.Log;

namespace UtilitiesLib.Basic {
	/// <summary>JSONシリアライザ関係ユーティリティ</summary>
	public static class JsonUtility {
		private static readonly Logger Log = Logger.Get("JsonUtility");

		/// <summary>
		/// Type-to-serializer cache shared by every caller; GetSerializer guards it with a lock.
		/// </summary>
		private static readonly Dictionary<Type, DataContractJsonSerializer> SerializerDic = new Dictionary<Type, DataContractJsonSerializer>();

		/// <summary>
		/// UTF-8 without a byte order mark, so the text CompressJson deflates starts directly with
		/// the JSON characters.
		/// </summary>
		private static readonly Encoding Utf8N = new UTF8Encoding(false);

		/// <summary>指定した型のシリアライザを取得する。</summary>
		public static DataContractJsonSerializer GetSerializer(Type type) {
			// Lookup and insert run under one lock, so each type gets a single serializer even
			// when several threads ask for it at the same time.
			lock (SerializerDic) {
				if (!SerializerDic.TryGetValue(type, out var serializer)) {
					serializer = new DataContractJsonSerializer(type);
					SerializerDic[type] = serializer;
				}
				return serializer;
			}
		}

		/// <summary>シリアライズしてクローンする</summary>
		[return: NotNullIfNotNull("obj")]
		public static T? SerializingClone<T>(this T? obj) where T : class =>
			obj == null ? null : Deserialize<T>(Serialize(obj))!;

		/// <summary>両者をシリアライズして一致するかを判定する</summary>
		public static bool SerializingCompare(this object? a, object? b) {
			// Two nulls count as equal and one null as unequal. Otherwise equality is judged only
			// on the serialized bytes, so any two values with identical JSON output compare equal.
			if (a == null && b == null) return true;
			if (a == null || b == null) return false;

			var aData = Serialize(a);
			var bData = Serialize(b);
			return aData.SequenceEqual(bData);
		}

		/// <summary>EqualsまたはSerializingCompareを実行する</summary>
		public static bool ObjectCompare(object? a, object? b) {
			if (a != null && b != null) {
				var typeA = a.GetType();
				var typeB = b.GetType();
				// Equals is used only when both values share a runtime type that implements
				// IEquatable of itself. Example: two strings use string.Equals, while two
				// List<int> values fall back to comparing their serialized bytes.
				if (typeA == typeB && typeof(IEquatable<>).MakeGenericType(typeB).IsAssignableFrom(typeA))
					return a.Equals(b);
			}

			return SerializingCompare(a, b);
		}

		/// <summary>設定を保存する。</summary>
		public static bool SaveObject(object obj, string path, bool compress = false) {
			// Only IO and access-denied errors become false; any other exception, such as a
			// serialization failure, propagates.
			try {
				SaveObjectThrowable(obj, path, compress);
				return true;
			} catch (IOException) {
			} catch(UnauthorizedAccessException) {
			}
			return false;
		}

		/// <summary>設定を保存する。例外はそのままthrow</summary>
		public static void SaveObjectThrowable(object obj, string path, bool compress = false) {
			// The using declarations dispose in reverse order. The Deflate stream therefore writes
			// its final block into the file before the file stream closes.
			using var fileStream = FileUtility.OpenOutputStream(path);
			using var compressStream = compress ? new DeflateStream(fileStream, CompressionMode.Compress) : (Stream)fileStream;
			GetSerializer(obj.GetType()).WriteObject(compressStream, obj);
		}

		/// <summary>設定を読み込む。ファイルが見つからないときはnullを返す。</summary>
		public static T? LoadObject<T>(string path, bool compress = false) where T : class {
			// A missing file returns null without opening anything. IO errors, access errors and
			// any deserialization exception also return null, so callers cannot tell these cases
			// apart.
			if (!File.Exists(path)) return null;
			try {
				using var fileStream = FileUtility.OpenInputStream(path);
				// compress must match the flag used when the file was saved.
				using var compressStream = compress ? new DeflateStream(fileStream, CompressionMode.Decompress) : (Stream)fileStream;
				var serializer = GetSerializer(typeof(T));
				try {
					return serializer.ReadObject(compressStream) as T;
				} catch (Exception) {
					return null;
				}
			} catch (IOException) {
			} catch(UnauthorizedAccessException) {
			}
			return null;
		}

		/// <summary>オブジェクトをJsonにしてから、バイト列に変換する</summary>
		public static byte[] Serialize(object obj, bool isCompress = false, Type? type = null) {
			// In the compressed case, the inner using disposes the DeflateStream before ToArray,
			// so its final block reaches the memory stream. ToArray still works after Close.
			using var ms = new MemoryStream();
			if (isCompress) {
				using (var ds = new DeflateStream(ms, CompressionMode.Compress))
					Serialize(obj, ds, type);
			} else {
				Serialize(obj, ms, type);
			}
			ms.Close();
			return ms.ToArray();
		}

		/// <summary>オブジェクトをJsonにしてから、バイト列に変換する</summary>
		public static void Serialize(object obj, Stream stream, Type? type = null) {
			// A supplied type selects the serializer, so the JSON follows that contract instead of
			// obj's runtime type.
			if (type == null) type = obj.GetType();
			GetSerializer(type).WriteObject(stream, obj);
		}

		/// <summary>Json文字列でシリアライズされたバイト列を、オブジェクトに復元する</summary>
		public static T? Deserialize<T>(byte[] bytes, bool isCompress = false) where T : class =>
			Deserialize(bytes, typeof(T), isCompress) as T;

		/// <summary>Json文字列でシリアライズされたバイト列を、オブジェクトに復元する</summary>
		public static object? Deserialize(byte[] bytes, Type type, bool compress = false) {
			// compress must match the flag used when the bytes were produced.
			using var ms = new MemoryStream(bytes);
			if (compress) {
				using var ds = new DeflateStream(ms, CompressionMode.Decompress);
				return Deserialize(ds, type);
			} else {
				return Deserialize(ms, type);
			}
		}

		/// <summary>Json文字列でシリアライズされたバイト列を、オブジェクトに復元する</summary>
		public static T? Deserialize<T>(Stream stream) where T : class =>
			Deserialize(stream, typeof(T)) as T;

		/// <summary>Json文字列でシリアライズされたバイト列を、オブジェクトに復元する</summary>
		public static object? Deserialize(Stream stream, Type type) {
			var serializer = GetSerializer(type);
			// Any exception from ReadObject, including malformed JSON, is turned into null.
			try {
				return serializer.ReadObject(stream);
			} catch (Exception) {
				return null;
			}
		}

		#region StringSerialize

		/// <summary>オブジェクトをJsonにしてから文字列に変換する</summary>
		/// <remarks>
		/// 圧縮時はJsonをDeflate圧縮し、出力にはBase64エンコードを使用するので半分ほどに圧縮できる。
		/// 非圧縮時には圧縮Json文字列からデシリアライズすることはできない
		/// </remarks>
		public static string StringSerialize(object obj, bool compress = false, Type? type = null) {
			// Compressed output is Deflate data in Base64; uncompressed output is the plain UTF-8
			// JSON text.
			if (compress) {
				return Convert.ToBase64String(Serialize(obj, true, type));
			} else {
				return Encoding.UTF8.GetString(Serialize(obj, false, type));
			}
		}

		/// <summary>Json文字列でシリアライズされた文字列を、オブジェクトに復元する</summary>
		/// <remarks>Json文字列に復元するには、Serializeの際と同じ圧縮フラグを指定する必要がある</remarks>
		public static object? StringDeserialize(string str, Type type, bool compress = false) {
			if (compress) {
				// Base64 decoding runs outside the catch in Deserialize, so a malformed Base64
				// string throws FormatException instead of returning null.
				return Deserialize(Convert.FromBase64String(str), type, true);
			} else {
				return Deserialize(Encoding.UTF8.GetBytes(str), type, false);
			}
		}

		#endregion

		/// <summary>
		/// Always Deflate-compressed; UrlPathDecode decompresses in the same way.
		/// </summary>
		public static string UrlPathEncode(object obj) =>
			StringUtility.UrlPathEncode(Serialize(obj, true));

		public static T? UrlPathDecode<T>(string path) where T : class =>
			Deserialize<T>(StringUtility.UrlPathDecode(path), true);

		#region NetSerialize

		/// <summary>オブジェクトをJsonにしてから、圧縮してバイト列に変換する。</summary>
		public static byte[] NetSerialize<T>(T obj, bool scramble = true) where T : class =>
			NetSerialize(typeof(T), obj, scramble);

		/// <summary>オブジェクトをJsonにしてから、圧縮してバイト列に変換する。</summary>
		public static byte[] NetSerialize(Type type, object obj, bool scramble = true) {
			// Unlike Serialize, this output is always Deflate-compressed. The generic overload
			// supplies typeof(T) as the contract type.
			var ms = new MemoryStream();
			using (var ds = new DeflateStream(ms, CompressionMode.Compress))
				GetSerializer(type).WriteObject(ds, obj);
			ms.Close();
			var bytes = ms.ToArray();
			// NetDeserialize treats the last 4 bytes of this result as the checksum. It treats the
			// first 4 bytes as the scramble seed when scrambling is on.
			return Checksum.AddChecksum(scramble ? Scrambler.Scramble(bytes) : bytes);
		}

		/// <summary>バイト列からJson.Deserializeしてオブジェクトに復元する</summary>
		public static T? NetDeserialize<T>(byte[] bytes, bool scramble = true) where T : class =>
			NetDeserialize(typeof(T), bytes, scramble) as T;

		/// <summary>バイト列からJson.Deserializeしてオブジェクトに復元する</summary>
		public static object? NetDeserialize(Type type, byte[] bytes, bool scramble = true) {
			// Inputs shorter than 8 bytes are rejected whatever the scramble flag. With
			// scrambling, that minimum covers the 4-byte seed plus the 4 trailing bytes left out
			// below.
			if (bytes == null || bytes.Length < 8) return null;
			if (!Checksum.CheckChecksum(bytes)) return null;
			// The last 4 bytes are excluded before inflating. Descramble also drops the leading
			// seed, leaving only the Deflate data.
			using var ds = new DeflateStream(new MemoryStream(scramble ? Scrambler.Descramble(bytes, 0, bytes.Length - 4) : GetSubBytes(bytes, bytes.Length - 4)), CompressionMode.Decompress);
			var serializer = GetSerializer(type);
			try {
				return serializer.ReadObject(ds);
			} catch (Exception) {
				return null;
			}
		}

		/// <summary>配列の、最初の部分のみを取得する</summary>
		private static byte[] GetSubBytes(byte[] bytes, int len) {
			// len must not exceed bytes.Length; the first len bytes are copied into a new array.
			var buf = new byte[len];
			Array.Copy(bytes, buf, len);
			return buf;
		}

		#endregion

		#region Compress

		/// <summary>
		/// The checksum is added only when scramble is true, so unscrambled output is bare Deflate
		/// data; DecompressJson follows the same rule.
		/// </summary>
		public static byte[] CompressJson(string json, bool scramble = true) {
			var ms = new MemoryStream();
			using (var ds = new DeflateStream(ms, CompressionMode.Compress)) {
				// Disposing the writer flushes the text into the Deflate stream and disposes it,
				// so the compressed bytes are complete before ms.ToArray.
				using var std = new StreamWriter(ds, Utf8N);
				std.Write(json);
			}

			ms.Close();
			var bytes = ms.ToArray();
			return scramble ? Checksum.AddChecksum(Scrambler.Scramble(bytes)) : bytes;
		}

		public static string? DecompressJson(byte[] bytes, bool scramble = true) {
			// Only scrambled input needs at least 8 bytes. Invalid Deflate data is not caught
			// here, so ReadToEnd throws instead of returning null.
			if (bytes == null || scramble && bytes.Length < 8) return null;
			byte[] buf;
			if (scramble) {
				if (!Checksum.CheckChecksum(bytes)) return null;
				buf = Scrambler.Descramble(bytes, 0, bytes.Length - 4);
			} else {
				buf = bytes;
			}

			using var ds = new DeflateStream(new MemoryStream(buf), CompressionMode.Decompress);
			using var str = new StreamReader(ds, Encoding.UTF8);
			return str.ReadToEnd();
		}

		#endregion
	}
}
