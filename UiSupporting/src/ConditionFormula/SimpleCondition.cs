/*
 * Represents a single field comparison as a field id, a value and a compare type. Create resolves
 * the stored field and value for a given table through IdCreator, and GetContent writes them back,
 * converting the value by the field's actual data type when the table has that field.
 */
using CommonData;
using DataStructure;
using DataStructure.Util;

namespace UiSupporting.ConditionFormula
{
	public class SimpleCondition
	{
		//
		// プロパティ群
		//
		public FieldId FieldId { get; set; }
		public object Value { get; set; }
		public SimpleConditionCompareType CompareType { get; set; }

		//
		// パブリック関数群
		//
		internal static SimpleCondition Create(
			SimpleConditionContent content, TableId tableId, IdCreator idCreator)
		{
			if (content == null) { return null; }

			FieldId fieldId = idCreator.GetFieldId(tableId.Value, content.Field);
			return new SimpleCondition
			{
				FieldId = fieldId,
				Value = content.GetValue(idCreator, tableId, fieldId),
				CompareType = content.CompareType,
			};
		}

		internal SimpleConditionContent GetContent(ITable table)
		{
			SimpleConditionContent content =
				new SimpleConditionContent {Field = FieldId.Value, CompareType = CompareType};

			content.SetValue(Value, table?.GetField(FieldId)?.GetActualDataType());
			return content;
		}

		public string GetCompareTypeName()
		{
			return NameAttribute.GetName(CompareType);
		}
	}
}
