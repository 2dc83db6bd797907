/*
 * Arranges card items, each an optional name label plus an editor element, into WPF grids, either
 * inside item groups or directly in the root grid, and fits that area to the window.
 * SetCardItemList, Resize, Rearrange and ReLayouting can set a Context and then run Layouting, a
 * step counter that LayoutUpdated, called after each WPF layout pass, keeps advancing until it
 * reaches 4 and the context is cleared. Placement first decides a logical column count, then
 * builds an ItemTable of logical cells, then writes real Grid row, column and span values through
 * MarginGrid. Height setters captured during placement run at the height-check step and at the
 * end. The remaining methods read the finished tables and grids to report rectangles, partition
 * lines and navigators.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using DataStructure;
using JetBrains.Annotations;
using UiSupporting;
using UiSupporting.UiUtilities;
using UtilitiesLib;
using UtilitiesLib.Collections;
using UtilitiesLib.Log;

namespace Main.Card.Item.Layouter
{
	// カード項目集配置クラス
	internal class CardItemLayouter
	{
		// 列追加最小幅
		private const double AddingColumnWidthMin = 10d;

		// 行高さ最小
		internal const double RowHeightMin = 17d;

		[NotNull] private static readonly Logger Log = Logger.Get("CardItemLayouter", false);

		/// <summary>
		/// Vertical gradient from top (0,0) to bottom (0,1), nearly transparent at both ends and
		/// solid in the middle band; it fills the rectangle drawn behind the active item's name.
		/// </summary>
		[NotNull] private static readonly Brush NameBackgroundBrush = new LinearGradientBrush(
			new GradientStopCollection()
			{
				new(Color.FromArgb(32, 251, 220, 110), 0),
				new(Color.FromRgb(251, 220, 110), 0.23),
				new(Color.FromRgb(251, 220, 110), 0.75),
				new(Color.FromArgb(32, 251, 220, 110), 1),
			},
			new(0, 0),
			new(0, 1));

		// UI Parent
		[NotNull]
		private readonly Window _window;

		// Layout Rootのスクロールビュー
		[NotNull]
		private readonly ScrollViewer _rootScrollViewer;

		/// <summary>
		/// Root layout grid; its Margin is subtracted from the window size in GetBaseSizeInGrid,
		/// and LayoutUpdated fixes its Width to the end of its last column.
		/// </summary>
		[NotNull]
		private readonly Grid _rootGrid;

		// カード項目管理
		[NotNull]
		private readonly CardItemManager _cardItemManager;

		// 論理列数計算
		private readonly ColumnCountCalculator _columnCountCalculator;

		/// <summary>
		/// A single highlight rectangle shared by all items; UpdateActiveName moves it into
		/// whichever grid holds the active name and copies that name's cell.
		/// </summary>
		[NotNull]
		private readonly FrameworkElement _activeNameRectangle;

		// レイアウト途中にWindow幅/高さが変わったことを取るため
		[CanBeNull] private Context _context;

		/// <summary>
		/// Most recent non-null context, kept after _context is cleared so ReLayouting and the
		/// ShouldAdjust queries can still read the flags of the last layout.
		/// </summary>
		[CanBeNull] private Context _lastValidContext;

		// 可変サイズ項目の高さ設定用デリゲートのリスト
		private readonly List<Action> _minHeightActionList = new();
		/// <summary>
		/// Both lists are cleared and refilled by UpdateResizeActionList on each rearrangement; the
		/// min-height list runs at step 3 of Layouting, the real-height list in LayoutUpdated once
		/// rows are measured.
		/// </summary>
		private readonly List<Action> _realHeightActionList = new();

		/// <summary>
		/// Both are built by SetCardItemList; RearrangeItemsInternal uses the group table when
		/// present and the flat data only otherwise, while column counting, navigators and
		/// partition lines look at both.
		/// </summary>
		[CanBeNull] private GroupTable? _groupData;
		[CanBeNull] private ItemLayoutData? _itemData;

		/// <summary>
		/// Kept so the highlight can be reapplied after a rearrangement moves the name to another
		/// cell.
		/// </summary>
		[CanBeNull] private CardItem? _activecCardItem;

		private string? _lastRowDefs;

		/// <summary>
		/// Size as passed in by the caller, before zoom and margin are removed; exposed as
		/// BaseSize.
		/// </summary>
		private Size _baseSizeInWindow = Size.Empty;

		// 表示領域サイズ と ズームスケール から求めたレイアウトベースサイズ
		private Size _baseSize = Size.Empty;

		/// <summary>
		/// Set by the owner; while false, Resize starts an initializing context instead of a resize
		/// context, and the flag is passed to the column count calculator.
		/// </summary>
		internal bool IsInitialized { get; set; }

		/// <summary>
		/// True only while RearrangeItems runs; reset in a finally block even if placement throws.
		/// </summary>
		internal bool IsRearranging { get; private set; }

		[NotNull]
		private bool HasData => _groupData != null || _itemData != null;

		[NotNull]
		private CardCommonProperty CardCommonProperty => _cardItemManager.CardCommonProperty;

		[NotNull]
		internal Grid RootGrid => _rootGrid;

		// カード項目グループ配置情報
		[CanBeNull]
		internal IList<CardItemGroup> ItemGroupList { get; private set; } = null!;

		// カード項目配置情報
		[CanBeNull]
		internal IList<ICardItem> CardItemList { get; private set; } = null!;

		/// <summary>
		/// When true, no real-height setter is registered, so variable-height items only get their
		/// minimum height.
		/// </summary>
		public bool IsDesign { get; set; }

		/// <summary>
		/// Called with the new margin every time SetRootGridMargin changes the root grid's margin.
		/// </summary>
		[CanBeNull]
		internal Action<Thickness> RootGridMarginChangedAction { get; set; } = null!;

		[NotNull]
		public Size BaseSize => _baseSizeInWindow;

		/// <summary>
		/// True from the moment a context is set until LayoutUpdated finishes and clears it.
		/// </summary>
		public bool IsLayouting => _context != null;

		/// <summary>
		/// Must be set before SetCardItemList, Resize, Rearrange or ReLayouting reach the
		/// window-adjust checks, which dereference it with the null-forgiving operator.
		/// </summary>
		[CanBeNull]
		internal CardLayoutController? LayoutController { get; set; }

		private bool AllowWindowWidthAutoAdjust()
		{
			return LayoutController!.AllowWindowWidthAutoAdjust();
		}

		private bool AllowWindowHeightAutoAdjust()
		{
			return LayoutController!.AllowWindowHeightAutoAdjust();
		}

		/// <summary>
		/// Report the window-adjust flags of the last layout, or false when no layout has run yet.
		/// </summary>
		internal bool ShouldAdjustWindowWidthWhenLastLayout()
		{
			return _lastValidContext?.WindowWidthAdjustable ?? false;
		}

		internal bool ShouldAdjustWindowHeightWhenLastLayout()
		{
			return _lastValidContext?.WindowHeightAdjustable ?? false;
		}

		public CardItemLayouter(
			[NotNull] ScrollViewer rootScrollViewer,
			[NotNull] Grid rootGrid,
			[NotNull] CardItemManager cardItemManager,
			[CanBeNull] CardItemLayouterContent? content)
		{
			_window = rootScrollViewer.FindWindow();

			_rootScrollViewer = rootScrollViewer;
			_rootGrid = rootGrid;
			_cardItemManager = cardItemManager;
			// Restores the column calculator from saved content when there is any; GetContent
			// hands that content back.
			_columnCountCalculator = new(content?.Calculator);

			_activeNameRectangle = new System.Windows.Shapes.Rectangle
			{
				Fill = NameBackgroundBrush,
			};

			// Top is the resting alignment; Layouting switches to Stretch only while the context
			// allows height stretching, and LayoutUpdated restores Top.
			rootGrid.VerticalAlignment = VerticalAlignment.Top;
		}

		[NotNull]
		public CardItemLayouterContent GetContent()
		{
			return new()
			{
				Calculator = _columnCountCalculator.GetContent(),
			};
		}

		/// <summary>
		/// Clearing passes null; only non-null contexts are remembered in _lastValidContext.
		/// </summary>
		private void SetContext(
			[CanBeNull] Context? context)
		{
			_context = context;
			if (context != null)
			{
				_lastValidContext = _context;
			}
		}

		/// <summary>
		/// Group items take precedence over the flat list; with neither, an empty array is
		/// returned.
		/// </summary>
		[NotNull]
		public IEnumerable<ICardItem> GetItems()
		{
			if (_groupData != null)
			{
				return _groupData.CardItemList;
			}
			if (_itemData != null)
			{
				return _itemData.CardItemList;
			}
			return Array.Empty<CardItem>();
		}

		// 各CardItemに保存されたレイアウト結果の辞書を取得
		[CanBeNull]
		public Dictionary<int, CardItemLayoutContent> GetLayoutDictionary()
		{
			// Keyed by each item's layout index, so a later item with the same index overwrites an
			// earlier one; null rather than an empty dictionary when no item has content.
			Dictionary<int, CardItemLayoutContent> dictionary = new();
			foreach (IVariableLayoutItem item in GetItems().OfType<IVariableLayoutItem>())
			{
				CardItemLayoutContent? content = item.GetLayoutContent();
				if (content != null)
				{
					int index = item.GetLayoutItemIndex();
					dictionary[index] = content;
				}
			}
			return dictionary.Count > 0 ? dictionary : null;
		}

		// 各CardItemにレイアウト結果の辞書からレイアウト結果を設定
		public void SetLayoutDictionary(
			[CanBeNull] Dictionary<int, CardItemLayoutContent>? layoutDic)
		{
			// Items whose index has no entry keep their current layout content.
			if (layoutDic == null || layoutDic.Count == 0)
			{
				return;
			}

			foreach (IVariableLayoutItem item in GetItems().OfType<IVariableLayoutItem>())
			{
				int index = item.GetLayoutItemIndex();
				if (layoutDic.TryGetValue(index, out CardItemLayoutContent? content))
				{
					item.SetLayoutContent(content);
				}
			}
		}

		/// <summary>
		/// Starting width is room for two label and editor pairs plus 20, halved only for a very
		/// small record. Example: label MaxWidth 100 and editor Width 200 give 300 per pair and
		/// 620; a table with no child bands, no non-empty link references and three fields each one
		/// column wide and one row high totals 3 rows, under 4, so 310 is returned.
		/// </summary>
		public static double GetInitialWidth(
			[NotNull] ITable table,
            CardRootRecordProperty rootRecordLayoutProperty)
		{
			double nameColumnWidth = CardRootRecordProperty.GetLabelColumnWidthData(rootRecordLayoutProperty).MaxWidth;
			double valueColumnWidth = CardRootRecordProperty.GetEditorColumnWidthData(rootRecordLayoutProperty).Width;
			double onePairWidth = nameColumnWidth + valueColumnWidth;
			double baseWidth = onePairWidth * 2 + 20; // 余裕を持たせる

			// Table reads happen under the database access lock, released by the using block on
			// every return path.
			using (table.Db.BeginAccessLock())
			{
				if (table.GetRootBand().ChildIds.Length > 0)
				{
					return baseWidth;
				}

				if (table.GetLinkRefDictionary().Any(pair => pair.Value.Count > 0))
				{
					return baseWidth;
				}

                // Any field wider than one column keeps the full width at once; otherwise the
                // default row spans are summed.
                int totalRowSpan = 0;
                foreach (var field in table.GetRootFields())
                {
					if (CardItemProperty.GetDefaultColumnSpan(field) != 1)
					{
						return baseWidth;
					}
					totalRowSpan += CardItemProperty.GetDefaultRowSpan(field);
				}
				if (totalRowSpan < 4)
				{
					return baseWidth / 2;
				}

				return baseWidth;
			}
		}

		// コンテント項目毎の論理列数を計算
		private bool UpdateLogicalColumnCount(
			Size baseSize)
		{
			// allOk becomes true when any stored logical column count changes; Resize and
			// LayoutUpdated pass that result on as the rearrange flag.
			bool allOk = false;
			if (_groupData != null)
			{
				// Calculator item data is cleared once here, before any group is counted, not per
				// group.
				_columnCountCalculator.ClearItemData();
				foreach (ItemGroupInfo groupInfo in _groupData.GroupInfoList)
				{
					CardItemGroup itemGroup = groupInfo.ItemGroup;
					CardItemGroupProperty itemGroupProp = itemGroup.CardItemGroupProperty;
					int count = GetLogicalColumnCount(itemGroupProp.PlacementType,
						itemGroupProp.LogicalColumnCountRequest, itemGroup.Children);
					// -1 means Flow placement without a manual request of at least 1, so the count
					// is derived from the group's available width.
					if (count == -1)
					{
						double baseWidth = itemGroup.GetBaseWidth();
						count = CalculateLogicalColumnCount(baseWidth, itemGroup.ContentGrid, itemGroup);
					}

					if (groupInfo.LogicalColumnCount != count)
					{
						allOk = true;
					}
					groupInfo.LogicalColumnCount = count;
				}
			}

			if (_itemData != null)
			{
				int count = GetLogicalColumnCount(CardCommonProperty.PlacementType,
					CardCommonProperty.LogicalColumnCountRequest, _itemData.CardItemList);
				if (count == -1)
				{
					// The flat list is measured against the whole base width and the root grid,
					// with no group.
					count = CalculateLogicalColumnCount(baseSize.Width, _rootGrid, null);
				}
				else
				{
					// A fixed or requested count bypasses the calculator, so its item data is
					// cleared.
					_columnCountCalculator.ClearItemData();
				}

				if (_itemData.LogicalColumnCount != count)
				{
					allOk = true;
				}
				_itemData.LogicalColumnCount = count;
			}

			return allOk;
		}

		/// <summary>
		/// Feeds the calculator the label cell width derived from the widest label column currently
		/// measured, the editor cell width and the left item gap, plus window maximization and
		/// IsInitialized.
		/// </summary>
		private int CalculateLogicalColumnCount(
			double baseWidth,
			[NotNull] Grid itemsGrid,
			CardItemGroup? itemGroup)
		{
			double nameMaxWidth = GetNameMaxWidth(itemsGrid);
			double nameCellWidth = GetLabelColumnWidthData(itemGroup).GetColumnWidth(nameMaxWidth);
			double itemCellWidth = GetEditorColumnWidthData(itemGroup).GetWidth();
			double gapWidth = GetGapMarginWidthInFlow(itemGroup);
			bool isMaximized = _window.WindowState == WindowState.Maximized;
			return _columnCountCalculator.CalculateLogicalColumnCount(
				itemGroup, baseWidth, nameCellWidth, itemCellWidth, gapWidth, isMaximized, IsInitialized);
		}

		private LabelColumnWidthData GetLabelColumnWidthData(CardItemGroup? itemGroup)
		{
			return GridColumnDefinition.GetLabelColumnWidthData(null, itemGroup, _cardItemManager, true);
		}

		private EditorColumnWidthData GetEditorColumnWidthData(CardItemGroup? itemGroup)
		{
			return GridColumnDefinition.GetEditorColumnWidthData(null, itemGroup, _cardItemManager, true);
		}

		/// <summary>
		/// Only the Left component of the found item gap margin is returned.
		/// </summary>
		private double GetGapMarginWidthInFlow([CanBeNull] CardItemGroup? itemGroup)
		{
			return itemGroup.FindProperty<CardElementMargin, IItemGapMarginProperty>(_cardItemManager, true, prop =>
						prop.ItemGapMargin)
						.Left;
		}

		/// <summary>
		/// Flow returns the manual request when it is at least 1 and -1 otherwise; Fix returns the
		/// count implied by item positions; any other placement type throws.
		/// </summary>
		private static int GetLogicalColumnCount(
			ItemPlacementType placementType,
			int logicalColumnCountRequest,
			IEnumerable<ICardItem> cardItems)
		{
			switch (placementType)
			{
			case ItemPlacementType.Flow: // 手動の場合（手動指定）
				if (logicalColumnCountRequest >= 1)
				{
					return logicalColumnCountRequest;
				}
				break;

			case ItemPlacementType.Fix: // フレキシブルの場合
				return GetLogicalColumnCount(cardItems);

			default:
				throw new ArgumentOutOfRangeException(nameof(placementType), placementType, null);
			}
			return -1;
		}

		/// <summary>
		/// Fix placement needs as many columns as the rightmost item end, at least 1. Example: an
		/// item at column 2 with setting span 3 needs 5; a span of 0 or -1 counts as 1, giving 3.
		/// </summary>
		private static int GetLogicalColumnCount(IEnumerable<ICardItem> cardItems)
		{
			int logicalColumnCount = 1;
			foreach (ICardItem cardItem in cardItems)
			{
				int minimumColumnCount = cardItem.Column() + Math.Max(1, cardItem.SettingColumnSpan());
				if (minimumColumnCount > logicalColumnCount)
				{
					logicalColumnCount = minimumColumnCount;
				}
			}
			return logicalColumnCount;
		}

		/// <summary>
		/// A null group asks for the flat list's count; a group not in the table, or no data at
		/// all, gives null.
		/// </summary>
		public int? GetLogicalColumnCountResult(CardItemGroup? itemGroup)
		{
			if (itemGroup == null)
			{
				return _itemData?.LogicalColumnCount;
			}
			ItemGroupInfo? groupInfo = _groupData?.GroupInfoList.FirstOrDefault(i => i.ItemGroup == itemGroup);
			return groupInfo?.LogicalColumnCount;
		}

		/// <summary>
		/// Widest actual width among the label columns; 0 when there are none or before layout has
		/// measured them.
		/// </summary>
		private static double GetNameMaxWidth(
			[NotNull] Grid itemsGrid)
		{
			double max = 0;
			foreach (ColumnDefinition columnDefinition in MarginGrid.GetLabelColumnDefinitions(itemsGrid))
			{
				max = Math.Max(max, columnDefinition.ActualWidth);
			}
			return max;
		}

		// カード項目グループ配置情報とカード項目配置情報をセット
		public void SetCardItemList(
			IList<CardItemGroup> itemGroupList,
			IList<ICardItem> cardItemList,
			[CanBeNull] Dictionary<int, CardItemLayoutContent>? itemsLayoutDic = null)
		{
			// Clearing the active item first hides the highlight before the grids are emptied.
			SetActiveItem(null);
			ItemGroupList = itemGroupList;
			CardItemList = cardItemList;

			// Old children are detached before new tables are built, since a WPF element cannot be
			// added to a new panel while it still has a parent.
			_groupData?.ClearGridChildren();
			_rootGrid.Children.Clear();

			(Infragistics.Windows.Utilities.GetParent(_activeNameRectangle) as Panel)?.Children.Remove(_activeNameRectangle);
			// The rectangle, removed above from whatever panel held it, is re-added collapsed to
			// the root grid so UpdateActiveName later finds it under a Grid.
			_activeNameRectangle.Visibility = Visibility.Collapsed;
			_rootGrid.Children.Add(_activeNameRectangle);

			_groupData = GroupTable.Create(itemGroupList);
			_itemData = ItemLayoutData.Create(cardItemList);

			// Groups supply their own margin; the flat list uses the item edge margin looked up
			// with no group.
			Thickness margin;
			if (itemGroupList != null)
			{
				margin = _groupData.SetGridChildren(_rootGrid, _cardItemManager);
			}
			else
			{
				margin = SetGridChildren(_rootGrid, cardItemList, _cardItemManager, null);
			}
			// RootScrollViewerの高さが足りているのにAutoScrollによって垂直スクロールバーが出ていまうため
			SetRootGridMargin(margin);
			// Saved layout contents are applied after the items are in the grid and before any
			// layout pass.
			SetLayoutDictionary(itemsLayoutDic);
			SetContext(Context.ForInitialize(_window, AllowWindowHeightAutoAdjust()));
			// Layout starts here only when a size is already known; otherwise the initializing
			// context waits for a later Resize or Rearrange to run Layouting.
			if (!_baseSize.IsEmpty)
			{
				UpdateLogicalColumnCount(_baseSize);
				Layouting(true);
			}
		}

		private void SetRootGridMargin(Thickness margin)
		{
			_rootGrid.Margin = margin;
			RootGridMarginChangedAction?.Invoke(margin);
		}

		// 項目領域サイズを設定
		public void SetSize(Size sizeInWindow, CardZoomHelper zoomHelper, bool baseWidthAdjust = false)
		{
			Size sizeInGrid = GetBaseSizeInGrid(sizeInWindow, zoomHelper);
			SetSizeReal(sizeInWindow, sizeInGrid, false, baseWidthAdjust);
		}

		/// <summary>
		/// Converts a window-space size to grid space by dividing by the zoom scale, then
		/// subtracting the root grid margin. Example: 880×600 at zoom 1.1 with margins 10+10 and
		/// 5+5 gives 780 × about 535.45.
		/// </summary>
		private Size GetBaseSizeInGrid(Size sizeInWindow, CardZoomHelper zoomHelper)
		{
			double baseWidthMargin = _rootGrid.Margin.Left + _rootGrid.Margin.Right;
			double baseHeightMargin = _rootGrid.Margin.Top + _rootGrid.Margin.Bottom;
			double zoomScale = zoomHelper.GetZoomScale();
			return new Size(
				sizeInWindow.Width / zoomScale - baseWidthMargin,
				sizeInWindow.Height / zoomScale - baseHeightMargin);
		}

		/// <summary>
		/// Stores both sizes; with baseWidthAdjust the column calculator's base width is also
		/// updated, taking window maximization into account.
		/// </summary>
		private void SetSizeReal(Size sizeInWindow, Size size, bool inner, bool baseWidthAdjust = false)
		{
			_baseSizeInWindow = sizeInWindow;
			_baseSize = size;

			if (baseWidthAdjust)
			{
				bool windowMaximized = _window.WindowState == WindowState.Maximized;
				_columnCountCalculator.UpdateBaseWidth(size.Width, windowMaximized);
			}
		}

		// 項目領域サイズを変更
		public void Resize(Size sizeInWindow, CardZoomHelper zoomHelper, bool windowWidthChanged)
		{
			Size sizeInGrid = GetBaseSizeInGrid(sizeInWindow, zoomHelper);
			// A resize that leaves the grid-space size equal within UiDefs tolerance does nothing,
			// not even a column recount.
			if (LengthEquals(_baseSize.Width, sizeInGrid.Width) &&
				LengthEquals(_baseSize.Height, sizeInGrid.Height))
			{
				return;
			}

			// Columns are counted before the context is chosen so the resize context knows whether
			// the count changed.
			bool completed = UpdateLogicalColumnCount(sizeInGrid);

			// An initializing context already in progress is kept so its first layout completes;
			// otherwise a resize context is built, or a fresh initializing one when the owner has
			// not yet set IsInitialized.
			if (_context == null || !_context.Initializing)
			{
				if (IsInitialized)
				{
					// _baseSize still holds the previous size here, because SetSizeReal runs
					// afterwards; ForResize compares it with the new width and height.
					SetContext(Context.ForResize(_window, _baseSize, sizeInGrid.Width, sizeInGrid.Height,
						windowWidthChanged, completed, AllowWindowHeightAutoAdjust()));
				}
				else
				{
					SetContext(Context.ForInitialize(_window, AllowWindowHeightAutoAdjust()));
				}
			}

			SetSizeReal(sizeInWindow, sizeInGrid, true);
			Layouting(completed);
		}

		/// <summary>
		/// Forces a full rearrangement under an initializing context, without recounting columns
		/// and whether or not the size changed.
		/// </summary>
		public void Rearrange(Size sizeInWindow, CardZoomHelper zoomHelper)
		{
			Size sizeInGrid = GetBaseSizeInGrid(sizeInWindow, zoomHelper);
			SetContext(Context.ForInitialize(_window, AllowWindowHeightAutoAdjust()));
			SetSizeReal(sizeInWindow, sizeInGrid, true);
			Layouting(true);
		}

		/// <summary>
		/// Second pass after the window has tried to fit the layout; skipped while a layout is
		/// running or before any layout has run.
		/// </summary>
		public void ReLayouting(SizeAdjustResult adjustResult, bool isWindowMaximized)
		{
			if (_context != null)
			{
				return;
			}

			Context? context = _lastValidContext;
			if (context == null)
			{
				return;
			}

			bool windowWidthIncomplete = adjustResult.WidthIncomplete;
			bool windowHeightIncomplete = adjustResult.HeightIncomplete;

			bool shouldReLayout;
			// Maximized: re-run once if the window adjustment did not complete. Otherwise re-run
			// once for an incomplete width, or for an incomplete height when scrolling was not yet
			// allowed. Example: height incomplete with VerticalScrollBarRequired false re-runs
			// with the scroll bar enabled.
			if (isWindowMaximized)
			{
				shouldReLayout = !adjustResult.IsCompleted && !context.ReLayout;
			}
			else
			{
				shouldReLayout =
					(windowWidthIncomplete && !context.ReLayout) ||
					(windowHeightIncomplete && !context.VerticalScrollBarRequired);
			}
			if (!shouldReLayout)
			{
				return;
			}

			bool verticalScrollBarRequired;
			if (isWindowMaximized)
			{
				verticalScrollBarRequired = true;
			}
			else
			{
				// Keeps an earlier scroll bar requirement, or adds one when the height did not
				// fit.
				verticalScrollBarRequired = context.VerticalScrollBarRequired ||
					(windowHeightIncomplete && !context.VerticalScrollBarRequired);
			}
			// The new context keeps the old flags but is marked ReLayout, which stops a further
			// width or maximized re-run.
			SetContext(Context.ForReLayouting(context, verticalScrollBarRequired));
			Layouting(true);
		}

		/// <summary>
		/// Step machine over the current context: 0 not started, 1 react to a UI change, 2
		/// rearrange items, 3 check heights, 4 settled. Returns true only when the layout is
		/// already settled on entry or needs no height work; a pass that rearranges or checks
		/// heights returns false, and the next LayoutUpdated call, arriving at step 4, returns true
		/// and finishes. Requires a non-null context.
		/// </summary>
		private bool Layouting(bool rearrange)
		{
			// UI反応時
			if (_context!.LayoutingStep < 1)
			{
				// A fresh context is lifted to step 1 so a plain UI change is handled.
				_context.LayoutingStep = 1;
			}

			// 論理列数が変わった場合
			if (rearrange)
			{
				// A changed column count, or a forced rearrange, restarts at step 2 even from a
				// settled layout.
				_context.LayoutingStep = 2;
			}

			// レイアウト確定 設定値の再現性を保証する
			if (_context.LayoutingStep >= 4)
			{
				// Once settled, nothing is touched, so repeated LayoutUpdated calls leave the
				// applied settings as they are.
				return true;
			}

			// The grid takes the viewport width with no horizontal scrolling and no fixed width,
			// so columns are measured against the available width; LayoutUpdated later fixes the
			// width and can re-enable horizontal scrolling.
			_rootGrid.HorizontalAlignment = HorizontalAlignment.Stretch;
			_rootScrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
			_rootGrid.ClearValue(FrameworkElement.WidthProperty);

			// Stretch stays until LayoutUpdated resets alignment to Top, so a later step-1 pass
			// still sees it and does height work.
			if (_context.IsGridHeightStretchable)
			{
				_rootGrid.VerticalAlignment = VerticalAlignment.Stretch;
			}
			// Vertical scrolling is disabled unless the context requires it, which keeps the
			// grid's height laid out within the viewport.
			_rootScrollViewer.VerticalScrollBarVisibility = GetScrollBarVisibility(_context.VerticalScrollBarRequired);

			// 高さ調整の必要がない場合
			if (_context.LayoutingStep == 1 && _rootGrid.VerticalAlignment != VerticalAlignment.Stretch)
			{
				// Step 1 without stretching needs no height recalculation and settles at once.
				_context.LayoutingStep = 4;
				return true;
			}

			// 再配置を行う場合
			if (_context.LayoutingStep == 2)
			{
				// The highlight is reapplied because rearrangement rewrote every name's grid
				// position.
				RearrangeItems();
				SetActiveItem(_activecCardItem);
			}

			// 縦幅確認
			_context.LayoutingStep = 3;
			// A LayoutException from any min-height setter leaves the step at 3 and returns false,
			// so the next LayoutUpdated repeats the height check.
			if (IsItemHeightCalculating() && !SetMinHeight())
			{
				return false;
			}

			// レイアウト確定
			_context.LayoutingStep = 4;
			// Returns false even though settled, so the caller waits for the next layout pass
			// before reading measured sizes.
			return false;
		}

		/// <summary>
		/// Auto shows the bar only on overflow; Disabled also limits the content to the viewport
		/// size.
		/// </summary>
		private static ScrollBarVisibility GetScrollBarVisibility(
			bool required)
		{
			return required ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
		}

		// コンテント項目配置完了時
		public LayoutUpdatedResult? LayoutUpdated()
		{
			// With no layout in progress only the last valid context is reported.
			if (_context == null || _context.LayoutingStep == 0)
			{
				return new(null, _lastValidContext);
			}

			// Recounting with the current size restarts rearrangement when measured label widths
			// changed the count.
			bool completed = UpdateLogicalColumnCount(_baseSize);
			if (!Layouting(completed))
			{
				return null;
			}

			// Row heights are final now, so expandable items receive the summed actual height of
			// their rows.
			if (IsItemHeightCalculating())
			{
				SetRealHeight();
			}
			UpdateNameToolTips();

			// From here the grid is pinned to its measured width and aligned left.
			_rootGrid.HorizontalAlignment = HorizontalAlignment.Left;

			double rootGridWidth = SetGridWidthByActual(_rootGrid, _rootScrollViewer);
			// 垂直スクロールバーの表示によって横スクロールバーが必要になったら、
			// 項目領域を横スクロールバーが表示される幅にして、横スクロールバーを必要な状態にする
			if (_rootScrollViewer.ActualWidth < rootGridWidth)
			{
				_rootScrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
			}

			// Restore the resting state; the result carries the finished context before it is
			// cleared.
			_rootGrid.VerticalAlignment = VerticalAlignment.Top;
			_rootScrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
			LayoutUpdatedResult result = new(_context, _lastValidContext);
			SetContext(null);
			return result;
		}

		public static Size GetGridActualSize(
			[NotNull] Grid grid,
			[NotNull] UIElement baseElement)
		{
			// Content end is the last column's and row's offset plus actual size, or the grid's
			// ActualWidth and ActualHeight when there are no definitions; margins are added and
			// both corners are translated into baseElement so any scaling between them is
			// included.
			ColumnDefinition? col = grid.ColumnDefinitions.LastOrDefault();
			double width = (col?.Offset + col?.ActualWidth ?? grid.ActualWidth)
				+ grid.Margin.Left + grid.Margin.Right;

			RowDefinition? row = grid.RowDefinitions.LastOrDefault();
			double height = (row?.Offset + row?.ActualHeight ?? grid.ActualHeight)
				+ grid.Margin.Top + grid.Margin.Bottom;

			// ScrollViewerのActualWidthがサイズ調整で変わっていない
			Point leftUp = grid.TranslatePoint(new(0, 0), baseElement);
			Point rightBottom = grid.TranslatePoint(new(width, height), baseElement);
			return new(rightBottom.X - leftUp.X, rightBottom.Y - leftUp.Y);
		}

		// ScrollViewerの幅を収まらない横幅に変える
		private static double SetGridWidthByActual(
			[NotNull] Grid grid,
			[NotNull] UIElement baseElement)
		{
			// Fixes the grid Width to its content end and returns that width in baseElement's
			// coordinates plus the untranslated left and right margins; LayoutUpdated compares
			// this with the scroll viewer's width.
			ColumnDefinition? col = grid.ColumnDefinitions.LastOrDefault();
			double width = col?.Offset + col?.ActualWidth ?? grid.ActualWidth;

			// ScrollViewerのActualWidthがサイズ調整で変わっていない
			grid.Width = width;
			Point point1 = grid.TranslatePoint(new(0, 0), baseElement);
			Point point2 = grid.TranslatePoint(new(width, 0), baseElement);
			double gridActualWidth = point2.X - point1.X;
			return gridActualWidth + grid.Margin.Left + grid.Margin.Right;
		}

		// SetGridWidthByActualの縦方向
		private static void SetGridHeightByActual(
			[NotNull] Grid grid)
		{
			RowDefinition row = grid.RowDefinitions.LastOrDefault();
			double height = row?.Offset + row?.ActualHeight ?? grid.ActualHeight;
			grid.Height = height;
		}

		/// <summary>
		/// Height work is needed when the context stretches the grid, during initialization, or
		/// while the grid is still stretched from an earlier pass.
		/// </summary>
		private bool IsItemHeightCalculating()
		{
			return _context!.IsGridHeightStretchable || _context.Initializing ||
				_rootGrid.VerticalAlignment == VerticalAlignment.Stretch;
		}

		private void RearrangeItems()
		{
			IsRearranging = true;
			try
			{
				RearrangeItemsInternal();
			}
			finally
			{
				IsRearranging = false;
			}
		}

		private void RearrangeItemsInternal()
		{
			// A GroupTable without counts, or flat data with count 0, means no size has been
			// applied yet.
			if (!HasData ||
				_groupData?.IsLogicalColumnCountSet == false ||
				_itemData?.LogicalColumnCount == 0)
			{
				// Loadedが先に呼ばれた場合だけ
				// サイズ確定前
				return;
			}

			// Both setter lists are rebuilt from scratch for the new placement.
			_minHeightActionList.Clear();
			_realHeightActionList.Clear();

			if (_groupData != null)
			{
				RearrangeGroupData(_groupData);
			}
			else if (_itemData != null)
			{
				RearrangeItemData(_itemData, _rootGrid);
			}
		}

		/// <summary>
		/// Each group is placed in its own content grid with its own placement type and column
		/// definitions; table-wide column widths are set only after all groups are placed.
		/// </summary>
		private void RearrangeGroupData(GroupTable groupTable)
		{
			foreach (ItemGroupInfo groupInfo in groupTable.GroupInfoList)
			{
				CardItemGroup itemGroup = groupInfo.ItemGroup;
				List<ICardItem> cardItemList = itemGroup.Children;
				int count = groupInfo.LogicalColumnCount;
				CardItemGroupProperty prop = itemGroup.CardItemGroupProperty;
				Grid itemsGrid = itemGroup.ContentGrid;
				var itemTable = RearrangeReal(prop.PlacementType, cardItemList, count, itemsGrid, itemGroup,
					prop.GridColumnDefinitions);
				groupInfo.ItemTable = itemTable;
			}

			groupTable.SetColumnWidth();
		}

		private void RearrangeItemData(ItemLayoutData layoutData, Grid itemsGrid)
		{
			var placementType = CardCommonProperty.PlacementType;
			IList<ICardItem> cardItemList = layoutData.CardItemList;
			int count = layoutData.LogicalColumnCount;
			layoutData.ItemTable = RearrangeReal(placementType, cardItemList, count, itemsGrid, null,
				CardCommonProperty.GridColumnDefinitions);
		}

		/// <summary>
		/// Fix uses each item's own Column and Row; Flow packs items in order. The resulting table
		/// then drives, in this order, the Grid attached positions, the grid's row and column
		/// definitions, the height setters and each item's Rearranged notification.
		/// </summary>
		private ItemTable RearrangeReal(
			ItemPlacementType placementType,
			IList<ICardItem> cardItemList,
			int logicalColumnCount,
			Grid itemsGrid,
			CardItemGroup? itemGroup,
			GridColumnDefinitions gridColumnDefinitions)
		{
			// 配置位置計算
			ItemTable itemTable = placementType is ItemPlacementType.Fix
				? GetItemTable(logicalColumnCount, cardItemList)
				: CalculateItemTable(logicalColumnCount, cardItemList);

			// 各CardItemの論理行列位置情報設定
			SetItemPositions(logicalColumnCount, itemTable);

			// 表示領域に行列定義を設定
			MarginGrid.SetGridDefinitions(
				cardItemList, logicalColumnCount,
				itemTable, itemsGrid,
				gridColumnDefinitions, itemGroup, _cardItemManager);

			// 可変サイズ項目サイズ変更用デリゲート設定
			UpdateResizeActionList(logicalColumnCount, itemTable, itemsGrid);

			InvokeRearranged(cardItemList);

			return itemTable;
		}

		// カード項目配置完了通知
		private void InvokeRearranged(IList<ICardItem> cardItemList)
		{
			foreach (ICardItem cardItem in cardItemList)
			{
				cardItem.Rearranged();
			}
		}

		// 可変サイズ項目の最小高さを設定
		private bool SetMinHeight()
		{
			// Every setter runs even after a failure; one LayoutException is enough to report
			// false, while other exceptions propagate.
			bool allOk = true;
			foreach (Action minHeightAction in _minHeightActionList)
			{
				try
				{
					minHeightAction();
				}
				catch (LayoutException)
				{
					allOk = false;
				}
			}
			return allOk;
		}

		private void UpdateNameToolTips()
		{
			foreach (ICardItem cardItem in GetItems())
			{
				TextBlock? name = cardItem.Name;
				if (name != null)
				{
					ColumnDefinition? parentColumn = CardItemGroup.GetParentColumnDefinition(name);
					double width = name.ActualWidth + name.Margin.Left + name.Margin.Right;
					// A name gets its text as a tooltip only when its width plus margins exceeds
					// its column by more than 0.01; a null parent column makes the comparison
					// false, so no tooltip.
					name.ToolTip = parentColumn?.ActualWidth < width - 0.01 ? name.Text : null;
				}
			}
		}

		private void SetRealHeight()
		{
			foreach (Action realHeightAction in _realHeightActionList)
			{
				realHeightAction();
			}
		}

		// 配置位置計算
		private static ItemTable CalculateItemTable(
			int logicalColumnCount,
			IEnumerable<ICardItem> cardItemList)
		{
			// Flow packing moves a cursor left to right and wraps rows. Example with 3 columns and
			// blocks of span 2, 2, 1: the first goes to (0,0) and the cursor to column 2; the
			// second does not fit there since 2+2>3, so it wraps to (0,1); the third fills (2,1),
			// leaving (2,0) empty.
			ItemTable itemTable = new();
			int col = 0;
			int row = 0;

			foreach (ItemBlock itemBlock in ItemBlock.GetList(cardItemList, logicalColumnCount))
			{
				int colSpan = itemBlock.GetLogicalColumnSpan();
				int rowSpan = itemBlock.GetLogicalRowSpan();

				// A left-anchored block starts a new row unless the cursor is already at column 0,
				// then moves down past rows whose cells are taken.
				if (itemBlock.IsLeft)
				{
					// 左端から配置
					if (col > 0)
					{
						col = 0;
						row++;
					}

					// 空いている行まで進む
					while (!IsEmpty(itemTable, col, row, colSpan, logicalColumnCount))
					{
						row++;
					}
				}
				else
				{
					// 空いているところに配置
					while (!IsEmpty(itemTable, col, row, colSpan, logicalColumnCount))
					{
						if (++col >= logicalColumnCount)
						{
							col = 0;
							row++;
						}
					}
				}
				itemBlock.Update(itemTable, col, row, colSpan, rowSpan);

				// 途中に空きができるかもしれないが、次のブロックが埋めてくれる
				if (itemBlock.IsRight)
				{
					// 残りの未着手分を飛ばして右端に配置
					int width = logicalColumnCount - (col + colSpan);
					// A right-anchored block disables the cells to its right for its whole row
					// span, so nothing else is packed beside it, and the next block starts on the
					// following row.
					SetDisabled(itemTable, col + colSpan, row, width, rowSpan);
					col = 0;
					row++;
				}
				else
				{
					// Otherwise move past the block, wrapping when the row is full.
					col += colSpan;
					if (col >= logicalColumnCount)
					{
						col = 0;
						row++;
					}
				}
			}

			itemTable.Complete();
			return itemTable;
		}

		// 配置位置計算（レイアウト位置指定型）
		private static ItemTable GetItemTable(
			int logicalColumnCount,
			IList<ICardItem> cardItemList)
		{
			// Two passes: every item is written at its own cell first, then spans are connected,
			// so a span stops at any cell claimed by another item regardless of list order.
			ItemTable itemTable = new();

			// 論理位置を表に書く
			foreach (ICardItem cardItem in cardItemList)
			{
				int col = cardItem.Column();
				int row = cardItem.Row();
				SetCardItem(itemTable, col, row, cardItem);
			}

			// 表に格納する場所を特定
			foreach (ICardItem cardItem in cardItemList)
			{
				int col = cardItem.Column();
				int row = cardItem.Row();
				// Column span is clipped to the row end; row span is taken as set.
				int colSpan = GetLogicalColumnSpan(cardItem, logicalColumnCount);
				int rowSpan = GetLogicalRowSpan(cardItem);
				SetConnect(itemTable, col, row, colSpan, rowSpan, cardItem);
			}

			itemTable.Complete();
			return itemTable;
		}

		/// <summary>
		/// A negative setting span, or one running past the last column, is clipped to end exactly
		/// at the last column; columnSpec replaces the item's own column. Example: count 4, column
		/// 2, span 3 or -1 gives 2; span 1 stays 1.
		/// </summary>
		internal static int GetLogicalColumnSpan(
			ICardItem cardItem,
			int logicalColumnCount,
			int? columnSpec = null)
		{
			int col = columnSpec ?? cardItem.Column();
			int span = cardItem.SettingColumnSpan();
			if (span < 0 || col + span > logicalColumnCount)
			{
				span = logicalColumnCount - col;
			}

			return span;
		}

		internal static int GetLogicalRowSpan(
			ICardItem cardItem)
		{
			return cardItem.SettingRowSpan();
		}

		/// <summary>
		/// False when the span would pass the right edge or any cell in that one row is taken; rows
		/// below are not checked.
		/// </summary>
		private static bool IsEmpty(
			ItemTable itemTable,
			int col, int row, int colSpan, int columnCount)
		{
			if (col + colSpan > columnCount)
			{
				return false;
			}

			for (int i = 0; i < colSpan; i++)
			{
				if (!itemTable[row][col + i].IsEmpty)
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Marks a rectangle of cells so packing treats them as taken; a zero width or row span
		/// marks nothing.
		/// </summary>
		private static void SetDisabled(
			ItemTable itemTable,
			int col, int row, int colSpan, int rowSpan)
		{
			for (int r = 0; r < rowSpan; r++)
			{
				for (int c = 0; c < colSpan; c++)
				{
					itemTable[row + r][col + c].SetDisabled();
				}
			}
		}

		internal static void SetCardItem(
			ItemTable itemTable,
			int col, int row,
			ICardItem cardItem)
		{
			itemTable[row][col].SetItem(cardItem);
		}

		/// <summary>
		/// Links cells covered by an item back to it with their offsets from its origin. The
		/// horizontal run stops at the first taken cell after the origin and narrows the span to
		/// that width; each further row is linked only if all its cells are free, and the first
		/// blocked row ends the vertical run. Example: span 3×2 at (0,0) with (2,0) taken links
		/// (0,0), (1,0), then (0,1) and (1,1) if both are free.
		/// </summary>
		internal static void SetConnect(
			ItemTable itemTable,
			int col, int row, int colSpan, int rowSpan,
			ICardItem cardItem)
		{
			if (colSpan == 1 && rowSpan == 1)
			{
				// 単一セルは接続なし
				return;
			}

			// 列方向連結数確認
			for (int c = 0; c < colSpan; c++)
			{
				ItemInfo info = itemTable[row][col + c];
				// The origin cell already holds the item from SetCardItem, so only cells after it
				// are checked for emptiness.
				if (c > 0 && !info.IsEmpty)
				{
					colSpan = c;
					break;
				}
				info.SetConnect(cardItem, c, 0);
			}

			// 行方向連結数確認
			for (int r = 1; r < rowSpan; r++)
			{
				for (int c = 0; c < colSpan; c++)
				{
					if (!itemTable[row + r][col + c].IsEmpty)
					{
						return;
					}
				}

				for (int c = 0; c < colSpan; c++)
				{
					itemTable[row + r][col + c].SetConnect(cardItem, c, r);
				}
			}
		}

		// CardItemのレイアウト情報を設定
		private static void SetItemPositions(
			int logicalColumns, ItemTable itemTable)
		{
			// Each cell with a non-null Item produces one SetPosition call with that cell's
			// logical coordinates.
			for (int row = 0, rowCount = itemTable.Count; row < rowCount; row++)
			{
				for (int col = 0; col < logicalColumns; col++)
				{
					ICardItem? cardItem = itemTable[row][col].Item;
					if (cardItem != null)
					{
						SetPosition(cardItem, col, row, logicalColumns, itemTable);
					}
				}
			}
		}

		/// <summary>
		/// Converts a logical cell to real grid cells through MarginGrid. A name takes one real
		/// column at the start of the cell and the editor the rest. Example: a real span of 5 with
		/// a name puts the name in 1 column and the editor in 4, starting one column further right;
		/// without a name the editor takes all 5.
		/// </summary>
		private static void SetPosition(
			ICardItem cardItem,
			int logicalColumn, int logicalRow,
			int logicalColumnCount, ItemTable itemTable)
		{
			int realColumn = GetRealColumn(logicalColumn);
			int realRow = GetRealRow(logicalRow);
			int realColSpan = GetRealColSpan(cardItem.LocatedColumnSpan(itemTable), logicalColumnCount);
			int realRowSpan = GetRealRowSpan(cardItem.LocatedRowSpan(itemTable));
			int realColOffset;

			if (cardItem.Name != null)
			{
				realColOffset = 1;
				SetPosition(cardItem.Name, realColumn, realRow, realColOffset, realRowSpan);
			}
			else
			{
				realColOffset = 0;
			}

			if (cardItem.Element != null)
			{
				SetPosition(cardItem.Element,
					realColumn + realColOffset, realRow, realColSpan - realColOffset, realRowSpan);
			}
		}

		private static int GetRealColumn(int logicalColumn)
		{
			return MarginGrid.GetRealColumn(logicalColumn);
		}

		private static int GetRealRow(int logicalRow)
		{
			return MarginGrid.GetRealRow(logicalRow);
		}

		private static int GetRealColSpan(
			int logicalColumnSpan,
			int logicalColumnCount)
		{
			return MarginGrid.GetRealColSpan(logicalColumnSpan, logicalColumnCount);
		}

		private static int GetRealRowSpan(int logicalRowSpan)
		{
			return MarginGrid.GetRealRowSpan(logicalRowSpan);
		}

		private static int GetLogicalColumn(int realColumn)
		{
			return MarginGrid.GetLogicalColumn(realColumn, true);
		}

		private static int GetLogicalRow(int realRow)
		{
			return MarginGrid.GetLogicalRow(realRow, true);
		}

		/// <summary>
		/// Writes the four Grid attached values, which take effect only while the element is a
		/// child of a Grid.
		/// </summary>
		private static void SetPosition(
			DependencyObject obj,
			int realColumn, int realRow, int realColSpan, int realRowSpan)
		{
			obj.SetValue(Grid.ColumnProperty, realColumn);
			obj.SetValue(Grid.RowProperty, realRow);
			obj.SetValue(Grid.ColumnSpanProperty, realColSpan);
			obj.SetValue(Grid.RowSpanProperty, realRowSpan);
		}

		// 可変サイズ項目設定用デリゲート作成
		private void UpdateResizeActionList(
			int logicalColumnCount, [NotNull] ItemTable itemTable, [NotNull] Grid itemsGrid)
		{
			for (int rowIndex = 0, rowCount = itemTable.Count; rowIndex < rowCount; rowIndex++)
			{
				FlexibleList<ItemInfo> itemInfoRow = itemTable[rowIndex];
				for (int colIndex = 0; colIndex < logicalColumnCount; colIndex++)
				{
					ICardItem? cardItem = itemInfoRow[colIndex].Item;
					if (cardItem != null && cardItem.IsHeightVariable())
					{
						// Captured per item so the deferred setter uses this placement's row span.
						int locatedRowSpan = cardItem.LocatedRowSpan(itemTable);
						_minHeightActionList.Add(() =>
						{
							cardItem.SetMinHeight(locatedRowSpan);
						});

						// Items that cannot grow, and every item in design mode, only receive a
						// minimum height.
						if (IsDesign || !cardItem.IsHeightExpandable())
						{
							continue;
						}

						// Real row range from startRow up to, not including, endRow, converted
						// from the logical rows the item occupies.
						int startRow = GetRealRow(rowIndex);
						int endRow = MarginGrid.GetRealRowEnd(rowIndex, cardItem.LocatedRowSpan(itemTable));

						_realHeightActionList.Add(() =>
						{
							double height = GetActualHeight(itemsGrid.RowDefinitions, startRow, endRow);
							cardItem.SetHeight(height);
						});
					}
				}
			}
		}

		/// <summary>
		/// Sums ActualHeight over rows startRow to endRow-1; 0 when the range is empty.
		/// </summary>
		private static double GetActualHeight(
			RowDefinitionCollection rowDefinitions,
			int startRow, int endRow)
		{
			double totalHeight = 0;
			for (int rowIndex = startRow; rowIndex < endRow; rowIndex++)
			{
				RowDefinition rowDefinition = rowDefinitions[rowIndex];
				totalHeight += rowDefinition.ActualHeight;
			}
			return totalHeight;
		}

		// カード項目をグリッドに格納
		internal static Thickness SetGridChildren(
			[NotNull] Grid grid,
			IEnumerable<ICardItem>? cardItems,
			CardItemManager cardItemManager,
			[CanBeNull] CardItemGroup? itemGroup)
		{
			// Adds each item's name and then its editor to the grid; the returned margin is the
			// item edge margin found for itemGroup, whether or not items were added.
			if (cardItems != null)
			{
				foreach (ICardItem cardItem in cardItems)
				{
					if (cardItem.Name != null)
					{
						grid.Children.Add(cardItem.Name);
					}

					if (cardItem.Element != null)
					{
						grid.Children.Add(cardItem.Element);
					}
				}
			}

			return itemGroup.FindProperty<CardElementMargin, IItemEdgeMarginProperty>(
				cardItemManager, true, prop => prop.ItemEdgeMargin).GetMargin();
		}

		private static bool LengthEquals(double len1, double len2)
		{
			return UiDefs.LengthEquals(len1, len2);
		}

		/// <summary>
		/// Yields one navigator per group with the requested placement type, then one for the flat
		/// list if its placement matches; each starts with EmptyPoint.
		/// </summary>
		internal IEnumerable<CardItemNavigator> GetCardItemNavigators(ItemPlacementType placementType)
		{
			if (_groupData != null)
			{
				foreach (ItemGroupInfo groupInfo in _groupData.GroupInfoList)
				{
					CardItemGroup itemGroup = groupInfo.ItemGroup;
					if (placementType == itemGroup.CardItemGroupProperty.PlacementType)
					{
						yield return new(CardItemNavigator.EmptyPoint,
							itemGroup.ContentGrid, groupInfo.ItemTable, groupInfo.LogicalColumnCount,
							placementType, itemGroup, _rootGrid);
					}
				}
			}
			if (_itemData != null && placementType == CardCommonProperty.PlacementType)
			{
				yield return new(CardItemNavigator.EmptyPoint,
					_rootGrid, _itemData.ItemTable, _itemData.LogicalColumnCount,
					placementType, null, _rootGrid);
			}
		}

		internal CardItemNavigator? GetCardItemNavigator(CardItemGroup? itemGroup)
		{
			if (_groupData != null)
			{
				// With a group table, an unknown group gives null even when flat data exists.
				ItemGroupInfo? groupInfo = _groupData.GroupInfoList.FirstOrDefault(i => i.ItemGroup == itemGroup);
				if (groupInfo == null)
				{
					return null;
				}
				return new(CardItemNavigator.EmptyPoint,
					itemGroup!.ContentGrid, groupInfo.ItemTable, groupInfo.LogicalColumnCount,
					itemGroup.CardItemGroupProperty.PlacementType, itemGroup, _rootGrid);
			}
			if (_itemData != null)
			{
				return new(CardItemNavigator.EmptyPoint,
					_rootGrid, _itemData.ItemTable, _itemData.LogicalColumnCount,
					CardCommonProperty.PlacementType, null, _rootGrid);
			}
			return null;
		}

		internal CardItemNavigator? GetCardItemNavigator(Point point)
		{
			if (point == CardItemNavigator.EmptyPoint)
			{
				return null;
			}
			if (_groupData != null)
			{
				// A point inside a group is translated into that group's content grid; otherwise
				// the flat list is used when it exists.
				ItemGroupInfo? groupInfo = _groupData.FindItemGroupInfo(_rootGrid, point);
				if (groupInfo != null)
				{
					CardItemGroup itemGroup = groupInfo.ItemGroup;
					return new(_rootGrid.TranslatePoint(point, itemGroup.ContentGrid), itemGroup.ContentGrid,
						groupInfo.ItemTable, groupInfo.LogicalColumnCount,
						itemGroup.CardItemGroupProperty.PlacementType, itemGroup, _rootGrid);
				}
			}
			if (_itemData != null)
			{
				return new(point, _rootGrid, _itemData.ItemTable, _itemData.LogicalColumnCount,
					CardCommonProperty.PlacementType, null, _rootGrid);
			}
			return null;
		}

		// RootPanelからのカード要素の配置情報取得
		internal CardItemGridInfo? GetGridInfo(ICardElement cardElement)
		{
			// Null for any element that is not a CardItem; the grid info is still built.
			CardItem? cardItem = cardElement as CardItem;
			if (_groupData != null)
			{
				ItemGroupInfo? groupInfo = _groupData.FindItemGroupInfo(cardElement);
				if (groupInfo != null)
				{
					CardItemGroup itemGroup = groupInfo.ItemGroup;
					return new(cardItem, itemGroup.ContentGrid, groupInfo.ItemTable, itemGroup, _rootGrid);
				}
			}
			if (_itemData != null)
			{
				return new(cardItem, _rootGrid, _itemData.ItemTable, null, _rootGrid);
			}
			return null;
		}

		/// <summary>
		/// Resolves a point to the cell under it. With no target cell, the group itself is returned
		/// only when its rectangle is non-empty and the point lies outside its content grid;
		/// otherwise the rectangle comes from the editor element under the point, else the item's
		/// located cells, else one empty cell.
		/// </summary>
		internal ItemLocationInfo? GetItemLocationInfo(Point point)
		{
			CardItemNavigator? cardItemNavigator = GetCardItemNavigator(point);
			if (cardItemNavigator == null)
			{
				return null;
			}

			Location? location = cardItemNavigator.GetTargetLocation(false);
			if (location == null)
			{
				Rect groupRect = cardItemNavigator.GetCardItemGroupRect();
				if (groupRect.IsEmpty || cardItemNavigator.IsInContentGrid())
				{
					return null;
				}
				return new()
				{
					CardElement = cardItemNavigator.CardItemGroup,
					Rect = groupRect
				};
			}

			ICardItem? cardItem = cardItemNavigator.GetCardItem(location, true);
			FrameworkElement? editorElement = cardItemNavigator.FindEditorElement(cardItem, point);

			Rect rect;
			if (editorElement != null)
			{
				rect = GetElementRect(_rootGrid, editorElement);
			}
			else if (cardItem != null)
			{
				rect = cardItemNavigator.GetCardItemLocatedRect(location);
			}
			else
			{
				rect = cardItemNavigator.GetLocationRect(location, 1, 1);
			}
			return new()
			{
				CardElement = cardItem,
				EditorElement = editorElement,
				Rect = rect
			};
		}

		/// <summary>
		/// Rectangle of one logical column or row spanning the full height or width of its group,
		/// or of the root grid, in root grid coordinates; null when the grid has no such
		/// definitions yet. gridHeaderBlock must not be null.
		/// </summary>
		internal Rect? GetColumnOrRowRect(GridHeaderBlockInfo? gridHeaderBlock, RectSubInfo? subInfo)
		{
			CardItemGroup? itemGroup = gridHeaderBlock!.CardItemGroup;
			Grid itemsGrid;
			UIElement groupElement;
			if (itemGroup != null)
			{
				itemsGrid = itemGroup.ContentGrid;
				groupElement = itemGroup.Element;
			}
			else
			{
				itemsGrid = _rootGrid;
				groupElement = _rootGrid;
			}
			var rectByGroup = GetColumnOrRowRectByGroup(
				itemsGrid, groupElement, gridHeaderBlock.IsHorizontal, gridHeaderBlock.Index, subInfo);
			if (rectByGroup == null)
			{
				return null;
			}
			return new(
				groupElement.TranslatePoint(rectByGroup.Value.Location, _rootGrid),
				rectByGroup.Value.Size);
		}

		private static Rect? GetColumnOrRowRectByGroup(
			Grid itemsGrid, UIElement groupElement,
			bool isHorizontal, int index, RectSubInfo? subInfo)
		{
			if (isHorizontal)
			{
				int startCol = GetRealColumn(index);
				// endCol is the last real column of that one logical column, inclusive.
				int endCol = MarginGrid.GetRealColumnEnd(index, 1) - 1;
				ColumnDefinitionCollection columnDefinitionCollection = itemsGrid.ColumnDefinitions;
				if (columnDefinitionCollection.Count <= endCol)
				{
					return null;
				}
				double left = columnDefinitionCollection[startCol].Offset;
				double right = columnDefinitionCollection[endCol].Offset + columnDefinitionCollection[endCol].ActualWidth;
				// subInfo receives the first real column's width as Offset and, when the next real
				// column is star-sized, its MinWidth as Length.
				if (subInfo != null)
				{
					subInfo.Offset = columnDefinitionCollection[startCol].ActualWidth;
					ColumnDefinition columnDefinition = columnDefinitionCollection[startCol + 1];
					GridLength gridLength = columnDefinition.Width;
					if (gridLength.IsStar)
					{
						subInfo.Length = columnDefinition.MinWidth;
					}
				}
				Point rightUp = itemsGrid.TranslatePoint(new(left, 0), groupElement);
				return new(rightUp.X, 0, right - left, groupElement.RenderSize.Height);
			}
			else
			{
				int startRow = GetRealRow(index);
				int endRow = MarginGrid.GetRealRowEnd(index, 1) - 1;
				RowDefinitionCollection rowDefinitionCollection = itemsGrid.RowDefinitions;
				if (rowDefinitionCollection.Count <= endRow)
				{
					return null;
				}
				double up = rowDefinitionCollection[startRow].Offset;
				double down = rowDefinitionCollection[endRow].Offset + rowDefinitionCollection[endRow].ActualHeight;
				Point leftUp = itemsGrid.TranslatePoint(new(0, up), groupElement);
				return new(0, leftUp.Y, groupElement.RenderSize.Width, down - up);
			}
		}

		/// <summary>
		/// Precedence: the whole area, then an editor element narrowed to the item's setting width
		/// when it has one, then a group's own rectangle or a member item's setting rectangle, then
		/// a flat-list item.
		/// </summary>
		internal Rect? GetCardElementSettingRect(bool isWhole, ICardElement? cardElement, Control? editorElement)
		{
			if (isWhole)
			{
				return GetElementRect(_rootGrid, _rootGrid);
			}
			if (editorElement != null)
			{
				Rect rect = GetElementRect(_rootGrid, editorElement);
				CardItem? cardItem = cardElement as CardItem;
				if (cardItem != null)
				{
					double width = cardItem.GetEditorElementSettingWidth();
					if (!Double.IsNaN(width))
					{
						rect.Width = width;
					}
				}
				return rect;
			}
			if (cardElement != null)
			{
				if (_groupData != null)
				{
					foreach (ItemGroupInfo groupInfo in _groupData.GroupInfoList)
					{
						if (groupInfo.ItemGroup == cardElement)
						{
							return groupInfo.GetRect(_rootGrid);
						}
						// Group children are ICardItem, so a contained element can be cast.
						if (groupInfo.ItemGroup.Children.Contains(cardElement))
						{
							return GetCardItemSettingRect((ICardItem)cardElement, groupInfo, _rootGrid);
						}
					}
				}
				if (_itemData != null)
				{
					ICardItem? cardItem = cardElement as ICardItem;
					if (cardItem != null)
					{
						return GetCardItemSettingRect(cardItem, _itemData.ItemTable, _itemData.LogicalColumnCount, _rootGrid, _rootGrid);
					}
				}
			}
			return null;
		}

		private Rect? GetCardItemSettingRect(ICardItem cardItem, ItemGroupInfo groupInfo, UIElement panel)
		{
			return GetCardItemSettingRect(cardItem, groupInfo.ItemTable, groupInfo.LogicalColumnCount, panel, groupInfo.ItemGroup.ContentGrid);
		}

		/// <summary>
		/// Uses the item's setting spans rather than its located spans, so the rectangle can extend
		/// past the existing grid into extrapolated columns and rows.
		/// </summary>
		private Rect? GetCardItemSettingRect(ICardItem cardItem,
			ItemTable itemTable, int logicalColumnCount, UIElement panel, Grid itemsGrid)
		{
			var location = FindLocation(cardItem, itemTable);
			int row = location.Item1;
			int col = location.Item2;
			if (row < 0)
			{
				return null;
			}

			return GetGridRectExtended(panel, itemsGrid,
				row, col,
				cardItem.SettingRowSpan(), cardItem.SettingColumnSpan(), logicalColumnCount,
				cardItem.Group);
		}

		/// <summary>
		/// Row-major search for the first cell whose Item is the item; (-1, -1) when it is absent.
		/// </summary>
		private static (int row, int col) FindLocation(
			ICardItem cardItem, ItemTable itemTable)
		{
			for (int rowIndex = 0, rowCount = itemTable.Count; rowIndex < rowCount; rowIndex++)
			{
				FlexibleList<ItemInfo> row = itemTable[rowIndex];
				for (int colIndex = 0; colIndex < row.Count; colIndex++)
				{
					if (cardItem == row[colIndex].Item)
					{
						return (rowIndex, colIndex);
					}
				}
			}
			return (-1, -1);
		}

		/// <summary>
		/// Width given to each logical column beyond the grid: minimum label width plus editor
		/// width, at least 10. Example: 4 + 3 gives 10; 60 + 120 gives 180.
		/// </summary>
		internal double GetAddingColumnWidth(CardItemGroup? itemGroup)
		{
			LabelColumnWidthData nameCellWidthData = GridColumnDefinition
				.GetLabelColumnWidthData(null, itemGroup, _cardItemManager, true);
			EditorColumnWidthData itemCellWidthData = GridColumnDefinition
				.GetEditorColumnWidthData(null, itemGroup, _cardItemManager, true);
			double width = nameCellWidthData.MinWidth + itemCellWidthData.GetWidth();
			return Math.Max(width, AddingColumnWidthMin);
		}

		/// <summary>
		/// Every row beyond the grid counts RowHeightMin, whatever the group.
		/// </summary>
		internal double GetAddingRowHeight(CardItemGroup? itemGroup)
		{
			return RowHeightMin;
		}

		private Rect GetGridRectExtended(
			UIElement panel, Grid grid, int logicalRow, int logicalCol, int logicalRowSpan, int logicalColSpan, int logicalColumnCount, CardItemGroup? itemGroup)
		{
			double addingColumnWidth = GetAddingColumnWidth(itemGroup);
			double addingRowHeight = GetAddingRowHeight(itemGroup);
			return GetGridRectInternal(panel, grid, logicalRow, logicalCol, logicalRowSpan, logicalColSpan, logicalColumnCount, addingColumnWidth, addingRowHeight);
		}

		internal static Rect GetGridRect(UIElement panel, Grid grid, int logicalRow, int logicalCol, int logicalRowSpan, int logicalColSpan, int logicalColumnCount)
		{
			return GetGridRectInternal(panel, grid, logicalRow, logicalCol, logicalRowSpan, logicalColSpan, logicalColumnCount);
		}

		private static Rect GetGridRectInternal(
			UIElement panel,
			Grid grid,
			int logicalRow, int logicalCol,
			int logicalRowSpan, int logicalColSpan, int logicalColumnCount,
			double addingColumnWidth = 0, double addingRowHeight = 0)
		{
			int realColumn = GetRealColumn(logicalCol);
			int realRow = GetRealRow(logicalRow);
			// A column span of -1 runs through the last logical column. Position and size come
			// from real offsets, extended past the last definitions by the adding sizes; only the
			// top-left is translated into panel, width and height stay in grid units.
			int realColumnEnd = MarginGrid.GetRealColumnEnd(logicalCol, logicalColSpan == -1 ? logicalColumnCount - logicalCol : logicalColSpan);
			int realRowEnd = MarginGrid.GetRealRowEnd(logicalRow, logicalRowSpan);
			double x = GetGridX(grid, realColumn, addingColumnWidth);
			double y = GetGridY(grid, realRow, addingRowHeight);
			double width = GetGridX(grid, realColumnEnd, addingColumnWidth) - x;
			double height = GetGridY(grid, realRowEnd, addingRowHeight) - y;
			Point leftUp = grid.TranslatePoint(new(x, y), panel);
			return new(leftUp.X, leftUp.Y, width, height);
		}

		internal static Rect GetLeftBorderRect(
			UIElement panel,
			Grid grid,
			int logicalRow, int logicalCol,
			int logicalRowSpan,
			double borderWidth)
		{
			double x = MarginGrid.GetLeftBoundaryX(grid, logicalCol, panel);
			double up = MarginGrid.GetTopBoundaryY(grid, logicalRow, panel);
			double down = MarginGrid.GetTopBoundaryY(grid, logicalRow + logicalRowSpan, panel);
			// Centered on the column's left boundary, half the width on each side. Example: a
			// boundary at x 120 with width 4 covers 118 to 122.
			return new(x - borderWidth / 2, up, borderWidth, down - up);
		}

		internal static Rect GetTopBorderRect(
			UIElement panel,
			Grid grid,
			int logicalRow, int logicalCol,
			int logicalColSpan,
			double borderHeight, int logicalColumnCount)
		{
			double left = MarginGrid.GetLeftBoundaryX(grid, logicalCol, panel);
			// A span of -1 runs to the right edge of the last logical column.
			int logicalColEnd = logicalColSpan == -1 ? logicalColumnCount : logicalCol + logicalColSpan;
			double right = MarginGrid.GetLeftBoundaryX(grid, logicalColEnd, panel);
			double y = MarginGrid.GetTopBoundaryY(grid, logicalRow, panel);
			return new(left, y - borderHeight / 2, right - left, borderHeight);
		}

		/// <summary>
		/// Real columns at or past the last definition lie after the last column's end, plus
		/// addingColumnWidth for each logical column GetLogicalColumn derives from the overshoot;
		/// negative indices and grids without columns give 0.
		/// </summary>
		private static double GetGridX(Grid grid, int realCol,
			double addingColumnWidth = 0)
		{
			if (grid.ColumnDefinitions.Count == 0)
			{
				return 0;
			}
			if (realCol < 0)
			{
				return 0;
			}
			int addingColCount = realCol - grid.ColumnDefinitions.Count;
			if (addingColCount >= 0)
			{
				ColumnDefinition lastColumnDefinition = grid.ColumnDefinitions.Last();
				return lastColumnDefinition.Offset + lastColumnDefinition.ActualWidth
					+ addingColumnWidth * GetLogicalColumn(addingColCount);
			}
			return grid.ColumnDefinitions[realCol].Offset;
		}

		/// <summary>
		/// Same rule as GetGridX for rows, extended by addingRowHeight.
		/// </summary>
		private static double GetGridY(Grid grid, int realRow,
			double addingRowHeight = 0)
		{
			if (grid.RowDefinitions.Count == 0)
			{
				return 0;
			}
			if (realRow < 0)
			{
				return 0;
			}
			int addingRowCount = realRow - grid.RowDefinitions.Count;
			if (addingRowCount >= 0)
			{
				RowDefinition lastRowDefinition = grid.RowDefinitions.Last();
				return lastRowDefinition.Offset + lastRowDefinition.ActualHeight
					+ addingRowHeight * GetLogicalRow(addingRowCount);
			}
			return grid.RowDefinitions[realRow].Offset;
		}

		private static FrameworkElement? FindElement(
			UIElement panel, FrameworkElement? element, Point pointInPanel)
		{

			if (element == null)
			{
				return null;
			}
			Rect rect = GetElementRect(panel, element);
			if (rect.X <= pointInPanel.X && rect.Y <= pointInPanel.Y &&
				pointInPanel.X < rect.X + rect.Width && pointInPanel.Y < rect.Y + rect.Height)
			{
				return element;
			}
			return null;
		}

		internal static Rect GetCardItemGroupRect([NotNull] UIElement panel, CardItemGroup itemGroup)
		{
			FrameworkElement element = itemGroup.Element;
			return GetElementRect(panel, element);
		}

		/// <summary>
		/// Element's top-left in panel coordinates paired with its RenderSize, which is not
		/// translated.
		/// </summary>
		internal static Rect GetElementRect([NotNull] UIElement panel, FrameworkElement element)
		{
			return new(element.TranslatePoint(new(), panel), element.RenderSize);
		}

		/// <summary>
		/// Collects the lines of every group, or only of groups with the given placement type, then
		/// those of the flat list, in root grid coordinates.
		/// </summary>
		public ItemPartitionLine[] GetItemPartitionLines(bool includeEdge, ItemPlacementType? placementType = null)
		{
			List<ItemPartitionLine> lineList = new();
			if (_groupData != null)
			{
				foreach (ItemGroupInfo itemGroupInfo in _groupData.GroupInfoList)
				{
					if (placementType != null &&
						placementType != itemGroupInfo.ItemGroup.CardItemGroupProperty.PlacementType)
					{
						continue;
					}
					GetItemPartitionLinesInternal(lineList, itemGroupInfo.ItemTable, 
						_rootGrid, itemGroupInfo.ItemGroup.ContentGrid, includeEdge);
				}
			}
			if (_itemData != null &&
				(placementType == null || placementType == CardCommonProperty.PlacementType))
			{
				GetItemPartitionLinesInternal(lineList, _itemData.ItemTable,
					_rootGrid, _rootGrid, includeEdge);
			}
			return lineList.ToArray();
		}

		private static void GetItemPartitionLinesInternal(ICollection<ItemPartitionLine> list,
			ItemTable itemTable, UIElement basePanel, Grid itemsGrid, bool includeEdge)
		{
			if (itemTable.Count == 0)
			{
				return;
			}

			int rowStart = includeEdge ? 0 : 1;
			int rowAdjust = (includeEdge ? 1 : 0);
			double left = itemsGrid.TranslatePoint(new(0, 0), basePanel).X;
			double right = itemsGrid.TranslatePoint(new(itemsGrid.ActualWidth, 0), basePanel).X;
			for (int rowIndex = rowStart; rowIndex < itemTable.Count + rowAdjust; rowIndex++)
			{
				double y = MarginGrid.GetTopBoundaryY(itemsGrid, rowIndex, basePanel);
				list.Add(new(left, y, right, y, Orientation.Horizontal, itemTable, rowIndex));
			}
			double up = itemsGrid.TranslatePoint(new(0, 0), basePanel).Y;
			double down = itemsGrid.TranslatePoint(new(0, itemsGrid.ActualHeight), basePanel).Y;
			// Columns use the same start and adjustment as rows, counted from the first table row.
			for (int colIndex = rowStart; colIndex < itemTable[0].Count + rowAdjust; colIndex++)
			{
				double x = MarginGrid.GetLeftBoundaryX(itemsGrid, colIndex, basePanel);
				list.Add(new(x, up, x, down, Orientation.Vertical, itemTable, colIndex));
			}
		}

		public GroupPartitionLine[] GetGroupPartitionLines()
		{
			List<GroupPartitionLine> lineList = new();
			_groupData?.GetGroupPartitionLines(lineList, _rootGrid);
			return lineList.ToArray();
		}

		/// <summary>
		/// Stored so Layouting can reapply the highlight after rearranging; null hides it.
		/// </summary>
		public void SetActiveItem(CardItem? cardItem)
		{
			_activecCardItem = cardItem;
			UpdateActiveName(cardItem?.Name);
		}

		private void UpdateActiveName(FrameworkElement? nameElement)
		{
			if (nameElement == null)
			{
				_activeNameRectangle.Visibility = Visibility.Collapsed;
				return;
			}

			Grid? parentGrid = Infragistics.Windows.Utilities.GetParent(_activeNameRectangle) as Grid;
			Grid? grid = Infragistics.Windows.Utilities.GetParent(nameElement) as Grid;
			// Moved only when the name sits in another grid; inserted at index 0 so it is drawn
			// beneath that grid's other children at equal ZIndex.
			if (parentGrid != grid)
			{
				parentGrid!.Children.Remove(_activeNameRectangle);
				grid!.Children.Insert(0, _activeNameRectangle);
			}
			// Copying all four cell values makes the rectangle cover exactly the name's cell.
			_activeNameRectangle.SetValue(Grid.ColumnProperty, nameElement.GetValue(Grid.ColumnProperty));
			_activeNameRectangle.SetValue(Grid.RowProperty, nameElement.GetValue(Grid.RowProperty));
			_activeNameRectangle.SetValue(Grid.ColumnSpanProperty, nameElement.GetValue(Grid.ColumnSpanProperty));
			_activeNameRectangle.SetValue(Grid.RowSpanProperty, nameElement.GetValue(Grid.RowSpanProperty));
			_activeNameRectangle.Visibility = Visibility.Visible;
		}

		private string GetRowDefs()
		{
			string result = string.Join(", ", _rootGrid.RowDefinitions.Select(def =>
				Math.Round(def.ActualHeight) + (def.Height.IsAuto ? "a" : "")));
			string ret = result == _lastRowDefs ? "(no change)" : result;
			_lastRowDefs = result;
			return ret;
		}

		[System.Diagnostics.Conditional("DEBUG")]
		public void DumpItems()
		{
			int num = 0;
			foreach (ICardItem cardItem in GetItems())
			{
				num++;
			}
		}

		/// <summary>
		/// Settings chosen when a layout pass starts; only LayoutingStep changes afterwards.
		/// </summary>
		internal class Context
		{
			/// <summary>
			/// Whether Layouting stretches the root grid vertically so item heights are recomputed.
			/// </summary>
			public bool IsGridHeightStretchable { get; }

			/// <summary>
			/// Read back through ShouldAdjustWindowWidthWhenLastLayout; true only for initializing
			/// contexts and their re-runs.
			/// </summary>
			public bool WindowWidthAdjustable { get; }

			public bool WindowHeightAdjustable { get; }

			/// <summary>
			/// Whether the vertical scroll bar may appear during the pass.
			/// </summary>
			public bool VerticalScrollBarRequired { get; }

			/// <summary>
			/// Set only by ForReLayouting; stops a further width-driven or maximized re-run.
			/// </summary>
			public bool ReLayout { get; }

			/// <summary>
			/// Only ForInitialize sets it; Resize keeps such a context, and IsItemHeightCalculating
			/// treats it as needing height work.
			/// </summary>
			public bool Initializing { get; }

			// レイアウトのステップ数
			public int LayoutingStep { get; set; } = 0;

			private Context(
				bool isGridHeightStretchable,
				bool windowWidthAdjustable,
				bool windowHeightAdjustable,
				bool verticalScrollBarRequired,
				bool initializing = false, bool reLayout = false)
			{
				IsGridHeightStretchable = isGridHeightStretchable;
				WindowWidthAdjustable = windowWidthAdjustable;
				WindowHeightAdjustable = windowHeightAdjustable;
				VerticalScrollBarRequired = verticalScrollBarRequired;
				Initializing = initializing;
				ReLayout = reLayout;
			}

			/// <summary>
			/// A maximized window stretches the grid and always allows vertical scrolling;
			/// otherwise scrolling is allowed only when automatic height adjustment is not allowed.
			/// Both window dimensions are adjustable.
			/// </summary>
			public static Context? ForInitialize(
				Window window, bool allowWindowHeightAutoAdjust)
			{
				bool isGridHeightStretchable = window.WindowState == WindowState.Maximized;
				bool scrollBarRequired = window.WindowState == WindowState.Maximized
					|| !allowWindowHeightAutoAdjust;
				return new(
					isGridHeightStretchable: isGridHeightStretchable,
					windowWidthAdjustable: true,
					windowHeightAdjustable: true,
					verticalScrollBarRequired: scrollBarRequired,
					initializing: true);
			}

			/// <summary>
			/// A height change always stretches the grid; at the same height it stretches only when
			/// the width differs, windowWidthChanged is false and the column count changed. Window
			/// height is adjustable only when both the window width and the column count changed;
			/// otherwise, or when maximized or not allowed, vertical scrolling is required. Window
			/// width is never adjustable here.
			/// </summary>
			public static Context? ForResize(
				Window window, Size baseSize, double width, double height,
				bool windowWidthChanged,
				bool logicalColumnCountChanged, bool allowWindowHeightAutoAdjust)
			{
				bool isGridHeightStretchable;
				if (!LengthEquals(baseSize.Height, height))
				{
					isGridHeightStretchable = true;
				}
				else
				{
					isGridHeightStretchable = !LengthEquals(baseSize.Width, width)
						&& !windowWidthChanged && logicalColumnCountChanged;
				}

				bool windowHeightAdjustable =
					windowWidthChanged && logicalColumnCountChanged;
				bool verticalScrollBarRequired = !windowHeightAdjustable
					|| window.WindowState == WindowState.Maximized
					|| !allowWindowHeightAutoAdjust;
				return new(
					isGridHeightStretchable: isGridHeightStretchable,
					windowWidthAdjustable: false,
					windowHeightAdjustable: windowHeightAdjustable,
					verticalScrollBarRequired: verticalScrollBarRequired);
			}

			/// <summary>
			/// Copies the old flags, replaces the scroll bar requirement and marks ReLayout;
			/// Initializing resets to false and the step to 0.
			/// </summary>
			public static Context? ForReLayouting(
				Context oldContext, bool verticalScrollBarRequired)
			{
				return new(
					isGridHeightStretchable: oldContext.IsGridHeightStretchable,
					windowWidthAdjustable: oldContext.WindowWidthAdjustable,
					windowHeightAdjustable: oldContext.WindowHeightAdjustable,
					verticalScrollBarRequired: verticalScrollBarRequired,
					reLayout: true);
			}
		}
	}
}
