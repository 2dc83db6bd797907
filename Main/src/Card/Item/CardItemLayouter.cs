/*
 * Places card items, each a name label plus a value element, into a WPF Grid where every logical
 * column takes two real columns (name, then data), reflowing items into as many logical columns as
 * the frame width allows. A pass starts in SetCardItemList or Resize, which create a Context and
 * call Layouting. LayoutUpdated, run after rendering, calls Layouting again until its step reaches
 * 4; it then pushes row heights back to items, refreshes name tooltips and drops the Context. The
 * Context, the logical column count and the two height action lists are state shared across these
 * calls, and the action lists are rebuilt only when items are rearranged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DataStructure;
using UiSupporting;
using UtilitiesLib.Collections;
using UtilitiesLib.Log;

namespace Main.Card.Item
{
    /// <summary>
    /// カードの素材（文字列・チェックボックス・タグ等）をカード上でレイアウトするクラス。
    /// </summary>
    /// <remarks>
    /// レイアウトは２段階に分けて、下記の順番で行われる。
    /// (1) <see cref="CardItemLayouter.Layouting"/> で items をグリッド上の表の形になるように配置する（アイテム幅・アイテム高さ・位置）
    /// (2) <see cref="CardItemLayouter.LayoutUpdated"/> でレンダリング後にアイテムの高さ・位置を調整する
    ///
    /// 基礎レイアウトの調整（ <see cref="CardItemLayouter.SetCardItemList"/> または <see cref="CardItemLayouter.Resize"/> ）のたびに
    /// <see cref="CardItemLayouter.Layouting"/> 基礎レイアウト・レンダリング待ち・<see cref="CardItemLayouter.LayoutUpdated"/> 微調整
    /// と合計３回レイアウトのステップがある。
    ///
    /// 通常のレイアウトでは最後の微調整はほとんどの場合行われない。
    /// 最初の基礎レイアウトで必要なカード縦幅が得られなかったときのみ行われる。
    /// <para>
    /// <see cref="_context"/> は基礎レイアウトの前半（ <see cref="CardItemLayouter.SetCardItemList"/> または <see cref="Resize"/> ）
    /// から <see cref="CardItemLayouter.LayoutUpdated"/> で参照され、レイアウトが終わったら破棄する。
    /// </para>
    /// </remarks>
    internal class CardItemLayouter
    {
        /// <summary>
        /// Target grid; its column and row definitions are rebuilt on every rearrangement, and its
        /// VerticalAlignment toggles between Top and Stretch during a pass.
        /// </summary>
        private readonly Grid _grid;
        /// <summary>
        /// Bounds for each auto-sized name column; 150 is also the width above which a name gets a
        /// tooltip.
        /// </summary>
        private const double NameColumnMinWidth = 60;
        private const double NameColumnMaxWidth = 150;
        /// <summary>
        /// Used only when estimating how many logical columns fit the frame width.
        /// </summary>
        private const double DataColumnMinWidth = 150;

        /// <summary>
        /// Per-item minimum-height setters run during Layouting; any of them may throw
        /// LayoutException to ask for another render.
        /// </summary>
        private readonly List<Action> _minHeightActionList = new List<Action>();
        /// <summary>
        /// Per-item setters that give an expandable item the summed rendered height of its grid
        /// rows, run when a pass finishes.
        /// </summary>
        private readonly List<Action> _realHeightActionList = new List<Action>();
        private IList<CardItem> _cardItemList;
        /// <summary>
        /// Size.Empty until SetSize or Resize is called; while it is empty, SetCardItemList does
        /// not lay out.
        /// </summary>
        private Size _baseSize = Size.Empty;
        /// <summary>
        /// Zero until UpdateLogicalColumnCount first runs, and RearrangeItems does nothing while it
        /// is zero.
        /// </summary>
        private int _logicalColumnCount;
        /// <summary>
        /// Non-null only from the start of a pass until the LayoutUpdated call that finishes it.
        /// </summary>
        private Context _context;
        private string _lastRowDefs;

        public Size BaseSize => this._baseSize;

        /// <summary>
        /// Starts the grid top-aligned so it keeps its natural height between passes.
        /// </summary>
        public CardItemLayouter(Grid grid)
        {
            this._grid = grid;
            grid.VerticalAlignment = VerticalAlignment.Top;
        }

        /// <summary>
        /// Returns the list as set, so null before SetCardItemList.
        /// </summary>
        public IEnumerable<CardItem> GetItems()
        {
            return this._cardItemList;
        }

        /// <summary>
        /// Collects per-field layout content keyed by field id, skipping items without any; a later
        /// item with the same id overwrites an earlier one, and null is returned instead of an
        /// empty dictionary.
        /// </summary>
        public Dictionary<int, CardItemLayoutContent> GetLayoutDictionary()
        {
            if (this._cardItemList == null) return null;
            Dictionary<int, CardItemLayoutContent> dic = new Dictionary<int, CardItemLayoutContent>();
            foreach (CardItem cardItem in this._cardItemList)
            {
                CardItemLayoutContent layout = cardItem.GetLayoutContent();
                if (layout == null) continue;

                int id = cardItem.Field.Id.Value;
                dic[id] = layout;
            }
            return dic.Count <= 0 ? null : dic;
        }

        /// <summary>
        /// Applies stored content only to items whose field id has an entry; other items and
        /// unmatched entries are left alone.
        /// </summary>
        public void SetLayoutDictionary(Dictionary<int, CardItemLayoutContent> layoutDic)
        {
            if (layoutDic == null || layoutDic.Count == 0) return;
            if (this._cardItemList == null) return;
            foreach (CardItem cardItem in this._cardItemList)
            {
                int id = cardItem.Field.Id.Value;
                if (layoutDic.TryGetValue(id, out var layout))
                {
                    cardItem.SetLayoutContent(layout);
                }
            }
        }

        /// <summary>
        /// Returns 600 when the root band has child ids, any link reference list is non-empty, or
        /// any root field spans other than one column; otherwise the root fields' row spans are
        /// summed, e.g. four fields of span 2 give 8, which is under 10 and so yields 300.
        /// </summary>
        public static double GetInitialWidth(ITable table)
        {
            // 基礎レイアウト枠の初期値として list view：900, card view:600 または 300。
            // 単一列ならぜんぶ 300 で、２列以上あれば全部 600。
            // リンクがあるなら 600
            using (table.Db.BeginAccessLock())
            {
                if (table.GetRootBand().ChildIds.Length != 0) return 600;
                if (table.GetLinkRefDictionary().Any(pair => pair.Value.Count > 0)) return 600;

                int heightSum = 0;
                foreach (IField fld in table.GetRootFields())
                {
                    if (CardItem.GetColumnSpan(fld) != 1) return 600; // カラム幅が指定されるなら 600

                    heightSum += CardItem.GetRowSpan(fld);
                }
                return (heightSum < 10) ? 300 : 600;
            }
        }

        /// <summary>
        /// Uses the widest rendered name column: e.g. a widest name of 80 gives 80+150=230 per
        /// logical column, so a 600-wide frame fits 2 (600/230 truncated), and any width below one
        /// logical column still gets 1. Returns whether the count differs from the previous one,
        /// which decides whether items are re-placed.
        /// </summary>
        private bool UpdateLogicalColumnCount(Size baseSize)
        {
            double logicalWidth = Math.Max(this.GetNameMaxWidth(), NameColumnMinWidth) + DataColumnMinWidth;
            int columnCount = Math.Max((int)(baseSize.Width / logicalWidth), 1);

            bool changed = this._logicalColumnCount != columnCount;
            this._logicalColumnCount = columnCount;
            return changed;
        }

        /// <summary>
        /// Reads the even-indexed real columns, which SetGridDefinitions makes the name columns;
        /// with no columns yet it returns 0, so the 60 minimum applies.
        /// </summary>
        private double GetNameMaxWidth()
        {
            double maxWidth = 0;
            var colDefs = this._grid.ColumnDefinitions;
            for (int i = 0; i < colDefs.Count; i += 2)
            {
                maxWidth = Math.Max(maxWidth, colDefs[i].ActualWidth);
            }

            return maxWidth;
        }

        /// <summary>
        /// Replaces all grid children and starts an initializing Context; if no size is known yet,
        /// layout waits for the first Resize, which keeps this Context because it is still
        /// initializing.
        /// </summary>
        public void SetCardItemList(IList<CardItem> cardItemList)
        {
            this._cardItemList = cardItemList;
            this.SetGridChildren(cardItemList);
            this._context = new Context();

            if (this._baseSize.IsEmpty) return;

            this.UpdateLogicalColumnCount(this._baseSize);
            // Always rearranges, since the new children have no grid positions yet.
            this.Layouting(true);
        }

        /// <summary>
        /// 枠のサイズを初期サイズ（外部から強制的に選ばれたとき） をセットする。
        /// 初期値はズーム100%のサイズから NavigationSplitter の幅を引いたもの。
        /// </summary>
        public void SetSize(double width, double height)
        {
            this.SetSizeReal(width, height, false);
        }

        private void SetSizeReal(double width, double height, bool inner)
        {
            this._baseSize = new Size(width, height);
        }

        /// <summary>
        /// 枠のサイズが変更されたとき
        /// </summary>
        public void Resize(double width, double height, bool windowWidthChanged)
        {
            // A notification with an unchanged size starts no pass.
            if (LengthEquals(this._baseSize.Width, width) && LengthEquals(this._baseSize.Height, height)) return;

            bool changed = this.UpdateLogicalColumnCount(new Size(width, height));
            // An initializing Context from SetCardItemList is kept so the first pass still
            // computes heights and reports the window height as adjustable; otherwise a resize
            // Context is built from the old size before _baseSize is overwritten.
            if (this._context == null || !this._context.Initializing)
            {
                this._context = new Context(this._baseSize, width, height, windowWidthChanged, changed);
            }

            this.SetSizeReal(width, height, true);
            // Items are re-placed only when the number of logical columns changed.
            this.Layouting(changed);
        }

        /// <summary>
        /// 描画アイテムを配置する（基礎レイアウト）
        /// </summary>
        /// <param name="rearrange">アイテムの順番が変わったかもしれない場合に true。ただし破棄されたグリッドを使用しないために false では false にはできない</param>
        private bool Layouting(bool rearrange)
        {
            // Steps are 1 started, 2 needs rearranging, 3 heights pending, 4 done; at 4 returning
            // true lets LayoutUpdated finish the pass.
            if (this._context.LayoutingStep >= 4) return true;

            if (this._context.LayoutingStep < 1)
            {
                this._context.LayoutingStep = 1;
            }

            // A rearrange request moves a pass back to step 2 even from step 3, e.g. when
            // LayoutUpdated finds the column count changed after rendering.
            if (rearrange)
            {
                this._context.LayoutingStep = 2;
            }

            // Stretch lets the star rows share the frame height so expandable items can grow;
            // LayoutUpdated restores Top.
            if (this._context.IsGridStretchable)
            {
                this._grid.VerticalAlignment = VerticalAlignment.Stretch;
            }

            // A size change that keeps the column count needs no work unless the grid is
            // stretched; the true result only matters when called from LayoutUpdated.
            if (this._context.LayoutingStep == 1)
            {
                if (this._grid.VerticalAlignment != VerticalAlignment.Stretch)
                {
                    this._context.LayoutingStep = 4; // 今の調整は不要（次のサイズ変更リクエストでやってくる）
                    return true;
                }
            }

            if (this._context.LayoutingStep == 2)
            {
                this.RearrangeItems();
            }

            this._context.LayoutingStep = 3;

            // Returning false leaves the step at 3, so the next LayoutUpdated runs the
            // minimum-height setters again after another render instead of finishing.
            if (this.IsItemHeightCalculating() && !this.SetMinHeight())
            {
                // カード高さが足りないので、レンダリングを行って再計算
                return false;
            }

            // False even on success, so the finishing work waits for the next LayoutUpdated after
            // the new layout has rendered.
            this._context.LayoutingStep = 4;
            return false;
        }

        /// <summary>
        /// 画面表示アイテムの大きさ変更（レイアウト終了）
        /// レンダリング直後これが呼ばれるので、その直前に取得した値を使って再レイアウトする。
        /// </summary>
        public bool LayoutUpdated()
        {
            // Step 0 means SetCardItemList ran without a known size, so there is nothing to finish
            // yet.
            if (this._context == null || this._context.LayoutingStep == 0) return false;

            // Name columns may have rendered wider or narrower than assumed, which can change the
            // column count and trigger a rearrangement.
            bool changed = this.UpdateLogicalColumnCount(this._baseSize);
            // Layouting returns true only at step 4; any earlier state keeps the Context for the
            // next call.
            if (!this.Layouting(changed)) return false;

            if (this.IsItemHeightCalculating())
            {
                // Rendered row heights are pushed to the expandable items.
                this.SetRealHeight();
            }

            this.UpdateNameToolTips();

            this._grid.VerticalAlignment = VerticalAlignment.Top;
            bool windowHeightAdjustable = this._context.WindowHeightAdjustable;
            // Clearing the Context ends the pass; the next SetCardItemList or Resize starts a new
            // one.
            this._context = null;

            // True for an initializing pass, and for a resize only when both the window width and
            // the column count changed.
            return windowHeightAdjustable;
        }

        private bool IsItemHeightCalculating()
        {
            // Heights are computed when the size change asked for stretching, during the first
            // pass after new items, or while the grid is still stretched.
            return this._context.IsGridStretchable || this._context.Initializing || this._grid.VerticalAlignment == VerticalAlignment.Stretch;
        }

        private void RearrangeItems()
        {
            // The column count is zero until a size has been processed.
            if (this._logicalColumnCount == 0 || this._cardItemList == null) return;

            var itemTable = CalculateItemTable(this._logicalColumnCount, this._cardItemList);

            SetItemPositions(this._logicalColumnCount, itemTable);
            SetGridDefinitions(this._logicalColumnCount, itemTable);
            this.UpdateResizeActionList(this._logicalColumnCount, itemTable);
        }

        /// <summary>
        /// Every action runs even after one fails, so each item still gets its minimum; the result
        /// is false if any of them threw LayoutException.
        /// </summary>
        private bool SetMinHeight()
        {
            bool allSet = true;

            foreach (Action action in this._minHeightActionList)
            {
                try
                {
                    action();
                }
                catch (LayoutException)
                {
                    allSet = false;
                }
            }

            return allSet;
        }

        private void SetRealHeight()
        {
            foreach (Action action in this._realHeightActionList)
            {
                action();
            }
        }

        private void UpdateNameToolTips()
        {
            if (this._cardItemList == null) return;
            foreach (CardItem item in this._cardItemList)
            {
                TextBlock name = item.Name;
                // Margins are added to the rendered label width; a name wider than the name
                // column's 150 maximum is clipped, so its full text is offered as a tooltip.
                double width = name.ActualWidth + name.Margin.Left + name.Margin.Right;
                if (width <= NameColumnMaxWidth) // ラベルが表示できているなら
                {
                    name.ToolTip = null; // ツールチップを出さない（格子線が引かれている時は間違ってツールチップが出ることがあるのを抑制するため）
                }
                else
                {
                    name.ToolTip = name.Text;
                }
            }
        }

        private static ItemTable CalculateItemTable(int logicalColumnCount, IEnumerable<CardItem> cardItemList)
        {
            // 下記、 1 アイテムがはみ出るとリフローされる。

            ItemTable itemTable = new ItemTable();
            // Scan cursor; it only moves forward, so items are placed in list order. E.g. two
            // columns with A (span 1), B (span 2), C (span 1): A goes to row 0 col 0, B cannot
            // start at col 1 since 1+2 exceeds 2 and wraps to row 1, then C lands at row 2 col 0,
            // leaving row 0 col 1 empty.
            int col = 0;
            int row = 0;
            foreach (CardItem cardItem in cardItemList)
            {
                int colSpan = cardItem.ColumnSpan();
                // A negative span, or one wider than the grid, takes the full width, e.g. span 3
                // with 2 columns becomes 2.
                if (colSpan < 0 || colSpan > logicalColumnCount)
                {
                    colSpan = logicalColumnCount;
                }

                int rowSpan = cardItem.RowSpan();

                // 座標を進めていって空きを見つける
                while (!IsEmpty(itemTable, col, row, colSpan, logicalColumnCount))
                {
                    if (++col < logicalColumnCount) continue;

                    col = 0;
                    row++;
                }

                // アイテム追加
                SetCardItem(itemTable, col, row, colSpan, rowSpan, cardItem);

                // The cursor continues right after the placed item and wraps to the next row at
                // the right edge.
                col += colSpan;
                if (col < logicalColumnCount) continue;

                col = 0;
                row++;
            }
            return itemTable;
        }

        private static bool IsEmpty(ItemTable itemTable, int col, int row, int colSpan, int columnCount)
        {
            if (col + colSpan > columnCount) return false; // 範囲外チェック

            // Only the starting row is checked; a cell is taken when it holds an item's origin or
            // is covered by a span.
            for (int i = 0; i < colSpan; i++)
            {
                if (!itemTable[row][col + i].IsEmpty) return false;
            }
            return true;
        }

        private static void SetCardItem(ItemTable itemTable, int col, int row, int colSpan, int rowSpan, CardItem cardItem)
        {
            // The origin cell carries the item, which SetItemPositions and UpdateResizeActionList
            // read.
            itemTable[row][col].SetItem(cardItem);

            // For a multi-cell item every covered cell, origin included, is marked connected, so
            // later items skip those cells and each covered row takes the item's expandability.
            if (colSpan == 1 && rowSpan == 1) return;
            for (int i = 0; i < colSpan; i++)
            {
                for (int j = 0; j < rowSpan; j++)
                {
                    itemTable[row + j][col + i].SetConnect(cardItem);
                }
            }
        }

        private class ItemTable
        {
            /// <summary>
            /// Cells indexed [row][logical column], with each row list and each Info built by the
            /// given factory delegates.
            /// </summary>
            private readonly FlexibleList<FlexibleList<Info>> _row;
            /// <summary>
            /// Number of rows, which becomes the number of grid rows.
            /// </summary>
            public int Count => this._row.Count;

            public ItemTable()
            {
                Func<Info> itemFunc = () => new Info();
                Func<FlexibleList<Info>> func = () => new FlexibleList<Info>(itemFunc);
                this._row = new FlexibleList<FlexibleList<Info>>(func);
            }

            public FlexibleList<Info> this[int index] => this._row[index];
        }

        private class Info
        {
            public CardItem Item { get; private set; }
            public bool IsConnected { get; private set; }
            /// <summary>
            /// Copied from the item onto every cell it occupies; a cell nothing occupies stays
            /// false, which makes its whole row fixed height.
            /// </summary>
            public bool IsHeightExpandable { get; private set; }
            public bool IsEmpty => this.Item == null && !this.IsConnected;

            public void SetItem(CardItem cardItem)
            {
                this.Item = cardItem;
                this.IsHeightExpandable = cardItem.IsHeightExpandable();
            }

            public void SetConnect(CardItem cardItem)
            {
                this.IsConnected = true;
                this.IsHeightExpandable = cardItem.IsHeightExpandable();
            }
        }

        private static void SetItemPositions(int logicalColumns, ItemTable itemTable)
        {
            for (int row = 0, num = itemTable.Count; row < num; row++)
            {
                var columns = itemTable[row];
                for (int col = 0; col < logicalColumns; col++)
                {
                    // Only origin cells hold an Item; connected cells are skipped.
                    CardItem cardItem = columns[col].Item;
                    if (cardItem == null) continue;

                    SetPosition(cardItem, col, row, logicalColumns);
                }
            }
        }

        // itemTable は配置済みレイアウト情報

        private static void SetPosition(CardItem cardItem, int logicalColumn, int logicalRow, int logicalColumnCount)
        {
            // Logical column n maps to real columns 2n (name) and 2n+1 (data).
            int realColumn = GetRealColumn(logicalColumn);
            int realRow = GetRealRow(logicalRow);
            // E.g. span 2 gives 3 real columns: the item's own data column plus the next name and
            // data columns; a negative span covers all logical columns.
            int realColSpan = GetRealColSpan(cardItem.ColumnSpan(), logicalColumnCount);
            int realRowSpan = GetRealRowSpan(cardItem.RowSpan());

            // The name label always takes one real column, and the element starts at the data
            // column beside it.
            SetPosition(cardItem.Name, realColumn, realRow, 1, realRowSpan);
            SetPosition(cardItem.Element, realColumn + 1, realRow, realColSpan, realRowSpan);
        }

        private static int GetRealColumn(int logicalColumn)
        {
            return logicalColumn * 2;
        }

        private static int GetRealRow(int logicalRow)
        {
            return logicalRow;
        }

        private static int GetRealColSpan(int columnSpan, int logicalColumnSpan)
        {
            return (columnSpan < 0 ? logicalColumnSpan : columnSpan) * 2 - 1;
        }

        private static int GetRealRowSpan(int logicalRowSpan)
        {
            return logicalRowSpan;
        }

        private static void SetPosition(DependencyObject obj, int realColumn, int realRow, int realColSpan, int realRowSpan)
        {
            obj.SetValue(Grid.ColumnProperty, realColumn);
            obj.SetValue(Grid.RowProperty, realRow);
            obj.SetValue(Grid.ColumnSpanProperty, realColSpan);
            obj.SetValue(Grid.RowSpanProperty, realRowSpan);
        }

        private void SetGridDefinitions(int logicalColumnCount, ItemTable itemTable)
        {
            this._grid.ColumnDefinitions.Clear();
            this._grid.RowDefinitions.Clear();

            // Each logical column gets an Auto name column held between 60 and 150 and a default
            // star data column sharing the remaining width.
            for (int i = 0; i < logicalColumnCount; i++)
            {
                // item column
                this._grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(), MinWidth = NameColumnMinWidth, MaxWidth = NameColumnMaxWidth });

                // data column
                this._grid.ColumnDefinitions.Add(new ColumnDefinition());
            }

            int rowCount = itemTable.Count;
            for (int i = 0; i < rowCount; i++)
            {
                // A new RowDefinition is star-height; rows with any non-expandable cell, an empty
                // one included, are switched to Auto, so only fully expandable rows share spare
                // height.
                RowDefinition rowDefinition = new RowDefinition();

                if (!IsHeightExpandable(logicalColumnCount, itemTable, i))
                {
                    SetFixedRowHeight(rowDefinition); // 行はすべての箱の MaxHeight（なければ自然長）になるので、そこで止まることがある
                }

                this._grid.RowDefinitions.Add(rowDefinition);
            }
        }

        private void UpdateResizeActionList(int logicalColumnCount, ItemTable itemTable)
        {
            // Both lists are rebuilt from the new table on each rearrangement, so closures over
            // old rows are dropped.
            this._minHeightActionList.Clear();
            this._realHeightActionList.Clear();

            int rowCount = itemTable.Count;
            for (int i = 0; i < rowCount; i++)
            {
                var columns = itemTable[i];
                for (int j = 0; j < logicalColumnCount; j++)
                {
                    Info info = columns[j];
                    CardItem cardItem = info.Item;
                    // Only origin cells of items with a variable height take part.
                    if (cardItem == null || !cardItem.IsHeightVariable()) continue;

                    // 最小サイズ
                    this._minHeightActionList.Add(cardItem.SetMinHeight);

                    // 実高さ
                    if (!cardItem.IsHeightExpandable()) continue;

                    var realRow = GetRealRow(i);
                    // The end row is exclusive: an item at row 2 with row span 3 sums rows 2, 3
                    // and 4.
                    var realRowEnd = GetRealRow(i + cardItem.RowSpan());
                    // The row heights are read only when the closure runs, after rendering.
                    Action action = () =>
                    {
                        double height = GetActualHeight(this._grid.RowDefinitions, realRow, realRowEnd);
                        cardItem.SetHeight(height);
                    };

                    this._realHeightActionList.Add(action);
                }
            }
        }

        // アイテムの縦幅取得

        private static double GetActualHeight(RowDefinitionCollection rowDefinitions, int startRow, int endRow)
        {
            double height = 0;
            for (int i = startRow; i < endRow; i++)
            {
                var rowDef = rowDefinitions[i];
                height += rowDef.ActualHeight;
            }
            return height;
        }

        private static bool IsHeightExpandable(int logicalColumnCount, ItemTable itemTable, int row)
        {
            // row の行の中で一つでも縦に伸びないものがあれば false
            for (int i = 0; i < logicalColumnCount; i++)
            {
                if (!itemTable[row][i].IsHeightExpandable) return false;
            }
            return true;
        }

        private static void SetFixedRowHeight(RowDefinition rowDefinition)
        {
            // A default GridLength has the Auto unit, so the row sizes to its content.
            rowDefinition.Height = new GridLength();
        }

        private static bool IsFixedRowHeight(RowDefinition rowDefinition)
        {
            return !rowDefinition.Height.IsStar;
        }

        private void SetGridChildren(IEnumerable<CardItem> cardItems)
        {
            // Children are fully replaced; each item adds its name label and then its element.
            this._grid.Children.Clear();

            foreach (CardItem cardItem in cardItems)
            {
                this._grid.Children.Add(cardItem.Name);
                this._grid.Children.Add(cardItem.Element);
            }
        }

        private static bool LengthEquals(double len1, double len2)
        {
            return UiDefs.LengthEquals(len1, len2);
        }

        // デバッグ用

        private string GetRowDefs()
        {
            string s = string.Join(", ", _grid.RowDefinitions.Select(def => Math.Round(def.ActualHeight) + (def.Height.IsAuto ? "a" : "")));
            string current = s == this._lastRowDefs ? "(no change)" : s;
            this._lastRowDefs = s;

            return current;
        }

        private static readonly Logger Log = Logger.Get("CardItemLayouter", false);

        [Conditional("DEBUG")]
        public void DumpItems()
        {
            for (int i = 0; i < _cardItemList.Count; i++)
            {
                CardItem item = _cardItemList[i];
            }
        }

        private class Context
        {
            /// <summary>
            /// Set for a resize that needs rows stretched to the frame and item heights recomputed.
            /// </summary>
            public bool IsGridStretchable { get; private set; }
            /// <summary>
            /// Returned from LayoutUpdated as the result of the pass.
            /// </summary>
            public bool WindowHeightAdjustable { get; private set; }
            public bool Initializing { get; private set; }
            /// <summary>
            /// Progress of the pass, 0 until Layouting first runs and at most 4.
            /// </summary>
            public int LayoutingStep { get; set; } = 0;

            private Context(bool isGridStretchable, bool windowHeightAdjustable, bool initializing)
            {
                this.IsGridStretchable = isGridStretchable;
                this.WindowHeightAdjustable = windowHeightAdjustable;
                this.Initializing = initializing;
            }

            /// <summary>
            /// Context for new items: not stretchable, window height adjustable, initializing.
            /// </summary>
            public Context() : this(false, true, true)
            {
            }

            /// <summary>
            /// Stretchable when the height changed, or when the width changed without a window
            /// width change but the column count changed (&amp;&amp; binds before ||); e.g. same
            /// height, width 600 to 700 and columns 2 to 3 gives true, while the same change with a
            /// window width change gives false but sets WindowHeightAdjustable.
            /// </summary>
            public Context(Size baseSize, double width, double height, bool windowWidthChanged, bool logicalColumnCountChanged)
                : this(!LengthEquals(baseSize.Height, height) || !LengthEquals(baseSize.Width, width) && !windowWidthChanged && logicalColumnCountChanged,
                    windowWidthChanged && logicalColumnCountChanged,
                    false)
            {
            }
        }

    }

    /// <summary>
    /// <see cref="CardItemLayouter"/> 上で例外を投げて制御に使うもの。
    /// </summary>
    internal class LayoutException : Exception
    {
        public LayoutException()
        {
        }

        public LayoutException(string msg)
            : base(msg)
        {
        }
    }

}
