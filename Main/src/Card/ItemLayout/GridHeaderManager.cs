/*
 * Draws numbered column and row header strips on two canvases for the grid holding the current
 * layout target, and lets the user hover over, click or right-click a block to make it the active
 * one. SetActiveTarget rebuilds both strips: UpdateHeaderReal asks the layouter for grid info and
 * lays out one coloured Grid per header position, plus separator lines. Each strip keeps its own
 * hover, active and selected state in a HeaderData. Mouse handlers on each canvas pass the pointer
 * coordinate to the matching HeaderData, which finds the block by binary search. The context menu
 * commands hand the active block to the layout window.
 */
using System;
using System.Collections;
using System.Linq;
using Main.Card.Item;
using Main.Card.Item.Layouter;
using CardItemLayouter = Main.Card.Item.Layouter.CardItemLayouter;
using UiSupporting;
using UiSupporting.Menu;
using UiSupporting.UiUtilities;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Main.Card.ItemLayout {
	internal class GridHeaderManager {
		public event EventHandler BlockActivated;
		public event EventHandler HeaderUpdated;

		/// <summary>
		/// GetBrush picks these in a fixed order: hover first, then active, then selected, then
		/// normal.
		/// </summary>
		private static readonly Brush HoverBrush = Brushes.DarkOrange;
		private static readonly Brush ActiveBrush = Brushes.Orange;
		private static readonly Brush NumberBrush = Brushes.DimGray;
		private static readonly Brush SelectedBlockBrush = Brushes.Silver;
		private static readonly Brush NormalBlockBrush = Brushes.Gainsboro;
		/// <summary>
		/// Used as the stroke of the separator lines, so they appear as gaps of background colour
		/// between blocks.
		/// </summary>
		private readonly Brush _backgroundBrush;
		private readonly Canvas _topHeaderCanvas;
		private readonly Canvas _leftHeaderCanvas;
		private readonly CardItemLayouter _cardItemLayouter;
		private readonly ItemLayoutWindow _layoutWindow;
		/// <summary>
		/// Every BlockActivated raise goes through Run on this block, and SetActiveTarget holds its
		/// Guard while it sets the active block itself.
		/// </summary>
		private readonly NonReentrantBlock _blockActivatedBlock = new NonReentrantBlock();
		/// <summary>
		/// Horizontal data belongs to the top canvas and uses X coordinates for columns; vertical
		/// data belongs to the left canvas and uses Y coordinates for rows.
		/// </summary>
		private readonly HeaderData _horizontalHeaderData;
		private readonly HeaderData _verticalHeaderData;

		/// <summary>
		/// Set from the grid info on each rebuild and reset to null by ClearAll. HasCardItem and
		/// GetActiveBlock read it.
		/// </summary>
		private CardItemGroup _cardItemGroup;
		private bool IsLayouting => _layoutWindow.IsLayouting;
		/// <summary>
		/// Holds the newest target asked for during layouting. A non-null value means a retry is
		/// already queued on the dispatcher.
		/// </summary>
		private PendingTarget _pendingTarget;


		/// <summary>
		/// Both strips stay empty until SetActiveTarget builds them; the constructor only wires
		/// mouse handlers and context menus.
		/// </summary>
		public GridHeaderManager(Canvas topHeaderCanvas, Canvas leftHeaderCanvas, Brush backgroundBrush, CardItemLayouter cardItemLayouter, ItemLayoutWindow layoutWindow) {
			_backgroundBrush = backgroundBrush;
			_topHeaderCanvas = topHeaderCanvas;
			_leftHeaderCanvas = leftHeaderCanvas;
			_cardItemLayouter = cardItemLayouter;
			_layoutWindow = layoutWindow;

			_horizontalHeaderData = new HeaderData(this);
			_verticalHeaderData = new HeaderData(this);

			topHeaderCanvas.MouseMove += TopHeaderCanvasMouseMove;
			leftHeaderCanvas.MouseMove += LeftHeaderCanvasMouseMove;
			topHeaderCanvas.MouseLeave += TopHeaderCanvasMouseLeave;
			leftHeaderCanvas.MouseLeave += LeftHeaderCanvasMouseLeave;
			topHeaderCanvas.MouseLeftButtonDown += TopHeaderCanvasMouseLeftButtonDown;
			leftHeaderCanvas.MouseLeftButtonDown += LeftHeaderCanvasMouseLeftButtonDown;

			topHeaderCanvas.ContextMenu = GetTopHeaderMenu();
			topHeaderCanvas.ContextMenuOpening += TopHeaderCanvasContextMenuOpening;

			leftHeaderCanvas.ContextMenu = GetLeftHeaderMenu();
			leftHeaderCanvas.ContextMenuOpening += LeftHeaderCanvasContextMenuOpening;
		}

		/// <summary>
		/// HeaderData.SetActiveBlock calls this only for an index of 0 or more. Clearing the other
		/// strip keeps at most one block active across both strips, which GetActiveBlock relies on.
		/// ClearActiveBlock passes -1, so it never calls back into this method.
		/// </summary>
		private void InvokeBlockActivated(HeaderData headerData) {
			if (headerData != _horizontalHeaderData) {
				_horizontalHeaderData.ClearActiveBlock();
			}
			if (headerData != _verticalHeaderData) {
				_verticalHeaderData.ClearActiveBlock();
			}

			_blockActivatedBlock.Run(() => { BlockActivated?.Invoke(this, EventArgs.Empty); });
		}

		private void TopHeaderCanvasMouseMove(object sender, MouseEventArgs e) {
			var point = e.GetPosition(_topHeaderCanvas);
			_horizontalHeaderData.MouseMove(point.X);
		}

		private void LeftHeaderCanvasMouseMove(object sender, MouseEventArgs e) {
			var point = e.GetPosition(_leftHeaderCanvas);
			_verticalHeaderData.MouseMove(point.Y);
		}

		private void TopHeaderCanvasMouseLeave(object sender, MouseEventArgs e) {
			_horizontalHeaderData.MouseLeave();
		}

		private void LeftHeaderCanvasMouseLeave(object sender, MouseEventArgs e) {
			_verticalHeaderData.MouseLeave();
		}

		private void TopHeaderCanvasMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
			var point = e.GetPosition(_topHeaderCanvas);
			_horizontalHeaderData.MouseLeftButtonDown(point.X);
		}

		private void LeftHeaderCanvasMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
			var point = e.GetPosition(_leftHeaderCanvas);
			_verticalHeaderData.MouseLeftButtonDown(point.Y);
		}

		/// <summary>
		/// A right-click also activates the block under the pointer. When no block is there, the
		/// event is marked handled, which in WPF cancels the menu, so the commands never run
		/// without an active block.
		/// </summary>
		private void TopHeaderCanvasContextMenuOpening(object sender, ContextMenuEventArgs e) {
			var point = Mouse.GetPosition(_topHeaderCanvas);

			if (!_horizontalHeaderData.MouseLeftButtonDown(point.X)) {
				e.SetHandled();
			}
		}

		private void LeftHeaderCanvasContextMenuOpening(object sender, ContextMenuEventArgs e) {
			var point = Mouse.GetPosition(_leftHeaderCanvas);

			if (!_verticalHeaderData.MouseLeftButtonDown(point.Y)) {
				e.SetHandled();
			}
		}

		private ContextMenu GetTopHeaderMenu() {
			var menu = new ContextMenu();
			menu.AddItems(
				MenuMaker.Leaf("列挿入", InsertColumn, HasCardItem),
				MenuMaker.Leaf("列削除", DeleteColumn, HasCardItem),
				MenuMaker.Leaf("末尾に列追加 (スペース追加)", AddColumn));

			return menu;
		}

		private ContextMenu GetLeftHeaderMenu() {
			var menu = new ContextMenu();
			menu.AddItems(
				MenuMaker.Leaf("行挿入", InsertRow, HasCardItem),
				MenuMaker.Leaf("行削除", DeleteRow, HasCardItem),
				MenuMaker.Leaf("末尾に行追加 (スペース追加)", AddRow));

			return menu;
		}

		/// <summary>
		/// With no group it counts the layouter's items; inside a group it counts only that group's
		/// children.
		/// </summary>
		private bool HasCardItem() {
			return _cardItemGroup == null
					? _cardItemLayouter.GetItems().Any()
					: _cardItemGroup.Children.Any();
		}

		private void InsertColumn() {
			_layoutWindow.InsertColumn(GetActiveBlock());
		}

		private void DeleteColumn() {
			_layoutWindow.DeleteColumn(GetActiveBlock());
		}

		private void AddColumn() {
			_layoutWindow.AddColumn(GetActiveBlock());
		}

		private void InsertRow() {
			_layoutWindow.InsertRow(GetActiveBlock());
		}

		private void DeleteRow() {
			_layoutWindow.DeleteRow(GetActiveBlock());
		}

		private void AddRow() {
			_layoutWindow.AddRow(GetActiveBlock());
		}

		/// <summary>
		/// The column strip is checked first. Returns null when neither strip has an active block,
		/// for example right after a rebuild. The strip's block count is passed along with the
		/// index.
		/// </summary>
		public GridHeaderBlockInfo GetActiveBlock() {
			if (_horizontalHeaderData.ActiveBlockIndex >= 0) {
				return new GridHeaderBlockInfo(_cardItemGroup, true, _horizontalHeaderData.ActiveBlockIndex, _horizontalHeaderData.Blocks.Length);
			}
			if (_verticalHeaderData.ActiveBlockIndex >= 0) {
				return new GridHeaderBlockInfo(_cardItemGroup, false, _verticalHeaderData.ActiveBlockIndex, _verticalHeaderData.Blocks.Length);
			}

			return null;
		}

		/// <summary>
		/// The pending target is cleared before the call. If layouting is still going on,
		/// SetActiveTarget then sees null and queues a fresh retry.
		/// </summary>
		private void SetActiveTargetRetry() {
			if (_pendingTarget == null) {
				return;
			}

			var targetItem = _pendingTarget.TargetItem;
			_pendingTarget = null;

			SetActiveTarget(targetItem);
		}

		/// <summary>
		/// While layouting, only the latest target is kept and at most one retry is queued. Three
		/// calls during one layout give a single retry using the third target. Otherwise the
		/// headers are rebuilt at once and the target's header block, if it has one, becomes
		/// active.
		/// </summary>
		public void SetActiveTarget(TargetItem targetItem) {
			if (IsLayouting) {
				var isSetDelegate = _pendingTarget != null;
				_pendingTarget = new PendingTarget(targetItem);

				if (!isSetDelegate) {
					_layoutWindow.Dispatcher.BeginInvoke(new Action(SetActiveTargetRetry), DispatcherPriority.Input);
				}
				return;
			}
			_pendingTarget = null;

			using (_blockActivatedBlock.Guard()) {
				UpdateHeader(targetItem);

				var gridHeaderBlock = targetItem?.GridHeaderBlock;
				if (gridHeaderBlock == null) {
					return;
				}

                // Any value other than true selects the row strip.
                if (gridHeaderBlock.IsHorizontal == true) {
                    _horizontalHeaderData.SetActiveBlock(gridHeaderBlock.Index);
                } else {
                    _verticalHeaderData.SetActiveBlock(gridHeaderBlock.Index);
                }
			}
		}

		private void UpdateHeader(TargetItem targetItem) {
			UpdateHeaderReal(targetItem);
			HeaderUpdated?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// ClearAll runs first, so a target with no grid info leaves both strips empty and the
		/// group null.
		/// </summary>
		private void UpdateHeaderReal(TargetItem targetItem) {
			ClearAll();
			var gridInfo = _cardItemLayouter.GetGridInfo(targetItem?.CardElement);
			if (gridInfo == null) {
				return;
			}

			_cardItemGroup = gridInfo.CardItemGroup;

			// A start of -1 with a count of 0 means no selection: SetSelectedBlock turns a count
			// of 0 into an end of -1, so no index falls in the range.
			var selectedColumnStart = -1;
			var selectedColumnSpan = 0;
			var selectedRowStart = -1;
			var selectedRowSpan = 0;
            // When a column header is the target, every row is shaded and no column is. A row
            // header does the opposite. A whole or group target shades both strips fully, and a
            // plain item shades only its own cell span.
            if (targetItem?.GridHeaderBlock?.IsHorizontal == true) {
                selectedRowStart = 0;
                // The start is always 0 here, so start plus Int32.MaxValue in SetSelectedBlock
                // cannot overflow.
                selectedRowSpan = Int32.MaxValue;
            } else if (targetItem?.GridHeaderBlock?.IsHorizontal == false) {
                selectedColumnStart = 0;
                selectedColumnSpan = Int32.MaxValue;
            } else if (targetItem?.IsWhole == true || targetItem?.IsGroup == true) {
				selectedColumnStart = selectedRowStart = 0;
				selectedColumnSpan = selectedRowSpan = Int32.MaxValue;
			} else {
				selectedColumnStart = gridInfo.Column;
				selectedColumnSpan = gridInfo.ColumnSpan;
				selectedRowStart = gridInfo.Row;
				selectedRowSpan = gridInfo.RowSpan;
			}

			var horizontalHeaderPositions = gridInfo.GetHorizontalHeaderPositions();
			// The canvas's rendered height gives the cross size of the column blocks; the left
			// strip uses the rendered width.
			UpdateHeaderOne(_horizontalHeaderData, horizontalHeaderPositions, selectedColumnStart, selectedColumnSpan, _topHeaderCanvas.ActualHeight, _topHeaderCanvas, true);

			var verticalHeaderPositions = gridInfo.GetVerticalHeaderPositions();
			UpdateHeaderOne(_verticalHeaderData, verticalHeaderPositions, selectedRowStart, selectedRowSpan, _leftHeaderCanvas.ActualWidth, _leftHeaderCanvas, false);
		}

		/// <summary>
		/// With no positions the strip stays cleared, and Positions stays null, so hit testing
		/// returns -1. The selection is set before the blocks are built so GetBrush can shade them.
		/// Blocks are labelled from 1.
		/// </summary>
		private void UpdateHeaderOne(HeaderData headerData, HeaderPosition[] headerPositions, int selectedStartIndex, int selectedCount, double actualSize, Canvas headerCanvas, bool isHorizontal) {
			if (headerPositions.Length == 0) {
				return;
			}

			headerData.SetSelectedBlock(selectedStartIndex, selectedCount);

			var grid = new Grid[headerPositions.Length];
			for (var i = 0; i < headerPositions.Length; i++) {
				var gridBlock = new Grid { Background = headerData.GetBrush(i) };

				var offset = headerPositions[i].Offset;
				var length = headerPositions[i].Length;
				if (isHorizontal) {
					gridBlock.Width = length;
					gridBlock.Height = actualSize;

					gridBlock.SetValue(Canvas.LeftProperty, offset);
					gridBlock.SetValue(Canvas.TopProperty, 0d);
				} else {
					gridBlock.Width = actualSize;
					gridBlock.Height = length;

					gridBlock.SetValue(Canvas.LeftProperty, 0d);
					gridBlock.SetValue(Canvas.TopProperty, offset);
				}
				grid[i] = gridBlock;

				var text = new TextBlock {
					HorizontalAlignment = HorizontalAlignment.Center,
					VerticalAlignment = VerticalAlignment.Center,
					Text = (i + 1).ToString(),
					Foreground = NumberBrush
				};

				gridBlock.Children.Add(text);

				headerCanvas.Children.Add(gridBlock);
			}

			// One line goes at each block's start, and one more after the loop goes at the last
			// block's end, so n blocks get n+1 lines. The lines are added after the blocks so they
			// draw on top of the block edges.
			foreach (var headerPosition in headerPositions) {
				var offset = headerPosition.Offset;
				var line = GetLine(offset, actualSize, isHorizontal);
				headerCanvas.Children.Add(line);
			}

			{
				var last = headerPositions.Last();
				var lastOffset = last.Offset + last.Length;
				var line = GetLine(lastOffset, actualSize, isHorizontal);
				headerCanvas.Children.Add(line);
			}

			// These are stored only after building, so hover and click lookups use the new layout
			// once it is complete.
			headerData.Positions = headerPositions;
			headerData.Blocks = grid;
		}

		/// <summary>
		/// In the top strip the line is vertical at x equal to offset; in the left strip it is
		/// horizontal at y equal to offset.
		/// </summary>
		private Line GetLine(double offset, double actualSize, bool isHorizontal) {
			var line = new Line {
				StrokeThickness = 1,
				Stroke = _backgroundBrush,
				SnapsToDevicePixels = true
			};
			if (isHorizontal) {
				line.X1 = offset;
				line.Y1 = 0;
				line.X2 = offset;
				line.Y2 = actualSize;
			} else {
				line.X1 = 0;
				line.Y1 = offset;
				line.X2 = actualSize;
				line.Y2 = offset;
			}

			return line;
		}

		private void ClearAll() {
			_cardItemGroup = null;

			_topHeaderCanvas.Children.Clear();
			_leftHeaderCanvas.Children.Clear();
			_horizontalHeaderData.Clear();
			_verticalHeaderData.Clear();
		}

		private class PendingTarget {
			public TargetItem TargetItem { get; }

			public PendingTarget(TargetItem targetItem) {
				TargetItem = targetItem;
			}
		}

		/// <summary>
		/// An index of -1 means none for the active and hover fields, and the selected range is
		/// half-open, from start up to but not including end.
		/// </summary>
		private class HeaderData {
			public HeaderPosition[] Positions { get; set; }
			public Grid[] Blocks { get; set; }
			public int ActiveBlockIndex => _activeBlockIndex;
			private readonly GridHeaderManager _manager;
			private int _activeBlockIndex = -1;
			private int _hoverBlockIndex = -1;
			private int _selectedBlockStart = -1;
			private int _selectedBlockEnd = -1;
			private static readonly PositionComparer Comparer = new PositionComparer();

			public HeaderData(GridHeaderManager manager) {
				_manager = manager;
			}

			public void Clear() {
				Positions = null;
				Blocks = null;
				_activeBlockIndex = -1;
				_hoverBlockIndex = -1;
			}

			public void MouseMove(double point) {
				var index = GetBlockIndex(point);
				SetHoverBlock(index);
			}

			public void MouseLeave() {
				SetHoverBlock(-1);
			}

			public bool MouseLeftButtonDown(double point) {
				var index = GetBlockIndex(point);
				if (index < 0) {
					return false;
				}
				SetActiveBlock(index);

				return true;
			}

			/// <summary>
			/// Assumes Positions is sorted by offset. On a miss, ~index is the insertion point and
			/// one less gives the block starting before the point. With offsets 0, 40 and 100 and
			/// lengths 40, 60 and 30: a point of 55 finds block 1 (55 is at most 100); 140 finds
			/// block 2 but lies past 130, so -1; an exact 40 gives block 1.
			/// </summary>
			private int GetBlockIndex(double point) {
				if (Positions?.Length > 0) {
					var index = Array.BinarySearch(Positions, point, Comparer);
					if (index < 0) {
						index = ~index - 1;
					}
					if (index < 0) {
						return -1;
					}

					var position = Positions[index];
					if (point <= position.Offset + position.Length) {
						return index;
					}
				}

				return -1;
			}

			/// <summary>
			/// Only the old and new blocks are repainted; UpdateBlock ignores -1.
			/// </summary>
			private void SetHoverBlock(int index) {
				if (index == _hoverBlockIndex) {
					return;
				}

				var oldIndex = _hoverBlockIndex;
				_hoverBlockIndex = index;
				
				UpdateBlock(oldIndex);
				UpdateBlock(index);
			}

			public void ClearActiveBlock() {
				SetActiveBlock(-1);
			}

			/// <summary>
			/// Setting the same index again does nothing, so a repeat click does not raise
			/// BlockActivated a second time.
			/// </summary>
			public void SetActiveBlock(int index) {
				if (index == _activeBlockIndex) {
					return;
				}

				var oldIndex = _activeBlockIndex;
				_activeBlockIndex = index;

				UpdateBlock(oldIndex);
				UpdateBlock(index);

				if (index >= 0) {
					_manager.InvokeBlockActivated(this);
				}
			}

			/// <summary>
			/// A start of 2 and a count of 3 give an end of 5, which shades blocks 2, 3 and 4.
			/// </summary>
			public void SetSelectedBlock(int startIndex, int count) {
				_selectedBlockStart = startIndex;
				_selectedBlockEnd = count > 0 ? startIndex + count : -1;
			}

			private void UpdateBlock(int index) {
				if (Blocks == null || index < 0 || index >= Blocks.Length) {
					return;
				}
				Blocks[index].Background = GetBrush(index);
			}

			public Brush GetBrush(int index) {
				if (index == _hoverBlockIndex) {
					return HoverBrush;
				}
				if (index == _activeBlockIndex) {
					return ActiveBrush;
				}

				if (index >= _selectedBlockStart && index < _selectedBlockEnd) {
					return SelectedBlockBrush;
				}

				return NormalBlockBrush;
			}
		}

		/// <summary>
		/// The comparer is called with both a HeaderPosition element and the double being searched
		/// for, in either argument order, so GetValue takes both types.
		/// </summary>
		private class PositionComparer : IComparer {
			public int Compare(object x, object y) {
				var one = GetValue(x);
				var other = GetValue(y);
				if (one < other) {
					return -1;
				}
				if (one > other) {
					return 1;
				}

				return 0;
			}

			private static double GetValue(object obj) {
				var value = obj as HeaderPosition;
				if (value != null) {
					return value.Offset;
				}
				if (obj is double) {
					return (double)obj;
				}

				// Any other type throws.
				throw new NotSupportedException(string.Format("非サポート値：{0}", obj));
			}
		}
	}
}
