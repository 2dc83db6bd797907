/*
 * Holds a condition's field, compare type and value, with the value spread over flat typed slots,
 * and converts the value to and from them. SetValue records the data type and stores the value in
 * the one slot that type uses. GetValue reads the same slot back by ValueType, so the two methods
 * must keep the same mapping. Link values need the database through IdCreator to rebuild a
 * RecordId.
 */
using System;
using DataStructure;
using DataStructure.Util;

namespace UiSupporting.ConditionFormula
{
    public class SimpleConditionContent
    {
        public int Field { get; set; }
        public SimpleConditionCompareType CompareType { get; set; }

        // 値
        public DataType? ValueType { get; set; }
        public string ValueStr { get; set; }
        public double? ValueDouble { get; set; }
        public long? ValueLong { get; set; }

        /// <summary>
        /// Only the slot for actualDataType is written, and the other slots keep what they held. A
        /// value whose runtime type does not match becomes null in that slot, and a null type
        /// stores nothing.
        /// </summary>
        public void SetValue(object value, DataType? actualDataType)
        {
            ValueType = actualDataType;

            switch (actualDataType)
            {
                case null:
                    break;

                case DataType.ShortText:
                case DataType.LongText:   
                    this.ValueStr = value as string;
                    break;

                case DataType.Number:
                    this.ValueDouble = value as double?;
                    break;

                case DataType.DateTime:
                    // The value is stored as Ticks, which GetValue passes back to the DateTime
                    // constructor.
                    this.ValueLong = (value as DateTime?)?.Ticks;
                    break;

                case DataType.TableLink:
                case DataType.AutoLink:
                    int? ival = (value as RecordId?)?.Value;
                    // Only the record's int value is kept; the table is found again later from the
                    // field's link info.
                    this.ValueLong = (ival == null) ? (long?)null : ival.Value;
                    break;

                case DataType.Bool:
                    bool? bVal = value as bool?;
                    if(bVal != null)
                    {
                        // True is stored as 1 and false as 0, and GetValue turns any other number
                        // into null.
                        ValueLong = bVal.Value ? 1 : 0;
                    }
                    else
                    {
                        ValueLong = null;
                    }
                    break;

                default:
                    throw new ArgumentOutOfRangeException("未対応：" + actualDataType);
            }
        }

        public object GetValue(IdCreator idCreator, TableId tableId, FieldId fieldId)
        {
            switch (ValueType)
            {
                case null:
                    return null;

                case DataType.ShortText:
                case DataType.LongText:
                    return this.ValueStr;

                case DataType.Number:
                    return this.ValueDouble;

                case DataType.DateTime:
                    return (this.ValueLong == null) ? (DateTime?)null : new DateTime(this.ValueLong.Value);
                
                case DataType.TableLink:
                case DataType.AutoLink:
                    // A field that cannot be found gives an empty link table id, and then null is
                    // returned whatever ValueLong holds.
                    var linkTableId = idCreator.Db.GetTable(tableId).GetField(fieldId)?.LinkInfo.LinkTableId ?? TableId.Empty;
                    if(linkTableId.IsEmpty) return null;
                    return (this.ValueLong == null) ? (RecordId?)null : idCreator.GetRecordId(linkTableId, (int)this.ValueLong.Value);

                case DataType.Bool:
                    switch (ValueLong)
                    {
                        case null: return null;
                        case 0: return false;
                        case 1: return true;
                        default:    return null;
                    }

                default:
                    throw new ArgumentOutOfRangeException("未対応：" + ValueType);
            }
        }
    }
}
