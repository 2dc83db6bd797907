/*
 * Maps each InfoElementType to the name used in "info:" formula paths and to its display name.
 * GetPath builds the path, for example Table gives "info:table-name". GetItem passes that path to
 * CalculationUtility.GetFieldItem with a null second argument. The display name is read from the
 * enum value's NameAttribute.
 */
using System;
using CommonData;

namespace DataStructure.Calculation
{
    /// <summary>
    /// info要素の名前
    /// </summary>
    public static class InfoElementNames
    {
        internal const string TableName = "table-name";
        internal const string RecordName = "record-name";
        internal const string TemplateName = "template-name";
        internal const string OutputRecordNo = "output-record-no";
        internal const string OutputRecordCount = "output-record-count";

        public static string GetItem(InfoElementType type)
        {
            string path = GetPath(type);
            return CalculationUtility.GetFieldItem(path, null);
        }

        public static string GetPath(InfoElementType type)
        {
            return $"info:{GetName(type)}";
        }

        /// <summary>
        /// Only the five listed values are mapped; any other value throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static string GetName(InfoElementType type)
        {
            switch (type)
            {
                case InfoElementType.Table:
                    return TableName;
                case InfoElementType.Record:
                    return RecordName;
                case InfoElementType.Template:
                    return TemplateName;
                case InfoElementType.OutputRecordNo:
                    return OutputRecordNo;
                case InfoElementType.OutputRecordCount:
                    return OutputRecordCount;
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
        }

        public static string GetDisplayName(InfoElementType type)
        {
            return NameAttribute.GetName(type);
        }
    }
}
