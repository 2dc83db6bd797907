/*
 * Wraps one JSON-serialized payload with its phase, full type name and file type id; Create
 * serializes a value and GetReadContent reads it back as the requested class.
 */
using UtilitiesLib.Basic;

namespace DataStructure.Storing
{
	internal class ContentData
	{
		public long Phase { get; set; }

		public string TypeName { get; set; }

		public int FileTypeId { get; set; }

		public byte[] Bytes { get; set; }

		public ContentData()
		{
		}

		public ContentData(long phase, string typeName, int fileTypeId, byte[] bytes)
		{
			Phase = phase;
			TypeName = typeName;
			FileTypeId = fileTypeId;
			Bytes = bytes;
		}

		public T GetReadContent<T>() where T : class
		{
			// With no bytes the result is null, and no deserialization is attempted.
			if (Bytes == null)
				return default;
			return JsonUtility.Deserialize<T>(Bytes);
		}

		public static ContentData Create<T>(int fileTypeId, T content, long phase)
		{
			var typeName = typeof(T).FullName;
			var bytes = JsonUtility.Serialize(content, false, typeof(T));
			return new ContentData(phase, typeName, fileTypeId, bytes);
		}
	}
}
