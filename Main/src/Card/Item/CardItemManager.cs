/*
 * Builds and manages the card items that show a table's fields on a card, together with spacer and
 * separator items. UpdateViewTable builds the items from saved detail content and hands them to
 * the layouter, then watches the view table for changes. Field items are also kept in a dictionary
 * keyed by FieldId. Through that dictionary, UpdateTargetRecord binds them to a record, and the
 * bulk methods (discard, accept, refresh, zoom, activate) reach them. Discards run under the
 * shared NonReentrantBlock, and each field item's CellChanged is re-raised as this manager's
 * CellChanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DataStructure;
using DataStructure.Permissions;
using Main.Card.Item.Layouter;
using CsvHelper;
using Main.Data;
using UiSupporting;
using UiSupporting.DataGrid;
using UiSupporting.Managers;
using UiSupporting.UiUtilities;
using UiSupporting.UserControls;
using UtilitiesLib;
using UtilitiesLib.Basic;

namespace Main.Card.Item
{
    internal class CardItemManager
    {
        /// <summary>カード項目のレイアウトを行います．</summary>
        public global::Main.Card.Item.Layouter.CardItemLayouter Layouter { get; }

        /// <summary>カード項目の要素を保持します．</summary>
        private readonly Dictionary<FieldId, CardItem> _cardItemDic = new Dictionary<FieldId, CardItem>();

        /// <summary>所属しているテーブルを指定します．</summary>
        public ITable Table { get; }

        /// <summary>参照レコードを開くためカードオープナーを指定します．</summary>
        public CardOpener CardOpener { get; }

        /// <summary>データベース共用データを指定します．</summary>
        private readonly UiGlobal _uiGlobal;

        /// <summary>データベース共用データを取得します．</summary>
        public UiGlobal UiGlobal => _uiGlobal;

        /// <summary>データベースを所得します．</summary>
        public IDatabase Db => _uiGlobal.Db;

        /// <summary>MainContainer を取得します．</summary>
        public MainContainer Main => _uiGlobal.Container<MainContainer>();

        /// <summary>権限ホルダを取得します．</summary>
        private DbPermissionsHolder DbPermissions => _uiGlobal.DbPermissions;

        /// <summary>デフォルトプロパティを取得します．</summary>
        public DbDefaultProperty DbDefaultProperty { get; private set; }

        /// <summary>共通プロパティを取得します．</summary>
        public CardCommonProperty CardCommonProperty { get; private set; }

        /// <summary>バグ対策用フラグです．レコード内容を変更に際して，フォーカスの動きに伴う連動など意図せぬ挙動があればとりあえずスルー可能にします．</summary>
        public bool IsSwitchingRootRecordContent { get; private set; }

        /// <summary>現在表示しているテーブルを取得します．</summary>
        private ViewTable _viewTable;

        /// <summary>表示しているレコードを取得します．</summary>
        private ViewRootRecord _viewRootRecord;

        public bool IsDesign
        {
            get => Layouter.IsDesign;
            set => Layouter.IsDesign = value;
        }

        /// <summary>
        /// Starts with an empty delegate, so raising it needs no null check.
        /// </summary>
        public event EventHandler<RoutedEventArgs>
            CellChanged = delegate { };

        /// <param name="table">テーブルを指定します．</param>
        /// <param name="rootScrollViewer">このカードで使われる，スクロールビューワを指定します．</param>
        /// <param name="rootGrid">このカードで使われる，ルートグリッドを指定します．ここに内容が表示されます．</param>
        /// <param name="cellChangedBlock">内容の破棄中にセル変更通知を抑制するブロックを指定します．</param>
        /// <param name="dbDefaultProperty">デフォルトプロパティを指定します．指定しない場合は，テーブル所有のプロパティが使われます．</param>
        /// <param name="cardCommonProperty">共通プロパティを指定します．指定しない場合は，テーブル所有のプロパティが使われます．</param>
        /// <param name="layouterContent">所有するレイアウト情報を指定します．</param>
        public CardItemManager(UiGlobal uiGlobal, ITable table, ScrollViewer rootScrollViewer, Grid rootGrid,
            NonReentrantBlock cellChangedBlock, DbDefaultProperty dbDefaultProperty, CardCommonProperty cardCommonProperty,
            CardItemLayouterContent layouterContent)
        {
            _uiGlobal = uiGlobal;
            Table = table;
            CardOpener = new CardOpener(uiGlobal, null);

            // A missing property is replaced by one built from null content, the same as
            // UpdateProperty would do with null content.
            DbDefaultProperty = dbDefaultProperty ?? new DbDefaultProperty(null);
            CardCommonProperty = cardCommonProperty ?? new CardCommonProperty(null);

            Layouter = new global::Main.Card.Item.Layouter.CardItemLayouter(rootScrollViewer, rootGrid, this, layouterContent);

            _cellChangedBlock = cellChangedBlock;
        }

        /// <summary>
        /// Sets the flag until the returned object is disposed, so it belongs in a using block. The
        /// flag is a plain bool, so an inner disposal clears it even while an outer scope is still
        /// open.
        /// </summary>
        public IDisposable SwitchingRootRecordContent()
        {
            IsSwitchingRootRecordContent = true;
            return new Disposer(() => { IsSwitchingRootRecordContent = false; });
        }

        /// <summary>
        /// Both properties are rebuilt from content rather than changed in place.
        /// </summary>
        public void UpdateProperty(DbDefaultPropertyContent dbDefaultPropertyContent,
            CardCommonPropertyContent cardCommonPropertyContent)
        {
            DbDefaultProperty = new DbDefaultProperty(dbDefaultPropertyContent);
            CardCommonProperty = new CardCommonProperty(cardCommonPropertyContent);
        }

        public CardRootRecordContent GetContent()
        {
            var itemGroups = Layouter.ItemGroupList;
            var cardItems = Layouter.CardItemList;

            // Snapshots the layouter's current group and item lists together with the current view
            // table, which is null before UpdateViewTable.
            return new CardRootRecordContent(_viewTable, DbDefaultProperty, CardCommonProperty, itemGroups, cardItems);
        }

        public void UpdateViewTable(ViewTable viewTable, CardRootRecordDetailContent rootRecordDetailContent,
            CardItemsLayoutContent itemsLayout = null)
        {
            // The old table is unsubscribed so that only the current table triggers reloads.
            if (_viewTable != null)
                _viewTable.CollectionChanged -= ViewTableCollectionChanged;

            _viewTable = viewTable;
            UpdateCardItems(viewTable, rootRecordDetailContent, itemsLayout);

            // The subscription is made after the items are built, so collection changes cannot
            // reload a half-built set.
            viewTable.CollectionChanged += ViewTableCollectionChanged;
        }

        private void UpdateCardItems(ViewTable viewTable, CardRootRecordDetailContent rootRecordDetailContent,
            CardItemsLayoutContent itemsLayout)
        {
            // Field items from a previous table are dropped here, so the bulk operations only
            // reach items of the new build.
            _cardItemDic.Clear();

            using (Db.BeginAccessLock())
            {
                var groupContents = rootRecordDetailContent?.CardItemGroups;

                // There are three paths: saved groups, database definition order (also used when
                // there is no detail content), or a saved flat item list.
                if (groupContents != null)
                {
                    var list = new List<CardItemGroup>();
                    // Computed once and shared by every item; text items receive it.
                    var rootVisibleFieldIds = rootRecordDetailContent.GetFieldIds(Table, UiGlobal.DbPermissions);
                    foreach (var groupContent in groupContents)
                    {
                        var group = CreateCardItemGroup(groupContent);
                        foreach (var itemContent in groupContent.CardItems)
                        {
                            var item = CreateCardItem(itemContent, rootVisibleFieldIds);
                            // Null items (a hidden or missing field) are skipped; the rest are
                            // appended in content order.
                            if (item != null) group.InsertChild(group.Children.Count, item);
                        }

                        list.Add(group);
                    }

                    // Group mode passes only the groups, while flat mode passes the item list and
                    // the saved layout dictionary.
                    Layouter.SetCardItemList(list, null, null);
                }
                else
                {
                    var list = new List<ICardItem>();
                    if (rootRecordDetailContent?.IsDbDefinitionOrder ?? true)
                    {
                        var hiddenFieldIds = rootRecordDetailContent?.GetHiddenFieldIds(Table);
                        // Without hidden-field data, no field is hidden.
                        var hiddenFieldIdSet = hiddenFieldIds != null ? new HashSet<FieldId>(hiddenFieldIds) : new HashSet<FieldId>();

                        // XVT対策で割り当て済みの列から算出します
                        var fieldIds = viewTable.RootViewBand.PermittedFieldIds
                            .Where(id => !hiddenFieldIdSet.Contains(id)).ToArray();

                        var contentDic = rootRecordDetailContent?.GetFieldCardItemContentDictionary();

                        foreach (var fieldId in fieldIds)
                        {
                            FieldCardItemContent content = null;
                            // Saved content is looked up by the raw id value; a field without
                            // saved content gets null content and so default settings.
                            contentDic?.TryGetValue(fieldId.Value, out content);

                            // The full visible id list is passed to each item. Example: permitted
                            // A, B, C with B hidden gives A and C, and each of them receives [A,
                            // C].
                            var item = CreateFieldCardItem(fieldId, content, fieldIds);
                            if (item != null) list.Add(item);
                        }
                    }
                    else
                    {
                        // Detail content is non-null here, because null content takes the
                        // definition-order branch.
                        var cardItemContents = rootRecordDetailContent.CardItems;
                        var rootVisibleFieldIds = rootRecordDetailContent.GetFieldIds(Table, UiGlobal.DbPermissions);
                        foreach (var content in cardItemContents)
                        {
                            var item = CreateCardItem(content, rootVisibleFieldIds);
                            if (item != null) list.Add(item);
                        }
                    }

                    Layouter.SetCardItemList(null, list, itemsLayout?.LayoutDic);
                }
            }
        }

        private ICardItem CreateCardItem(CardItemContent content, IList<FieldId> rootVisibleFieldIds)
        {
            // An unknown item type throws instead of being skipped.
            switch (content.Type)
            {
                case CardItemType.Field:
                {
                    var fieldContent = content.FieldCardItem;
                    // サーバー負荷低減のため，DBスキーマ，自分，メンバーID に紐づくスキーマ変更通知の際にスキーマデータ破棄
                    // ゆえに，ここには最低１回は通過するが，フィールド追加の場合，検索だけで不足が起こりえる
                    // ゆえに，テーブル内定義検索ではなく，検索ではあえて定義番号検索
                    var fieldId = fieldContent.GetFieldId(Table);
                    // Fields the permissions do not show return null, so callers leave them out.
                    if (!DbPermissions.IsFieldVisible(Table.Id, fieldId)) return null;
                    return CreateFieldCardItem(fieldId, fieldContent, rootVisibleFieldIds);
                }
                case CardItemType.Space:
                    return new SpaceCardItem(this, content.SpaceProperty);
                case CardItemType.Separator:
                    return new SeparatorCardItem(this, content.SeparatorProperty);
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// An unknown field gets a new item with default settings, and that item is registered in
        /// the dictionary as a side effect.
        /// </summary>
        public CardItem GetCardItem(FieldId fieldId)
        {
            if (_cardItemDic.TryGetValue(fieldId, out var result)) return result;
            return CreateFieldCardItem(fieldId, null, null);
        }

        private CardItem CreateFieldCardItem(FieldId fieldId, FieldCardItemContent content,
            IList<FieldId> rootVisibleFieldIds)
        {
            using (Db.BeginAccessLock())
            {
                var field = Table.GetField(fieldId);
                // A field missing from the table stops in debug builds and yields null in release
                // builds.
                if (field == null)
                {
                    Debug.Fail(Table.Name + "テーブル 定義" + fieldId + "のフィールドは画像にありません.\n " +
                               "テーブルはフィールドを保有していますが権限のためにデータベースの画像に含まれていません：普通は無いはずの状態です");
                    return null;
                }

                var result = CreateFieldCardItemInternal(field, content, rootVisibleFieldIds);
                // Each created item is wired to CellChanged and stored, replacing any earlier item
                // with the same id.
                result.CellChanged += CardItemCellChanged;
                _cardItemDic[fieldId] = result;
                return result;
            }
        }

        private CardItem CreateFieldCardItemInternal(IField field, FieldCardItemContent content,
            IList<FieldId> rootVisibleFieldIds)
        {
            // A null list becomes an empty one, so items never receive null.
            if (rootVisibleFieldIds == null)
                rootVisibleFieldIds = new List<FieldId>();

            var dataType = field.GetActualDataType();
            // Multi-value fields support only short text, number, date, and the two link types;
            // any other type, long text included, throws.
            if (field.IsMultiValue)
            {
                switch (dataType)
                {
                    case DataType.ShortText:
                    case DataType.Number:
                    case DataType.DateTime:
                        return new MultiValueCardItem(_uiGlobal, this, field, content);
                    case DataType.TableLink:
                        return new TableLinkCardItem(this, field, content);
                    case DataType.AutoLink:
                        return new AutoLinkCardItem(this, field, content);
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            switch (dataType)
            {
                case DataType.ShortText:
                case DataType.LongText:
                    // Only text items receive the visible field ids.
                    return new TextCardItem(this, field, content, rootVisibleFieldIds);
                case DataType.Number:
                    return new NumberCardItem(this, field, content);
                case DataType.DateTime:
                    return new DateTimeCardItem(this, field, content);
                case DataType.TableLink:
                    return new TableLinkCardItem(this, field, content);
                case DataType.AutoLink:
                    return new AutoLinkCardItem(this, field, content);
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        public CardItemGroup CreateCardItemGroup(CardItemGroupContent content = null)
        {
            return new CardItemGroup(this, content);
        }

        /// <summary>表示テーブルの内容が変わったとき，表示中のレコードの内容を読み直します．</summary>
        private void ViewTableCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // 目標レコードがなにも無い場合は無視します．
            if (_viewTable == null || _viewRootRecord == null) return;

            // 現在のレコードがテーブルに無い場合は無視します
            if (!_viewTable.HasViewRootRecord(_viewRootRecord)) return;

            // Unlike UpdateTargetRecord and RefreshCells, this discard is not forced.
            DiscardChanges(false);
        }

        /// <summary>
        /// 目標レコードを変更します．
        /// 排他制御が必要であることに注意してください．
        /// </summary>
        public void UpdateTargetRecord(ViewRootRecord viewRootRecord)
        {
            // Each field item is bound with its index in the band's permitted field list;
            // permitted fields that have no item are skipped. Example: permitted [A, B, C] with
            // items for A and C binds A to 0 and C to 2.
            _viewRootRecord = viewRootRecord;

            var fieldIds = viewRootRecord.ViewBand.PermittedFieldIds;
            for (int i = 0; i < fieldIds.Length; i++)
            {
                var fieldId = fieldIds[i];
                if (_cardItemDic.TryGetValue(fieldId, out var cardItem))
                    cardItem.Bind(viewRootRecord, i);
            }

            // A forced discard then loads the newly bound record into every item.
            DiscardChanges();
        }


        /// <summary>
        /// Per the constructor's documentation, this block is held while items discard changes so
        /// that their cell-change notifications are held back.
        /// </summary>
        private readonly NonReentrantBlock _cellChangedBlock;

        private void CardItemCellChanged(object sender, RoutedEventArgs args)
        {
            CellChanged(this, args);
        }

        public void DiscardChanges(bool forced = true)
        {
            using (_cellChangedBlock.Guard())
            {
                // Reaches field items only; spacers and separators are not in the dictionary.
                foreach (var cardItem in _cardItemDic.Values)
                {
                    cardItem.DiscardChanges(forced);
                }
            }
        }

        /// <summary>
        /// Runs without the cell-change guard, unlike the discard methods.
        /// </summary>
        public void AcceptChanges()
        {
            foreach (var cardItem in _cardItemDic.Values)
            {
                cardItem.AcceptChanges();
            }
        }

        public void RefreshCells(FieldId[] fieldIds)
        {
            using (_cellChangedBlock.Guard())
            {
                foreach (var fieldId in fieldIds)
                {
                    // Ids that have no item are ignored.
                    if (_cardItemDic.TryGetValue(fieldId, out var cardItem))
                        cardItem.DiscardChanges(forced: true);
                }
            }
        }

        public bool Activate(FieldId fieldId)
        {
            // Returns false for an empty id or a field that has no item, and true once the item is
            // activated.
            if(fieldId.IsEmpty) return false;

            if (!_cardItemDic.TryGetValue(fieldId, out var cardItem)) return false;

            cardItem.Activate();
            return true;
        }

        /// <summary>指定したエディタを含むセルの外観コントロールを取得します．ドロップ用なので排他制御は不要です．</summary>
        public CardItem.ItemInfo FindCardItem(DragEventArgs e)
        {
            // Returns the first item, in dictionary order, that reports editor info for the drop.
            foreach (var cardItem in _cardItemDic.Values)
            {
                var info = cardItem.GetEditorInfo(e);
                if (info != null) return info;
            }

            return null;
        }

        public void OpenCardForReferenceRecord(IField field)
        {
            // Passes the current record, which is null before UpdateTargetRecord.
            FunctionButtonPopup.OpenCardForReferenceRecord(_uiGlobal, field, _viewRootRecord, CardOpener);
        }

        public void UpdateControls()
        {
            foreach (var pair in _cardItemDic)
            {
                pair.Value.UpdateControl();
            }
        }

        public void SetZoom(int zoom)
        {
            foreach (var pair in _cardItemDic)
            {
                pair.Value.SetZoom(zoom);
            }
        }
    }
}
