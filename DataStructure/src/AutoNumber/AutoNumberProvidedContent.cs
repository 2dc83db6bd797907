/*
 * Stores auto-number counters for existing tables, keyed by table and field ids packed into one
 * long, and turns the whole content into bytes and back with JsonUtility. Each AutoNumberData
 * advances its own NextNumber whenever a number or formatted string is drawn. GetStringNumber
 * places the number into the '?' slots of a format.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using JsonUtility = UtilitiesLib.Basic.JsonUtility;

namespace DataStructure.AutoNumber
{
	public class AutoNumberProvidedContent
	{
		private const double NextNumberDefault = 1;

		public Dictionary<Key, AutoNumberData> DataDic{get;set;} = new Dictionary<Key, AutoNumberData>();

		public AutoNumberProvidedContent(){}

		public static AutoNumberProvidedContent Get(byte[] bytes)
		=> (bytes == null) ?
			new AutoNumberProvidedContent() :
			JsonUtility.Deserialize<AutoNumberProvidedContent>( bytes );

		public byte[] GetBytes()
		=> JsonUtility.Serialize( this );

		public Dictionary<int, AutoNumberDataAndField[]> GetAutoNumberInfo()
		{
			var dic = new Dictionary<int, List<AutoNumberDataAndField>>();
			foreach(KeyValuePair<Key, AutoNumberData> pair in DataDic)
			{
				Key         key      = pair.Key;
				var         tableId  = key.GetTableValue();
				if(!dic.TryGetValue(tableId, out List<AutoNumberDataAndField> list))
					dic[tableId] = list = new List<AutoNumberDataAndField>();
				AutoNumberData data      = pair.Value;
				var dataAndField = new AutoNumberDataAndField
				{
					Field = key.GetFieldValue(),
					Data  = data,
				};
				list.Add(dataAndField);
			}
			// Entries are grouped by the table part of each key; an empty DataDic yields null
			// instead of an empty dictionary.
			return (dic.Count <= 0) ?
				null :
				dic.ToDictionary( pair => pair.Key, pair => pair.Value.ToArray() );
		}

		public AutoNumberData GetOrCreateData(TableId tableId, FieldId fieldId)
		{
			var key = new Key(tableId, fieldId);
			if(!DataDic.TryGetValue(key, out AutoNumberData data))
				DataDic[key] = data = new AutoNumberData();
			return data;
		}

		public void SetData(TableId tableId, FieldId fieldId, AutoNumberData data)
		{
			var key = new Key(tableId, fieldId);
			DataDic[key] = data;
		}

		public double GetNextNumber(TableId tableId, FieldId fieldId)
		{
			if(tableId.IsEmpty || fieldId.IsEmpty)
				return NextNumberDefault;
			var key = new Key(tableId, fieldId);
			return DataDic.TryGetValue(key, out AutoNumberData data) ? data.NextNumber : NextNumberDefault;
		}

		internal static string GetStringNumber(string format, double number)
		{
			var temp = number.ToString();
			if(format == null)
				return temp;
			string[] parts = format.Split('?');
			// gapPos is the count of '?' marks, at least 1, and the number is zero-padded to that
			// width. For "A-???" and 7: parts are "A-", "", "", "", gapPos is 3, temp becomes
			// "007", and the loop emits "A-", '0', '0', then "7", giving "A-007". With 1234 the
			// result is "A-1234", because the last slot takes the whole remainder. A format with
			// no '?' just gets the number appended, as "ABC5".
			var gapPos = Math.Max( parts.Length - 1, 1 );
			if(gapPos > temp.Length)
			{
				var sb       = new StringBuilder();
				var negative = temp.StartsWith("-");
				if(negative)
					sb.Append('-');
				for(int i = 0, n = gapPos - temp.Length; i < n; i++)
				{
					sb.Append('0');
				}
				temp = sb + (negative ? temp.Substring( 1 ) : temp);
			}
			var ret = new StringBuilder();
			for(var i = 0; i < parts.Length; i++)
			{
				ret.Append( parts[i] );
				if(i == gapPos - 1)
					ret.Append( temp.Substring( i ) );
				else if(i < gapPos)
					ret.Append( temp[i] );
			}
			return ret.ToString();
		}

		public void SetNextValue(AutoNumberNextValueInfo info)
		{
			AutoNumberData data = GetOrCreateData(info.Table.Id, info.FieldId);
			// object.Equals compares the doubles exactly. A mismatch means the stored counter is
			// no longer the expected OldValue, and the TableException asks for the operation to be
			// redone.
			if(!object.Equals( data.NextNumber, info.OldValue ))
				throw new TableException("オートナンバー値は更新されています。操作をやり直して下さい。");
			data.NextNumber = info.NewValue;
		}

		public class Key : IEquatable<Key>
		{
			public long Value{get;set;}

			public Key(){}

			public Key(TableId tableId, FieldId fieldId)
			{
				if(tableId.IsEmpty || fieldId.IsEmpty)
					throw new ArgumentException("empty ID");
				// The table id goes in the high 32 bits and the field id in the low 32 bits: table
				// 3 and field 5 give 12884901893, which GetTableValue and GetFieldValue split back
				// into 3 and 5.
				Value = ((long)tableId.Value << 32) | fieldId.Value;
			}

			public int GetTableValue()
			=> (int)( Value >>32 );

			public int GetFieldValue()
			=> (int)( Value & 0xffffffff );

			public bool Equals(Key other)
			=> (Value==other?.Value);

			public override bool Equals(object obj)
			{
				if(obj == null)
					return false;
				if(obj.GetType() != GetType() )
					return false;
				return Equals( (Key)obj );
			}

			public override int GetHashCode()
			=> (int)(Value >> 24) ^ (int)Value;
		}

		public class AutoNumberData
		{
			public double NextNumber{get;set;} = NextNumberDefault;
			public string LastFormat{get;set;}

			public double NextDouble(IField field)
			{
				var temp = NextNumber;
				NextNumber = temp + field.AutoNumber.Incremental;
				VerifyNextValue( temp, NextNumber );
				return temp;
			}

			public string NextString(IField field, string format)
			{
				AutoNumberDefinition autoNum = field.AutoNumber;
				// A format change resets the counter to InitValue only when reset is enabled and a
				// format was already recorded; the first format seen is just remembered. So
				// switching from "A-???" to "B-???" restarts numbering at InitValue.
				if(autoNum.ResetEnable && (format != LastFormat) )
				{
					if(LastFormat != null)
						NextNumber = autoNum.InitValue;
					LastFormat = format;
				}
				var    temp = NextNumber;
				var    ret  = GetStringNumber( format, temp );
				NextNumber = temp + field.AutoNumber.Incremental;
				VerifyNextValue( temp, NextNumber );
				return ret;
			}

			private static void VerifyNextValue(double current, double next)
			{
				// Throws when adding the increment leaves the value unchanged, as with an
				// increment of 0, or at 1e17 with an increment of 1, where neighbouring doubles
				// are 16 apart. The provider's retry loops would otherwise never end.
				if(object.Equals( current, next ))
					throw new TableException("オートナンバーで次の値が決定出来ません。オートナンバーの設定を見直して下さい。");
			}
		}

		public class AutoNumberDataAndField
		{
			public int Field{get;set;}
			public AutoNumberData Data{get;set;}

			public static AutoNumberDataAndField Get(FieldId fieldId, AutoNumberData data)
			=> new AutoNumberDataAndField
			{
				Field = fieldId.Value,
				Data  = data,
			};

			public FieldId GetFieldId(ITable table)
			=> FieldId.Get( table, Field );
		}
	}
}
