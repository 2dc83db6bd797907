/*
 * Resizes the active item by dragging its right or bottom knob, handling three cases. A horizontal
 * grid header changes its column width. An editor element gets a pixel width or a line count. Any
 * other item snaps its column or row span to the grid boundaries. MouseDown records the border's
 * start rect, and MouseMove and MouseUp both run Process: the first only resizes the border as a
 * preview, the second also writes the setting and refreshes the UI. If the mode ends without
 * MouseUp, End puts the border back to its start size.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Main.Card.Item;
using Main.Card.Item.Layouter;
using CardItemLayouter = Main.Card.Item.Layouter.CardItemLayouter;

namespace Main.Card.ItemLayout.Modes {
	//==============================================================================
	/// <summary>
	/// 項目の右下つまみを掴んで、サイズ調整するモード
	/// </summary>
	internal class ItemResizeMode : IOperationMode {
		/// <summary>
		/// Border set whose knob started the drag; it provides the target item and shows the
		/// preview size.
		/// </summary>
		private readonly ActiveBorderSet _activeBorderSet;
		private readonly Target _target;
		/// <summary>
		/// Border rect at MouseDown; every preview size is measured from its top-left corner.
		/// </summary>
		private Rect _startRect;
		/// <summary>
		/// Set only by MouseUp, so End knows whether to undo the preview.
		/// </summary>
		private bool _isCompleted;

		private enum Target {
			RightKnob,
			BottomKnob
		}
		//------------------------------------------------------------
		public static IOperationMode Create(ActiveBorderSet activeBorderSet) {
			// The right knob is tested before the bottom one; with neither under the mouse no
			// resize starts and null is returned.
			if (activeBorderSet.IsMouseOverRightKnob()) {
				return new ItemResizeMode(activeBorderSet, Target.RightKnob);
			} else if (activeBorderSet.IsMouseOverBottomKnob()) {
				return new ItemResizeMode(activeBorderSet, Target.BottomKnob);
			} else {
				return null;
			}
		}

		private ItemResizeMode(ActiveBorderSet activeBorderSet, Target target) {
			_activeBorderSet = activeBorderSet;
			_target = target;
		}
		//------------------------------------------------------------
		public ModeParam ModeParam { get; set; }

		public Cursor Cursor => GetCursor();

		private CardItemLayouter Layouter => ModeParam.Layouter;

		private Grid RootGrid => Layouter.RootGrid;

		private Cursor GetCursor() {
			switch (_target) {
				case Target.RightKnob:
					return Cursors.SizeWE;
				case Target.BottomKnob:
					return Cursors.SizeNS;
				default:
					// Unreachable while the enum has only these two values.
					throw new ArgumentOutOfRangeException();
			}
		}
		//------------------------------------------------------------
		public void Begin() { }

		public void End() {
			// Leaving the mode by any path other than MouseUp shrinks the border back to its start
			// size.
			if (!_isCompleted) {
				var rect = _startRect;
				_activeBorderSet.SetBorderSize(rect.Size);
			}
		}

		public void MouseMove(Point point) {
			Process(point, false);
		}

		public bool MouseDown(Point point) {
			// The start rect is captured before any check, so End can always restore it.
			_startRect = _activeBorderSet.GetBorderRect();
			GridHeaderBlockInfo headerBlock = _activeBorderSet.TargetItem?.GridHeaderBlock;
			if (headerBlock != null) {
				// The group's placement property is used, or the card-wide one for items outside a
				// group.
				IItemPlacementProperty placementProperty = ((IItemPlacementProperty)headerBlock.CardItemGroup?.CardItemGroupProperty ??
				                                            ModeParam.ItemLayoutWindow.CardItemManager.CardCommonProperty);
				// While the column count is automatic, header widths cannot be set one by one, so
				// the mode ends and the column-count setting is activated. True is still returned,
				// which marks the press as handled.
				if (placementProperty.IsColumnCountAuto()) {
					MessageBox.Show("幅を個別に変更するには「配置列数」を「指定」にして下さい。");
					ModeParam.EndMode();
					ModeParam.ItemLayoutWindow.
						ActivateGroupProperty(headerBlock.CardItemGroup, ModeParam.ItemLayoutWindow.PropertyPane.ItemPlacementPart.LogicalColumnCountNumberRadioButton);
					return true;
				}
			}
			// Capture keeps MouseMove and MouseUp coming here even when the pointer leaves the
			// canvas.
			ModeParam.CaptureMouse();
			Control editor = _activeBorderSet.TargetItem?.EditorElement;
			ICardItem cardItem = _activeBorderSet.TargetItem?.CardItem;
			if (editor != null) {
				// The editor's own rect is preferred for the hover border; otherwise the item's
				// grid slot is used.
				ModeParam.ShowHoverBorder(editor); //表示枠だけを表示する
			} else if (cardItem != null) {
				ModeParam.ShowHoverBorder(cardItem);
			}
			return true;
		}

		public void MouseUp(Point point) {
			ModeParam.ReleaseMouseCapture();
			Process(point, true);
			_isCompleted = true;
			ModeParam.EndMode();
		}
		//------------------------------------------------------------
		private void Process(Point point, bool complete) {
			// A copy of the start rect; each event measures from the original corner, not from the
			// last preview.
			Rect rect = _startRect;
			GridHeaderBlockInfo gridHeaderBlock = _activeBorderSet.TargetItem?.GridHeaderBlock;
			if ((gridHeaderBlock?.IsHorizontal ?? false)) {
				// For a header the border set places the guide line itself and returns the
				// resulting width.
				double width = _activeBorderSet.SetSubLinePosition(point.X);
				if (complete) {
					GridColumnDefinition colDef = gridHeaderBlock.GetColumnDefinition(ModeParam.ItemLayoutWindow.CommonProperty);
					CardItemManager itemManager = ModeParam.ItemLayoutWindow.CardItemManager;
					EditorColumnWidthData orgEditorColData = colDef.GetEditorColumnWidthData(gridHeaderBlock.CardItemGroup, itemManager);
					// Only the width is replaced; the existing stretch flag and maximum width are
					// kept.
					colDef.EditorColumnWidthData = new EditorColumnWidthData(width, orgEditorColData.CanStretch, orgEditorColData.MaxWidth);
					ModeParam.ItemLayoutWindow.UpdateAllUi();
				}
			} else {
				var cardItem = _activeBorderSet.TargetItem?.CardItem;
				if (_activeBorderSet.TargetItem?.IsEditorElement ?? false) {
					var content = cardItem as CardItem;
					switch (_target) {
						case Target.RightKnob: {
							// The pointer's offset from the left edge is passed through
							// AdjustEditorWidth before it is used.
							double width = CardItemProperty.AdjustEditorWidth(point.X - rect.X);
							_activeBorderSet.SetBorderSize(new Size(width, rect.Height));
							if (complete) {
								content.SetEditorElementSettingWidth(width);
								ModeParam.ItemLayoutWindow.UpdateAllUi();
								// Runs after UpdateAllUi so the check sees the new width.
								CheckEditorOverhang(content);
							}
							break;
						}
						case Target.BottomKnob: {
							var lineInfo = content.GetLineInfo();
							// Height snaps to whole lines, at least 1. With a line height of 20
							// and padding of 4, a pointer 50 below the top gives (50-4)/20 = 2.3,
							// so 2 lines and a height of 44.
							int n = (int)Math.Max(1, Math.Round((point.Y - rect.Y - lineInfo.Padding)/lineInfo.LineHeight));
							double height = lineInfo.LineHeight*n + lineInfo.Padding;
							_activeBorderSet.SetBorderSize(new Size(rect.Width, height));
							if (complete) {
								content.CardItemProperty.EditorLineCount = n;
								_activeBorderSet.TargetItem?.ViewNode?.UpdateControl();
								ModeParam.ItemLayoutWindow.UpdateAllUi();
							}
							break;
						}
						default:
							throw new ArgumentOutOfRangeException();
					}
				} else if (cardItem != null) {
					switch (_target) {
						case Target.RightKnob: {
							ColumnRowPosition position = GetLeftBorderLogicalColumnPosition(point.X, cardItem);
							// The width reaches the snapped column boundary and is clamped at 0 so
							// the preview never goes negative.
							double width = Math.Max(0, position.GetX() - rect.X);
							_activeBorderSet.SetBorderSize(new Size(width, rect.Height));
							if (complete) {
								// The new span is the boundary column minus the item's start
								// column.
								int columnSpan = position.Column - cardItem.Column();
								cardItem.LayoutProperty.ColumnSpan = columnSpan;
								ModeParam.ItemLayoutWindow.UpdateAllUi();
							}
							break;
						}
						case Target.BottomKnob: {
							ColumnRowPosition position = GetTopBorderLogicalRowPosition(point.Y, cardItem);
							double height = Math.Max(0, position.GetY() - rect.Y);
							_activeBorderSet.SetBorderSize(new Size(rect.Width, height));
							if (complete) {
								// The row count is found the same way, from the snapped boundary
								// row.
								int rowSpan = position.Row - cardItem.Row();
								cardItem.LayoutProperty.RowSpan = rowSpan;
								ModeParam.ItemLayoutWindow.UpdateAllUi();
							}
							break;
						}
						default:
							throw new ArgumentOutOfRangeException();
					}
				}
			}
		}

		private void CheckEditorOverhang(CardItem cardItem) {
			Control editor = cardItem.EditorElement;
			if (editor == null) {
				return;
			}
			// The check is queued at Input priority, so it runs after the layout pass that
			// UpdateAllUi starts, when ActualWidth holds the width that was really laid out.
			RootGrid.Dispatcher.BeginInvoke((Action)(() => {
				// A set width more than 1 pixel above the laid-out width means the editor is
				// clipped by its cell.
				if (editor.Width > editor.ActualWidth + 1) {
					ModeParam.ItemLayoutWindow.ShowMessage("マスをはみ出しています。\n項目のマス数(横)を増やして下さい。");
				}
			}), System.Windows.Threading.DispatcherPriority.Input);
		}

		/// <summary>
		/// Finds the column boundary nearest to baseX, starting one column past the item's start
		/// column, in the coordinates of the item's group grid. Past the grid's last column,
		/// boundaries are extrapolated using the layouter's adding-column width.
		/// </summary>
		private ColumnRowPosition GetLeftBorderLogicalColumnPosition(double baseX, ICardItem cardItem) {
			var group = cardItem.Group;
			var grid = group?.ContentGrid ?? RootGrid;
			ColumnRowPosition Result(int column, double gridX) => new ColumnRowPosition(column, 0, gridX, 0, grid, RootGrid);
			// The pointer is given in RootGrid coordinates, so it is translated when the item sits
			// in a group's content grid.
			var gridRelativeX = (@group != null) ? RootGrid.TranslatePoint(new Point(baseX, 0), grid).X : baseX;
			// MinValue stops the first boundary from being returned at once, so the result is at
			// least one column past the item's start.
			var prevColumnOffset = double.MinValue;
			var initialColumn = cardItem.Column();
			var columnDefinitions = grid.ColumnDefinitions;
			var loop = true;
			while (loop) {
				initialColumn++;
				double columnOffset;
				// The logical span is mapped to a real column index through MarginGrid before its
				// offset is read.
				var columnIndex = MarginGrid.GetRealColumnEnd(cardItem.Column(), initialColumn - cardItem.Column());
				if (columnIndex < columnDefinitions.Count) {
					columnOffset = columnDefinitions[columnIndex].Offset;
				} else {
					// Beyond the last real column the grid's right edge is used as a boundary, and
					// the loop stops after it.
					var columnDef = grid.ColumnDefinitions.Last();
					columnOffset = columnDef.Offset + columnDef.ActualWidth;
					loop = false;
				}
				// The pointer lies between the previous boundary and this one; the nearer one
				// wins, and a tie goes to the previous one. With boundaries at 100 and 150 and X =
				// 120, 30 > 20, so 100 and the column before are chosen.
				if (gridRelativeX <= columnOffset && prevColumnOffset >= 0) {
					var dist = columnOffset - gridRelativeX;
					var prevDist = gridRelativeX - prevColumnOffset;
					if (dist < prevDist) {
						return Result(initialColumn, columnOffset);
					} else {
						return Result(initialColumn - 1, prevColumnOffset);
					}
				}
				prevColumnOffset = columnOffset;
			}
			var paddingWidth = Layouter.GetAddingColumnWidth(group);
			// Past the grid the pointer is rounded to whole added columns. With the edge at 300, a
			// width of 50 and X = 420, 2.4 rounds to 2, giving 2 more columns and x = 400. The
			// count is clamped at 0.
			var additionalColumn = Math.Max(0, (int)Math.Round((gridRelativeX - prevColumnOffset)/paddingWidth));
			return Result(initialColumn + additionalColumn, prevColumnOffset + paddingWidth*additionalColumn);
		}

		/// <summary>
		/// Mirrors the column search with rows, offsets and the layouter's adding-row height.
		/// </summary>
		private ColumnRowPosition GetTopBorderLogicalRowPosition(double baseY, ICardItem cardItem) {
			var group = cardItem.Group;
			var grid = group?.ContentGrid ?? RootGrid;
			ColumnRowPosition Result(int row, double gridY) => new ColumnRowPosition(0, row, 0, gridY, grid, RootGrid);
			var gridRelativeY = (group != null) ? RootGrid.TranslatePoint(new Point(0, baseY), grid).Y : baseY;
			var prevRowOffset = double.MinValue;
			var initialRow = cardItem.Row();
			var rowDefinitions = grid.RowDefinitions;
			var loop = true;
			while (loop) {
				initialRow++;
				double rowOffset;
				var rowIndex = MarginGrid.GetRealRowEnd(cardItem.Row(), initialRow - cardItem.Row());
				if (rowIndex < rowDefinitions.Count) {
					rowOffset = rowDefinitions[rowIndex].Offset;
				} else {
					var rowDef = grid.RowDefinitions.Last();
					rowOffset = rowDef.Offset + rowDef.ActualHeight;
					loop = false;
				}
				// The nearer of the two row boundaries that surround the pointer is chosen, and a
				// tie goes to the upper one.
				if (gridRelativeY <= rowOffset && prevRowOffset >= 0) {
					var dist = rowOffset - gridRelativeY;
					var prevDist = gridRelativeY - prevRowOffset;
					if (dist < prevDist) {
						return Result(initialRow, rowOffset);
					} else {
						return Result(initialRow - 1, prevRowOffset);
					}
				}
				prevRowOffset = rowOffset;
			}
			var paddingHeight = Layouter.GetAddingRowHeight(group);
			// Below the grid the extra rows are the remaining distance divided by the row height,
			// rounded and clamped at 0.
			var additionalRow = Math.Max(0, (int)Math.Round((gridRelativeY - prevRowOffset)/paddingHeight));
			return Result(initialRow + additionalRow, prevRowOffset + paddingHeight*additionalRow);
		}
	}
}
