using DataStructure;
using JetBrains.Annotations;

namespace Main.Cti
{
    /// <summary>
    /// Which fields the CTI settings may pick: the number searched through the table's index,
    /// the history number and time, the destination group input and the related-table fields.
    /// A null field (an unset or deleted id) is never eligible.
    /// </summary>
    public static class CtiUtility
    {
        /// <summary>
        /// A root short text field: the table's telephone index can be made on it.
        /// </summary>
        public static bool CanBeTelSearch([CanBeNull] this IField field)
        {
            return field != null && field.IsInRoot() && field.DataType == DataType.ShortText && field.CanMakeIndex();
        }

        /// <summary>
        /// Searched by the number like a search field, and written by each call.
        /// </summary>
        public static bool CanBeTelHistory([CanBeNull] this IField field)
        {
            return field.CanBeTelSearch() && !field.IsCalculated();
        }

        public static bool IsDateTimeField([CanBeNull] this IField field)
        {
            return field != null && field.IsInRoot() && field.DataType == DataType.DateTime && !field.IsCalculated();
        }

        /// <summary>
        /// The group name is written as text, or as the record of the linked table with that name.
        /// </summary>
        public static bool CanBeDestGroupInput([CanBeNull] this IField field)
        {
            return field != null && field.IsInRoot() && (field.DataType == DataType.ShortText || field.DataType == DataType.TableLink);
        }

        /// <summary>
        /// A direct link of a related table to the searched table, which receives the found record.
        /// </summary>
        public static bool CanBeSearchResult([CanBeNull] this IField field, TableId searchTableId)
        {
            return field != null && field.IsInRoot() && field.DataType == DataType.TableLink && field.LinkInfo.LinkTableId == searchTableId;
        }

        /// <summary>
        /// A root short text field that receives the number; strict asks for the telephone format.
        /// </summary>
        public static bool CanWriteTelString([CanBeNull] this IField field, bool strict)
        {
            return field != null && field.IsInRoot() && field.DataType == DataType.ShortText && (!strict || field.DataFormat == DataFormat.Tel);
        }
    }
}
