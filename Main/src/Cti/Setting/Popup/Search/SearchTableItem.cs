/*
 * Holds one top-level row of the search-table settings: the table searched, the field searched,
 * the fields displayed, the destination-group input and optional child rows. It exposes the
 * searched table through ITableHolder by reading the database under its access lock. Changes of
 * IsUsed are passed on to the children.
 */
using System.ComponentModel;
using Infragistics.Collections;
using DataStructure;
using DataStructure.Keys;
using UiSupporting.DataGrid.FieldIdSelection;

namespace Main.Cti.Setting.Popup.Search
{
    public class SearchTableItem : ISearchTableItem, ITableHolder
    {
        private readonly IDatabase _db;

        private bool _isUsed;

        [DisplayName("利用")]
        public bool IsUsed
        {
            get { return _isUsed; }
            set
            {
                // Children are notified only on an actual change, and a null ChildItems skips
                // notification.
                if (_isUsed == value) return;
                _isUsed = value;
                var childItems = ChildItems;
                if (childItems == null) return;
                foreach (var childItem in childItems)
                {
                    childItem.Notify();
                }
            }
        }

        [DisplayName("検索テーブル")]
        public TableId SearchTableId { get; set; }
        [DisplayName("検索フィールド")]
        public FieldId SearchFieldId { get; set; }
        [DisplayName("表示フィールド")]
        public FieldId[] DisplayFieldIds { get; set; }
        [DisplayName("着信グループ入力先")]
        public FieldId DestGroupFieldId { get; set; }

        public ObservableCollectionExtended<SearchTableChildItem> ChildItems { get; set; }
        public TableId ItemTableId
        {
            get { return SearchTableId; }
        }

        public ITable Table
        {
            get
            {
                // The lock covers only the lookup; callers use the returned table after the lock
                // is released.
                using (_db.BeginAccessLock())
                {
                    return _db.GetTable(SearchTableId);
                }
            }
        }

        public TableIdAndFieldId GetKey()
        {
            return new TableIdAndFieldId(SearchTableId, SearchFieldId);
        }

        public SearchTableItem(IDatabase db)
        {
            _db = db;
        }
    }
}
