/*
 * Holds one child row of the search-table settings: a related table and the fields that receive
 * the search result, the incoming number and the destination group. Its enabled state mirrors the
 * parent's IsUsed, and the parent calls Notify when that flag changes so bindings on IsEnabled
 * refresh.
 */
using System.ComponentModel;
using DataStructure;
using UiSupporting.Mvvm;

namespace Main.Cti.Setting.Popup.Search
{
    public class SearchTableChildItem : AbstractViewModel, ISearchTableItem
    {
        [DisplayName("利用")]
        public bool IsUsed { get; set; }
        [DisplayName("関連テーブル")]
        public TableId RefTableId { get; set; }
        [DisplayName("検索結果入力先")]
        public FieldId SearchResultFieldId { get; set; }
        [DisplayName("着信番号入力先")]
        public FieldId TelFieldId { get; set; }
        [DisplayName("着信グループ入力先")]
        public FieldId DestGroupFieldId { get; set; }

        public SearchTableItem Parent { get; }

        public bool IsEnabled
        {
            get { return Parent.IsUsed; }
        }

        public TableId ItemTableId
        {
            get { return RefTableId; }
        }

        public SearchTableChildItem(SearchTableItem parent)
        {
            Parent = parent;
        }

        internal void Notify()
        {
            OnPropertyChanged("IsEnabled");
        }
    }
}
