/*
 * Runs a window for editing how card items of one table record are laid out. The constructor wires
 * a CardItemManager and its Layouter to zoom, header, grid-line and border helpers, then builds a
 * CardViewNode tree (root, groups, items) that mirrors the layouter and feeds the tree view. Each
 * edit changes that node tree, usually through UpdateAllUi, which pushes the nodes back into the
 * layouter via LayoutCardItems and refreshes the tree and selection. Mouse input on the operation
 * canvas goes first to the single IOperationMode in _mode, and the selected element lives in
 * _targetItem, which UpdateTarget spreads to the tree, property pane, headers and active border.
 * OK stores the manager's content in RootRecordLayoutContent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using DataStructure;
using DataStructure.Settings;
using Infragistics.Controls.Menus;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.DataPresenter.Events;
using Infragistics.Windows.DockManager;
using Infragistics.Windows.Ribbon;
using Main.Card.Item;
using Main.Card.Item.Layouter;
using CardItemLayouter = Main.Card.Item.Layouter.CardItemLayouter;
using Main.Card.ItemLayout.Modes;
using Main.Data;
using Main.LayoutKeeping;
using UiSupporting;
using UiSupporting.DataGrid;

using UiUtilities = UiSupporting.UiUtilities;

namespace Main.Card.ItemLayout
{
	public partial class ItemLayoutWindow
	{
		/// <summary>
		/// Kind of the current operation mode, so toggle buttons can be compared with it through
		/// their Tag; GetModeType maps a null mode to None.
		/// </summary>
		private enum ModeType
		{
			None,
			AddField,
			AddSpace,
			AddSeparator,
			GroupSplit,
			ItemMove,
			ItemResize,
		}

		private readonly UiGlobal _uiGlobal;
		private readonly ITable _table;
		private readonly RecordId _recordId;

		private readonly CardItemManager _cardItemManager;
		private readonly CardLayoutController _cardLayoutController;
		private readonly CardZoomHelper _zoomHelper;
		private readonly GridHeaderManager _gridHeaderManager;
		private readonly ActiveBorderSet _activeBorderSet;

		private ViewTable _viewTable;
		private ViewRootRecord _viewRootRecord;

		/// <summary>
		/// Caches one node per card element, so repeated GetViewNode calls for the same item or
		/// group return the same instance and tree edits can find existing nodes by element.
		/// </summary>
		private readonly Dictionary<ICardElement, CardViewNode> _viewNodeDic = new Dictionary<ICardElement, CardViewNode>();
		private readonly CardViewNode _defaultViewNode;
		/// <summary>
		/// First entry of the list built in InitializeUi; group lists, item lists and the
		/// DB-definition-order checks are all read from this node.
		/// </summary>
		private readonly CardViewNode _rootViewNode;
		private readonly CardViewList _cardViewList;

		/// <summary>
		/// The four toggle buttons whose Tag holds their ModeType; TurnOffModeButtons unchecks each
		/// one whose tag differs from the next mode.
		/// </summary>
		private readonly ToggleButtonTool[] _modeButtons;

		private readonly GridLineDrawer _gridLineDrawer;

		private readonly UiSupporting.UiUtilities.NonReentrantBlock _cellChangedBlock = new UiSupporting.UiUtilities.NonReentrantBlock();
		/// <summary>
		/// Held by UpdateTarget while it sets tree selection and the property pane, so the two
		/// handlers wrapped with this block in the constructor do not run again in response to
		/// those changes.
		/// </summary>
		private readonly UiSupporting.UiUtilities.NonReentrantBlock _propertyChangedBlock = new UiSupporting.UiUtilities.NonReentrantBlock();

		/// <summary>
		/// Current selection; SetTargetItem replaces null with the root target, so after any
		/// SetTargetItem call this refers to at least the root.
		/// </summary>
		private TargetItem _targetItem;

		/// <summary>
		/// Active operation mode, or null when idle; the canvas mouse handlers forward to it before
		/// trying anything else.
		/// </summary>
		private IOperationMode _mode;

		private global::Main.Data.MainContainer Main => _uiGlobal.Container<global::Main.Data.MainContainer>();
		private IDatabase Db => _uiGlobal.Db;
		private bool IsNewRecord => _recordId.IsEmpty;

		internal CardItemLayouter Layouter => _cardItemManager.Layouter;
		internal CardCommonProperty CommonProperty => _cardItemManager.CardCommonProperty;

		/// <summary>
		/// DB definition order needs fixed placement with the order set to DbDefinition,
		/// and no groups under the root.
		/// </summary>
		internal bool IsDbDefinitionOrder => CommonProperty.PlacementType == ItemPlacementType.Fix && CommonProperty.PlacementOrder == ItemPlacementOrder.DbDefinition && !_rootViewNode.HasGroup();

		internal LayoutKeeper LayoutKeeper => Main.LayoutKeeper;

		internal CardItemManager CardItemManager => _cardItemManager;
		internal CardViewNode DefaultViewNode => _defaultViewNode;
		internal CardViewNode RootViewNode => _rootViewNode;

		internal bool IsLayouting => Layouter.IsLayouting;
		internal ActiveBorderSet ActiveBorderSet => _activeBorderSet;

		internal CardRootRecordContent RootRecordLayoutContent { get; private set; }

		/// <summary>
		/// Helpers are built in dependency order: the CardItemManager first, since the zoom helper,
		/// layout controller, header manager and grid line drawer all take its Layouter, then the
		/// node tree, event wiring and window size. Selecting the root target is posted at Input
		/// priority so it runs after the window has been loaded and laid out.
		/// </summary>
		public ItemLayoutWindow(UiGlobal uiGlobal, ITable table, RecordId recordId, Size mainSize, int zoom, CardRootRecordContent rootRecordLayoutContent, CardItemLayouterContent layouterContent)
		{
			this.InitializeComponent();

			var dockManager = new XamDockManager();

			this._uiGlobal = uiGlobal;
			this._table = table;
			this._recordId = recordId;

			this.RootRecordLayoutContent = rootRecordLayoutContent;

			this.MainGrid.Background = Card.LayoutManagement.CardLayoutEditingBundle.BackgroundBrush;

			this.UsageHelpLink.SetAction(() => _uiGlobal.JumpWebPage("https://www.help.example/_card_layout_item/"));

			// With no earlier content the null-conditional passes null, so both property objects
			// are built from null content.
			var dbDefaultProperty = new DbDefaultProperty(rootRecordLayoutContent?.DbDefault);

			var cardCommonProperty = new CardCommonProperty(rootRecordLayoutContent?.CardCommon);

			_cardItemManager = new CardItemManager(uiGlobal, table, RootScrollViewer, RootRecordGrid, _cellChangedBlock, dbDefaultProperty, cardCommonProperty, layouterContent)
			{
				IsDesign = true,
			};

			_zoomHelper = new CardZoomHelper(RootRecordGrid, _cardItemManager, OperationCanvas, LeftHeaderCanvas, TopHeaderCanvas, BackgroundCanvas);

			var viewArg = new CardLayoutViewArg(zoom, editMode: true);
			_cardLayoutController = new CardLayoutController(this, dockManager, RootScrollViewer, RootRecordGrid, _cardItemManager.Layouter, _zoomHelper, viewArg)
			{
				AllowWindowSizeAutoAdjust = false,
			};

			_gridHeaderManager = new GridHeaderManager(TopHeaderCanvas, LeftHeaderCanvas, this.FigureGrid.Background, _cardItemManager.Layouter, this);

			_activeBorderSet = new ActiveBorderSet(this.ActiveBorder, this.ActiveMoveMarkBorder, this.ActiveSubLine, this.ActiveRightEllipse, this.ActiveBottomEllipse);

			// Lets the layouter push its grid margin here so overlay and header canvases stay
			// aligned with the record grid.
			this.Layouter.RootGridMarginChangedAction = RootGridMarginChanged;

			// Tags are boxed enum values; TurnOffModeButtons compares them with object.Equals,
			// which matches equal enum values.
			AddFieldButton.Tag = ModeType.AddField;
			AddSpaceButton.Tag = ModeType.AddSpace;
			AddSeparatorButton.Tag = ModeType.AddSeparator;
			GroupSplitButton.Tag = ModeType.GroupSplit;
			_modeButtons = new[] { AddFieldButton, AddSpaceButton, AddSeparatorButton, GroupSplitButton };

			_gridLineDrawer = new GridLineDrawer(this.BackgroundCanvas, this.Layouter);
			// A null IsChecked counts as unchecked, so grid lines start hidden in that case.
			_gridLineDrawer.SetVisible(GridLineCheckBox.IsChecked.GetValueOrDefault());

			// The tree's node layout has to be registered before InitializeUi sets its
			// ItemsSource.
			SetLayout(CardItemDataTree.GlobalNodeLayouts);

			PropertyPane.SetWindow(this, BreadcrumbNavigation, ChildNodeNavigation);

			var panelStyle = this.TryFindResource("RootRecordPanelStyle") as Style;
			RootRecordGrid.Style = panelStyle;

			_defaultViewNode = CardViewNode.CreateItemDefault(this._cardItemManager);

			// _rootViewNode is the only top-level entry GetViewNodes puts in the list, so First()
			// returns it.
			_cardViewList = InitializeUi(rootRecordLayoutContent?.Detail);
			_rootViewNode = _cardViewList.First();

			// Panes in the side group are hidden instead of closed, and their pin, close and
			// position menus are collapsed.
			foreach (object o in SubGroupPane.Items)
			{
				if (o is ContentPane contentPane)
				{
					contentPane.CloseAction = PaneCloseAction.HidePane;
					contentPane.PinButtonVisibility = Visibility.Collapsed;
					contentPane.WindowPositionMenuVisibility = Visibility.Collapsed;
					contentPane.CloseButtonVisibility = Visibility.Collapsed;
				}
			}

			this.KeyDown += WindowKeyDown;

			this.AddFieldButton.Click += AddFieldButtonClick;
			this.AddSpaceButton.Click += AddSpaceButtonClick;
			this.AddSeparatorButton.Click += AddSeparatorButtonClick;
			this.GroupSplitButton.Click += GroupSplitButtonClick;
			this.DeleteButton.Click += (a, b) => DeleteItem();

			this.GridLineCheckBox.Checked += (a, b) => _gridLineDrawer.SetVisible(true);
			this.GridLineCheckBox.Unchecked += (a, b) => _gridLineDrawer.SetVisible(false);

			this.CornerGrid.MouseLeftButtonDown += CornerGridMouseLeftButtonDown;

			_gridHeaderManager.BlockActivated += GridHeaderManagerBlockActivated;
			_gridHeaderManager.HeaderUpdated += (a, b) => _gridLineDrawer.Update();

			// Keeps the column header scrolled horizontally and the row header vertically in step
			// with the main view.
			this.RootScrollViewer.ScrollChanged += ((object sender, ScrollChangedEventArgs e) =>
			{
				TopHeaderScrollViewer.ScrollToHorizontalOffset(e.HorizontalOffset);
				LeftHeaderScrollViewer.ScrollToVerticalOffset(e.VerticalOffset);
			});

			this.RootRecordGrid.SizeChanged += RootRecordGridSizeChanged;

			this.OperationCanvas.MouseLeftButtonDown += OperationCanvasMouseDown;
			this.OperationCanvas.MouseMove += OperationCanvasMouseMove;
			this.OperationCanvas.MouseLeftButtonUp += OperationCanvasMouseUp;
			this.OperationCanvas.MouseLeave += OperationCanvasMouseLeave;

			this.CardItemDataTree.ActiveNodeChanged += UiSupporting.UiUtilities.NonReentrant.Get<ActiveNodeChangedEventArgs>(CardItemDataTreeActiveNodeChanged, _propertyChangedBlock); // 非ぼう化しないと、コントロールの Value プロパティのバインディングが切れてしまう
			this.PropertyPane.PropertyChanged += UiSupporting.UiUtilities.NonReentrant.Get<NodePropertyEventArgs>(PropertyPanePropertyChanged, _propertyChangedBlock); // 非ぼう化しないと、コントロールの Value プロパティのバインディングが切れてしまう

			this.OkButton.Click += OkButtonClick;
			this.Closed += WindowClosed;

			// Runs last, after the layout controller and zoom helper exist, because it uses both.
			SetRootScrollViewerSize(mainSize, zoom);

			this.Dispatcher.BeginInvoke(new Action(() => UpdateTarget(TargetItem.GetTargetItem(_rootViewNode, null))), DispatcherPriority.Input);
		}

		/// <summary>
		/// Background and operation canvases take the full margin, while each header only follows
		/// the margin on its own axis: for a margin of left 20 and top 10, the top header gets Left
		/// 20 and the left header gets Top 10, with their other sides kept.
		/// </summary>
		private void RootGridMarginChanged(Thickness margin)
		{
			this.BackgroundCanvas.Margin = margin;
			this.OperationCanvas.Margin = margin;

			var topMargin = this.TopHeaderCanvas.Margin;
			topMargin.Left = margin.Left;
			this.TopHeaderCanvas.Margin = topMargin;

			var leftMargin = this.LeftHeaderCanvas.Margin;
			leftMargin.Top = margin.Top;
			this.LeftHeaderCanvas.Margin = leftMargin;
		}

		/// <summary>
		/// Registers how the tree shows CardViewNode data: expansion is bound to IsExpanded, items
		/// use the window's template, and nodes can be neither dragged nor dropped on.
		/// </summary>
		private void SetLayout(GlobalNodeLayoutCollection layouts)
		{
			layouts.Add(new NodeLayout
			{
				Key = "ViewNodeLayout",
				TargetTypeName = "CardViewNode",
				IsExpandedMemberPath = "IsExpanded",
				ItemTemplate = (DataTemplate)Resources["DataTreeItemTemplate"],
				IsDraggable = false,
				IsDropTarget = false
			});
		}

		/// <summary>
		/// The window is made 250 wider than the main view width. The height grows only when the
		/// main height plus 250 exceeds the current Height: for a main size of 800×400 and Height
		/// 500, the height is 450 and 650 &gt; 500, so Height becomes 650 and the view size becomes
		/// 800×450. With Height 700 the view height stays 0. A zero dimension leaves that axis at 0
		/// and the window size unchanged.
		/// </summary>
		private void SetRootScrollViewerSize(Size size, int zoom)
		{
			_zoomHelper.SetZoom(zoom);

			var viewSize = new Size(0, 0);
			if (size.Width > 0)
			{
				Width = size.Width + 250;
				viewSize.Width = size.Width;
			}
			if (size.Height > 0)
			{
				var height = size.Height + 50;
				if (height + 200 > Height)
				{
					Height = height + 200;
					viewSize.Height = height;
				}
			}

			_cardLayoutController.SetRootScrollViewerSize(viewSize);
		}

		/// <summary>
		/// Under the database access lock it builds the view table, loads or creates the record,
		/// fills controls with a last age of -1, then builds the node list from the layouter and
		/// binds it to the tree.
		/// </summary>
		private CardViewList InitializeUi(CardRootRecordDetailContent rootRecordDetailContent)
		{
			using (Db.BeginAccessLock())
			{
				// 表示用テーブル更新
				UpdateSchema(isInitializing: true, rootRecordDetailContent);
				UpdateTargetRecord();
				UpdateContents(-1);

				var viewNodes = this.GetViewNodes();
				CardItemDataTree.ItemsSource = viewNodes;

				return viewNodes;
			}
		}

		/// <summary>
		/// Cases are tested in order, so an add mode whose TargetCardItem matches CardItem reports
		/// AddField before the space and separator cases are checked. An add mode for any other
		/// item type, or an unknown mode type, throws NotSupportedException.
		/// </summary>
		private static ModeType GetModeType(IOperationMode mode)
		{
			switch (mode)
			{
				case ItemMoveMode itemDragMode:
					if (itemDragMode.IsAdd)
					{
						switch (itemDragMode.TargetCardItem)
						{
							case CardItem _:
								return ModeType.AddField;
							case SpaceCardItem _:
								return ModeType.AddSpace;
							case SeparatorCardItem _:
								return ModeType.AddSeparator;
							default:
								throw new NotSupportedException("未サポートのItemMove: " + itemDragMode.TargetCardItem.GetType().Name);
						}
					}
					else
					{
						return ModeType.ItemMove;
					}
				case ItemResizeMode _:
					return ModeType.ItemResize;
				case GroupSplitMode _:
					return ModeType.GroupSplit;
				case null:
					return ModeType.None;
				default:
					throw new NotSupportedException("未サポートのMode: " + mode.GetType().Name);
			}
		}

		/// <summary>
		/// Builds a fresh ViewTable from the table's schema, keeps it for the later record steps
		/// and hands it with the stored detail content to the manager.
		/// </summary>
		private void UpdateSchema(bool isInitializing, CardRootRecordDetailContent rootRecordDetailContent)
		{
			var schemaSetting = new SchemaSetting(_table.Schema);

			var viewTable = new ViewTable(_uiGlobal, _table, schemaSetting);
			this._viewTable = viewTable;
			this._cardItemManager.UpdateViewTable(viewTable, rootRecordDetailContent, null);
		}

		/// <summary>
		/// An empty record id means a new record: an empty ViewRootRecord is added to the view
		/// table. Otherwise the single record is loaded first and then looked up, and the result
		/// goes to the manager.
		/// </summary>
		private void UpdateTargetRecord()
		{
			var viewTable = this._viewTable;

			ViewRootRecord viewRootRecord;
			var recordId = this._recordId;
			if (recordId.IsEmpty)
			{
				viewRootRecord = new ViewRootRecord();
				viewTable.Add(viewRootRecord);
			}
			else
			{
				viewTable.UpdateRecords(new[] { recordId }, -1, null);
				viewRootRecord = viewTable.GetViewRootRecord(recordId);
			}

			this._viewRootRecord = viewRootRecord;
			this._cardItemManager.UpdateTargetRecord(viewRootRecord);
		}

		/// <summary>
		/// Controls are updated before records are reloaded; a new record passes the empty id
		/// array, so no stored record is read.
		/// </summary>
		private void UpdateContents(long lastAge)
		{
			this._cardItemManager.UpdateControls();

			this._viewTable.UpdateRecords(IsNewRecord ? RecordId.EmptyArray : new[] { _recordId }, lastAge, null);
		}

		/// <summary>
		/// Layout runs before the tree refresh so the tree shows nodes already re-sorted for DB
		/// definition order; called after most node-tree edits.
		/// </summary>
		internal void UpdateAllUi()
		{
			this.LayoutCardItems();

			this.UpdateCardItemDataTree();
		}

		/// <summary>
		/// Switches to the property tab with the root selected. Focus is posted at Loaded priority
		/// so the pane's controls exist before the element is focused.
		/// </summary>
		internal void ActivateCardProperty(IInputElement element)
		{
			SubGroupPane.SelectedItem = PropertyContentPane;

			UpdateTarget(TargetItem.GetTargetItem(_rootViewNode, null));

			this.Dispatcher.BeginInvoke(new Action(() =>
			{
				Keyboard.Focus(element);
			}), DispatcherPriority.Loaded);
		}

		/// <summary>
		/// Falls back to the root when the group has no target item.
		/// </summary>
		internal void ActivateGroupProperty(CardItemGroup itemGroup, IInputElement element)
		{
			SubGroupPane.SelectedItem = PropertyContentPane;

			var targetItem = TargetItem.FindTargetItemOrRoot(itemGroup, _rootViewNode);
			UpdateTarget(targetItem);

			this.Dispatcher.BeginInvoke(new Action(() =>
			{
				Keyboard.Focus(element);
			}), DispatcherPriority.Loaded);
		}

		/// <summary>
		/// Returns without switching tabs or changing the selection when the node yields no target
		/// item.
		/// </summary>
		internal void ActivateNodeProperty(CardViewNode viewNode, IInputElement element)
		{
			var targetItem = TargetItem.GetTargetItem(viewNode, null);
			if (targetItem == null)
			{
				return;
			}

			SubGroupPane.SelectedItem = PropertyContentPane;

			UpdateTarget(targetItem);

			this.Dispatcher.BeginInvoke(new Action(() =>
			{
				Keyboard.Focus(element);
			}), DispatcherPriority.Loaded);
		}

		/// <summary>
		/// The target is read before the refresh, since rebuilding the tree can move its active
		/// node and, through CardItemDataTreeActiveNodeChanged, change _targetItem. It is restored
		/// afterward with the visual update deferred.
		/// </summary>
		private void UpdateCardItemDataTree()
		{
			var targetItem = _targetItem;

			_cardViewList.InvokeCollectionChanged();

			UpdateTarget(targetItem, true);
		}

		/// <summary>
		/// A DbCommon node is never shown as the tree's active or selected item; the tree gets null
		/// while the pane and headers still receive the target.
		/// </summary>
		internal void UpdateTarget(TargetItem targetItem, bool useBeginInvoke = false)
		{
			using (_propertyChangedBlock.Guard())
			{
				targetItem = SetTargetItem(targetItem);

				var viewNode = targetItem.ViewNode?.NodeType == NodeType.DbCommon ? null : targetItem.ViewNode;

				CardItemDataTree.ActiveDataItem = viewNode;
				CardItemDataTree.SelectedDataItems = viewNode == null ? null : new object[] { viewNode };

				PropertyPane.SetTargetItem(targetItem);

				_gridHeaderManager.SetActiveTarget(targetItem);

				UpdateTargetVisual(useBeginInvoke);
			}
		}

		/// <summary>
		/// Stores the target, using the root target for null, and returns what was stored, so
		/// callers go on with the non-null value.
		/// </summary>
		private TargetItem SetTargetItem(TargetItem targetItem)
		{
			return _targetItem = targetItem ?? TargetItem.GetTargetItem(_rootViewNode, null);
		}

		private void UpdateTargetVisual(bool useBeginInvoke = false)
		{
			if (useBeginInvoke)
			{
				this.Dispatcher.BeginInvoke(new Action(UpdateTargetVisualReal), DispatcherPriority.Loaded);
			}
			else
			{
				UpdateTargetVisualReal();
			}
		}

		/// <summary>
		/// AdjustTargetItem runs first so a target that no longer exists falls back to the root
		/// before its rectangle is measured. A header block is measured as a column or row with
		/// extra sub-info, and any other target as its card element. With no rectangle the active
		/// border is hidden.
		/// </summary>
		private void UpdateTargetVisualReal()
		{
			AdjustTargetItem();

			Rect? rect;
			RectSubInfo rectInfo = null;
			if (_targetItem?.GridHeaderBlock != null)
			{
				rectInfo = new RectSubInfo();
				rect = Layouter.GetColumnOrRowRect(_targetItem.GridHeaderBlock, rectInfo);
			}
			else
			{
				rect = Layouter.GetCardElementSettingRect(_targetItem?.IsWhole == true, _targetItem?.CardElement, _targetItem?.EditorElement);
			}

			if (!rect.HasValue)
			{
				_activeBorderSet.Hide();
				return;
			}

			_activeBorderSet.Show(rect.Value, rectInfo, _targetItem);
		}

		/// <summary>
		/// Resets the target to the root when it refers to something no longer in the node tree.
		/// For example, after a group is deleted, a header block on that group is not found in the
		/// group list, so the root is selected. A header block with a non-null group while no
		/// groups exist is also reset.
		/// </summary>
		private void AdjustTargetItem()
		{
			if (_targetItem == null)
			{
				return;
			}

			// 列・行ヘッダの場合
			if (_targetItem.GridHeaderBlock != null)
			{
				var groupList = this._rootViewNode.GetCardItemGroupList();
				var targetGroup = _targetItem.GridHeaderBlock.CardItemGroup;
				if (groupList != null && groupList.Count > 0)
				{
					if (!groupList.Contains(targetGroup))
					{
						SetTargetItem(null);
						return;
					}
				}
				else
				{
					if (targetGroup != null)
					{
						SetTargetItem(null);
						return;
					}
				}
			}

			// カードアイテムの場合
			var cardItem = _targetItem.CardItem;
			if (cardItem != null && !_rootViewNode.GetAllCardItems().Contains(cardItem))
			{
				SetTargetItem(null);
				return;
			}

			// カードグループの場合
			if (_targetItem.CardElement is CardItemGroup cardItemGroup)
			{
				// A null group list yields null, which is not true, so a group target is reset
				// when no groups exist.
				if (_rootViewNode.GetCardItemGroupList()?.Contains(cardItemGroup) != true)
				{
					SetTargetItem(null);
					return;
				}
			}
		}

		/// <summary>
		/// Positions an element on its parent Canvas by the rectangle's top-left corner and sizes
		/// it to the rectangle.
		/// </summary>
		internal static void SetRectOfCanvasElement(FrameworkElement element, Rect rect)
		{
			element.SetValue(Canvas.LeftProperty, rect.X);
			element.SetValue(Canvas.TopProperty, rect.Y);
			element.Width = rect.Width;
			element.Height = rect.Height;
		}

		/// <summary>
		/// A null group means items placed directly under the root.
		/// </summary>
		private CardViewNode GetGroupViewNode(CardItemGroup itemGroup)
		{
			return itemGroup == null ? _rootViewNode : GetViewNode(itemGroup);
		}

		/// <summary>
		/// Creates a node on first request for a group or a card item and caches it; any other
		/// element throws NotSupportedException.
		/// </summary>
		private CardViewNode GetViewNode(ICardElement cardElement)
		{
			if (_viewNodeDic.TryGetValue(cardElement, out var viewNode))
			{
				return viewNode;
			}

			switch (cardElement)
			{
				case CardItemGroup itemGroup:
					viewNode = CardViewNode.CreateItemGroup(this._cardItemManager, itemGroup);
					break;
				case ICardItem cardItem:
					viewNode = CardViewNode.CreateItem(this._cardItemManager, cardItem);
					break;
				default:
					throw new NotSupportedException("未対応の CardItem: " + cardElement);
			}

			_viewNodeDic[cardElement] = viewNode;
			return viewNode;
		}

		/// <summary>
		/// Builds a new root node, distinct from the _rootViewNode field, with at most two levels
		/// below it: groups and their items, or items directly when the layouter has no group list.
		/// A non-null but empty group list leaves the root without children, and CardItemList is
		/// not read.
		/// </summary>
		private CardViewList GetViewNodes()
		{
			var _rootViewNode = CardViewNode.CreateItemRoot(this._cardItemManager);
			var viewNodes = new CardViewList { _rootViewNode };

			var itemGroupList = Layouter.ItemGroupList;
			if (itemGroupList != null)
			{
				foreach (var itemGroup in itemGroupList)
				{
					var groupViewNode = this.GetViewNode(itemGroup);
					_rootViewNode.SetChild(groupViewNode);

					foreach (var cardItem in itemGroup.Children)
					{
						var cardViewNode = this.GetViewNode(cardItem);
						groupViewNode.SetChild(cardViewNode);
					}
				}
			}
			else
			{
				var cardItemList = Layouter.CardItemList;
				if (cardItemList != null)
				{
					foreach (var cardItem in cardItemList)
					{
						var cardViewNode = this.GetViewNode(cardItem);
						_rootViewNode.SetChild(cardViewNode);
					}
				}
			}

			return viewNodes;
		}

		/// <summary>
		/// Visits permitted fields in the order given by the root view band and skips fields
		/// without a card item; assigned tells whether the item is already placed in the layouter.
		/// </summary>
		private void ProcessAllCardItem(Action<CardItem, bool> action)
		{
			var itemGroupItemSet = new HashSet<ICardItem>(Layouter.GetItems());
			foreach (var fieldId in _viewTable.RootViewBand.PermittedFieldIds)
			{
				var cardItem = _cardItemManager.GetCardItem(fieldId);
				if (cardItem == null)
				{
					continue;
				}

				var assigned = itemGroupItemSet.Contains(cardItem);

				action(cardItem, assigned);
			}
		}

		/// <summary>
		/// Escape is marked handled only when it cancels an active mode; Delete always tries to
		/// delete the current target.
		/// </summary>
		private void WindowKeyDown(object sender, KeyEventArgs e)
		{
			switch (e.Key)
			{
				case Key.Escape:
					if (_mode != null)
					{
						ClearOperationMode();
						e.Handled = true;
					}
					break;
				case Key.Delete:
					DeleteItem();
					break;
			}
		}

		/// <summary>
		/// The previous mode is cleared with the new mode's type so the new mode's button stays
		/// checked. ModeParam has to be set before Begin, since the mode works on the canvas and
		/// layouter it carries.
		/// </summary>
		private void SetOperationMode(IOperationMode mode)
		{
			var modeType = GetModeType(mode);
			ClearOperationMode(modeType);

			OperationCanvas.Cursor = mode.Cursor;
			mode.ModeParam = new ModeParam(OperationCanvas, this.Layouter, this);
			mode.Begin();
			_mode = mode;
		}

		internal void ClearOperationMode()
		{
			ClearOperationMode(ModeType.None);
		}

		/// <summary>
		/// With no active mode nothing runs, so buttons are not unchecked either. Otherwise End
		/// runs before ModeParam is finalized, and the hover border and cursor are reset.
		/// </summary>
		private void ClearOperationMode(ModeType nextModeType)
		{
			if (_mode == null)
			{
				return;
			}

			_mode.End();
			_mode.ModeParam.Finalized();

			this.HoverBorder.Visibility = Visibility.Collapsed;
			OperationCanvas.Cursor = null;

			_mode = null;

			TurnOffModeButtons(nextModeType);
		}

		private void TurnOffModeButtons(ModeType nextModeType = ModeType.None)
		{
			foreach (var button in _modeButtons)
			{
				if (!object.Equals(button.Tag, nextModeType))
				{
					button.IsChecked = false;
				}
			}
		}

		/// <summary>
		/// A second click while AddField is active cancels it. Otherwise other modes are cleared
		/// with AddField kept checked, and a menu lists each permitted field, with fields already
		/// placed shown checked; choosing one toggles that field through AddFieldItem.
		/// </summary>
		private void AddFieldButtonClick(object sender, RoutedEventArgs e)
		{
			var modeType = GetModeType(_mode);
			if (modeType == ModeType.AddField)
			{
				ClearOperationMode();
				return;
			}

			ClearOperationMode(ModeType.AddField);

			var contextMenu = new ContextMenu();
			this.ProcessAllCardItem((cardItem, assigned) =>
			{
				var menuItem = UiSupporting.Menu.MenuMaker.Leaf(cardItem.ItemName, () => AddFieldItem(cardItem, assigned), isChecked: () => assigned);
				contextMenu.Items.Add(menuItem);
			});
			
			contextMenu.IsOpen = true;
			contextMenu.Closed += AddFieldMenuClosed;
		}

		/// <summary>
		/// If a choice started an add mode for a field, that mode's button stays checked. Removal,
		/// DB-definition placement or dismissing the menu leave no add mode, so every button is
		/// unchecked.
		/// </summary>
		private void AddFieldMenuClosed(object sender, RoutedEventArgs e)
		{
			var modeType = GetModeType(_mode);
			TurnOffModeButtons(modeType);
		}

		/// <summary>
		/// A placed field is removed from its parent node, and the selection is reset first if it
		/// was that field. An unplaced field loses its stored location; in DB definition order it
		/// is appended to the root, the children are sorted and it is selected, otherwise an add
		/// mode starts so the user places it with the mouse.
		/// </summary>
		private void AddFieldItem(CardItem cardItem, bool assigned)
		{
			var viewNode = GetViewNode(cardItem);
			if (assigned)
			{
				// すでにあるのを削除
				if (viewNode == _targetItem?.ViewNode)
				{
					SetTargetItem(null);
				}

				viewNode.Parent.RemoveChild(viewNode);
				
				UpdateAllUi();
				return;
			}

			cardItem.LayoutProperty.LogicalLocation = null;

			if (this.IsDbDefinitionOrder)
			{
				this._rootViewNode.AddChild(viewNode, null);
				this._rootViewNode.SortDbDefinitionOrder(this._table, true);

				var targetItem = TargetItem.GetTargetItem(viewNode, null);
				SetTargetItem(targetItem);

				UpdateAllUi();
				return;
			}

			// マウスカーソル位置のグリッドに配置していく

			var mode = ItemMoveMode.CreateAdd(cardItem);
			SetOperationMode(mode);
		}

		private void AddSpaceButtonClick(object sender, RoutedEventArgs e)
		{
			var modeType = GetModeType(_mode);
			if (modeType == ModeType.AddSpace)
			{
				ClearOperationMode();
				return;
			}

			// Spaces need a position that DB definition order would override, so the user is sent
			// to the placement order setting instead.
			if (this.IsDbDefinitionOrder)
			{
				_uiGlobal.ShowMessage("スペースを追加するにはカードの項目順を「DB定義順」以外にして下さい。", "スペースの追加");
				TurnOffModeButtons();
				ActivateCardProperty(this.PropertyPane.ItemPlacementPart.ItemPlacementOrderComboEditor);
				return;
			}

			// A new space item enters add mode to be placed with the mouse; its null argument
			// leaves it without content.
			var mode = ItemMoveMode.CreateAdd(new SpaceCardItem(_cardItemManager, null));
			SetOperationMode(mode);
		}

		private void AddSeparatorButtonClick(object sender, RoutedEventArgs e)
		{
			var modeType = GetModeType(_mode);
			if (modeType == ModeType.AddSeparator)
			{
				ClearOperationMode();
				return;
			}

			// Same rule as for spaces: separators cannot be added while the order follows the DB
			// definition.
			if (this.IsDbDefinitionOrder)
			{
				_uiGlobal.ShowMessage("区切りを追加するにはカードの項目順を「DB定義順」以外にして下さい。", "区切りの追加");
				TurnOffModeButtons();
				ActivateCardProperty(this.PropertyPane.ItemPlacementPart.ItemPlacementOrderComboEditor);
				return;
			}

			var mode = ItemMoveMode.CreateAdd(new SeparatorCardItem(_cardItemManager, null));
			SetOperationMode(mode);
		}

		private void GroupSplitButtonClick(object sender, RoutedEventArgs e)
		{
			var modeType = GetModeType(_mode);
			if (modeType == ModeType.GroupSplit)
			{
				ClearOperationMode();
				return;
			}

			// Unlike spaces and separators, splitting is allowed in DB definition order.
			var mode = new GroupSplitMode();
			SetOperationMode(mode);
		}

		/// <summary>
		/// Without a target, or with the DB-common node, only a message is shown. A header block
		/// deletes its column or row depending on orientation. The root asks for confirmation and
		/// then clears every child. Groups and items reset the selection to the root before their
		/// node is removed, so the target never points at a removed node.
		/// </summary>
		private void DeleteItem()
		{
			var viewNode = _targetItem?.ViewNode;
			if (viewNode == null || viewNode.NodeType == NodeType.DbCommon)
			{
				_uiGlobal.ShowMessage("削除対象を選択して下さい。", "項目削除");
				return;
			}

			var gridHeaderBlock = _targetItem.GridHeaderBlock;
			if (gridHeaderBlock != null)
			{
				// ヘッダからの行・列削除
				if (gridHeaderBlock.IsHorizontal)
				{
					this.DeleteColumn(gridHeaderBlock);
				}
				else
				{
					this.DeleteRow(gridHeaderBlock);
				}
				return;
			}

			switch (viewNode.NodeType)
			{
				case NodeType.DbCommon:
					break;
				case NodeType.Root:
					var result = _uiGlobal.ShowMessage("項目を全て削除しますか？", "項目削除", MessageBoxButton.OKCancel);
					if (result != MessageBoxResult.OK)
					{
						return;
					}

					viewNode.ClearChildren();
					break;
				case NodeType.Group:
					this.SetTargetItem(null);
					RemoveGroupNode(viewNode);
					break;
				case NodeType.Item:
					this.SetTargetItem(null);
					viewNode.Parent.RemoveChild(viewNode);
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}

			UpdateAllUi();
		}

		/// <summary>
		/// Detaches the group's node, then renumbers its siblings: each sibling group whose
		/// position matches on the layers above the last has its last-layer index lowered when it
		/// came after the removed group. For example, with siblings at indices 0, 1 and 2, removing
		/// 1 turns 2 into 1. When exactly one such sibling remains and DecreaseSegment returns
		/// false for it, its children move up to the parent and the now unneeded group node is
		/// removed.
		/// </summary>
		private static void RemoveGroupNode(CardViewNode viewNode)
		{
			var itemGroup = viewNode.CardItemGroup;
			if (itemGroup == null)
			{
				return;
			}

			var parentNode = viewNode.Parent;
			if (parentNode == null)
			{
				return;
			}

			parentNode.RemoveChild(viewNode);

			var groupPosition = itemGroup.CardItemGroupProperty.Position;
			var targetSegment = groupPosition.LastSegment;
			var targetLayer = groupPosition.Segments.Length - 1;

			// 同じ階層で「削除したものが1つだけの場合」、
			// 　それを包んでいたグループを削除する
			// 注）小カードで「ミニカードが行によって1列から2列になる」「左右カードが無くなる」」時

			CardViewNode foundUpperNode = null;
			var foundCount = 0;
			// The removed node is already detached, so only the remaining siblings are counted and
			// renumbered.
			foreach (var childNode in parentNode.Children)
			{
				var childItemGroup = childNode.CardItemGroup;
				if (childItemGroup == null)
				{
					continue;
				}

				var targetGroupPosition = childItemGroup.CardItemGroupProperty.Position;
				if (targetGroupPosition.IsMatch(groupPosition, targetLayer - 1))
				{
					foundUpperNode = childNode;
					foundCount++;

					// この削除によって他への影響 (最終配置が、最後 − 1 の場合、その最後を − 1 する。詰める)
					if (targetSegment.Index < targetGroupPosition.Segments[targetLayer].Index)
					{
						targetGroupPosition.Segments[targetLayer].Index--;
					}
				}
			}

			if (foundCount == 1)
			{
				if (false == foundUpperNode.CardItemGroup?.CardItemGroupProperty.Position.DecreaseSegment())
				{
					// 子を親の1つ上に移動
					if (foundUpperNode.Children != null)
					{
						foreach (var node in foundUpperNode.Children.ToArray())
						{
							foundUpperNode.RemoveChild(node);
							parentNode.AddChild(node);
						}
					}

					// 不要になった自身を削除
					parentNode.RemoveChild(foundUpperNode);
				}
			}
		}

		/// <summary>
		/// Clicking the corner selects the root, since UpdateTarget replaces null with the root
		/// target.
		/// </summary>
		private void CornerGridMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			UpdateTarget(null);
		}

		/// <summary>
		/// A header block selects its group's node, or the root for a null group, together with the
		/// block so the column or row is outlined.
		/// </summary>
		private void GridHeaderManagerBlockActivated(object sender, EventArgs e)
		{
			var headerBlock = _gridHeaderManager.GetActiveBlock();
			if (headerBlock == null)
			{
				return;
			}

			var targetItem = TargetItem.GetTargetItem(GetGroupViewNode(headerBlock.CardItemGroup), headerBlock);
			UpdateTarget(targetItem);
		}

		/// <summary>
		/// Ignored while the layouter is rearranging and while the canvas holds mouse capture, so a
		/// drag in progress is not cancelled by its own resizing. Otherwise the mode is cleared and
		/// headers, border and free area are refreshed.
		/// </summary>
		private void RootRecordGridSizeChanged(object sender, SizeChangedEventArgs e)
		{
			if (Layouter.IsRearranging)
			{
				return;
			}

			if (Equals(Mouse.Captured, this.OperationCanvas))
			{
				return;
			}

			this.ClearOperationMode();
			this._gridHeaderManager.SetActiveTarget(_targetItem);
			this.UpdateTargetVisual();
			this.UpdateRestArea();
		}

		/// <summary>
		/// Fills the viewport space left over right of and below the record grid. For a viewer 1000
		/// wide and a grid 700 wide with left and right margins of 20, the grid takes 740, so the
		/// right rectangle starts at 720 with width 260 and is one unit taller than the grid.
		/// Non-positive leftovers collapse the rectangle.
		/// </summary>
		private void UpdateRestArea()
		{
			var gridWidth = RootRecordGrid.ActualWidth + RootRecordGrid.Margin.Left + RootRecordGrid.Margin.Right;
			var gridHeight = RootRecordGrid.ActualHeight + RootRecordGrid.Margin.Top + RootRecordGrid.Margin.Bottom;

			var restWidth = RootScrollViewer.ActualWidth - gridWidth;
			if (restWidth > 0)
			{
				Canvas.SetLeft(this.RightSideRestRectangle, RootRecordGrid.ActualWidth + RootRecordGrid.Margin.Right);
				Canvas.SetTop(this.RightSideRestRectangle, -RootRecordGrid.Margin.Top);
				this.RightSideRestRectangle.Width = restWidth;
				this.RightSideRestRectangle.Height = gridHeight + 1;
				this.RightSideRestRectangle.Visibility = Visibility.Visible;
			}
			else
			{
				this.RightSideRestRectangle.Visibility = Visibility.Collapsed;
			}

			var restHeight = RootScrollViewer.ActualHeight - gridHeight;
			if (restHeight > 0)
			{
				Canvas.SetLeft(this.BottomSideRestRectangle, -RootRecordGrid.Margin.Left);
				Canvas.SetTop(this.BottomSideRestRectangle, RootRecordGrid.ActualHeight + RootRecordGrid.Margin.Bottom);
				this.BottomSideRestRectangle.Width = Math.Max(gridWidth, RootScrollViewer.ActualWidth);
				this.BottomSideRestRectangle.Height = restHeight;
				this.BottomSideRestRectangle.Visibility = Visibility.Visible;
			}
			else
			{
				this.BottomSideRestRectangle.Visibility = Visibility.Collapsed;
			}
		}

		/// <summary>
		/// A resize mode wins when the active border set reports one; otherwise a move mode is
		/// created for the item under the border edge or move mark, which may give null.
		/// </summary>
		private IOperationMode GetOperationMode(ItemLocationInfo info)
		{
			var mouseCardItemOnActiveBorder = this.GetMouseCardItemOnActiveBorder();

			// リサイズ枠から来たかどうか
			return ItemResizeMode.Create(_activeBorderSet) ?? ItemMoveMode.CreateMove(mouseCardItemOnActiveBorder, info);
		}

		/// <summary>
		/// Returns the selected card item only when it is not an editor element, its border is
		/// visible and the mouse is within one unit outside the border. A hit within the border
		/// thickness plus one from any edge counts: for a 100×40 border of thickness 2, X = 2.5 is
		/// an edge hit. An interior point counts only over the visible move mark.
		/// </summary>
		private ICardItem GetMouseCardItemOnActiveBorder()
		{
			var cardItem = _targetItem?.CardItem;
			var isEditorElement = _targetItem?.IsEditorElement;

			var activeBorder = this.ActiveBorder;
			if (cardItem == null || isEditorElement == true || !activeBorder.IsVisible)
			{
				return null;
			}

			var mousePosition = Mouse.GetPosition(activeBorder);
			if (mousePosition.X < -1 || mousePosition.X >= activeBorder.ActualWidth + 1 ||
				mousePosition.Y < -1 || mousePosition.Y >= activeBorder.ActualHeight + 1)
			{
				return null;
			}

			var borderThickness = activeBorder.BorderThickness;
			if (mousePosition.X <= borderThickness.Left + 1 || mousePosition.X >= activeBorder.ActualWidth - borderThickness.Right - 1 ||
				mousePosition.Y <= borderThickness.Top + 1 || mousePosition.Y >= activeBorder.ActualHeight - borderThickness.Bottom - 1)
			{
				return cardItem;
			}

			var moveMarkBorder = this.ActiveMoveMarkBorder;
			if (moveMarkBorder.IsVisible)
			{
				var mousePosition2 = Mouse.GetPosition(moveMarkBorder);
				if (mousePosition2.X >= -1 && mousePosition2.X < moveMarkBorder.ActualWidth + 1 &&
					mousePosition2.Y >= -1 && mousePosition2.Y < moveMarkBorder.ActualHeight + 1)
				{
					return cardItem;
				}
			}

			return null;
		}

		/// <summary>
		/// An active mode gets the press first and keeps it when its MouseDown returns true.
		/// Otherwise a mode is chosen from the hit test and started, replacing any current one; if
		/// nothing consumes the press, the element under the cursor is selected.
		/// </summary>
		private void OperationCanvasMouseDown(object sender, MouseButtonEventArgs e)
		{
			var mousePosition = e.GetPosition(RootRecordGrid);

			// すでにモード中の処理
			if (_mode != null)
			{
				if (_mode.ModeParam.IsMouseEventSuppressed)
				{
					return;
				}

				if (_mode.MouseDown(mousePosition))
				{
					return;
				}
			}

			// モードの開始
			var info = this.Layouter.GetItemLocationInfo(mousePosition);
			var opMode = GetOperationMode(info);
			if (opMode != null)
			{
				SetOperationMode(opMode);
				if (opMode.MouseDown(mousePosition))
				{
					return;
				}
			}

			var targetItem = TargetItem.GetTargetItem(info, _rootViewNode);
			UpdateTarget(targetItem);
		}

		/// <summary>
		/// With a mode active, the move goes only to that mode. When idle, the hover border follows
		/// the element under the cursor and the cursor previews the mode a press would start; that
		/// preview mode is never begun.
		/// </summary>
		private void OperationCanvasMouseMove(object sender, MouseEventArgs e)
		{
			var mousePosition = e.GetPosition(RootRecordGrid);

			// すでにモード中の処理
			if (_mode != null)
			{
				if (_mode.ModeParam.IsMouseEventSuppressed)
				{
					return;
				}

				_mode.MouseMove(mousePosition);
				return;
			}

			// モードの開始
			var info = this.Layouter.GetItemLocationInfo(mousePosition);
			if (info?.CardElement == null)
			{
				HoverBorder.Visibility = Visibility.Collapsed;
			}
			else
			{
				this.ShowHoverBorder(info.Rect);
			}

			var opMode = GetOperationMode(info);
			OperationCanvas.Cursor = opMode?.Cursor;
		}

		internal void ShowHoverBorder(Rect rect)
		{
			SetRectOfCanvasElement(this.HoverBorder, rect);
			this.HoverBorder.Visibility = Visibility.Visible;
		}

		/// <summary>
		/// Releases only matter to an active mode; when idle, selection already happened on the
		/// press.
		/// </summary>
		private void OperationCanvasMouseUp(object sender, MouseButtonEventArgs e)
		{
			var mousePosition = e.GetPosition(RootRecordGrid);

			// すでにモード中の処理
			if (_mode != null)
			{
				if (_mode.ModeParam.IsMouseEventSuppressed)
				{
					return;
				}

				_mode.MouseUp(mousePosition);
				return;
			}
		}

		private void OperationCanvasMouseLeave(object sender, MouseEventArgs e)
		{
			// カーソルが Canvas から外れた場合
			HoverBorder.Visibility = Visibility.Collapsed;

			if (_mode != null)
			{
				if (_mode.ModeParam.IsMouseEventSuppressed)
				{
					return;
				}

				// マウスカーソルを CanvasRestArea の外に移動
				_mode.MouseMove(CardItemNavigator.EmptyPoint);
			}
		}

		/// <summary>
		/// An activation that arrives while the tree pane is selected but not yet loaded, with no
		/// node active before, is undone instead of changing the selection. Otherwise the new node,
		/// or null when its data is not a CardViewNode, becomes the target.
		/// </summary>
		private void CardItemDataTreeActiveNodeChanged(object sender, ActiveNodeChangedEventArgs e)
		{
			if (!this.TreeContentPane.IsLoaded && Equals(SubGroupPane.SelectedItem, TreeContentPane) && e.OriginalActiveTreeNode == null)
			{
				CardItemDataTree.ActiveNode = null;
				return;
			}

			var targetItem = TargetItem.GetTargetItem(e.NewActiveTreeNode?.Data as CardViewNode, null);
			UpdateTarget(targetItem);
		}

		/// <summary>
		/// Parent and child links are rebuilt from the tree after a drop, and the dropped node is
		/// made active and selected before the layouter receives the new order.
		/// </summary>
		private void CardItemDataTreeNodeDragEnd(object sender, Infragistics.DragDrop.DragDropEventArgs e)
		{
			var node = e.Data as XamDataTreeNode;
			_rootViewNode.UpdateParentChild();

			if (node != null)
			{
				node.IsActive = true;
				node.IsSelected = true;				
			}

			this.LayoutCardItems();
		}

		/// <summary>
		/// A layout-affecting change relays out the items and refreshes the tree only when
		/// LayoutCardItems re-sorted the nodes; other changes only run the consistency check. The
		/// visual update is deferred so the pane's own update finishes first.
		/// </summary>
		private void PropertyPanePropertyChanged(object sender, NodePropertyEventArgs e)
		{
			if (e.ShouldLayout)
			{
				if (this.LayoutCardItems())
				{
					this.UpdateCardItemDataTree();
				}
			}
			else
			{
				this.PropertyConsistent();
			}

			this.UpdateTargetVisual(true);
			return;
		}

		/// <summary>
		/// DB定義順の場合は、childrenNodeList を、column, row 順に並び替える。
		/// </summary>
		private bool LayoutCardItems()
		{
			// True only when DB definition order forced a re-sort of the root's children.
			var ret = AdjustViewNodes();

			// 整合性チェック
			PropertyConsistent();

			// 独自の再配置をセット
			var itemGroupList = this._rootViewNode.GetCardItemGroupList();
			// Groups and a plain item list are exclusive: the item list is passed only when the
			// root has no groups.
			var cardItemList = (itemGroupList != null) ? null : this._rootViewNode.GetCardItemList();
			Layouter.SetCardItemList(itemGroupList, cardItemList, null);

			AdjustTargetItem();

			_gridHeaderManager.SetActiveTarget(_targetItem);

			return ret;
		}

		/// <summary>
		/// Shows each message the consistency check returns in its own message box owned by this
		/// window.
		/// </summary>
		private void PropertyConsistent()
		{
			var consistency = new NodePropertyConsistency();
			foreach (var message in consistency.Run(_rootViewNode))
			{
				ShowMessage(message);
			}
		}

		/// <summary>
		/// Applies only in DB definition order; the table's definitions are read under the access
		/// lock, and nothing is sorted when the children are already in that order.
		/// </summary>
		private bool AdjustViewNodes()
		{
			if (this.IsDbDefinitionOrder)
			{
				using (Db.BeginAccessLock())
				{
					if (this._rootViewNode.IsChildrenDbDefinitionOrder(_table))
					{
						return false;
					}

					this._rootViewNode.SortDbDefinitionOrder(_table, false);
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// The source node goes into the destination group next to the destination item's node,
		/// which is null when there is no destination item. When a different destination item sits
		/// on the same row and column as the source, the destination node is removed so the cell
		/// holds only the inserted item. The source then becomes the selection.
		/// </summary>
		internal void InsertCardItemForFix(ICardItem srcCardItem, CardItemGroup destGroup, ICardItem destCardItem)
		{
			var srcViewNode = GetViewNode(srcCardItem);
			var destGroupViewNode = this.GetGroupViewNode(destGroup);

			var destCardViewNode = destCardItem == null ? null : GetViewNode(destCardItem);
			destGroupViewNode.InsertChild(srcViewNode, destCardViewNode);

			// カード位置が同じ場合、ドラッグしたカード (空のスペース) は削除する
			if (destCardItem != null && destCardItem != srcCardItem && srcCardItem.Row() == destCardItem.Row() && srcCardItem.Column() == destCardItem.Column())
			{
				destGroupViewNode.RemoveChild(destCardViewNode);
			}

			var targetItem = TargetItem.GetTargetItem(srcViewNode, null);
			SetTargetItem(targetItem);

			UpdateAllUi();
		}

		/// <summary>
		/// Flow placement inserts by index in the group's child order, and the inserted item
		/// becomes the selection.
		/// </summary>
		internal void InsertCardItemForFlow(ICardItem srcCardItem, CardItemGroup destGroup, int index)
		{
			var srcViewNode = GetViewNode(srcCardItem);
			var destGroupViewNode = this.GetGroupViewNode(destGroup);
			destGroupViewNode.InsertChild(srcViewNode, index);

			var targetItem = TargetItem.GetTargetItem(srcViewNode, null);
			SetTargetItem(targetItem);

			UpdateAllUi();
		}

		/// <summary>
		/// Nothing happens when both lists are empty. Ungrouped items become two new root groups at
		/// positions 0 and 1 along the orientation, with the common placement type. For a grouped
		/// item, a different orientation gives the existing group a new level at index 0; the same
		/// orientation shifts later siblings up: with groups at 0, 1, 2 and a split of 1, the old 2
		/// becomes 3. The second list then goes to a new group whose position copies the first
		/// one's with the last index raised by one, plus its title.
		/// </summary>
		internal void DivideToGroup(ICardItem[] cardItems1, ICardItem[] cardItems2, ArrayOrientation arrayOrientation)
		{
			var firstCardItem = cardItems1.FirstOrDefault() ?? cardItems2.FirstOrDefault();
			if (firstCardItem == null)
			{
				return;
			}

			var destGroup = firstCardItem.Group;
			if (destGroup == null)
			{
				var newNode = CreateGroupViewNode(cardItems1);
				var newGroupProperty = newNode.CardItemGroup?.CardItemGroupProperty;
				newGroupProperty.PlacementType = this.CommonProperty.PlacementType;
				newGroupProperty.Position = new GroupPosition(arrayOrientation, 0);
				_rootViewNode.AddChild(newNode, null);

				var newNode2 = CreateGroupViewNode(cardItems2);
				var newGroupProperty2 = newNode2.CardItemGroup?.CardItemGroupProperty;
				newGroupProperty2.PlacementType = this.CommonProperty.PlacementType;
				newGroupProperty2.Position = new GroupPosition(arrayOrientation, 1);
				_rootViewNode.AddChild(newNode2, null);
			}
			else
			{
				// 1つのグループ内の行・列ヘッダ間
				var groupProperty1 = destGroup.CardItemGroupProperty;
				var nextPlacementSegment = groupProperty1.Position.LastSegment;
				if (nextPlacementSegment.Orientation != arrayOrientation)
				{
					// 他の階層
					groupProperty1.Position.AddSegment(arrayOrientation, 0);
				}
				else
				{
					// 最下層グループの追加
					// この移動によって、他への影響 (最終配置が、最後 − 1 の場合、その最後を − 1 する。詰める)
					var groupList = _rootViewNode.GetCardItemGroupList();
					if (groupList != null)
					{
						var thisGroupPosition = groupProperty1.Position;
						var thisLayer = thisGroupPosition.Segments.Length - 1;
						foreach (var group in groupList)
						{
							var targetGroupPosition = group.CardItemGroupProperty.Position;
							// Only siblings sharing every layer above the last and lying after the
							// split group are shifted, leaving room for the new group's index.
							if (targetGroupPosition.IsMatch(thisGroupPosition, thisLayer - 1) && nextPlacementSegment.Index < targetGroupPosition.Segments[thisLayer].Index)
							{
								targetGroupPosition.Segments[thisLayer].Index++;
							}
						}
					}
				}

				// 新規グループにカードを格納
				var newNode = CreateGroupViewNode(cardItems2);
				var newGroup = newNode.CardItemGroup;

				newGroup.Title = destGroup.Title;

				var newGroupProperty = newGroup.CardItemGroupProperty;
				newGroupProperty.PlacementType = groupProperty1.PlacementType;
				newGroupProperty.Position = groupProperty1.Position.Copy();
				newGroupProperty.Position.LastSegment.Index++;

				_rootViewNode.AddChild(newNode, GetViewNode(destGroup));
			}

			UpdateAllUi();
		}

		/// <summary>
		/// Both groups are emptied and the second is removed, with its siblings renumbered and
		/// possibly flattened. The items go back into the first group, or into the root when the
		/// first group's node no longer has a parent. DB definition order is switched to custom,
		/// with the notice posted at Input priority, and a selection on either merged group moves
		/// to the destination node.
		/// </summary>
		internal void MergeGroups(CardItemGroup itemGroup1, CardItemGroup itemGroup2, ArrayOrientation arrayOrientation, IEnumerable<ICardItem> cardItems)
		{
			var viewNode1 = GetViewNode(itemGroup1);
			var viewNode2 = GetViewNode(itemGroup2);

			// 全てのカードを削除
			viewNode1.ClearChildren();
			viewNode2.ClearChildren();

			// 空グループを削除
			RemoveGroupNode(viewNode2);

			// グループに格納
			var destViewNode = viewNode1.Parent == null ? _rootViewNode : viewNode1;
			foreach (var cardItem in cardItems)
			{
				destViewNode.AddChild(GetViewNode(cardItem), null);
			}

			if (this.IsDbDefinitionOrder)
			{
				this._cardItemManager.CardCommonProperty.PlacementOrder = ItemPlacementOrder.Custom;

				this.Dispatcher.BeginInvoke(new Action(() =>
				{
					ShowMessage("項目順が「カスタム」になりました。", "グループの分割解除");
				}), DispatcherPriority.Input);
			}

			if (_targetItem.CardElement == itemGroup1 || _targetItem.CardElement == itemGroup2)
			{
				var targetItem = TargetItem.GetTargetItem(destViewNode, null);
				SetTargetItem(targetItem);
			}

			UpdateAllUi();
		}

		/// <summary>
		/// Checks the group's own placement type, or the common one when the group is null;
		/// anything but fixed placement shows a message, focuses the placement type setting and
		/// returns false.
		/// </summary>
		private bool CheckFixPlacementType(CardItemGroup itemGroup)
		{
			if ((itemGroup?.CardItemGroupProperty.PlacementType ?? CommonProperty.PlacementType) != ItemPlacementType.Fix)
			{
				_uiGlobal.ShowMessage("実行するには配置方法を「位置固定」にして下さい。");
				this.ActivateGroupProperty(itemGroup, this.PropertyPane.ItemPlacementPart.ItemPlacementTypeComboEditor);
				return false;
			}

			return true;
		}

		/// <summary>
		/// For items of the header's group, those starting at or right of the column move right by
		/// one, and those starting left of it but spanning across it grow by one. Inserting at
		/// column 2: an item at column 3 moves to 4, an item at 1 spanning 2 grows to 3, an item at
		/// 0 spanning 2 is unchanged. Items without a location are skipped.
		/// </summary>
		internal void InsertColumn(GridHeaderBlockInfo blockInfo)
		{
			if (blockInfo?.IsHorizontal != true)
			{
				return;
			}

			var itemGroup = blockInfo.CardItemGroup;
			if (!this.CheckFixPlacementType(itemGroup))
			{
				return;
			}

			var column = blockInfo.Index;

			foreach (var cardItem in _rootViewNode.GetAllCardItems())
			{
				if (cardItem.Group == itemGroup)
				{
					var location = cardItem.LayoutProperty.LogicalLocation;
					if (location != null)
					{
						if (column <= location.Column)
						{
							cardItem.LayoutProperty.LogicalLocation = new Location(location.Column + 1, location.Row);
						}
						else
						{
							var spanCount = cardItem.LayoutProperty.ColumnSpan;
							if (spanCount > 0 && column < location.Column + spanCount)
							{
								cardItem.LayoutProperty.ColumnSpan++;
							}
						}
					}
				}
			}

			UpdateAllUi();
		}

		/// <summary>
		/// Same rules as InsertColumn applied to rows; a null block gives a null orientation, which
		/// is not false, so it returns early.
		/// </summary>
		internal void InsertRow(GridHeaderBlockInfo blockInfo)
		{
			if (blockInfo?.IsHorizontal != false)
			{
				return;
			}

			var itemGroup = blockInfo.CardItemGroup;
			if (!this.CheckFixPlacementType(itemGroup))
			{
				return;
			}

			var row = blockInfo.Index;

			foreach (var cardItem in _rootViewNode.GetAllCardItems())
			{
				if (cardItem.Group == itemGroup)
				{
					var location = cardItem.LayoutProperty.LogicalLocation;
					if (location != null)
					{
						if (row <= location.Row)
						{
							cardItem.LayoutProperty.LogicalLocation = new Location(location.Column, location.Row + 1);
						}
						else
						{
							var spanCount = cardItem.LayoutProperty.RowSpan;
							if (spanCount > 0 && row < location.Row + spanCount)
							{
								cardItem.LayoutProperty.RowSpan++;
							}
						}
					}
				}
			}

			UpdateAllUi();
		}

		/// <summary>
		/// Works on an array copy because nodes are removed during the loop. Items starting at the
		/// column are removed, items spanning across it from the left shrink, and items to the
		/// right move left. Deleting column 2: an item at 2 is removed, one at 4 moves to 3, and
		/// one at 1 spanning 3 shrinks to 2. The group, or the root, becomes the selection without
		/// a header block.
		/// </summary>
		internal void DeleteColumn(GridHeaderBlockInfo blockInfo)
		{
			if (blockInfo?.IsHorizontal != true)
			{
				return;
			}

			var itemGroup = blockInfo.CardItemGroup;
			if (!this.CheckFixPlacementType(itemGroup))
			{
				return;
			}

			var column = blockInfo.Index;

			foreach (var cardItem in _rootViewNode.GetAllCardItems().ToArray())
			{
				if (cardItem.Group == itemGroup)
				{
					var location = cardItem.LayoutProperty.LogicalLocation;
					if (location != null)
					{
						if (column > location.Column)
						{
							var spanCount = cardItem.LayoutProperty.ColumnSpan;
							if (spanCount > 0 && column < location.Column + spanCount)
							{
								cardItem.LayoutProperty.ColumnSpan--;
							}
						}
						else if (column == location.Column)
						{
							var viewNode = GetViewNode(cardItem);
							viewNode.Parent.RemoveChild(viewNode);
						}
						else
						{
							cardItem.LayoutProperty.LogicalLocation = new Location(location.Column - 1, location.Row);
						}
					}
				}
			}

			var viewNode2 = itemGroup == null ? _rootViewNode : GetViewNode(itemGroup);
			this.SetTargetItem(TargetItem.GetTargetItem(viewNode2, null));

			UpdateAllUi();
		}

		/// <summary>
		/// Same rules as DeleteColumn applied to rows, including the array copy and selecting the
		/// group or root afterward.
		/// </summary>
		internal void DeleteRow(GridHeaderBlockInfo blockInfo)
		{
			if (blockInfo?.IsHorizontal != false)
			{
				return;
			}

			var itemGroup = blockInfo.CardItemGroup;
			if (!this.CheckFixPlacementType(itemGroup))
			{
				return;
			}

			var row = blockInfo.Index;

			foreach (var cardItem in _rootViewNode.GetAllCardItems().ToArray())
			{
				if (cardItem.Group == itemGroup)
				{
					var location = cardItem.LayoutProperty.LogicalLocation;
					if (location != null)
					{
						if (row > location.Row)
						{
							var spanCount = cardItem.LayoutProperty.RowSpan;
							if (spanCount > 0 && row < location.Row + spanCount)
							{
								cardItem.LayoutProperty.RowSpan--;
							}
						}
						else if (row == location.Row)
						{
							var viewNode = GetViewNode(cardItem);
							viewNode.Parent.RemoveChild(viewNode);
						}
						else
						{
							cardItem.LayoutProperty.LogicalLocation = new Location(location.Column, location.Row - 1);
						}
					}
				}
			}

			var viewNode2 = itemGroup == null ? _rootViewNode : GetViewNode(itemGroup);
			this.SetTargetItem(TargetItem.GetTargetItem(viewNode2, null));

			UpdateAllUi();
		}

		/// <summary>
		/// Appends a column after the last one by placing a space at column Count, row 0, next to
		/// the item the navigator finds at or after that location. With Count 3 the space goes to
		/// column 3, and the header block spanning 3 to 4 is selected. The UI is refreshed again so
		/// that block is outlined.
		/// </summary>
		internal void AddColumn(GridHeaderBlockInfo blockInfo)
		{
			if (blockInfo?.IsHorizontal != true)
			{
				return;
			}

			var itemGroup = blockInfo.CardItemGroup;
			if (!this.CheckFixPlacementType(itemGroup))
			{
				return;
			}

			var column = blockInfo.Count;

			var targetLocation = new Location(column, 0);
			var spaceCardItem = new SpaceCardItem(_cardItemManager, null);
			spaceCardItem.LayoutProperty.LogicalLocation = targetLocation;

			var destCardItem = this.Layouter.GetCardItemNavigator(itemGroup)?.FindCardItemOrNext(targetLocation);
			InsertCardItemForFix(spaceCardItem, itemGroup, destCardItem);

			var viewNode = itemGroup == null ? _rootViewNode : GetViewNode(itemGroup);

			var handleBlock = new GridHeaderBlockInfo(itemGroup, true, column, column + 1);
			SetTargetItem(TargetItem.GetTargetItem(viewNode, handleBlock));

			UpdateAllUi();
		}

		/// <summary>
		/// Appends a row by placing a space at column 0, row Count, with no destination item, then
		/// selects the new row's header block.
		/// </summary>
		internal void AddRow(GridHeaderBlockInfo blockInfo)
		{
			if (blockInfo?.IsHorizontal != false)
			{
				return;
			}

			var itemGroup = blockInfo.CardItemGroup;
			if (!this.CheckFixPlacementType(itemGroup))
			{
				return;
			}

			var row = blockInfo.Count;

			var targetLocation = new Location(0, row);
			var spaceCardItem = new SpaceCardItem(_cardItemManager, null);
			spaceCardItem.LayoutProperty.LogicalLocation = targetLocation;

			InsertCardItemForFix(spaceCardItem, itemGroup, null);

			var viewNode = itemGroup == null ? _rootViewNode : GetViewNode(itemGroup);

			var handleBlock = new GridHeaderBlockInfo(itemGroup, false, row, row + 1);
			SetTargetItem(TargetItem.GetTargetItem(viewNode, handleBlock));

			UpdateAllUi();
		}

		/// <summary>
		/// Creates a new group through the manager, caches its node, and adds the items' nodes in
		/// the given order.
		/// </summary>
		private CardViewNode CreateGroupViewNode(IEnumerable<ICardItem> cardItems)
		{
			var itemGroup = this._cardItemManager.CreateCardItemGroup(null);
			var groupViewNode = GetViewNode(itemGroup);

			foreach (var cardItem in cardItems)
			{
				var cardItemViewNode = GetViewNode(cardItem);
				groupViewNode.AddChild(cardItemViewNode, null);
			}

			return groupViewNode;
		}

		#region ボタン

		/// <summary>
		/// Consistency messages are shown first, then the manager's content is captured; the dialog
		/// closes with a true result either way.
		/// </summary>
		private void OkButtonClick(object sender, RoutedEventArgs e)
		{
			PropertyConsistent();

			this.RootRecordLayoutContent = this._cardItemManager.GetContent();

			this.DialogResult = true;
			Close();
		}

		/// <summary>
		/// Runs for every close, OK or not, so the layout controller is always closed.
		/// </summary>
		private void WindowClosed(object sender, EventArgs e)
		{
			_cardLayoutController.Close();
		}

		#endregion

		public void ShowMessage(string msg, string caption = null, MessageBoxButton button = MessageBoxButton.OK)
		{
			_uiGlobal.ShowMessage(msg, caption, button, owner: this);
		}

		[Conditional("DEBUG")]
		private void DumpNodes(CardViewNode rootNode)
		{
		}

		/// <summary>
		/// Calls are left out unless DEBUG is defined. Each level adds one "| " prefix, so a node
		/// at layer 2 prints as "| | name: type(element type)" before its children at layer 3.
		/// </summary>
		[Conditional("DEBUG")]
		private static void DumpNode(CardViewNode node, int layer)
		{
			var indent = string.Join("", Enumerable.Repeat("| ", layer));
			Debug.WriteLine(indent + node.Name + ": " + node.NodeType + "(" + (node.CardElement?.GetType().Name ?? "null") + ")" );

			var children = node.Children;
			if (children == null)
			{
				return;
			}

			foreach (var child in children)
			{
				DumpNode(child, layer + 1);
			}
		}
	}
}
