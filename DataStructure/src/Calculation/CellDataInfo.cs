/*
 * Describes one calculation operand: its normalized data type, number/date format, link table and
 * an optional accessor for the record it references. Instances come only from the factory methods:
 * Get for a plain type or a field, GetRecord for a linked record, and GetEmpty for errors. The
 * constructor folds LongText into ShortText and both link types into AutoLink. GetCalcType then
 * maps the stored type onto the calculator's value kinds.
 */
using System;

namespace DataStructure.Calculation
{
	public class CellDataInfo
	{
		/// <summary>
		/// Both link types are stored as this one type, so any two link operands count as the same
		/// type in EqualsDataType.
		/// </summary>
		private const DataType CalculatedLinkDataType = DataType.AutoLink;

		/// <summary>実質のデータ型。（実行時エラー時の判断等で使用）</summary>
		public DataType ActualDataType { get; }

		/// <summary>数値/日時型フィールドの書式情報</summary>
		public ICellValueFormat CellValueFormat { get; }

		/// <summary>関数の対象をセルに指定した場合に生成されるCellValueInfo結果の場合true。
		/// 該当時にDataTypeは仮に数値型を設定されている。</summary>
		public bool IsDataTypeUnspecified { get; }

		/// <summary>
		/// TableId.Empty when the source is not a link field or no id was passed.
		/// </summary>
		public TableId LinkTableId { get; }

		/// <summary>子帳票内の計算式の場合true。
		/// LinkTableId == TableId.Empty の場合のRecordのエラー判定に使用。</summary>
		public bool IsChildBand { get; }

		public ReferenceRecordAccessor ReferenceRecordAccessor { get; private set; }

		public void ClearReferenceInfo()
		{
			ReferenceRecordAccessor = null;
		}

		/// <summary>
		/// Returns the accessor only when thisTable is given, is not the accessor's own table, and
		/// the accessor reports the field editable in thisTable.Db; a missing accessor also yields
		/// null, since its null-conditional result is not true.
		/// </summary>
		public ReferenceRecordAccessor GetReferenceRecordAccessor(ITable thisTable)
		{
			if (thisTable == null)
			{
				return null;
			}
			// 自分が参照しているテーブルである場合は取得しない。
			if (ReferenceRecordAccessor?.TableId == thisTable.Id)
			{
				return null;
			}
			// 更新可能フィールドでない場合は取得しない。
			if (ReferenceRecordAccessor?.IsEditableField(thisTable.Db) != true)
			{
				return null;
			}
			return ReferenceRecordAccessor;
		}

		internal static CellDataInfo Get(DataType actualDataType, ICellValueFormat cellValueFormat = null,
			ReferenceRecordAccessor referenceRecordAccessor = null)
		{
			return new CellDataInfo(actualDataType, cellValueFormat, referenceRecordAccessor: referenceRecordAccessor);
		}

		internal static CellDataInfo Get(IField field, IDbItemElement firstElement, DbItemOption option)
		{
			ReferenceRecordAccessor referenceRecordAccessor;
			// The accessor is built only when the first element supports reference record info,
			// and pairs the field's table and field ids with that element's callback.
			Action<IRecord, ReferenceRecordInfo> getRecordAction =
				(DbItemElement.SupportsReferenceRecordInfo(firstElement) ? firstElement.GetReferenceRecordInfo : null);
			if (getRecordAction != null)
			{
				TableId tableId = field.GetTable().Id;
				FieldId fieldId = field.Id;
				referenceRecordAccessor = new ReferenceRecordAccessor(tableId, fieldId, getRecordAction);
			}
			else
			{
				referenceRecordAccessor = null;
			}
			DataType actualDataType = GetActualDataType(field, option);
			// With NotFormat set no format is kept, matching GetActualDataType turning DateTime
			// into Number.
			ICellValueFormat cellValueFormat = (option.NotFormat ? null : GetCellValueFormat(field));
			// Non-link fields get TableId.Empty.
			TableId linkTableId = (field.IsLink(true) ? field.LinkInfo.LinkTableId : TableId.Empty);
			return new CellDataInfo(actualDataType, cellValueFormat, false, false, linkTableId,
				referenceRecordAccessor);
		}

		private static DataType GetActualDataType(IField field, DbItemOption option)
		{
			DataType actualDataType = field.GetActualDataType();
			// Unformatted dates are handled as plain numbers.
			if (actualDataType == DataType.DateTime && option.NotFormat)
			{
				return DataType.Number;
			}
			return actualDataType;
		}

		internal static CellDataInfo GetRecord(bool isChildBand, TableId linkTableId, IDbItemElement firstElement)
		{
			ReferenceRecordAccessor referenceRecordAccessor = null;
			// Child-band record cells never get an accessor; others get FieldId.Empty, as the
			// record itself rather than a field is referenced.
			if (isChildBand == false && DbItemElement.SupportsReferenceRecordInfo(firstElement))
			{
				Action<IRecord, ReferenceRecordInfo> act = firstElement.GetReferenceRecordInfo;
				referenceRecordAccessor = new ReferenceRecordAccessor(linkTableId, FieldId.Empty, act);
			}
			// The type is fixed to the shared link type and no format is carried.
			return new CellDataInfo(CalculatedLinkDataType, null, false, isChildBand, linkTableId,
				referenceRecordAccessor);
		}


		/// <summary>エラー発生時のみに使用される。</summary>
		internal static CellDataInfo GetEmpty()
		{
			// Number with the unspecified flag set, so EqualsDataType accepts it against any other
			// type.
			return new CellDataInfo(DataType.Number, null, true);
		}

		private CellDataInfo(DataType actualDataType, ICellValueFormat cellValueFormat = null,
			bool isDataTypeUnspecified = false, bool isChildBand = false, TableId? linkTableId = null,
			ReferenceRecordAccessor referenceRecordAccessor = null)
		{
			// E.g. a LongText field is stored as ShortText and a TableLink as AutoLink, so later
			// type checks see one text type and one record type.
			ActualDataType = GetRealDataType(actualDataType);
			CellValueFormat = cellValueFormat;
			IsDataTypeUnspecified = isDataTypeUnspecified;
			LinkTableId = linkTableId ?? TableId.Empty;
			IsChildBand = isChildBand;
			ReferenceRecordAccessor = referenceRecordAccessor;
		}

		private static DataType GetRealDataType(DataType actualDataType)
		{
			switch (actualDataType)
			{
				case DataType.ShortText:
				case DataType.Calculation:
					return actualDataType;

				case DataType.LongText:
					return DataType.ShortText;

				case DataType.TableLink:
				case DataType.AutoLink:
					return CalculatedLinkDataType;

				default:
					return actualDataType;
			}
		}

		/// <summary>計算結果と条件式の互換性のチェックに使用(引数を入れ替えても計算結果は変わらない)</summary>
		public static bool EqualsDataType(CellDataInfo info1, CellDataInfo info2)
		{
			// An unspecified side matches anything, so operands from GetEmpty never cause a type
			// mismatch.
			if (info1.IsDataTypeUnspecified || info2.IsDataTypeUnspecified)
			{
				return true;
			}
			return info1.ActualDataType == info2.ActualDataType;
		}

		/// <summary>
		/// リンクテーブルIDを取得可能な最初のinfoのものを返す。
		/// 取得可能なinfoがない場合は第1引数のエラー情報のオブジェクトを返す。
		/// </summary>
		/// <param name="getFunc">CellDataInfoのプロパティのget関数を指定すること</param>
		public static CellDataInfo GetOrFirst(Func<CellDataInfo, CellDataInfo> getFunc, CellDataInfo firstInfo,
			params CellDataInfo[] nextInfos)
		{
			// firstInfo must not be null, since it goes to getFunc unchecked; null entries in
			// nextInfos are skipped.
			CellDataInfo info = getFunc(firstInfo);
			if (info != null)
			{
				return info;
			}
			foreach (CellDataInfo nextInfo in nextInfos)
			{
				if (nextInfo != null)
				{
					info = getFunc(nextInfo);
					if (info != null)
					{
						return info;
					}
				}
			}
			// If no info yields a value, firstInfo itself comes back rather than null.
			return firstInfo;
		}

		private static ICellValueFormat GetCellValueFormat(IField field)
		{
			// Only Number and DateTime fields carry a format, and the field itself serves as the
			// ICellValueFormat.
			switch (field.GetActualDataType())
			{
				case DataType.ShortText:
				case DataType.LongText:
				case DataType.TableLink:
				case DataType.AutoLink:
				case DataType.Bool:
					return null;

				case DataType.Number:
				case DataType.DateTime:
					return field;

				case DataType.Calculation:
					// 現時点ではRecordInfoの計算結果は取得できないので、nullを返す
					return null;

				default:
					return null;
			}
		}

		public CalcValueType GetCalcType()
		{
			return GetCalcType(ActualDataType);
		}

		public static CalcValueType GetCalcType(DataType dataType)
		{
			switch (dataType)
			{
				case DataType.ShortText:
				case DataType.LongText:
					return CalcValueType.Text;

				case DataType.Number:
				case DataType.DateTime:
					return CalcValueType.Number;

				case DataType.TableLink:
				case DataType.AutoLink:
					return CalcValueType.Record;

				case DataType.Bool:
					return CalcValueType.Bool;

				default:
					// Calculation and any other type not listed above throw here.
					throw new ArgumentOutOfRangeException(nameof(dataType), dataType, null);
			}
		}

	}
}
