/*
 * Maps a point given in the content grid's own coordinates to a logical cell Location of one card
 * item group, and answers layout questions about the ItemTable: which item sits at a cell, whether
 * a left or top border lies between two other items, and how many cells an item covers or could
 * cover. The results are turned into Rects through CardItemLayouter, always passing the same base
 * panel, content grid and logical column count. All fields are readonly and set once in the
 * constructor, so one navigator describes a single snapshot of one point and one table. The
 * point-based lookups throw InvalidOperationException while the point equals EmptyPoint.
 */
using JetBrains.Annotations;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using UtilitiesLib.Collections;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace Main.Card.Item.Layouter
{
    /// <summary>
    /// 対象 CardItemGroup とターゲットアイテムに関する情報を持ち、GridIndex を自動的に求めるなどの機能を提供する。
    /// </summary>
    internal class CardItemNavigator
    {
        /// <summary>
        /// IsEmpty で最大限比較に相応しくない Point を返す用
        /// </summary>
        public static readonly Point EmptyPoint = new Point(double.MinValue, double.MinValue);

        /// <summary>一時的なターゲット</summary>
        private readonly Point _targetPoint;

        /// <summary>ターゲットが格納されている CardItemGroup の Element が格納されている Grid</summary>
        private readonly Grid _contentGrid;

        /// <summary>一時的な CardItem テーブル</summary>
        private readonly ItemTable _itemTable;
        /// <summary>
        /// Caps column spans in GetAvailableColumnSpan and is passed to CardItemLayouter for grid
        /// and top-border Rects.
        /// </summary>
        private readonly int _logicalColumnCount;

        /// <summary>対象が格納されているコンテンツエリアなどの FrameworkElement</summary>
        private readonly UIElement _basePanel;

        /// <summary>
        /// 配置タイプ
        /// </summary>
        public ItemPlacementType PlacementType { get; }

        /// <summary>処理対象</summary>
        [CanBeNull] public CardItemGroup CardItemGroup { get; }


        /// <summary>
        /// The point is treated as relative to contentGrid: IsInContentGrid compares it with 0 and
        /// the grid's ActualWidth and ActualHeight, and FindRealColumn and FindRealRow compare it
        /// with definition offsets.
        /// </summary>
        public CardItemNavigator(
            Point point,
            [NotNull] Grid contentGrid,
            [NotNull] ItemTable itemTable,
            int logicalColumnCount,
            ItemPlacementType placementType,
            [CanBeNull] CardItemGroup cardItemGroup,
            [NotNull] UIElement basePanel)
        {
            _targetPoint = point;
            _contentGrid = contentGrid;
            _itemTable = itemTable;
            _logicalColumnCount = logicalColumnCount;

            PlacementType = placementType;
            CardItemGroup = cardItemGroup;

            _basePanel = basePanel;
        }


        /// <summary>コンテンツグリッド内にポイントがあるかどうか</summary>
        /// <returns>コンテンツグリッド内にポイントがあるなら true</returns>
        public bool IsInContentGrid()
        {
            // The bounds are half-open, so a point exactly at ActualWidth or ActualHeight counts
            // as outside.
            return _targetPoint.X >= 0 &&
                   _targetPoint.X < _contentGrid.ActualWidth &&
                   _targetPoint.Y >= 0 &&
                   _targetPoint.Y < _contentGrid.ActualHeight;
        }

        /// <summary>
        /// CardItemGroup のカードアイテムが占める列数を取得。
        /// 列数がはみ出す場合は、列数を可能最大値に抑える。
        /// </summary>
        private int GetAvailableColumnSpan(int columnSpan)
        {
            return CardCommonProperty.GetAvailableColumnSpan(columnSpan, _logicalColumnCount);
        }


        /// <summary>
        /// CardItemGroup の Element の UiPosition を取得
        /// </summary>
        public Rect GetCardItemGroupRect()
        {
            // With no group there is nothing to measure, so the result is Rect.Empty instead of
            // calling the layouter.
            return CardItemGroup != null
                ? CardItemLayouter.GetCardItemGroupRect(_basePanel, CardItemGroup)
                : Rect.Empty;
        }

        /// <summary>
        /// _itemTable の全 CardItem を走査する。
        /// </summary>
        public void TraverseCardItem(System.Action<ICardItem, int, int> action)
        {
            _itemTable.TraverseCardItem(action);
        }




        /// <summary>
        /// _pointで与えられた _cardItemGroup 内のポイントにあるアイテムの Location を返す。
        /// </summary>
        /// <returns>Location (ポイントに格納が無い場合には null)</returns>
        public Location GetTargetLocation(bool includeMargin = false)
        {
            // The guard runs before the includeMargin choice, so both lookup paths need a real
            // point.
            if (_targetPoint == EmptyPoint)
            {
                throw new System.InvalidOperationException("point の指定がない。");
            }

            // 論理座標を求める
            if (includeMargin)
            {
                // With includeMargin the logical cell comes straight from MarginGrid; a negative
                // column or row from either lookup gives null.
                var col = MarginGrid.FindLogicalColumn(_contentGrid, _targetPoint.X);
                var row = MarginGrid.FindLogicalRow(_contentGrid, _targetPoint.Y);
                return col < 0 || row < 0 ? null : new Location(col, row);
            }

            // Without margin the point is first matched to real Grid columns and rows (-1 when
            // outside), and GetLocationFromReal converts them or returns null.
            var realCol = FindRealColumn(_contentGrid, _targetPoint.X);
            var realRow = FindRealRow(_contentGrid, _targetPoint.Y);

            return GetLocationFromReal(realCol, realRow);
        }

        /// <summary>
        /// ターゲットグリッド内のポイントがアイテムに近すぎる場合、アイテムのグリッド座標を返す。
        /// </summary>
        /// <param name="margin">近いと判定するマージン幅</param>
        /// <returns>アイテムグリッドに近すぎる場合の行列情報</returns>
        public Location GetTargetLeftBoundaryLocation(double margin)
        {
            if (_targetPoint == EmptyPoint)
            {
                throw new System.InvalidOperationException("point の指定がない。");
            }

            // The column comes from the left-boundary search within margin, and the row from the
            // ordinary row search; if either is negative there is no boundary hit and the result
            // is null.
            var col = MarginGrid.FindLogicalColumnOnLeftBoundary(_contentGrid, _targetPoint.X, margin);
            if (col < 0)
            {
                return null;
            }

            var row = MarginGrid.FindLogicalRow(_contentGrid, _targetPoint.Y);
            return row < 0 ? null : new Location(col, row);
        }

        /// <summary>
        /// ターゲットグリッド内のポイントがアイテムに近すぎる場合、アイテムのグリッド座標を返す。
        /// </summary>
        /// <param name="margin">近いと判定するマージン幅</param>
        /// <returns>アイテムグリッドに近すぎる場合の行列情報</returns>
        public Location GetTargetTopBoundaryLocation(double margin)
        {
            if (_targetPoint == EmptyPoint)
            {
                throw new System.InvalidOperationException("point の指定がない。");
            }

            // Mirror of the left-boundary case: the row comes from the top-boundary search within
            // margin, the column from the ordinary column search.
            var row = MarginGrid.FindLogicalRowOnTopBoundary(_contentGrid, _targetPoint.Y, margin);
            if (row < 0)
            {
                return null;
            }

            var col = MarginGrid.FindLogicalColumn(_contentGrid, _targetPoint.X);
            return col < 0 ? null : new Location(col, row);
        }

        /// <summary>
        /// 行・列の実座標から、論理座標 (偶数位置にカードアイテムが並ぶ) を算出。
        /// </summary>
        private static Location GetLocationFromReal(int realCol, int realRow)
        {
            // 実座標 (Grid.Column/Grid.Row) で探す。
            if (realCol < 0 || realRow < 0)
            {
                return null;
            }
            // A negative logical column or row from MarginGrid means the real cell has no logical
            // counterpart, so null is returned.
            var col = MarginGrid.GetLogicalColumn(realCol, false);
            var row = MarginGrid.GetLogicalRow(realRow, false);
            return col < 0 || row < 0 ? null : new Location(col, row);
        }




        /// <summary>
        /// 左マージンまたは右マージンまたは VariablePane 部分を含む実座標で
        /// 指定座標を含む列を探し、列番号を返す。
        /// </summary>
        /// <returns>列が一つも定義されていない場合、または、一致する列が無い場合は -1</returns>
        private static int FindRealColumn(Grid grid, double x)
        {
            if (x < 0)
            {
                return -1;
            }
            // Linear scan that returns the first column whose right edge (Offset + ActualWidth)
            // lies beyond x. With widths 10, 4, 10 the offsets are 0, 10, 14; x = 12 fails column
            // 0 (edge 10) and matches column 1 (edge 14). An x past the last edge gives -1.
            for (var col = 0; col < grid.ColumnDefinitions.Count; col++)
            {
                var definition = grid.ColumnDefinitions[col];
                if (x < definition.Offset + definition.ActualWidth)
                {
                    return col;
                }
            }
            return -1;
        }

        /// <summary>
        /// Grid の実座標による列で、指定座標を含む行を探し、列行の番号を返す。
        /// </summary>
        /// <returns>行が一つも定義されていない場合、または、一致する行が無い場合は -1</returns>
        private static int FindRealRow(Grid grid, double y)
        {
            if (y < 0)
            {
                return -1;
            }
            // Same scan as FindRealColumn for rows, using Offset + ActualHeight; y = 0 falls in
            // row 0 when that row has a positive height.
            for (var row = 0; row < grid.RowDefinitions.Count; row++)
            {
                var definition = grid.RowDefinitions[row];
                if (y < definition.Offset + definition.ActualHeight)
                {
                    return row;
                }
            }
            return -1;
        }




        /// <summary>
        /// 左端列境界に対して、他のカードアイテムが存在するかどうか
        /// </summary>
        public bool IsLeftBorderBetweenOtherCardItems(
            [CanBeNull] Location leftBorderLocation,
            [CanBeNull] ICardItem selfCardItem)
        {
            if (leftBorderLocation == null)
            {
                return false;
            }

            // The item left of the border is looked up at col - 1 and the one right of it at col,
            // both with spans included, so a cell covered by a wide item yields that item.
            var col = leftBorderLocation.Column;
            var leftCardItem = GetCardItem(new Location(col - 1, leftBorderLocation.Row), true);
            var rightCardItem = GetCardItem(leftBorderLocation, true);
            // At the left edge only the right-hand item counts: it must be a real item and not
            // selfCardItem.
            if (col == 0)
            {
                return !IsEmpty(rightCardItem) && !ReferenceEquals(rightCardItem, selfCardItem);
            }
            else if (col == _itemTable.GetMaxColumnCount())
            {
                return !IsEmpty(leftCardItem) && !ReferenceEquals(leftCardItem, selfCardItem);
            }
            else
            {
                // Inside the table both neighbours must be real items and different from each
                // other and from selfCardItem; when one item spans across the border both lookups
                // return it, and the result is false.
                return !IsEmpty(leftCardItem) && !IsEmpty(rightCardItem) &&
                       !ReferenceEquals(leftCardItem, rightCardItem) &&
                       !ReferenceEquals(leftCardItem, selfCardItem) &&
                       !ReferenceEquals(rightCardItem, selfCardItem);
            }
        }

        /// <summary>指定した Location をまたいで、空欄以外の CardItem が上に存在するかどうか</summary>
        public bool IsTopBorderBetweenOtherCardItems(
            [CanBeNull] Location topBorderLocation,
            [CanBeNull] ICardItem selfCardItem)
        {
            if (topBorderLocation == null)
            {
                return false;
            }

            // The item above the border is looked up at row - 1 and the one below at row, both
            // with spans included.
            var row = topBorderLocation.Row;
            var topCardItem = GetCardItem(new Location(topBorderLocation.Column, row - 1), true);
            var bottomCardItem = GetCardItem(topBorderLocation, true);
            if (row == 0)
            {
                return !IsEmpty(bottomCardItem) && !ReferenceEquals(bottomCardItem, selfCardItem);
            }
            else if (row == _itemTable.Count)
            {
                return !IsEmpty(topCardItem) && !ReferenceEquals(topCardItem, selfCardItem);
            }
            else
            {
                // As with columns, a single item spanning the border returns the same reference
                // twice and the result is false.
                return !IsEmpty(topCardItem) && !IsEmpty(bottomCardItem) &&
                       !ReferenceEquals(topCardItem, bottomCardItem) &&
                       !ReferenceEquals(topCardItem, selfCardItem) &&
                       !ReferenceEquals(bottomCardItem, selfCardItem);
            }
        }



        private ItemInfo GetItemInfo(Location location)
        {
            // ItemTable takes the row first; a null location gives null instead of a table lookup.
            return location == null
                ? null
                : _itemTable.GetInfo(location.Row, location.Column);
        }

        /// <summary>
        /// 指定の Location の CardItem を取得
        /// </summary>
        public ICardItem GetCardItem(Location location, bool includeSpan)
        {
            // includeSpan is passed to ItemTable unchanged; a null location gives null.
            return location == null
                ? null
                : _itemTable.GetCardItem(location.Row, location.Column, includeSpan);
        }

        /// <summary>
        /// SpaceCardItem placeholders count as empty, the same as a missing item.
        /// </summary>
        public static bool IsEmpty(ICardItem cardItem)
        {
            return cardItem == null || cardItem is SpaceCardItem;
        }



        /// <summary>
        /// 指定の Location から下方向、右方向に検索して、最初に得られた CardItem を返す
        /// </summary>
        public ICardItem FindCardItemOrNext(Location location)
        {
            // Row-major scan: the first row starts at location.Column, every later row starts at
            // column 0 (reset at the bottom of the loop), and each row is scanned to its own
            // length. The first ItemInfo with a non-null Item is returned, or null when none is
            // left. location must not be null.
            var startCol = location.Column;
            for (var row = location.Row; row < _itemTable.Count; row++)
            {
                var rowList = _itemTable[row];
                for (var col = startCol; col < rowList.Count; col++)
                {
                    var itemInfo = rowList[col];
                    if (itemInfo.Item != null)
                    {
                        return itemInfo.Item;
                    }
                }
                startCol = 0;
            }
            return null;
        }

        /// <summary>指定の Location にある要素が配置されている範囲の Rect を取得</summary>
        /// <returns>指定の Location にある要素が配置されている範囲の Rect</returns>
        public Rect GetCardItemLocatedRect(Location location)
        {
            // Finds the item's origin cell, then counts its span. A connected cell steps back by
            // OffsetRow and OffsetColumn; a cell holding an Item is the origin itself; any other
            // cell, or a null location, gives an empty Rect.
            var itemInfo = GetItemInfo(location);
            if (itemInfo == null)
            {
                return new Rect(Size.Empty);
            }

            int row, col;
            if (itemInfo.IsConnected)
            {
                row = location.Row - itemInfo.OffsetRow;
                col = location.Column - itemInfo.OffsetColumn;
            }
            else if (itemInfo.Item != null)
            {
                row = location.Row;
                col = location.Column;
            }
            else
            {
                return new Rect(Size.Empty);
            }

            // 行スパン
            var rowSpan = 1;
            // Counts rows below the origin whose cell in the origin column is connected with
            // offsets (r - row, 0). For an item at row 2, column 1 covering 2 rows and 3 columns,
            // row 3 column 1 has offset (1, 0), so rowSpan becomes 2.
            for (var r = row + 1; r < _itemTable.Count; r++)
            {
                var itemInfoInCol = _itemTable[r][col];
                if (itemInfoInCol.IsConnected &&
                    itemInfoInCol.OffsetRow == r - row && itemInfoInCol.OffsetColumn == 0)
                {
                    rowSpan++;
                }
            }

            // 列スパン
            var colSpan = 1;
            var rowList = _itemTable[row];
            // Counts cells right of the origin in its row with offsets (0, c - col). In the same
            // example, columns 2 and 3 have offsets (0, 1) and (0, 2), so colSpan becomes 3.
            for (var c = col + 1; c < rowList.Count; c++)
            {
                var itemInfoInRow = rowList[c];
                if (itemInfoInRow.IsConnected &&
                    itemInfoInRow.OffsetRow == 0 && itemInfoInRow.OffsetColumn == c - col)
                {
                    colSpan++;
                }
            }

            return GetLocationRect(row, col, rowSpan, colSpan);
        }

        /// <summary>
        /// 指定の Location にあるアイテムを srcItem」が移動してくる場合に占めるであろう Rect を取得する。
        /// </summary>
        /// <param name="location">移動先 Location</param>
        /// <param name="columnSpan">srcItem の定義列幅</param>
        /// <param name="rowSpan">srcItem の定義行幅</param>
        /// <param name="srcItem">移動対象のアイテム</param>
        /// <returns>指定の Location にあるアイテムの大きさを srcItem が通る場合の Rect</returns>
        public Rect GetVacantRect(Location location, int columnSpan, int rowSpan, ICardItem srcItem)
        {
            // First caps the span to the logical column count, then shrinks columns and rows so
            // that the Rect covers no item other than dstItem or srcItem.
            columnSpan = GetAvailableColumnSpan(columnSpan);             // 列長を可能範囲に抑える。
            var dstItem = GetCardItem(location, true);

            // 列長を常時クリア向けに抑える
            for (var dc = 1; dc <= columnSpan; dc++)
            {
                var c = GetCardItem(new Location(location.Column + dc, location.Row), true);
                if (c != null && !ReferenceEquals(c, dstItem) && !ReferenceEquals(c, srcItem))
                {
                    columnSpan = dc;
                    break;
                }
            }

            // 列長を常時クリアの制約に合わせて、行長を上からクリア向けに抑える
            for (var dr = 1; dr <= rowSpan; dr++)
            {
                var isFullClear = false;
                for (var dc = 0; dc < columnSpan; dc++)
                {
                    var l = new Location(location.Column + dc, location.Row + dr);
                    var c = GetCardItem(l, false);
                    if (c != null && !ReferenceEquals(c, dstItem) && !ReferenceEquals(c, srcItem))
                    {
                        isFullClear = true;
                        break;
                    }
                }
                if (isFullClear)
                {
                    rowSpan = dr;
                    break;
                }
            }

            return GetLocationRect(location, rowSpan, columnSpan);
        }

        /// <summary>
        /// 配置済みのカードアイテムの後の Location で、同一行で最終列まで空であるときの rect を取得。
        /// </summary>
        /// <returns>rect。条件は満たさない場合は Empty。</returns>
        public Rect GetTrailingSpaceRect()
        {
            // Only the last row of the table is examined. With no rows, or a last cell that holds
            // something, there is no trailing space and Rect.Empty is returned.
            var lastRow = _itemTable.LastOrDefault();
            if (lastRow == null)
            {
                return Rect.Empty;
            }
            var lastItemInfo = lastRow.LastOrDefault();
            if (lastItemInfo == null || !lastItemInfo.IsEmpty)
            {
                return Rect.Empty;
            }

            var colStart = lastRow.Count - 1;
            // Walks left while cells stay empty, so colStart ends at the first cell of the
            // trailing empty run. For a row of [item, empty, empty, empty], colStart is 1 and the
            // Rect is 1 row by 3 columns.
            for (var col = lastRow.Count - 2; col >= 0; col--)
            {
                if (!lastRow[col].IsEmpty)
                {
                    break;
                }
                colStart = col;
            }

            return GetLocationRect(_itemTable.Count - 1, colStart, 1, lastRow.Count - colStart);
        }

        /// <summary>配置済みのカードアイテムの最後の Location の Rect</summary>
        /// <returns>配置済みのカードアイテムの最後の Location の Rect</returns>
        public Rect GetLastRect()
        {
            // Uses the last cell of the last row as one 1 by 1 cell; Rect.Empty when the table has
            // no rows or the last row has no cells.
            var row = _itemTable.Count - 1;
            if (row < 0)
            {
                return Rect.Empty;
            }
            var col = _itemTable[row].Count - 1;
            return col < 0 ? Rect.Empty : GetLocationRect(row, col, 1, 1);
        }

        /// <summary>
        /// 指定の Location, RowSpan, ColSpan からなる矩形領域の Rect を、
        /// CardItemGroup の Element に対する値に変換。
        /// </summary>
        public Rect GetLocationRect(Location location, int rowSpan = 1, int colSpan = 1)
        {
            return GetLocationRect(location.Row, location.Column, rowSpan, colSpan);
        }

        public Rect GetLocationRect(int row, int col, int rowSpan = 1, int colSpan = 1)
        {
            // Every cell Rect in this class comes from here, always with the same base panel,
            // content grid and logical column count.
            return CardItemLayouter.GetGridRect(_basePanel, _contentGrid, row, col, rowSpan, colSpan, _logicalColumnCount);
        }

        /// <summary>
        /// ターゲットグリッドの指定 Location から指定行スパンで、左/右端の境界位置の Rect を算出。
        /// </summary>
        public Rect GetLeftBorderRect(Location location, int rowSpan, double width)
        {
            // The left-border Rect is built from the row, the column and rowSpan; the logical
            // column count is not passed.
            return CardItemLayouter.GetLeftBorderRect(_basePanel, _contentGrid, location.Row, location.Column, rowSpan, width);
        }

        /// <summary>
        /// ターゲットグリッドの指定 Location から指定列スパンで、上/下端の境界位置の Rect を算出。
        /// </summary>
        public Rect GetTopBorderRect(Location location, int columnSpan, double height)
        {
            return CardItemLayouter.GetTopBorderRect(_basePanel, _contentGrid, location.Row, location.Column, columnSpan, height, _logicalColumnCount);
        }



        /// <summary>
        /// 指定座標が cardItem の EditorElement の上にあるなら、その element を返す。
        /// </summary>
        public FrameworkElement FindEditorElement(ICardItem cardItem, Point pointInPanel)
        {
            // pointInPanel is compared with the element's Rect taken relative to _basePanel, so it
            // must be in the same coordinate space. The test is half-open on the right and bottom
            // edges. The result is null when there is no card item, no editor element, or the
            // point is outside.
            var element = cardItem?.EditorElement;
            if (element == null)
            {
                return null;
            }
            var cardItemRect = CardItemLayouter.GetElementRect(_basePanel, element);
            return cardItemRect.X <= pointInPanel.X && cardItemRect.Y <= pointInPanel.Y &&
                   pointInPanel.X < cardItemRect.X + cardItemRect.Width &&
                   pointInPanel.Y < cardItemRect.Y + cardItemRect.Height
                ? element
                : null;
        }



    }
}
