/*
 * Runs the drag that moves an existing card item, or places a new one, onto a Flow or Fix layout.
 * A drag is set up lazily in Initialize: that happens once the pointer has moved past a small
 * threshold, or at once in add mode. Initialize saves and hides the active borders, draws the Fix
 * grid lines and builds one drop pane per Flow slot. MouseMove and MouseUp both call ProcessPoint
 * with the same hit-test order. MouseMove uses it to draw a preview, and MouseUp uses it to change
 * layout locations and insert the item. End puts the saved border state back.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Main.Card.Item;
using Main.Card.Item.Layouter;
using Shapes = System.Windows.Shapes;

namespace Main.Card.ItemLayout.Modes {
	//==============================================================================
	/// <summary>
	/// 項目の枠を掴んで移動するモード
	/// </summary>
	internal class ItemMoveMode : IOperationMode {
		//この幅の範囲内の時を枠とみなす
		private const double BorderFindMargin = 3.0;
		//Fixタイプの移動先表示枠用マージン
		private const double DestinationBorderSize = 6;
		//------------------------------------------------------------
		private readonly ICardItem _targetCardItem;
		/// <summary>
		/// True only for modes built by CreateMove; MouseDown then shows the hover border and
		/// accepts the press.
		/// </summary>
		private readonly bool _isActiveBorderMoving;
		/// <summary>
		/// Pointer position at MouseDown; Initialize measures the drag threshold from it.
		/// </summary>
		private Point _startPoint;
		/// <summary>
		/// Set once Initialize has passed its threshold and order checks; until then MouseMove does
		/// nothing and CompleteMove changes nothing.
		/// </summary>
		private bool _initialized;
		private ItemPartitionLine[] _itemPartitionLines;
		/// <summary>
		/// Border state saved before Initialize hides the borders; End restores it.
		/// </summary>
		private ActiveBorderSet.Status _activeBorderStatus;
		//Flowタイプの情報
		private readonly List<FlowDestinationPane> _flowDestinationPaneList = new List<FlowDestinationPane>();
		/// <summary>
		/// Flow pane currently highlighted, so HideMovingElements can switch it off before the next
		/// hit test.
		/// </summary>
		private FlowDestinationPane _activeFlowDestinationPane;
		//Fixタイプの情報
		//Fix->Flowはないので、Fix->Fixタイプのみある。
		private MovingBorder _movingBorder;
		//------------------------------------------------------------
		//概要: 項目追加用
		//引数:
		//	cardItem: 追加対象の項目
		//概要: 項目移動用
		//引数:
		//	mouseCardItem: ActiveBorderSetReactor(IsMouseOverNode=true)で設定されてる項目
		//	info: ActiveBorderSetReactor(IsActiveBorder || IsMouseOverBorder=true)で設定されてる項目
		//戻り値: null以外は開始できることを示す
		public static IOperationMode CreateMove(ICardItem mouseCardItem, ItemLocationInfo info) {
			// A null item means nothing is under the mouse, so no mode is created and the caller
			// gets null.
			return mouseCardItem != null ? new ItemMoveMode(mouseCardItem, false, true) : null;
		}

		public static IOperationMode CreateAdd(ICardItem cardItem) {
			// Add mode starts without an active border, so MouseDown accepts the press through the
			// IsAdd branch.
			return new ItemMoveMode(cardItem, true, false);
		}
		//------------------------------------------------------------
		private ItemMoveMode(ICardItem cardItem, bool isAdd, bool isActiveBorderMoving) {
			_targetCardItem = cardItem;
			IsAdd = isAdd;
			_isActiveBorderMoving = isActiveBorderMoving;
		}
		//------------------------------------------------------------
		public void Begin() {
			if (IsAdd) {
				// Passing no point skips the distance check, so add mode builds its targets at
				// once, before any mouse movement.
				Initialize(null);
			}
		}

		public void End() {
			// Restores the borders that Initialize hid.
			ModeParam.ActiveBorderSet.SetStatus(_activeBorderStatus);
		}
		//------------------------------------------------------------
		private bool Initialize(Point? point) {
			if (_initialized) {
				return true;
			}
			if (point.HasValue) {
				// Drag threshold: from a start of (10,10), a move to (12,11) is about 2.24 away,
				// which is under 3, so nothing starts yet.
				if (GetDistance(point.Value, _startPoint) < BorderFindMargin) {
					return false;
				}
			}
			// Moving is refused while the card orders items by DB definition: the mode ends and
			// the user is sent to the order setting, and _initialized stays false.
			if (ModeParam.ItemLayoutWindow.IsDbDefinitionOrder) {
				ModeParam.EndMode();
				ModeParam.ItemLayoutWindow.ShowMessage("項目の順序を変更するにはカードの項目順を「DB定義順」以外にして下さい。", "項目移動");
				ModeParam.ItemLayoutWindow.ActivateCardProperty(ModeParam.ItemLayoutWindow.PropertyPane.ItemPlacementPart.ItemPlacementOrderComboEditor);
				return false;
			}
			//初期化
			_initialized = true;
			// 他の枠の状態を控える
			_activeBorderStatus = ModeParam.ActiveBorderSet.GetStatus();
			// 他の枠を消す
			ModeParam.ActiveBorderSet.Hide();
			// Fix->Flow時には表示枠を使わずにマスを図示するので、マス目線を準備する
			_itemPartitionLines = ModeParam.Layouter.GetItemPartitionLines(true, ItemPlacementType.Fix);
			// The lines go through AddUiElement, so ModeParam.Finalized removes them with the rest
			// of this mode's visuals.
			ModeParam.AddLines(_itemPartitionLines, ItemPartitionBrush);
			// Flow->Fix用
			foreach (var navigator in ModeParam.Layouter.GetCardItemNavigators(ItemPlacementType.Flow)) {
				// Each pane gets the index of its item within the navigator's traversal, and that
				// index is used as the Flow insertion index on drop.
				var index = 0;
				navigator.TraverseCardItem((cardItem, row, col) => {
					// The pane for the item in slot 0 gets index 0, the next gets 1, and so on;
					// the post-increment captured by the lambda advances the counter per item.
					AddFlowDestinationPane(navigator, cardItem, row, col, index++);
				});
				// An end-of-group pane is added only when adding, or when the item comes from
				// another group. It takes the index after the last item, so dropping there
				// appends.
				if (IsAdd || navigator.CardItemGroup != _targetCardItem.Group) {
					var rect = navigator.GetTrailingSpaceRect();
					if (!rect.IsEmpty) {
						AddFlowDestinationPane(navigator, null, rect, index);
					} else {
						// With no trailing space, the last item's rect is reused as an overlapping
						// pane. ProcessPoint scans in reverse, so this later pane wins over the
						// item pane under it.
						rect = navigator.GetLastRect();
						if (!rect.IsEmpty) {
							AddFlowDestinationPane(navigator, null, rect, index, true);
						}
					}
				}
			}
			// Fix->Fix時には移動先を表示するので、表示枠を準備する
			Border clonedActiveBorder = ModeParam.ItemLayoutWindow.ActiveBorder;
			// The preview border for Fix drops is built from the window's active border and added
			// to the canvas so Finalized removes it.
			_movingBorder = new MovingBorder(clonedActiveBorder);
			ModeParam.AddUiElement(_movingBorder);
			return true;
		}

		private void AddFlowDestinationPane(CardItemNavigator navigator, ICardItem cardItem, int row, int col, int i, bool isOverlapMode = false) {
			// Converts the traversal's row and column into the navigator's Location, which takes
			// the column first.
			Rect rect = navigator.GetCardItemLocatedRect(new Location(col, row));
			AddFlowDestinationPane(navigator, cardItem, rect, i, isOverlapMode);
		}

		private void AddFlowDestinationPane(CardItemNavigator navigator, ICardItem cardItem, Rect rect, int i, bool isOverlapMode = false) {
			var pane = new FlowDestinationPane(rect, cardItem, navigator.CardItemGroup, i, isOverlapMode);
			_flowDestinationPaneList.Add(pane);
			// Each pane is both kept for hit testing and put on the canvas.
			ModeParam.AddUiElement(pane);
		}

		private static double GetDistance(Point point1, Point point2) {
			// Plain Euclidean distance, used only for the drag threshold.
			return System.Math.Sqrt((point1.X - point2.X)*(point1.X - point2.X) + (point1.Y - point2.Y)*(point1.Y - point2.Y));
		}
		//------------------------------------------------------------
		public ModeParam ModeParam { get; set; }

		public bool IsAdd { get; }

		/// <summary>
		/// Cross when adding and SizeAll when moving; MouseMove switches to No over an invalid
		/// target.
		/// </summary>
		public Cursor Cursor => IsAdd ? Cursors.Cross : Cursors.SizeAll;

		public ICardItem TargetCardItem => _targetCardItem;
		//------------------------------------------------------------
		private CardItemType CardItemType => _targetCardItem.ItemType;
		//------------------------------------------------------------
		public bool MouseDown(Point point) {
			// The start point is recorded before capture so Initialize can measure the drag from
			// it.
			_startPoint = point;
			ModeParam.CaptureMouse();
			// Flowタイプの時はisActiveBorderをfalseで呼び出されてる
			// よって、ActiveBorderをreleaseすることもない
			if (IsAdd) {
				// 追加時
				return true;
			} else if (_isActiveBorderMoving) {
				// Shows only the hover border at the item's current slot while the press is held.
				ModeParam.ShowHoverBorder(_targetCardItem); //表示枠だけを表示する
				return true;
			}
			// A plain move without an active border declines the press, although the mouse has
			// already been captured above.
			return false;
		}

		public void MouseMove(Point point) {
			// Until the drag threshold is passed, or if ordering blocks the move, no preview is
			// drawn and the cursor is left as it is.
			if (!Initialize(point)) {
				return;
			}
			// The previous preview is cleared first so at most one pane or border is shown at a
			// time.
			HideMovingElements();
			var isValidPosition = ProcessPoint(
				point,
				pane => {
					// Flowタイプの表示
					pane.SetActive(true);
					_activeFlowDestinationPane = pane;
				},
				(navigator, location) => {
					// Fixタイプの表示 垂直の仕切り線
					var rect = navigator.GetLeftBorderRect(location, _targetCardItem.SettingRowSpan(), DestinationBorderSize);
					ShowMovingRect(rect, MovingBorder.Direction.Horizontal);
				},
				(navigator, location) => {
					// Fixタイプの表示 水平の仕切り線
					var rect = navigator.GetTopBorderRect(location, _targetCardItem.SettingColumnSpan(), DestinationBorderSize);
					ShowMovingRect(rect, MovingBorder.Direction.Vertical);
				},
				(navigator, location) => {
					// Fixタイプの表示 空白部分
					var rect = navigator.GetVacantRect(location, _targetCardItem.SettingColumnSpan(), _targetCardItem.SettingRowSpan(), _targetCardItem);
					ShowMovingRect(rect, MovingBorder.Direction.None);
				});
			// Over nothing droppable, ProcessPoint returns false and the cursor shows No.
			ModeParam.Cursor = isValidPosition ? Cursor : Cursors.No;
		}

		private void HideMovingElements() {
			_movingBorder.Hide();
			if (_activeFlowDestinationPane != null) {
				_activeFlowDestinationPane.SetActive(false);
				_activeFlowDestinationPane = null;
			}
		}

		private void ShowMovingRect(Rect rect, MovingBorder.Direction direction) {
			_movingBorder.Show(rect, direction);
		}
		
		public void MouseUp(Point point) {
			// Capture is released before the layout is changed and the mode is ended.
			ModeParam.ReleaseMouseCapture();
			// 移動
			CompleteMove(point);
			ModeParam.EndMode();
		}

		private void CompleteMove(Point point) {
			// Releasing the mouse before the drag threshold, or after the order check failed,
			// changes nothing.
			if (!_initialized) {
				return;
			}
			ProcessPoint(point,
				pane => {
					ICardItem destinationCardItem = pane.CardItem;
					// Dropping an item onto its own Flow pane changes nothing.
					if (_targetCardItem == destinationCardItem) {
						return;
					}
					CardItemGroup destinationGroup = pane.ItemGroup;
					int destinationIndex = pane.Index;
					// Flowに移動
					ModeParam.ItemLayoutWindow.InsertCardItemForFlow(_targetCardItem, destinationGroup, destinationIndex);
				},
				(navigator, location) => {
					// Fixタイプのその1 垂直の仕切り線
					int colSpan = System.Math.Max(1, _targetCardItem.SettingColumnSpan());
					navigator.TraverseCardItem((cardItem, row, col) => {
						if (location.Column <= col) {
							cardItem.LayoutProperty.LogicalLocation = new Location(col + colSpan, row);
						}
					});
					// The target's own location is set after the shift, so it ends up at the
					// opened column even if the traversal moved it too.
					_targetCardItem.LayoutProperty.LogicalLocation = location;
					var neighbor = navigator.FindCardItemOrNext(location);
					ModeParam.ItemLayoutWindow.InsertCardItemForFix(_targetCardItem, navigator.CardItemGroup, neighbor);
				},
				(navigator, location) => {
					// Fixタイプのその2 水平の仕切り線
					int rowSpan = _targetCardItem.SettingRowSpan();
					navigator.TraverseCardItem((cardItem, row, col) => {
						// Horizontal divider: every item on or below the drop row moves down by
						// the item's row span.
						if (location.Row <= row) {
							cardItem.LayoutProperty.LogicalLocation = new Location(col, row + rowSpan);
						}
					});
					_targetCardItem.LayoutProperty.LogicalLocation = location;
					// The neighbor is looked up from column 0 of the drop row, so the item is
					// inserted before that row's first item.
					var neighbor = navigator.FindCardItemOrNext(new Location(0, location.Row));
					ModeParam.ItemLayoutWindow.InsertCardItemForFix(_targetCardItem, navigator.CardItemGroup, neighbor);
				},
				(navigator, location) => {
					// Fixタイプのその3 スペース
					if (_targetCardItem.Group == navigator.CardItemGroup && location.Equals(_targetCardItem.LayoutProperty.LogicalLocation)) {
						return;
					}
					_targetCardItem.LayoutProperty.LogicalLocation = location;
					var neighbor = navigator.FindCardItemOrNext(location);
					ModeParam.ItemLayoutWindow.InsertCardItemForFix(_targetCardItem, navigator.CardItemGroup, neighbor);
				});
		}

		private bool ProcessPoint(Point point, System.Action<FlowDestinationPane> flowTypeDestinationAction, System.Action<CardItemNavigator, Location> fixTypeLeftBorderAction, System.Action<CardItemNavigator, Location> fixTypeTopBorderAction, System.Action<CardItemNavigator, Location> fixTypeVacantAction) {
			//Flowタイプ
			for (var i = _flowDestinationPaneList.Count - 1; i >= 0; i--) {
				var pane = _flowDestinationPaneList[i];
				if (pane.Contains(point)) {
					flowTypeDestinationAction(pane);
					return true;
				}
			}
			//Fixタイプ
			var navigator = ModeParam.Layouter.GetCardItemNavigator(point);
			// Fix targets are only tried when no Flow pane was hit and the pointer is over a Fix
			// navigator.
			if (navigator?.PlacementType == ItemPlacementType.Fix) {
				//表示枠の左端と上端を顕示
				if (CardItemType != CardItemType.Separator) {
					var leftBorderLocation = navigator.GetTargetLeftBoundaryLocation(BorderFindMargin);
					// Checks are in priority order: left divider, then top divider, then empty
					// slot. A divider counts only when it lies between other items, judged against
					// the moved item.
					if (leftBorderLocation != null && navigator.IsLeftBorderBetweenOtherCardItems(leftBorderLocation, _targetCardItem)) {
						fixTypeLeftBorderAction(navigator, leftBorderLocation);
						return true;
					}
				}
				var topBorderLocation = navigator.GetTargetTopBoundaryLocation(BorderFindMargin);
				if (topBorderLocation != null && navigator.IsTopBorderBetweenOtherCardItems(topBorderLocation, _targetCardItem)) {
					fixTypeTopBorderAction(navigator, topBorderLocation);
					return true;
				}
				var vacantLocation = navigator.GetTargetLocation(true);
				if (vacantLocation != null) {
					var cardItem = navigator.GetCardItem(vacantLocation, false);
					// An empty slot is valid, and so is the item's own slot, so hovering where it
					// already is still shows a preview.
					if (cardItem == _targetCardItem || CardItemNavigator.IsEmpty(cardItem)) {
						fixTypeVacantAction(navigator, vacantLocation);
						return true;
					}
				}
			}
			// No target matched; MouseMove shows the No cursor and MouseUp changes nothing.
			return false;
		}
		//------------------------------------------------------------
	    private static readonly Brush ItemPartitionBrush = new SolidColorBrush(Colors.DarkGray);
	}
}
