/*
 * Turns one SimpleCondition into the text of a calculation formula for a field of the band given
 * at construction. Make finds the condition's field in that band, and MakeInternal picks an
 * operator or function form from the compare type. GetFieldItemText and GetValueText render the
 * two operands. A null value is handled on its own, as a comparison with the empty string. Make
 * returns null when the condition, its field or a usable form is missing, and the helpers throw
 * for compare types, data types or date formats they do not handle.
 */
using System;
using DataStructure;
using DataStructure.Calculation;

namespace UiSupporting.ConditionFormula
{
    public class FormulaMaker
    {
        /// <summary>
        /// The band is used only to look up the condition's field by id, and it cannot change after
        /// construction.
        /// </summary>
        private readonly IBand _band;

        public FormulaMaker(IBand band)
        {
            this._band = band;
        }

        public string Make(SimpleCondition condition)
        {
            if(condition == null) return null;

            var field = _band.GetField(condition.FieldId);
            if(field == null) return null;

            return MakeInternal(condition, field);
        }

        private static string MakeInternal(SimpleCondition condition, IField field)
        {
            var cmp = condition.CompareType;

            // With no value only equality tests are built, comparing the field to "", and every
            // other compare type yields null. Unlike the branch below, a Date field is not wrapped
            // in DATEVALUE here.
            if(condition.Value == null)
            {
                string fItem = CalculationUtility.GetFieldItem(CalculationUtility.GetFieldSaveText(field));

                switch (cmp)
                {
                    case SimpleConditionCompareType.Equals:
                        return fItem + " = \"\"";

                    case SimpleConditionCompareType.NotEquals:
                        return fItem + " <> \"\"";
                    
                    default:
                        return null;
                }
            }
            else
            {
                string fieldItem = GetFieldItemText(field);
                string valueItem = GetValueText(condition.Value, field);

                switch (cmp)
                {
                    case SimpleConditionCompareType.Equals:
                        return fieldItem + " = " + valueItem;

                    case SimpleConditionCompareType.NotEquals:
                        return fieldItem + " <> " + valueItem;

                    // The text functions take the value first and the field second, so a Contains
                    // test reads CONTAINS(value, field).
                    case SimpleConditionCompareType.Contains:
                        return "CONTAINS(" + valueItem + ", " + fieldItem + ")";

                    case SimpleConditionCompareType.NotContains:
                        return "NOT(CONTAINS(" + valueItem + ", " + fieldItem + "))";

                    case SimpleConditionCompareType.StartsWith:
                        return "STARTSWITH(" + valueItem + ", " + fieldItem + ")";

                    case SimpleConditionCompareType.EndsWith:
                        return "ENDSWITH(" + valueItem + ", " + fieldItem + ")";

                    // Numeric and date orderings share one operator each; the date operands are
                    // already shaped by DATEVALUE on the field side and DATE or DATETIME on the
                    // value side.
                    case SimpleConditionCompareType.GreaterThan:
                    case SimpleConditionCompareType.LaterThan:
                        return fieldItem + " > " + valueItem;

                    case SimpleConditionCompareType.GreaterEqual:
                    case SimpleConditionCompareType.LaterEqual:
                        return fieldItem + " >= " + valueItem;

                    case SimpleConditionCompareType.LessThan:
                    case SimpleConditionCompareType.EarlierThan:
                        return fieldItem + " < " + valueItem;

                    case SimpleConditionCompareType.LessEqual:
                    case SimpleConditionCompareType.EarlierEqual:
                        return fieldItem + " <= " + valueItem;

                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        private static string GetFieldItemText(IField field)
        {
            string fItem = CalculationUtility.GetFieldItem(CalculationUtility.GetFieldSaveText(field));

            // This wrap pairs with the DATE(...) form that GetValueText writes for DataFormat.Date
            // values.
            if(field.DataFormat == DataFormat.Date)
            {
                return "DATEVALUE(" + fItem + ")";
            }

            return fItem;
        }

        private static string GetValueText(object value, IField field)
        {
            // The field's actual data type, not the runtime type of value, chooses the rendering.
            // A value of another runtime type falls through to the null at the end.
            DataType type = field.GetActualDataType();
            switch (type)
            {
                case DataType.ShortText:
                case DataType.LongText:
                    string str = value as string;
                    if(str != null)
                    {
                        // Embedded double quotes are doubled and the whole is quoted, so a"b
                        // becomes "a""b".
                        string sEscseq = str.Replace("\"", "\"\"");

                        return "\"" + sEscseq + "\"";
                    }
                    break;

                case DataType.Number:
                    return $"{value}";

                case DataType.DateTime:
                    DateTime? dVal = value as DateTime?;
                    if (dVal != null)
                    {
                        var d = dVal.Value;

                        // Components are written without padding, so month 3 and minute 7 appear
                        // as 3 and 7. DateTime drops seconds, DateTimeSec keeps them, and any
                        // other format throws.
                        switch (field.DataFormat)
                        {
                            case DataFormat.Date:
                                return $"DATE({d.Year}, {d.Month}, {d.Day})";

                            case DataFormat.DateTime:
                                return $"DATETIME({d.Year}, {d.Month}, {d.Day}, {d.Hour}, {d.Minute})";

                            case DataFormat.DateTimeSec:
                                return $"DATETIME({d.Year}, {d.Month}, {d.Day}, {d.Hour}, {d.Minute}, {d.Second})";

                            default:
                                throw new ArgumentOutOfRangeException();
                        }
                    }
                    break;

                case DataType.TableLink:
                case DataType.AutoLink:
                    RecordId? recId = value as RecordId?;
                    if (recId != null)
                    {
                        // The link is written through CalculationUtility from the id of the table
                        // the field links to and the record id.
                        return CalculationUtility.GetRecordSaveItem(field.GetLinkTable().Id, recId.Value);
                    }
                    break;

                // Calculation fields and any type not listed, such as Bool, throw instead of
                // returning null.
                case DataType.Calculation:
                    throw new InvalidOperationException("Calculation type");

                default:
                    throw new ArgumentOutOfRangeException();
            }

            return null;
        }
    }
}
