/*
 * Maps logical item columns and rows of an items Grid onto the real WPF Grid. Each logical column
 * becomes a label column, an editor column and a margin column (3 real columns), and each logical
 * row becomes a data row plus a margin row (2 real rows), with no margin after the last one.
 * SetGridDefinitions builds that layout and sizes the gaps from the items' gap margins through
 * Margins. The index helpers convert between the two numberings. The boundary and hit-test methods
 * read the definitions' laid-out Offset and actual sizes to turn coordinates into logical indexes,
 * so they give sensible results only after the Grid has been measured and arranged.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Main.Card.Item.Layouter {
	/// <summary>
	/// 名目列(ラベル列とエディタ列の間の余白のための列)や、名目行(要素間の余白のための行)を挿入した、Gridの列・行を表すためのクラス群
	/// </summary>
	internal class MarginGrid {
		/// <summary>
		/// 本来の列・行番号に対応する、名目列・名目行を含んだ列・行番号を取得する
		/// </summary>
		public static int GetRealColumn(int logicalColumn) => logicalColumn * 3;
		/// <summary>
		/// Logical column c starts at its label column 3c, with its editor at 3c+1 and its margin
		/// at 3c+2, and logical row r starts at data row 2r; e.g. column 2 maps to real column 6
		/// and row 3 to real row 6.
		/// </summary>
		public static int GetRealRow(int logicalRow) => logicalRow * 2;
		/// <summary>
		/// 本来の列・行番号とそのサイズに対応する、名目列・名目行を含んだ終端列・終端行番号を取得する
		/// </summary>
		public static int GetRealColumnEnd(int logicalColumn, int logicalColSpan) => GetRealColumn(logicalColumn + logicalColSpan) - 1;
		/// <summary>
		/// Both ends land on the margin that follows the span: column 1 with span 1 gives 3*2-1 =
		/// 5, the margin column after editor column 4, and row 0 with span 1 gives 1, the margin
		/// row below it.
		/// </summary>
		public static int GetRealRowEnd(int logicalRow, int logicalRowSpan) => GetRealRow(logicalRow + logicalRowSpan) - 1;
		/// <summary>
		/// 本来の列・行数に対応する、名目列・名目行を含んだ終端列・行数を取得する
		/// </summary>
		public static int GetRealColSpan(int logicalColumnSpan, int logicalColumnCount) => (logicalColumnSpan < 0 ? logicalColumnCount : logicalColumnSpan) * 3 - 1;
		/// <summary>
		/// A negative column span stands for every logical column. Spans count the inner margins
		/// but not a trailing one: 2 columns give 2*3-1 = 5 real columns, 2 rows give 3 real rows,
		/// and -1 with 4 columns gives 11, the whole grid.
		/// </summary>
		public static int GetRealRowSpan(int logicalRowSpan) => logicalRowSpan * 2 - 1;
		/// <summary>
		/// 名目列・名目行を含んだ列・行番号から、本来の(実際の)列・行番号を取得する
		/// </summary>
		public static int GetLogicalColumn(int realColumn, bool includeMargin = true) {
			// With includeMargin false a margin column (real index % 3 == 2) yields -1; otherwise
			// it belongs to the logical column on its left, e.g. real column 5 maps to 1.
			if (!includeMargin && realColumn % 3 == 2) {
				return -1;
			}

			return realColumn / 3;
		}
		public static int GetLogicalRow(int realRow, bool includeMargin = true) {
			// Same rule for rows: odd real rows are margins, and real row 3 maps to 1 unless
			// margins are excluded.
			if (!includeMargin && realRow % 2 == 1) {
				return -1;
			}

			return realRow / 2;
		}

		//ラベル列だけ、ラベル列の定義の列を返していって、全部列挙できる
		public static IEnumerable<ColumnDefinition> GetLabelColumnDefinitions(Grid itemsGrid) {
			var definitions = itemsGrid.ColumnDefinitions;

			// Steps over the editor and margin columns, so only indexes 0, 3, 6 and so on are
			// yielded.
			for (var i = 0; i < definitions.Count; i += 3) {
				yield return definitions[i];
			}
		}

		/// <summary>
		/// 論理列ごとに、ラベル列とエディタ列の定義を返していって、全部列挙できる
		/// </summary>
		/// <param name="itemsGrid"></param>
		/// <returns></returns>
		public static IEnumerable<LogicalColumnDefinition> GetLogicalColumnDefinitions(Grid itemsGrid) {
			var definitions = itemsGrid.ColumnDefinitions;

			// For a grid built by SetGridDefinitions the column count is 3n-1, so i+1 always names
			// the editor column of the same logical column.
			for (var i = 0; i < definitions.Count; i += 3) {
				yield return new LogicalColumnDefinition {Start = definitions[i], End = definitions[i + 1]};
			}
		}

		/// <summary>
		/// データの行だけ、その定義の行を返していって、全部列挙できる
		/// </summary>
		/// <param name="itemsGrid"></param>
		/// <returns></returns>
		public static IEnumerable<LogicalRowDefinition> GetLogicalRowDefinitions(Grid itemsGrid) {
			var definitions = itemsGrid.RowDefinitions;

			for (var i = 0; i < definitions.Count; i += 2) {
				// A logical row has one real row, so Start and End are the same data row; margin
				// rows at odd indexes are skipped.
				yield return new LogicalRowDefinition {Start = definitions[i], End = definitions[i]};
			}
		}
		/// <summary>
		/// 列罫線の間隔の横位置を調べる。basePanelをnullにするとGridが表示されている位置に対する座標になり、basePanelを指定すると、basePanelに対する座標になる。
		/// </summary>
		/// <param name="itemsGrid"></param>
		/// <param name="logicalColumn"></param>
		/// <returns></returns>
		public static double GetLeftBoundaryX(Grid itemsGrid, int logicalColumn, UIElement basePanel = null) {
			// The x is first measured in the Grid's own coordinates, then translated only when a
			// reference element is given.
			var x = GetLeftBoundaryXInternal(itemsGrid, logicalColumn);
			if (basePanel != null) {
				return itemsGrid.TranslatePoint(new Point(x, 0), basePanel).X;
			}
			return x;
		}

		private static double GetLeftBoundaryXInternal(Grid itemsGrid, int logicalColumn) {
			var definitions = itemsGrid.ColumnDefinitions;

			// Column 0 and any negative column have their boundary at the Grid's left edge; an
			// empty Grid also gives 0.
			if (logicalColumn <= 0 || definitions.Count == 0) {
				return 0;
			}

			// 3c-1 is the margin column just before logical column c (column 2 gives real index
			// 5), and its midpoint is the boundary.
			var realIndex = GetRealColumn(logicalColumn) - 1;
			// Only column n of n lands past the end (index 3n-1 equals the count); its boundary is
			// the right edge of the last editor column.
			if (realIndex >= definitions.Count) {
				var lastDefinition = definitions.Last();
				return lastDefinition.Offset + lastDefinition.ActualWidth;
			}
			var marginDefinition = definitions[realIndex];
			return marginDefinition.Offset + marginDefinition.ActualWidth / 2;
		}

		/// <summary>
		/// 行罫線の間隔の縦位置を調べる。basePanelをnullにするとGridが表示されている位置に対する座標になり、basePanelを指定すると、basePanelに対する座標になる。
		/// </summary>
		/// <param name="itemsGrid"></param>
		/// <param name="logicalRow"></param>
		/// <param name="basePanel"></param>
		/// <returns></returns>
		public static double GetTopBoundaryY(Grid itemsGrid, int logicalRow, UIElement basePanel = null) {
			var y = GetTopBoundaryYInternal(itemsGrid, logicalRow);
			if (basePanel != null) {
				return itemsGrid.TranslatePoint(new Point(0, y), basePanel).Y;
			}
			return y;
		}

		private static double GetTopBoundaryYInternal(Grid itemsGrid, int logicalRow) {
			var definitions = itemsGrid.RowDefinitions;

			if (logicalRow <= 0 || definitions.Count == 0) {
				return 0;
			}

			// 2r-1 is the margin row above logical row r, split at its midpoint; past the last row
			// the bottom edge of the last row is used.
			var realIndex = GetRealRow(logicalRow) - 1;
			if (realIndex >= definitions.Count) {
				var lastRow = definitions.Last();
				return lastRow.Offset + lastRow.ActualHeight;
			}
			var marginRowDefinition = definitions[realIndex];
			return marginRowDefinition.Offset + marginRowDefinition.ActualHeight / 2;
		}

		/// <summary>
		/// Returns the logical column under x, with each margin column split at its midpoint
		/// between its neighbours, or -1 when x is negative, lies beyond the last column, or the
		/// Grid is empty.
		/// </summary>
		public static int FindLogicalColumn(Grid itemsGrid, double x) {
			if (x < 0) {
				return -1;
			}
			// Margin columns sit at 2, 5, 8 and so on; the first one whose midpoint lies right of
			// x gives the column to its left, i / 3.
			for (var i = 2; i < itemsGrid.ColumnDefinitions.Count; i += 3) {
				var marginDefinition = itemsGrid.ColumnDefinitions[i];
				if (x < marginDefinition.Offset + marginDefinition.ActualWidth / 2) {
					return i / 3;
				}
			}
			// Here x has passed every margin midpoint, so it is in the last logical column if it
			// lies before the Grid's right edge: with 3 logical columns the count is 8, and 8 / 3
			// = 2.
			if (itemsGrid.ColumnDefinitions.Count > 0) {
				var lastDefinition = itemsGrid.ColumnDefinitions.Last();
				if (x < lastDefinition.Offset + lastDefinition.ActualWidth) {
					return itemsGrid.ColumnDefinitions.Count / 3;
				}
			}
			return -1;
		}

		public static int FindLogicalRow(Grid itemsGrid, double y) {
			if (y < 0) {
				return -1;
			}
			// Margin rows sit at odd indexes. After the loop, 2m-1 rows integer-divided by 2 give
			// the last logical row, m-1.
			for (var i = 1; i < itemsGrid.RowDefinitions.Count; i += 2) {
				var marginRowDefinition = itemsGrid.RowDefinitions[i];
				if (y < marginRowDefinition.Offset + marginRowDefinition.ActualHeight / 2) {
					return i / 2;
				}
			}
			if (itemsGrid.RowDefinitions.Count > 0) {
				var lastRow = itemsGrid.RowDefinitions.Last();
				if (y < lastRow.Offset + lastRow.ActualHeight) {
					return itemsGrid.RowDefinitions.Count / 2;
				}
			}
			return -1;
		}

		/// <summary>
		/// 指定された位置近くの境界の列番号を取る。lineXthicknessMarginは余裕を持たせる幅に相当する。
		/// </summary>
		/// <param name="itemsGrid"></param>
		/// <param name="x"></param>
		/// <param name="thicknessMargin"></param>
		/// <returns></returns>
		public static int FindLogicalColumnOnLeftBoundary(Grid itemsGrid, double x, double thicknessMargin) {
			// A boundary matches when it lies within thicknessMargin on either side of x, ends
			// included.
			var left = x - thicknessMargin;
			var right = x + thicknessMargin;
			if (right < 0) {
				return -1;
			}
			// The Grid's left edge is boundary 0. It is tested before the column definitions, so
			// this answer holds even for an empty Grid.
			if (left <= 0 && 0 <= right) {
				return 0;
			}

			// Boundary k+1 is the midpoint of the margin after logical column k. Offsets grow left
			// to right, so once a midpoint is right of the window no later one can match. E.g. x =
			// 100 with margin 3 and a midpoint of 98 at index 2 gives boundary 1.
			for (var i = 2; i < itemsGrid.ColumnDefinitions.Count; i += 3) {
				var marginDefinition = itemsGrid.ColumnDefinitions[i];
				var marginDefinitionX = marginDefinition.Offset + marginDefinition.ActualWidth / 2;
				if (right < marginDefinitionX) {
					break;
				}
				if (left <= marginDefinitionX) {
					return i / 3 + 1;
				}
			}

			// The Grid's right edge is boundary n for n logical columns: (3n-1) / 3 + 1 = n.
			if (itemsGrid.ColumnDefinitions.Count > 0) {
				var lastDefinition = itemsGrid.ColumnDefinitions.Last();
				var x2 = lastDefinition.Offset + lastDefinition.ActualWidth;
				if (left <= x2 && x2 <= right) {
					return itemsGrid.ColumnDefinitions.Count / 3 + 1;
				}
			}

			return -1;
		}

		/// <summary>
		/// 指定された位置近くの境界の行番号を取る。lineYthicknessMarginは余裕を持たせる幅に相当する。
		/// </summary>
		/// <param name="itemsGrid"></param>
		/// <param name="y"></param>
		/// <param name="thicknessMargin"></param>
		/// <returns></returns>
		public static int FindLogicalRowOnTopBoundary(Grid itemsGrid, double y, double thicknessMargin) {
			// Unlike the column version, an empty Grid returns -1 here before the top edge is
			// tested.
			if (itemsGrid.RowDefinitions.Count <= 0) {
				return -1;
			}

			var top = y - thicknessMargin;
			var bottom = y + thicknessMargin;

			if (bottom < 0) {
				return -1;
			}
			if (top <= 0 && 0 <= bottom) {
				return 0;
			}

			// Same scan over the odd margin rows: the midpoint after row k is boundary k+1, and
			// the bottom edge is boundary m for m rows.
			for (var i = 1; i < itemsGrid.RowDefinitions.Count; i += 2) {
				var marginRowDefinition = itemsGrid.RowDefinitions[i];
				var marginRowDefinitionY = marginRowDefinition.Offset + marginRowDefinition.ActualHeight / 2;
				if (bottom < marginRowDefinitionY) {
					break;
				}
				if (top <= marginRowDefinitionY) {
					return i / 2 + 1;
				}
			}

			if (itemsGrid.RowDefinitions.Count > 0) {
				var lastRow = itemsGrid.RowDefinitions.Last();
				var y2 = lastRow.Offset + lastRow.ActualHeight;
				if (top <= y2 && y2 <= bottom) {
					return itemsGrid.RowDefinitions.Count / 2 + 1;
				}
			}

			return -1;
		}

		/// <summary>
		/// Rebuilds all column and row definitions from scratch. gridColumnDefinitions needs an
		/// entry for each logical column, and itemTable needs one row per logical row with
		/// logicalColumnCount cells each. Gaps are computed by Margins before any definition is
		/// added.
		/// </summary>
		public static void SetGridDefinitions(IList<ICardItem> cardItemList, int logicalColumnCount, ItemTable itemTable, Grid itemsGrid, GridColumnDefinitions gridColumnDefinitions, CardItemGroup itemGroup, CardItemManager cardItemManager) {
			itemsGrid.ColumnDefinitions.Clear();
			itemsGrid.RowDefinitions.Clear();

			var margins = new Margins(cardItemList, logicalColumnCount, itemTable, cardItemManager);

			//列はラベル列、エディタ列、余白列(最後の列は余白を出さない)
			for (var i = 0; i < logicalColumnCount; i++) {
				var logicalColumnDefinition = gridColumnDefinitions[i];
				var labelColumnWidthData = logicalColumnDefinition.GetLabelColumnWidthData(itemGroup, cardItemManager);
				// Label columns size to their content, between the computed minimum and an
				// optional maximum; a NaN maximum means no cap.
				var labelColumn = new ColumnDefinition {Width = GridLength.Auto, MinWidth = labelColumnWidthData.GetMinWidth()};
				if (!double.IsNaN(labelColumnWidthData.MaxWidth)) {
					labelColumn.MaxWidth = labelColumnWidthData.MaxWidth;
				}
				itemsGrid.ColumnDefinitions.Add(labelColumn);

				var editorColumnWidthData = logicalColumnDefinition.GetEditorColumnWidthData(itemGroup, cardItemManager);
				var editorColumnWidth = editorColumnWidthData.GetWidth();
				var editorColumn = new ColumnDefinition();
				// A stretchable editor column gets a star width weighted by its width value, so
				// spare space is shared in proportion, and the same value serves as its minimum.
				// Otherwise the column is fixed at that many pixels.
				if (editorColumnWidthData.CanStretch) {
					editorColumn.Width = new GridLength(editorColumnWidth, GridUnitType.Star);
					editorColumn.MinWidth = editorColumnWidth;	//ヘッダでも安定してサイズ変更できるように
					if (!double.IsNaN(editorColumnWidthData.MaxWidth)) {
						editorColumn.MaxWidth = editorColumnWidthData.MaxWidth;
					}
				}
				else {
					editorColumn.Width = new GridLength(editorColumnWidth);
				}
				itemsGrid.ColumnDefinitions.Add(editorColumn);

				if (i < logicalColumnCount - 1) {
					int columnGap = margins.GetColumnGap(i);
					// Margin columns are fixed at the gap and capped by MaxWidth, so they cannot
					// grow.
					var marginColumn = new ColumnDefinition { Width = new GridLength(columnGap), MaxWidth = columnGap };
					itemsGrid.ColumnDefinitions.Add(marginColumn);
				}
			}

			//行はデータ行、余白行(最後の行は余白を出さない)
			var rowCount = itemTable.Count;
			for (var i = 0; i < rowCount; i++) {
				var itemRow = new RowDefinition();
				// Every data row is at least 17 pixels high.
				itemRow.MinHeight = 17;
				//縦にいくら伸びてもいいGridRowはHeight指定しない
				if (!IsHeightExpandable(logicalColumnCount, itemTable, i)) {
					SetFixedRowHeight(itemRow); //それ以外はAuto
				}
				 
				itemsGrid.RowDefinitions.Add(itemRow);

				if (i < rowCount - 1) {
					int rowGap = margins.GetRowGap(i);
					var marginRow = new RowDefinition { Height = new GridLength(rowGap), MaxHeight = rowGap };
					itemsGrid.RowDefinitions.Add(marginRow);
				}
			}
		}

		/// <summary>
		/// True only if all cells of the row are expandable; with zero columns it returns true.
		/// </summary>
		private static bool IsHeightExpandable(int logicalColumnCount, ItemTable itemTable, int row) {
			for (var column = 0; column < logicalColumnCount; column++) {
				if (!itemTable[row][column].IsHeightExpandable) {
					return false;
				}
			}
			return true;
		}

		private static void SetFixedRowHeight(RowDefinition rowDefinition) {
			rowDefinition.Height = GridLength.Auto;
		}

		/// <summary>
		/// Collects the gap width for each inner column boundary and each inner row boundary. Index
		/// k holds the gap after logical column or row k, so each array has count-1 entries.
		/// </summary>
		private class Margins {
			private readonly int[] _columns;
			private readonly int[] _rows;

			public Margins(IList<ICardItem> cardItemList, int columnCount, ItemTable itemTable, CardItemManager cardItemManager) {
				var rowCount = itemTable.Count;
				// Both counts must be at least one, because a length of -1 makes the allocation
				// throw.
				_columns = new int[columnCount - 1];
				_rows = new int[rowCount - 1];

				// Each item pushes its left margin onto the gap before its first column and its
				// right margin onto the gap after its last column, and does the same with top and
				// bottom for rows. A gap keeps the largest value rather than a sum: right 4 on
				// column 0 and left 8 on column 1 give gap 0 = 8. Gaps start at 0, so negative
				// margins never take effect.
				foreach (var cardItem in cardItemList) {
					var margin = cardItem.FindProperty(cardItemManager, true, (IItemGapMarginProperty prop) => prop.ItemGapMargin);
					var column = cardItem.Column();
					if (column > 0 && _columns[column - 1] < margin.Left) {
						_columns[column - 1] = margin.Left;
					}
					// Items ending in the last column have no gap after them, so an endColumn
					// equal to the array length is skipped.
					var endColumn = column + cardItem.LocatedColumnSpan(itemTable) - 1;
					if (endColumn < _columns.Length && _columns[endColumn] < margin.Right) {
						_columns[endColumn] = margin.Right;
					}

					var row = cardItem.Row();
					if (row > 0 && _rows[row - 1] < margin.Top) {
						_rows[row - 1] = margin.Top;
					}
					var endRow = row + cardItem.LocatedRowSpan(itemTable) - 1;
					if (endRow < _rows.Length && _rows[endRow] < margin.Bottom) {
						_rows[endRow] = margin.Bottom;
					}
				}
			}

			public int GetColumnGap(int col) => _columns[col];
			public int GetRowGap(int row) => _rows[row];
		}
	}
}
