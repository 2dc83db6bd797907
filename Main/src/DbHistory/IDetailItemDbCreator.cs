/*
 * Collects the parts of a database history detail item, such as record orders, auto numbers, table
 * info, deletions, schemas, root records and value lists, through the Add calls; GetResultItem
 * returns a DbHistoryViewModel.DetailItem.
 */
using System.Windows;
using System.Windows.Threading;
using CommonData;
using DataStructure;
using DataStructure.AutoNumber;
using DataStructure.RecordOrdering;
using UiSupporting;

namespace Main.DbHistory
{
    internal interface IDetailItemDbCreator
    {
        void AddItemRecordOrder(ITable table, RecordOrderContent content);
        void AddItemAutoNumberInfo(ITable table, AutoNumberProvidedContent autoNumber);
        void AddItemTableInfo(string tableName);
        /// <summary>
        /// The deletion methods take raw int values and names rather than table or record objects.
        /// </summary>
        void AddItemDeletingTable(int tableValue, int[] recordValues, string[] recordNames);
        void AddItemDeletingRecord(int tableValue, int recordValue, string recordName);
        void AddItemDeletingValueList(int valueListValue);
        void AddItem(ISchema schema);
        void AddItem(IRootRecord rootRecord);
        void AddItem(ValueListData listData);
        DbHistoryViewModel.DetailItem GetResultItem();
    }
}
