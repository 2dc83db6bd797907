/*
 * Serializable form of a value list: id, name, data type and one values array. ShortText uses
 * StringValues, Number uses DoubleValues, and any other data type throws
 * ArgumentOutOfRangeException. GetData rebuilds ValueListData from these stored fields.
 */
using System;

namespace DataStructure.Serialization
{
	/// <summary>リスト値リストのシリアライズ内容</summary>
	public class ValueListContent
	{
		/// <summary>
		/// Filled only by the IValueList constructor or by CreateDummy, and not carried into
		/// GetData.
		/// </summary>
		public long Age { get; set; }
		public int Id { get; set; }
		public string Name { get; set; }
		public DataType DataType { get; set; }
		public string[] StringValues { get; set; }
		public double[] DoubleValues { get; set; }

		public ValueListContent() { }
		public ValueListContent(IValueList valueList) : this(valueList.Id, valueList.Data)
		{
			Age = valueList.Age;
		}
		public ValueListContent(ValueListId id, ValueListData data)
		{
			Id = id.Value;
			Name = data.Name;
			DataType = data.DataType;
			switch (DataType)
			{
				case DataType.ShortText:
					StringValues = data.StringValues;
					break;
				case DataType.Number:
					DoubleValues = data.DoubleValues;
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}
		}
		/// <summary>すでにリスト値リストが存在していることをエラー情報に付けるため、ダミーリスト値リストをシリアライズデータ表示する。</summary>
		public static ValueListContent CreateDummy(long age, int id, string name, DataType dataType)
		{
			// One placeholder value ('.' or 0) keeps the dummy valid for GetValues, which throws
			// when both arrays are null.
			var result = new ValueListContent() { Age = age, Id = id, Name = name, DataType = dataType };
			switch (dataType)
			{
				case DataType.ShortText:
					result.StringValues = new[] { "." };
					break;
				case DataType.Number:
					result.DoubleValues = new double[1];
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}
			return result;
		}
		public ValueListId GetValueListId(IDatabase db)
		{
			return ValueListId.Get(db, Id);
		}
		public ValueListData GetData()
		{
			return new ValueListData()
			{
				Name = Name,
				DataType = DataType,
				Values = GetValues(),
			};
		}
		private Array GetValues()
		{
			// StringValues wins when both arrays are set, whatever DataType says.
			if (StringValues != null) return StringValues;
			if (DoubleValues != null) return DoubleValues;

			throw new SerializingException("ValueListContent に値がない。");
		}
	}
}
