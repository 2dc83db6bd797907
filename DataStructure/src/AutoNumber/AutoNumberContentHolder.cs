/*
 * Keeps auto-number counters during an edit: counters for tables that already have an id live in
 * one AutoNumberProvidedContent, while tables whose id is still empty get their own entries keyed
 * by table and field. GetOrCreateData hands out the live counter object, so advancing it changes
 * what this holder later serializes. GetAutoNumberInfo can fold the new-table counters into the
 * main content once those tables have ids, and then returns the bytes.
 */
using System.Collections.Generic;
using System.Diagnostics;
using DataStructure.Impl;
using DataStructure.Keys;
using FieldId = DataStructure.FieldId;
using ITable = DataStructure.ITable;
using TableId = DataStructure.TableId;

namespace DataStructure.AutoNumber
{
	public class AutoNumberContentHolder
	{
		/// <summary>
		/// 既存のテーブルに関する保持データ
		/// </summary>
		private readonly AutoNumberProvidedContent _contentForExistingTable;

		/// <summary>
		/// 新規テーブルに関する保持データ
		/// テーブルIDをKeyとする方法も考えらなくもないが初めて登録されるテーブルのIDは0になるため、
		/// TableAndFieldIdをKeyとして、テーブルをデータとしている
		/// </summary>
		private readonly Dictionary<TableAndFieldId, AutoNumberProvidedContent.AutoNumberData> _dataDicForNewTable =
			new Dictionary<TableAndFieldId, AutoNumberProvidedContent.AutoNumberData>();

		internal AutoNumberContentHolder(
			byte[] autoNumberInfo,
			List<AutoNumberNextValueInfo> autoNumberNextValueList,
			IImplDatabase db)
		{
			// A null autoNumberInfo means starting from the database's current counters rather
			// than from an empty content.
			_contentForExistingTable = (autoNumberInfo == null) ?
				db.Common.GetAutoNumber() :
				AutoNumberProvidedContent.Get(autoNumberInfo);

			if(autoNumberNextValueList != null)
				SetNextValues(autoNumberNextValueList);
		}

		private void SetNextValues(IList<AutoNumberNextValueInfo> autoNumberNextValueList)
		{
			foreach(AutoNumberNextValueInfo info in autoNumberNextValueList)
			{
				// New-table entries are replaced without any check, whereas existing-table entries
				// go through SetNextValue, which throws a TableException when the stored next
				// number no longer equals OldValue.
				if(info.IsNewTable)
				{
					var key = new TableAndFieldId(info.Table, info.FieldId);
					_dataDicForNewTable[key] = new AutoNumberProvidedContent.AutoNumberData
					{
						NextNumber = info.NewValue,
					};
				}
				else
					_contentForExistingTable.SetNextValue(info);
			}
		}

		public AutoNumberProvidedContent.AutoNumberData GetOrCreateData(ITable table, FieldId fieldId)
		{
			// An empty id has to go to the dictionary, because the Key constructor rejects an
			// empty table id with an ArgumentException.
			if(table.Id.IsEmpty)
			{
				var key = new TableAndFieldId(table, fieldId);
				if(!_dataDicForNewTable.TryGetValue(key, out AutoNumberProvidedContent.AutoNumberData data))
					_dataDicForNewTable[key] = data = new AutoNumberProvidedContent.AutoNumberData();
				return data;
			}
			else
				return _contentForExistingTable.GetOrCreateData(table.Id, fieldId);
		}

		public byte[] GetAutoNumberInfo(bool mergeNewTable)
		{
			// Merging looks each entry up by its table's current id, so it must run only after the
			// new tables have ids, or the Key constructor throws. Clearing afterwards means a
			// second merge copies nothing.
			if(mergeNewTable)
			{
				foreach(KeyValuePair<TableAndFieldId, AutoNumberProvidedContent.AutoNumberData> pair in _dataDicForNewTable)
				{
					TableAndFieldId tableAndFieldId = pair.Key;
					AutoNumberProvidedContent.AutoNumberData dataForNewTable = pair.Value;
					AutoNumberProvidedContent.AutoNumberData dataForExistingTable =
						_contentForExistingTable.GetOrCreateData(tableAndFieldId.Table.Id, tableAndFieldId.FieldId );
					dataForExistingTable.NextNumber = dataForNewTable.NextNumber;
					dataForExistingTable.LastFormat = dataForNewTable.LastFormat;
				}
				_dataDicForNewTable.Clear();
			}
			// Without merging, new-table counters stay in the dictionary and are left out of the
			// returned bytes.
			return _contentForExistingTable.GetBytes();
		}

		public AutoNumberProvidedContent.AutoNumberDataAndField[] GetAutoNumberInfoForNewTable(ITable table)
		{
			var list = new List<AutoNumberProvidedContent.AutoNumberDataAndField>();
			foreach(KeyValuePair<TableAndFieldId, AutoNumberProvidedContent.AutoNumberData> pair in _dataDicForNewTable)
			{
				TableAndFieldId tableAndFieldId = pair.Key;
				// Tables are compared by reference, since == on an interface type calls no
				// overloaded operator.
				if(tableAndFieldId.Table == table)
				{
					AutoNumberProvidedContent.AutoNumberData data = pair.Value;
					AutoNumberProvidedContent.AutoNumberDataAndField dataAndField =
						AutoNumberProvidedContent.AutoNumberDataAndField.Get( tableAndFieldId.FieldId, data );
					list.Add(dataAndField);
				}
			}
			// Callers get null rather than an empty array when the table has no new-table
			// counters.
			return list.Count > 0 ? list.ToArray() : null;
		}

		/// <summary>
		/// デバッグ用
		/// </summary>
		[Conditional("DEBUG")]
		public void VerifyNewTable(IEnumerable<ITable>addingTables)
		{
			var set = new HashSet<ITable>(addingTables);
			foreach(KeyValuePair<TableAndFieldId, AutoNumberProvidedContent.AutoNumberData>pair in _dataDicForNewTable)
			{
				TableAndFieldId tableAndFieldId = pair.Key;
			}
		}
	}
}
