/*
 * Keeps the card layouts defined for each table in memory, keyed by TableId, and converts them to
 * and from the CardPropertyLayoutSetContent stored under the shared setting name. SetContent
 * rebuilds the dictionary and the default property from a content object, both at construction and
 * whenever the shared setting changes. GetContent turns the dictionary back into content sorted by
 * table number. Within a table, Cards is indexed by layout index, index 0 means no layout, removed
 * layouts leave a null slot, and LayoutOrder, when present, lists indexes in display order. The
 * add, update and remove methods edit this in-memory state, and CommitCardLayoutSet sends a whole
 * set to the server and then applies it locally.
 */
using Main.Card.Item;
using Main.Data;
using Main.LayoutKeeping;
using CommonData;
using DataStructure;
using DataStructure.Permissions;
using DataStructure.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UtilitiesLib.Basic;

namespace Main.Card.LayoutManagement
{
    /// <summary>
    /// 伝票レイアウトを管理
    /// </summary>
    class CardPropertyLayoutManager
    {
        #region フィールド

        /// <summary>整場設定名</summary>
        const string ShareSettingName = "card-layout.setting";

        /// <summary>レイアウトなしをあらわすインデックス値</summary>
        internal const int EmptyLayoutIndex = 0;

        #endregion

        #region 処内プロパティ

        /// <summary>MainContainer</summary>
        readonly MainContainer _mainContainer;

        /// <summary>Db</summary>
        IDatabase _db;

        /// <summary>DbPermissions</summary>
        DbPermissionsHolder DbPermissions { get { return _mainContainer.DbPermissions; } }

        /// <summary>LayoutKeeper</summary>
        readonly LayoutKeeper _layoutKeeper;

        #endregion

        #region 個別レイアウトの設定

        /// <summary>初期バージョン</summary>
        const int InitialVersion = 0;

        /// <summary>最初のバージョン</summary>
        const int FirstVersion = 1;

        /// <summary>テーブル情報</summary>
        class TableData
        {
            #region Propetries

            /// <summary>テーブルID</summary>
            public TableId TableId { get; }

            /// <summary>レイアウト関連の設定</summary>
            public CardPropertyLayoutData[] Cards { get; set; }

            /// <summary>表示順</summary>
            public int[] LayoutOrder { get; set; }

            #endregion

            #region Constructors・Operators

            /// <summary>コンストラクター</summary>
            /// <param name="tableId">テーブルID</param>
            public TableData(TableId tableId)
            {
                TableId = tableId;
            }

            #endregion

        }

        /// <summary>テーブル情報のリスト</summary>
        readonly Dictionary<TableId, TableData> _tableDataDic = new Dictionary<TableId, TableData>();

        /// <summary>レイアウト設定情報</summary>
        internal class CardPropertyLayoutData : INamedElement
        {
            /// <summary>レイアウトインデックス</summary>
            public int LayoutIndex { get; }

            /// <summary>名前</summary>
            public string Name { get; set; }

            /// <summary>メモ</summary>
            public string Memo { get; set; }

            /// <summary>共通項目別表記定義</summary>
            public CardCommonProperty CardCommon { get; }

            /// <summary>明細欄関連の設定</summary>
            public CardRootRecordDetailContent Detail { get; }

            /// <summary>画面関連の設定</summary>
            public CardLayoutSharedContent Layout { get; }

            /// <summary>動作設定</summary>
            public CardBehaviorSetting Setting { get; }

            /// <summary>コンストラクター</summary>
            /// <param name="layoutIndex">レイアウトインデックス</param>
            /// <param name="content">CardPropertyLayoutContent</param>
            public CardPropertyLayoutData(int layoutIndex, CardPropertyLayoutContent content)
            {
                LayoutIndex = layoutIndex;
                Name = content.Name;
                Memo = content.Memo;
                // CardCommon and Setting are wrapped in their runtime classes, while Layout is
                // kept as the same CardLayoutSharedContent object. Changes made to it through this
                // instance, such as Merge setting its window, reach that object.
                CardCommon = new CardCommonProperty(content.CardCommon);
                Detail = content.Detail;
                Layout = content.Layout;
                Setting = new CardBehaviorSetting(content.Setting);
            }

            /// <summary>
            /// Rebuilds the serializable form for saving. LayoutIndex is not included because
            /// GetCardContentArray keeps each layout at its array position, and GetCardData reads
            /// that position back as the index on load.
            /// </summary>
            public CardPropertyLayoutContent GetContent()
            {
                return new CardPropertyLayoutContent
                {
                    Name = Name,
                    Memo = Memo,
                    CardCommon = CardCommon.GetContent(),
                    Detail = Detail,
                    Layout = Layout,
                    Setting = Setting.GetContent(),
                };
            }
        }

        #endregion


        #region 外からのイベント

        #region 初めに

        /// <summary>コンストラクター・Mainフォーム</summary>
        /// <param name="mainContainer">MainContainer</param>
        /// <param name="content">設定値の内容</param>
        /// <param name="layoutKeeper">LayoutKeeper</param>
        public CardPropertyLayoutManager(MainContainer mainContainer, CardPropertyLayoutSetContent content, LayoutKeeper layoutKeeper)
            : this(mainContainer.Db, content, layoutKeeper)
        {
            // The chained constructor runs first, with saveLog false, so its SetContent call never
            // reaches _mainContainer, which is still unset at that point.
            _mainContainer = mainContainer;
        }

        /// <summary>コンストラクター</summary>
        /// <param name="content">設定値の内容</param>
        internal CardPropertyLayoutManager(IDatabase db, CardPropertyLayoutSetContent content, LayoutKeeper layoutKeeper)
        {
            // An instance built only through this constructor has no MainContainer. Members that
            // use _mainContainer (Register, CanDisplayLayout through DbPermissions, SetContent
            // with saveLog true, and CommitCardLayoutSet) therefore need the public constructor.
            _db = db;
            _layoutKeeper = layoutKeeper;
            SetContent(content, false);
        }


        /// <summary>サーバー登録処理 登録</summary>
        internal void Register()
        {
            // GetContent supplies the current value of the shared setting, and UpdateShareSetting
            // receives changes that arrive under ShareSettingName.
            _mainContainer.RegisterShareSettingsAction <CardPropertyLayoutSetContent>(
                ShareSettingName, GetContent, UpdateShareSetting);
        }




        /// <summary>内容の更新時を教える</summary>
        /// <param name="content">更新されたテーブル内容</param>
        private void UpdateShareSetting(CardPropertyLayoutSetContent content)
        {
            // An incoming change replaces all in-memory layouts and then calls
            // MainContainer.SaveContent, because saveLog is true.
            SetContent(content, true);
        }

        #endregion

        #region 処理メソッド

        /// <summary>設定された伝票レイアウトを適用するインデックスかどうか</summary>
        /// <param name="layoutIndex">取得するレイアウトインデックス</param>
        /// <returns>設定された伝票レイアウトを適用するインデックスである</returns>
        public static bool IsIndexWithLayout(int layoutIndex)
        {
            // Any index above 0 refers to a configured layout. For example, 1 gives true, while 0
            // or a negative value gives false.
            return EmptyLayoutIndex < layoutIndex;
        }

        /// <summary>指定された伝票レイアウトインデックスを取得する</summary>
        /// <param name="layoutHeader">伝票レイアウト情報</param>
        /// <returns>指定された伝票レイアウトインデックス</returns>
        public static int GetLayoutIndex(CardLayoutHeader layoutHeader)
        {
            // A missing header is treated as no layout instead of being dereferenced.
            if (layoutHeader == null)
            {
                return EmptyLayoutIndex;
            }
            return layoutHeader.LayoutIndex;
        }

        #region ValidLayout

        /// <summary>有効な伝票レイアウトのインデックスを取得する</summary>
        /// <param name="tableId">テーブルID</param>
        /// <returns>有効な伝票レイアウトのインデックス</returns>
        /// <remarks>最後に入力したインデックスを参照</remarks>
        public int GetCardLastValidLayoutIndex(TableId tableId)
        {
            // The ?. operator yields null when there is no LayoutKeeper. A null value skips the
            // remembered-index check and goes straight to the search below.
            int? lastLayoutIndex = _layoutKeeper?.GetCardLastLayoutIndex(tableId);
            // A remembered 0 is honoured at once as no layout, without looking at the table at
            // all.
            if (lastLayoutIndex == EmptyLayoutIndex)
            {
                return EmptyLayoutIndex;
            }
            if (_tableDataDic.TryGetValue(tableId, out TableData tableData))
            {
                // 指定された伝票レイアウトが使用可能かどうかを確認する
                CardPropertyLayoutData[] cards = tableData.Cards;
                if (lastLayoutIndex != null)
                {
                    int value = lastLayoutIndex.Value;
                    // The remembered index is used only if it lies inside Cards, its slot still
                    // holds a layout (removed slots are null), and Display permission is granted
                    // for it.
                    if (value < cards.Length && cards[value] != null && CanDisplayLayout(tableId, value))
                    {
                        return value;
                    }
                }

                // Otherwise the first usable layout is chosen: in LayoutOrder when one is set, or
                // in index order when it is not.
                int[] layoutOrder = tableData.LayoutOrder;
                if (layoutOrder == null)
                {
                    // 使用可能な伝票レイアウトの最も小さいインデックスを指定する
                    for (int i = 0; i < cards.Length; i++)
                    {
                        // For example, Cards [null, null, A, B] with Display allowed only for B
                        // returns 3.
                        if (cards[i] != null && CanDisplayLayout(tableId, i))
                        {
                            return i;
                        }
                    }
                    return EmptyLayoutIndex;
                }

                // Entries are tried in list order, and out-of-range or removed indexes are
                // skipped. For example, LayoutOrder [3, 2] with both layouts displayable returns
                // 3, not 2.
                foreach (int index in layoutOrder)
                {
                    if (index < cards.Length && cards[index] != null && CanDisplayLayout(tableId, index))
                    {
                        return index;
                    }
                }
            }
            // Reached when the table has no entry, or when no layout is both present and
            // displayable.
            return EmptyLayoutIndex;
        }

        /// <summary>伝票レイアウトを使用可能か確認する</summary>
        /// <param name="tableId">テーブルID</param>
        /// <param name="layoutIndex">取得するレイアウトインデックス</param>
        /// <returns>使用可能である</returns>
        private bool CanDisplayLayout(TableId tableId, int layoutIndex)
        {
            return DbPermissions.CanUseCardLayoutFunction(CardLayoutFunctionType.Display, tableId, layoutIndex);
        }
        

        #endregion

        #region LayoutVersion

        /// <summary>伝票レイアウトのバージョンを取得する</summary>
        /// <param name="content">ICardLayoutContent</param>
        /// <returns>伝票レイアウトのバージョン</returns>
        public static int GetLayoutVersion(ICardLayoutContent content)
        {
            // A missing layout reports InitialVersion (0), which is below FirstVersion (1), the
            // version given to each layout added through AddCardPropertyLayout.
            if (content == null)
            {
                return InitialVersion;
            }
            return content.LayoutVersion;
        }

        #endregion

        #region 基本的なパラメータ生成・取得処理

        /// <summary>伝票レイアウトの設定情報</summary>
        /// <param name="content">設定値の内容</param>
        /// <param name="saveLog">ログ保存</param>
        private void SetContent(CardPropertyLayoutSetContent content, bool saveLog)
        {
            // RootRecord用
            _defaultProperty = new DbDefaultProperty(content?.DefaultProperty);

            // The whole dictionary is rebuilt, so tables missing from content are dropped and any
            // in-memory edits not in content are replaced.
            _tableDataDic.Clear();
            CardPropertyLayoutTableContent[] tables = content?.Tables;
            if (tables != null)
            {
                // Stored table numbers are turned into TableId values through the database. If two
                // entries map to the same TableId, only the later one is kept, because the indexer
                // overwrites.
                IdCreator idCreator = new IdCreator(_db);
                foreach (CardPropertyLayoutTableContent table in tables)
                {
                    TableId tableId = idCreator.GetTableId(table.Table);
                    TableData tableData = new TableData(tableId)
                    {
                        Cards = GetCardDataArray(table.Cards),
                        LayoutOrder = table.LayoutOrder,
                    };
                    _tableDataDic[tableId] = tableData;
                }
            }
            // saveLog is false during construction, where _mainContainer may not be set yet. It is
            // true for shared-setting updates and after a successful commit.
            if (saveLog)
            {
                _mainContainer.SaveContent();
            }
        }

        private static CardPropertyLayoutData[] GetCardDataArray(CardPropertyLayoutContent[] tableContentCards)
        {
            // A missing array, or one with at most one entry, becomes a single null slot, so slot
            // 0 exists even for an empty table. For example, null or [X] gives [null], and [null,
            // A, null, B] gives [null, A(1), null, B(3)].
            if (tableContentCards == null || 1 >= tableContentCards.Length)
            {
                return new CardPropertyLayoutData[1];
            }
            // This Select overload passes each entry's array position, which becomes its
            // LayoutIndex. Null entries stay null so that later layouts keep their indexes.
            return tableContentCards.Select(GetCardData).ToArray();
        }

        /// <summary>(CardPropertyLayoutData)を取得する</summary>
        /// <param name="content">CardPropertyLayoutContent</param>
        /// <param name="index">配列のインデックス</param>
        /// <returns>CardPropertyLayoutData</returns>
        private static CardPropertyLayoutData GetCardData(CardPropertyLayoutContent content, int index)
        {
            if (content == null)
            {
                return null;
            }
            return new CardPropertyLayoutData(index, content);
        }

        /// <summary>設定値の内容</summary>
        /// <param name="args">SettingDataArgs</param>
        /// <returns>設定値の内容</returns>
        public CardPropertyLayoutSetContent GetContent(SettingDataArgs args = null)
        {
            // Each table is converted and the list is sorted by table number, so the output order
            // does not depend on dictionary order.
            List<CardPropertyLayoutTableContent> tables =
                _tableDataDic.Values.Select(GetTableContent).ToList();
            tables.Sort((a, b) => a.Table - b.Table);
            return new CardPropertyLayoutSetContent
            {
                DefaultProperty = _defaultProperty.GetContent(),
                Tables = tables.ToArray(),
            };
        }

        private static CardPropertyLayoutTableContent GetTableContent(TableData data)
        {
            // The TableId is written as its integer Value, the same number that
            // IdCreator.GetTableId reads in SetContent.
            return new CardPropertyLayoutTableContent
            {
                Table = data.TableId.Value,
                Cards = GetCardContentArray(data.Cards),
                LayoutOrder = GetLayoutOrderContent(data.LayoutOrder, data.Cards),
            };
        }

        private static CardPropertyLayoutContent[] GetCardContentArray(CardPropertyLayoutData[] dataArray)
        {
            // A table holding only slot 0 is stored with no Cards, which GetCardDataArray turns
            // back into a single null slot. Cards is non-null for every table built in this class.
            if (1 >= dataArray.Length)
            {
                return null;
            }
            // Removed slots are written as null entries so each layout keeps its array position
            // when loaded again.
            return dataArray.Select(GetCardContent).ToArray();
        }

        /// <summary>(CardPropertyLayoutContent)を取得する</summary>
        /// <param name="data">CardPropertyLayoutData</param>
        /// <returns>CardPropertyLayoutContent</returns>
        private static CardPropertyLayoutContent GetCardContent(CardPropertyLayoutData data)
        {
            return data?.GetContent();
        }

        /// <summary>初期値と異なる場合のみ表示順の配列を設定する</summary>
        /// <param name="order">表示順</param>
        /// <param name="cards">CardPropertyLayoutData[]</param>
        /// <returns>表示順</returns>
        private static int[] GetLayoutOrderContent(int[] order, CardPropertyLayoutData[] cards)
        {
            if (order == null)
            {
                return null;
            }
            // The default order is every non-null layout index in ascending order, the same order
            // GetCardPropertyLayoutDataArray uses without LayoutOrder. For example, with Cards
            // [null, A(1), null, B(3)] the default is [1, 3]: an order of [1, 3] is saved as null,
            // while [3, 1] is saved as given.
            int[] initOrder = cards.Where(c => c != null).Select(c => c.LayoutIndex).ToArray();
            if (ObjectUtility.ArrayEquals(order, initOrder))
            {
                return null;
            }
            return order;
        }

        /// <summary>テーブルごとの伝票画面の設定情報を取得する</summary>
        /// <param name="tableId">テーブルID</param>
        /// <returns>伝票画面の設定情報</returns>
        public CardPropertyLayoutData[] GetCardPropertyLayoutDataArray(TableId tableId)
        {
            if (_tableDataDic.TryGetValue(tableId, out TableData tableData))
            {
                CardPropertyLayoutData[] cards = tableData.Cards;
                int[] layoutOrder = tableData.LayoutOrder;    // 表示順
                // Without a custom order, layouts come back in index order with removed slots left
                // out.
                if (layoutOrder == null)
                {
                    return cards.Where(c => c != null).ToArray();
                }
                return layoutOrder.Select(i =>
                {
                    // Indexes that are 0, negative or past the end of Cards are dropped, as are
                    // removed slots. For example, Cards [null, A, B] with LayoutOrder [2, 5, 1]
                    // gives [B, A].
                    if (0 >= i || i >= cards.Length)
                    {
                        return null;
                    }
                    return cards[i];
                }).Where(c => c != null).ToArray();
            }
            // An unknown table yields an empty array rather than null.
            return Array.Empty<CardPropertyLayoutData>();
        }

        /// <summary>テーブルごとの伝票画面の設定情報を取得する</summary>
        /// <param name="tableId">テーブルID</param>
        /// <param name="layoutIndex">レイアウトインデックス</param>
        /// <returns>伝票画面の設定情報</returns>
        public CardPropertyLayoutData GetCardPropertyLayoutData(TableId tableId, int layoutIndex)
        {
            if (_tableDataDic.TryGetValue(tableId, out TableData tableData))
            {
                CardPropertyLayoutData[] cards = tableData.Cards;
                // Index 0, an out-of-range index and a removed slot all give null.
                if (0 < layoutIndex && layoutIndex < cards.Length)
                {
                    return cards[layoutIndex];
                }
            }
            return null;
        }

        #endregion


        /// <summary>DbDefaultProperty</summary>
        DbDefaultProperty _defaultProperty;

        /// <summary>DbDefaultProperty</summary>
        internal DbDefaultProperty DbDefault { get { return _defaultProperty; } }

        /// <summary>画面関連項目設定情報を取得する</summary>
        /// <param name="tableId">テーブルID</param>
        /// <param name="layoutIndexArg">伝票のレイアウトインデックス</param>
        /// <param name="initLayout">新規追加行為になっているため、初期のレイアウト情報にする</param>
        /// <returns>画面関連項目設定情報</returns>
        public CardPropertyLayoutParam GetCardPropertyLayoutParam(TableId tableId, int? layoutIndexArg, bool initLayout = false)
        {
            // A null index becomes 0, which the range check below rejects, so no table layout is
            // applied and only the keeper's content, if any, is returned.
            int layoutIndex = layoutIndexArg ?? 0;
            CardRootRecordProperty rootProperty = new CardRootRecordProperty
            {
                DbDefault = _defaultProperty
            };
            // With initLayout true, the keeper is not asked at all, so a table layout found below
            // is always merged in.
            ICardLayoutContent layoutContent = initLayout ? null : _layoutKeeper?.GetCardLayoutContent(tableId, layoutIndex);
            CardLayoutHeader header = new CardLayoutHeader();
            bool layoutVersionUpgraded = false;
            CardBehaviorSetting behaviorSetting = null;
            if (_tableDataDic.TryGetValue(tableId, out TableData tableData))
            {
                CardPropertyLayoutData[] cards = tableData.Cards;
                if (0 < layoutIndex && layoutIndex < cards.Length)
                {
                    CardPropertyLayoutData card = cards[layoutIndex];
                    if (card != null)
                    {
                        // 伝票レイアウトのヘッダー情報
                        header.LayoutIndex = layoutIndex;
                        header.Name = card.Name;
                        header.Memo = card.Memo;

                        // RootRecord
                        rootProperty.CardCommon = card.CardCommon;
                        rootProperty.Detail = card.Detail;
                        behaviorSetting = card.Setting;

                        // CardLayoutContent
                        if (layoutContent == null
                            || layoutContent.LayoutVersion < card.Layout.LayoutVersion)
                        {
                            // The table's layout replaces the kept one when nothing is kept or
                            // when the table's version is newer. The flag is raised only in the
                            // newer case, because the lifted comparison with a null layoutContent
                            // is false. For example, kept version 2 against table version 3 sets
                            // the flag, while no kept content uses the table layout without
                            // setting it.
                            if (layoutContent?.LayoutVersion < card.Layout.LayoutVersion)
                            {
                                layoutVersionUpgraded = true;
                            }
                            // Merge copies the kept window into the table's shared layout and
                            // returns that same object. The returned content is therefore the
                            // instance held in Cards, and each call overwrites its window.
                            layoutContent = card.Layout.Merge(layoutContent);
                        }
                    }
                }
            }
            return new CardPropertyLayoutParam()
            {
                Header = header,
                LayoutVersionUpgraded = layoutVersionUpgraded,
                RootRecordLayoutProperty = rootProperty,
                LayoutContent = layoutContent,
                BehaviorSetting = behaviorSetting,
            };
        }

        #region レイアウト情報の更新

        /// <summary>画面関連の項目設定情報を追加する</summary>
        /// <param name="tableId">テーブルID</param>
        /// <param name="content">画面関連の項目設定情報</param>
        public void AddCardPropertyLayout(TableId tableId, CardPropertyLayoutSharedContent content)
        {
            // Each add replaces the default property for all tables with the one sent along with
            // this layout.
            _defaultProperty = new DbDefaultProperty(content.DbDefault);
            CardPropertyLayoutContent cardLayout = content.CardPropertyLayout;
            // A new layout starts at FirstVersion. cardLayout.Layout must be set, because it is
            // dereferenced here.
            cardLayout.Layout.LayoutVersion = FirstVersion;

            // With autoAdd true, a missing table is created with an empty slot 0, so its first
            // layout gets index 1.
            TableData tableData = GetTableData(tableId, true);
            int layoutIndex = AddLayoutContent(tableData, cardLayout);
            // The assigned index goes back to the caller through content.LayoutIndex.
            content.LayoutIndex = layoutIndex;
        }

        private static int AddLayoutContent(TableData tableData, CardPropertyLayoutContent content)
        {
            // The new layout takes the next index past the end, so removed null slots are never
            // reused. For example, Cards [null, A, null] of length 3 gives the new layout index 3.
            int layoutIndex = tableData.Cards.Length;
            CardPropertyLayoutData card = new CardPropertyLayoutData(layoutIndex, content);
            tableData.Cards = new List<CardPropertyLayoutData>(tableData.Cards) { card }.ToArray();

            // A custom order gets the new index appended at the end. Without one, the default
            // index order already includes it.
            if (tableData.LayoutOrder != null)
            {
                tableData.LayoutOrder = new List<int>(tableData.LayoutOrder) { layoutIndex }.ToArray();
            }
            return layoutIndex;
        }

        /// <summary>画面関連の項目設定情報を更新する</summary>
        /// <param name="tableId">テーブルID</param>
        /// <param name="content">画面関連の項目設定情報</param>
        public CardPropertyLayoutData UpdateCardPropertyLayout(TableId tableId, CardPropertyLayoutSharedContent content)
        {
            _defaultProperty = new DbDefaultProperty(content.DbDefault);
            CardPropertyLayoutContent cardLayout = content.CardPropertyLayout;
            // The version is increased so that GetCardPropertyLayoutParam sees this layout as
            // newer than any kept copy, merges it in and sets LayoutVersionUpgraded.
            cardLayout.Layout.LayoutVersion++;

            TableData tableData = GetTableData(tableId, true);
            // content.LayoutIndex must already lie inside Cards, as returned by
            // AddCardPropertyLayout. The slot is replaced with a new CardPropertyLayoutData, and
            // LayoutOrder is left unchanged.
            int layoutIndex = content.LayoutIndex;
            CardPropertyLayoutData card = new CardPropertyLayoutData(layoutIndex, cardLayout);
            tableData.Cards[layoutIndex] = card;
            return card;
        }

        /// <summary>テーブルごとの伝票画面の設定情報を更新する</summary>
        /// <param name="tableId">テーブルID</param>
        /// <param name="layoutIndex">レイアウトインデックス</param>
        /// <param name="action">更新処理</param>
        public void UpdateCardPropertyLayoutData(
            TableId tableId, int layoutIndex, Action<CardPropertyLayoutData> action)
        {
            // Unlike the add and update paths, this does not create a missing table.
            TableData tableData = GetTableData(tableId, false);
            if (tableData == null)
            {
                return;
            }
            // The action receives the slot's value, which is null when that layout has been
            // removed, so it must handle null.
            if (0 < layoutIndex && layoutIndex < tableData.Cards.Length)
            {
                CardPropertyLayoutData card = tableData.Cards[layoutIndex];
                action(card);
            }
        }

        /// <summary>表示順を設定する</summary>
        /// <param name="tableId">テーブルID</param>
        /// <param name="layoutOrder">表示順</param>
        public void SetLayoutOrder(TableId tableId, int[] layoutOrder)
        {
            TableData tableData = GetTableData(tableId, false);
            if (tableData == null)
            {
                return;
            }
            // The array is stored as given, with no check of its indexes. Lookups skip bad entries
            // later, and GetContent saves null when it equals the default order.
            tableData.LayoutOrder = layoutOrder;
        }

        /// <summary>画面関連の項目設定情報を削除する</summary>
        /// <param name="tableId">テーブルID</param>
        /// <param name="layoutIndex">伝票のレイアウトインデックス</param>
        public void RemoveCardPropertyLayout(TableId tableId, int layoutIndex)
        {
            TableData tableData = GetTableData(tableId, false);
            if (tableData == null)
            {
                return;
            }
            if (0 >= layoutIndex || layoutIndex >= tableData.Cards.Length)
            {
                return;
            }
            // The slot is cleared rather than removed so the other layouts keep their indexes, and
            // the index is also taken out of any custom order.
            tableData.Cards[layoutIndex] = null;
            if (tableData.LayoutOrder != null)
            {
                tableData.LayoutOrder = tableData.LayoutOrder.Where(i => i != layoutIndex).ToArray();
            }
        }

        /// <summary>伝票のレイアウト設定情報テーブル情報を取得する</summary>
        /// <param name="tableId">テーブルの対象ID</param>
        /// <param name="autoAdd">自動的に追加する</param>
        /// <returns>伝票のレイアウト設定情報</returns>
        private TableData GetTableData(TableId tableId,bool autoAdd=true)
        {
            if (!_tableDataDic.TryGetValue(tableId, out TableData tableData))
            {
                if (autoAdd)
                {
                    // A new table starts with a single empty slot for EmptyLayoutIndex, so added
                    // layouts are numbered from 1.
                    tableData = new TableData(tableId)
                    {
                        Cards = new CardPropertyLayoutData[1]
                    };
                    _tableDataDic[tableId] = tableData;
                }
            }

            return tableData;
        }
        #endregion


        #endregion

        #endregion

        #region ユーザ操作


        /// <summary>
        /// 伝票レイアウトの設定値を整場に保存する
        /// </summary>
        /// <param name="content">伝票レイアウトの設定値</param>
        /// <param name="prevContent">前の整場の内容</param>
        /// <returns>エラーメッセージ。成功時は null</returns>
        public async Task<string> CommitCardLayoutSet(
            CardPropertyLayoutSetContent content, CardPropertyLayoutSetContent prevContent)
        {
            // The commit must run on the manager held by MainContainer, because SetContent
            // afterwards updates this instance's state and that manager is the one registered for
            // the shared setting.
            if (_mainContainer.CardManagerReal.PropertyLayoutManager != this)
            {
                throw new InvalidOperationException("MainContainer に所属するインスタンス以外での呼び出し。");
            }

            while (true)
            {
                // The ages are read again on every attempt, so a retry sends the values current at
                // that moment.
                long prevAge = _db.ShareSettingAge;
                long dbAge = _db.Age;
                CardPropertyLayoutSetContent thisContent = GetContent();
                // If the in-memory setting no longer matches what the caller started from, another
                // change has arrived in between. The commit then stops with a message instead of
                // overwriting that change.
                if (!JsonUtility.SerializingCompare(prevContent, thisContent))
                {
                    return "別のユーザーによって更新されています。再度実行して下さい。";
                }

                using (RetryableResult result =
                    await _mainContainer.SendShareSettingAsync(ShareSettingName, content, prevAge, dbAge))
                {
                    if (result.ShouldRetry)
                    {
                        // A retry restarts the loop, which reads the ages again and repeats the
                        // comparison before sending.
                        continue;
                    }

                    if (result.HasError)
                    {
                        return result.GetErrorMessage();
                    }

                    // DBの変更は正常になされた
                    SetContent(content, true);
                }
                // Leaves the loop after success. The using block has already disposed the result
                // by this point.
                break;
            }


            return null;
        }

        #endregion
    }
}
