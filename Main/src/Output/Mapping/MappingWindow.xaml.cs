/*
 * Builds the cell-mapping step of a report output setup: a template workbook is loaded into a
 * GridDesktop grid, and the table's fields are shown as a tree of view nodes that the user assigns
 * to cells from a context menu or by dragging on the grid. Assignments pass from the nodes into
 * _mappingData through UpdateAssign and UpdateMappingData. Grid drawing goes through the
 * GridDesktopManipulator in Background, Normal, Active and Hover layers, and each change is
 * wrapped in a Begin scope. Initialize must run after every workbook change, and the
 * FinishCalculate event that follows it finishes the redraw. The Next button validates all
 * assigned nodes before the preview opens.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Aspose.Cells;
using Aspose.Cells.GridDesktop;
using CommonData;
using DataStructure;
using DataStructure.Util;
using Infragistics.Controls.Editors;
using Infragistics.Controls.Menus;
using Infragistics.Windows;
using JetBrains.Annotations;
using Main.Output.CustomItem;
using Main.Output.Zoom;
using Main.Tools;
using UiSupporting;
using UiSupporting.Buttons;
using UiSupporting.ComboEditor;
using UiSupporting.Menu;
using UiSupporting.UiUtilities;
using MenuItem = System.Windows.Forms.MenuItem;
using Rectangle = System.Drawing.Rectangle;
using Worksheet = Aspose.Cells.GridDesktop.Worksheet;

namespace Main.Output.Mapping
{
	/// <summary>
	/// 帳票出力設定
	/// </summary>
	[UsedImplicitly]
	public partial class MappingWindow
	{
		/// <summary>
		/// Spare columns and rows appended to every imported sheet in DesktopFinishLoadFile, so
		/// that cells past the template's used range can also receive items.
		/// </summary>
		private const int AddColumns = 10;
		private const int AddRows = 20;
		/// <summary>
		/// Caption of the last entry on every level of the grid context menu. That entry opens the
		/// custom item dialog for that level's group.
		/// </summary>
		private const string CustomItemMenuName = "カスタム項目";

		private readonly TemplateOperatingContext _context;
		private readonly MappingData _mappingData;
		private readonly GridDesktopManipulator _manipulator;
		private readonly MappingViewNodeList _viewNodeList;

		private UiGlobal UiGlobal => _context.UiGlobal;

		private ITable Table => _context.Table;

		private IDatabase Db => Table.Db;

		/// <summary>
		/// Item being dragged on the grid. It is set on mouse down over an active item and cleared
		/// on mouse up. While it is set, mouse moves reposition the item instead of changing the
		/// hover.
		/// </summary>
		private MappingItem _movingMappingItem;
		private string _templateFileDefaultPath;
		/// <summary>
		/// Cached menu of unassigned items, rebuilt by UpdateDesktopNormalMenu. _useNormalMenu
		/// records whether this cache is what the grid currently shows, so that it is not
		/// reinstalled on every focus change.
		/// </summary>
		private MenuItem[] _desktopNormalContextMenus;
		private bool _useNormalMenu;
		/// <summary>
		/// Held while the window itself activates or deactivates tree nodes. The ActiveNodeChanged
		/// handler is wrapped with this block, so those programmatic changes are kept away from
		/// DataTreeActiveNodeChanged.
		/// </summary>
		private readonly NonReentrantBlock _activeBlock = new NonReentrantBlock();
		/// <summary>
		/// Held during the grid reimport in Initialize. The selection-changed handler runs
		/// DesktopClearSelection through it.
		/// </summary>
		private readonly NonReentrantBlock _desktopInitializingBlock = new NonReentrantBlock();
		/// <summary>
		/// Set by Initialize and consumed by the first FinishCalculate event after it. Only the
		/// calculation that follows a reimport triggers the label, assignment and menu redraw.
		/// </summary>
		private bool _isInitialize;

		public MappingWindow(TemplateOperatingContext context)
		{
			InitializeComponent();

			_context = context;

			_mappingData = context.TemplateMappingData;
			// The data is measured before any drawing or node building uses its element geometry.
			_mappingData.Measure();

			_manipulator = new GridDesktopManipulator(Desktop);

			SetLayout(DataTree.GlobalNodeLayouts);
			ControlUtility.SetupSelectComboEditor(OutputTargetComboEditor);

			// The sheet index stored in the mapping data is passed in explicitly, because the
			// combo has no selection yet to fall back on.
			UpdateTargetComboItems(context.TemplateWorkbook,
			                       context.TemplateMappingData.OutputSheetIndex);

			var mappingTypeName = _mappingData.MappingType.GetName();
			Title += " [" + mappingTypeName + "]";

			DescriptionPanel.Setup(UiGlobal, Table, Desktop, _mappingData.MappingType, RedrawElements);

			// The node list is built from the mapping data, and UpdateMappingData then writes the
			// assigned nodes back as the element list. After this point the nodes are the source
			// of truth for _mappingData.Elements.
			DataTree.ItemsSource = _viewNodeList = GetViewNodeList(_mappingData);
			UpdateMappingData();

			if (_mappingData.MappingType != MappingType.Label) {
				LabelSettingButton.Visibility = Visibility.Collapsed;
			}

			Desktop.SetNonEditable();
			ZoomPane.Setup(Desktop);

			// The grid import waits for Loaded, so Initialize runs once the window and the grid
			// control exist.
			Loaded += (a, b) => Initialize(context.TemplateWorkbook);

			PreviewKeyDown += WindowPreviewKeyDown;

			HelpHyperlink.Click += (a, b) => UiGlobal.JumpWebPage("https://www.vendor.example/_output/");

			Desktop.FinishLoadFile += DesktopFinishLoadFile;
			Desktop.FinishCalculate += DesktopFinishCalculate;
			Desktop.FocusedCellChanged += DesktopFocusedCellChanged;
			Desktop.MouseDown += DesktopMouseDown;
			Desktop.MouseUp += DesktopMouseUp;
			Desktop.MouseMove += DesktopMouseMove;
			Desktop.MouseLeave += (a, b) => ClearHoverElement();
			Desktop.SelectedCellRangeChanged += (a, b) => _desktopInitializingBlock.Run(DesktopClearSelection);

			TemplateEditButton.Click += TemplateEditButtonClick;
			OutputTargetComboEditor.SelectionChanged += OutputTargetComboEditorSelectionChanged;
			LabelSettingButton.Click += LabelSettingButtonClick;

			DataTree.ActiveNodeChanged += NonReentrant.Get<ActiveNodeChangedEventArgs>(DataTreeActiveNodeChanged, _activeBlock);
			DataTree.MouseMove += DataTreeMouseMove;
			DataTree.MouseLeave += (a, b) => ClearHoverElement();
			DataTree.MouseRightButtonUp += DataTreeMouseRightButtonUp;
			AddCustomItemButton.Click += AddCustomItemButtonClick;
			DuplicateButton.Click += DuplicateButtonClick;

			ShowAllAssignmentCheckBox.Checked += (a, b) => ShowAllAssignment(true);
			ShowAllAssignmentCheckBox.Unchecked += (a, b) => ShowAllAssignment(false);

			AssignedItemOnlyCheckBox.Checked += (a, b) => SetAssignedItemOnly(true);
			AssignedItemOnlyCheckBox.Unchecked += (a, b) => SetAssignedItemOnly(false);

			BackButton.Click += (a, b) => _context.Back();
			NextButton.Click += NextButtonClick;
			CancelButton.Click += (a, b) => Close();
		}

		private void WindowPreviewKeyDown([NotNull] object sender, [NotNull] KeyEventArgs e)
		{
			// Only a fresh key press with exactly Ctrl+Alt+Shift held and D pressed runs the debug
			// checks. Auto-repeat is ignored.
			if (e.IsRepeat) return;

			const ModifierKeys key = ModifierKeys.Alt | ModifierKeys.Control | ModifierKeys.Shift;
			if (Keyboard.Modifiers != key || e.Key != Key.D) return;

			foreach (var node in _viewNodeList) {
				// ValidateViewNode is marked Conditional("DEBUG"), so the compiler drops this call
				// outside DEBUG builds and the shortcut then does nothing. Each top-level node
				// gets its own empty key set here.
				ValidateViewNode(node, new HashSet<string>(), _mappingData.LastCustomKeyNo);
			}
		}

		private void DesktopClearSelection() => Desktop.GetActiveWorksheet().ClearSelection();

		private void SetLayout([NotNull] GlobalNodeLayoutCollection layouts)
		{
			// Registers the tree layout for MappingViewNode items. It binds node expansion to the
			// IsExpanded property and uses the window's DataTreeItemTemplate resource.
			layouts.Add(new NodeLayout()
			            {
				            Key                   = "ViewNodeLayout",
				            TargetTypeName        = "MappingViewNode",
				            IsExpandedMemberPath  = "IsExpanded",
				            ItemTemplate          = (DataTemplate)Resources["DataTreeItemTemplate"]
			            });
		}

		private void UpdateTargetComboItems([NotNull] Workbook workbook, int? sheetIndex = null)
		{
			// When no index is passed, the current selection is kept, and sheet 0 is used if there
			// is none. This lets a reload keep the chosen sheet.
			sheetIndex ??= (OutputTargetComboEditor.SelectedItem as ComboEditorItem<int>)?.Value ?? 0;

			// Select's index overload runs before hidden sheets are filtered out. Each item
			// therefore keeps its real workbook position, even when earlier sheets are hidden.
			var items = workbook.Worksheets
			                    .Select(CreateTargetComboItem)
			                    .Where(item => item != null)
			                    .ToArray();

			OutputTargetComboEditor.ItemsSource  = items;
			OutputTargetComboEditor.SelectedItem = FindItem(items, sheetIndex.Value);
		}

		[CanBeNull]
		private static ComboEditorItem<int> CreateTargetComboItem([NotNull] Aspose.Cells.Worksheet sheet, int index)
		{
			if (!sheet.IsVisible) return null;

			// The display text numbers sheets from 1 while the value stays 0-based. For example,
			// sheet index 2 named Data shows as "[3] Data".
			return new ComboEditorItem<int>(index, $"[{index + 1}] {sheet.Name}");
		}

		/// <summary>
		/// Picks the item for sheetIndex, or the nearest visible sheet before it. It expects items
		/// in ascending order. With values 0, 2, 3 and sheetIndex 1, it returns 0. With sheetIndex
		/// 5, it returns 3. An index below the first value returns the first item, and an empty
		/// list returns null.
		/// </summary>
		[CanBeNull]
		private static ComboEditorItem<int> FindItem([NotNull] IEnumerable<ComboEditorItem<int>> items, int sheetIndex)
		{
			ComboEditorItem<int> previousItem = null;

			foreach (var item in items) {
				if (item.Value == sheetIndex) return item;

				if (sheetIndex < item.Value) return previousItem ?? item;

				previousItem = item;
			}

			return previousItem;
		}

		private void TemplateEditButtonClick([NotNull] object sender, [NotNull] RoutedEventArgs e)
		{
			// Falls back to the table name when the context has no template name yet.
			var templateName = _context.TemplateName ?? _context.Table.Name;

			var window = new TemplateEditWindow(UiGlobal,
			                                    templateName,
			                                    _viewNodeList,
			                                    _context.TemplateWorkbookData)
			             {
				             Owner                 = this,
				             WindowStartupLocation = WindowStartupLocation.CenterOwner,
				             DefaultPath = _templateFileDefaultPath
			             };

			window.ShowDialog();

			// The default path the dialog leaves behind is kept, so the next opening starts in the
			// same folder, even when nothing was registered.
			_templateFileDefaultPath = window.DefaultPath;

			var workbookData = window.RegisteringWorkbookData;
			// A null result means no new workbook was registered, and the grid is left untouched.
			if (workbookData == null) return;

			if (window.ShouldUpdateControls) UpdateMappingData();

			// The context receives the new workbook data before the grid is rebuilt from it,
			// because later steps read _context.TemplateWorkbook.
			_context.SetTemplateData(workbookData, _mappingData);
			Initialize(workbookData.Workbook);
		}

		private void OutputTargetComboEditorSelectionChanged(object sender, Infragistics.Controls.Editors.SelectionChangedEventArgs e)
		{
			// The pattern match skips the case where nothing is selected. Only a real sheet index
			// is stored and triggers a label area redraw.
			if (OutputTargetComboEditor.SelectedValue is int index) {
				_context.TemplateMappingData.OutputSheetIndex = index;
				UpdateLabelArea();
			}
		}

		private void Initialize([NotNull] Workbook workbook)
		{
			// The current tree node is deactivated under _activeBlock, so its change event does
			// not rerun SetActiveViewNode against a grid that is about to be replaced.
			var activeNode = DataTree.ActiveNode;

			if (activeNode != null) {
				using (_activeBlock.Guard()) {
					activeNode.IsActive   = false;
					activeNode.IsSelected = false;
				}
			}

			using (_desktopInitializingBlock.Guard()) {
				// The workbook is serialized to a memory stream and reimported. The using
				// declaration closes the stream when this guarded block ends.
				using var stream = WorkbookManipulator.GetMemoryStream(workbook);
				Desktop.Clear();
				Desktop.ImportExcelFile(stream);
			}

			// The manipulator is reinitialized only after the import, because it works on the
			// sheets that the import created.
			_manipulator.Initialize();
			SetAssignedItemOnly(AssignedItemOnlyCheckBox.IsChecked.GetValueOrDefault());

			// No sheet index is passed, so the combo keeps its current choice or moves to the
			// nearest visible sheet of the new workbook.
			UpdateTargetComboItems(workbook);

			_isInitialize = true;
		}

		/// <summary>
		/// Raised after each import. It widens and lengthens every sheet by AddColumns and AddRows,
		/// then refreshes the zoom controls and repaints.
		/// </summary>
		private void DesktopFinishLoadFile(object sender, WorkBookEvents args)
		{
			var sheetCount = Desktop.Worksheets.Count;
			for (var index0 = 0; index0 < sheetCount; index0++) {
				var sheet = Desktop.Worksheets[index0];
				sheet.ColumnsCount += AddColumns;
				sheet.RowsCount    += AddRows;
			}

			ZoomPane.UpdateControls();
			Desktop.Refresh();
		}

		private void DesktopFinishCalculate(object sender, WorkBookEvents args)
		{
			// Later recalculations are ignored. Only the first one after Initialize restores the
			// label background, the all-assignment layer and the context menu, which all depend on
			// the new sheets.
			if (!_isInitialize) return;
			_isInitialize = false;

			UpdateLabelArea();

			ShowAllAssignment(ShowAllAssignmentCheckBox.IsChecked.GetValueOrDefault());
			UpdateDesktopContextMenu();
		}

		[NotNull]
		private MappingViewNodeList GetViewNodeList([NotNull] MappingData mappingData)
		{
			// UpdateAssign is handed to the builder as the callback the nodes use when their
			// assignment changes.
			var builder = new MappingViewNodeBuilder(Table, UpdateAssign, mappingData.MappingType);
			return builder.GetViewNodeList(mappingData);
		}

		/// <summary>
		/// Callback run when a node is assigned or unassigned. On assignment, the item moves to the
		/// focused cell of the active sheet. The method then rebuilds the element list, reapplies
		/// the assigned-only filter, activates the node (or clears activation when unassigned) and
		/// refreshes the grid menu.
		/// </summary>
		private void UpdateAssign([NotNull] MappingViewNode viewNode, bool isAssigned)
		{
			// The cast to MappingItem is used without a null check. This path expects nodes whose
			// element is an item.
			var mappingItem = viewNode.Element as MappingItem;

			if (isAssigned) {
				var sheet = Desktop.GetActiveWorksheet();
				var cell  = sheet.GetFocusedCell();

				mappingItem.SheetIndex = sheet.Index;
				mappingItem.Column     = cell.Column;
				mappingItem.Row        = cell.Row;
			}

			UpdateMappingData();

			SetAssignedItemOnly(AssignedItemOnlyCheckBox.IsChecked.GetValueOrDefault());

			var activeViewNode = isAssigned ? viewNode : null;
			SetActiveViewNode(activeViewNode, true);
			UpdateDesktopContextMenu();
		}

		private void UpdateMappingData()
		{
			// Rebuilds the element tree from scratch, so it drops every unassigned node. It then
			// re-measures and rebuilds the cached unassigned-item menu.
			_mappingData.Elements = GetElements(_viewNodeList);
			_mappingData.Measure();
			UpdateDesktopNormalMenu();
		}

		private void UpdateDesktopNormalMenu()
		{
			_desktopNormalContextMenus = GetContextMenuItems(_viewNodeList, null);
			if (_desktopNormalContextMenus.Length <= 0) {
				var menu = new MenuItem("(未割り当てなし)") { Enabled = false };
				_desktopNormalContextMenus = new[] { menu };
			}

			// The new menu is marked as not yet shown, so the next UpdateDesktopContextMenu
			// installs it.
			_useNormalMenu = false;
		}

		/// <summary>
		/// Builds one menu level. Unassigned items become entries that assign themselves to the
		/// focused cell. Assigned items are skipped. Groups become submenus built from their
		/// children. A separator and a custom item entry bound to parentGroup close the level. The
		/// top level passes null as parentGroup.
		/// </summary>
		[NotNull]
		private MenuItem[] GetContextMenuItems([CanBeNull] IList<MappingViewNode> viewNodeList,
		                                       [CanBeNull] MappingViewNode        parentGroup)
		{
			if (viewNodeList == null) return new MenuItem[0];

			var menus = new List<MenuItem>();

			foreach (var viewNode in viewNodeList) {
				if (viewNode.MappingItem != null) {
					if (viewNode.IsAssigned()) continue;
					menus.Add(new MenuItem(viewNode.Name, (sender, args) => AssignItem(viewNode)));
					continue;
				}

				if (viewNode.MappingGroup == null) continue;

				var subMenu = GetContextMenuItems(viewNode.Children, viewNode);
				if (subMenu.Length <= 0) continue;

				menus.Add(new MenuItem(viewNode.Name, subMenu));
			}

			// The separator is added only when the level has entries before the custom item entry.
			if (menus.Count > 0) menus.Add(new MenuItem("-"));

			menus.Add(new MenuItem(CustomItemMenuName, (sender, args) => OpenCustomItemSettingWindow(parentGroup)));

			return menus.ToArray();
		}

		/// <summary>
		/// When the focused cell holds an item in the Active layer that is found in the tree, the
		/// menu is replaced by one checked entry that unassigns that item. Otherwise the cached
		/// unassigned-item menu is shown.
		/// </summary>
		private void UpdateDesktopContextMenu()
		{
			var sheet = Desktop.GetActiveWorksheet();
			var cell  = sheet.GetFocusedCell();

			if (cell != null) {
				var element = _manipulator.FindMappingItemElement(sheet.Index,
				                                                  cell.Column,
				                                                  cell.Row,
				                                                  DrawingElementType.Active);

				if (element is MappingItem mappingItem && FindViewNode(mappingItem, _viewNodeList) is { } viewNode) {
					// The flag is cleared because the single-item menu replaces the cached one.
					// The next move to an empty cell must then reinstall the cache.
					_useNormalMenu = false;

					var menu = new MenuItem(viewNode.Name,
					                        (sender, args) => viewNode.AssignItem(isAssigned: false, notify: true))
					           {
						           Checked = true
					           };
					SetDesktopContextMenu(new[] { menu });
					return;
				}
			}

			if (_useNormalMenu) return;

			SetDesktopContextMenu(_desktopNormalContextMenus);
			_useNormalMenu = true;
		}

		/// <summary>
		/// The grid uses a Windows Forms context menu. It is created on first use and afterwards
		/// reused by swapping its items.
		/// </summary>
		private void SetDesktopContextMenu([NotNull] MenuItem[] menus)
		{
			var contextMenu = Desktop.ContextMenu;
			if (contextMenu == null) {
				Desktop.ContextMenu = new System.Windows.Forms.ContextMenu(menus);
			} else {
				var items = contextMenu.MenuItems;
				items.Clear();
				items.AddRange(menus);
			}
		}

		private void AssignItem([NotNull] MappingViewNode viewNode)
		{
			// The tree node is activated before the assignment. UpdateAssign then reads the cell
			// focus and activates the node again.
			SetTreeItemActive(viewNode);
			viewNode.AssignItem(isAssigned: true, notify: true);
		}

		private void LabelSettingButtonClick(object sender, RoutedEventArgs e)
		{
			// The dialog receives a copy of the template, so edits made while previewing the label
			// do not touch the context's workbook.
			var book       = WorkbookManipulator.CopyWorkbook(_context.TemplateWorkbook);
			var sheetIndex = _context.TemplateMappingData.OutputSheetIndex;
			// The output sheet's zoom is passed on, so the dialog opens at the grid's current
			// scale.
			var zoom       = Desktop.Worksheets[sheetIndex].Zoom;

			var window = new LabelSettingWindow(UiGlobal, _mappingData.LabelSetting, book, sheetIndex, zoom)
			             {
				             Owner = this
			             };

			if (window.ShowDialog() != true) return;

			_mappingData.LabelSetting = window.SettingData;
			UpdateLabelArea();
		}

		private void UpdateLabelArea()
		{
			// Label areas exist only for the label mapping type. Other types skip both the drawing
			// and the refresh.
			if (_mappingData.MappingType != MappingType.Label) return;

			DrawLabelArea(_mappingData.LabelSetting);
			Desktop.Refresh();
		}

		private void DrawLabelArea([CanBeNull] LabelSettingData labelSetting)
		{
			// The early return for a null setting happens inside the Background scope, so that
			// scope is still ended.
			using (_manipulator.Begin(DrawingElementType.Background)) {
				if (labelSetting == null) return;

				var index     = _context.TemplateMappingData.OutputSheetIndex;
				var sheet     = Desktop.Worksheets[index];
				// Both rectangles use cell units, in the order column, row, width, height.
				// sheetRect covers the whole grid, including the added spare rows and columns.
				var sheetRect = new Rectangle(0, 0, sheet.ColumnsCount, sheet.RowsCount);
				var areaRect  = new Rectangle(labelSetting.BaseColumn,
				                              labelSetting.BaseRow,
				                              labelSetting.Width,
				                              labelSetting.Height);
				_manipulator.SetBackground(index, sheetRect, areaRect);
			}
		}

		private void AddCustomItemButtonClick(object sender, RoutedEventArgs e)
		{
			// The dialog starts at the group of the active tree item. It starts at the root when
			// no view node is active.
			var baseItem = (DataTree.ActiveDataItem as MappingViewNode)?.GetGroupViewNode();
			OpenCustomItemSettingWindow(baseItem);
		}

		/// <summary>
		/// Opens the custom item dialog at the layer matching group, or at the first (root) layer
		/// if none matches. On OK it adds a new item node under the chosen layer, gives it the next
		/// custom key number, inserts it among its siblings and assigns it to the focused cell.
		/// </summary>
		private void OpenCustomItemSettingWindow([CanBeNull] MappingViewNode group)
		{
			var layerItemList = GetLayerItemsWithRoot(_viewNodeList, Table);

			var layerItem = FindContent(layerItemList, group)
			             ?? layerItemList.FirstOrDefault();

			var window = new CustomItemSettingWindow(UiGlobal, _mappingData.MappingType, customItemInfo: null, targetLayerItem: layerItem,
			                                         layerItemList: layerItemList)
			             {
				             Owner                 = this,
				             WindowStartupLocation = WindowStartupLocation.CenterOwner,
				             Title                 = "カスタム項目設定"
			             };

			if (window.ShowDialog() != true) return;

			var targetLayerItem = window.TargetLayerItem;
			var customItemInfo  = window.CustomItemInfo;
			if (targetLayerItem == null || customItemInfo == null) return;

			var content = targetLayerItem.Content as MappingViewNode;
			// The root layer item has no MappingViewNode content, so choosing it puts the new item
			// in the top-level list.
			var targetNodeList = content != null ? content.Children : _viewNodeList;

			var mappingItem   = new MappingItem();
			// The counter is raised before the value info is built, so each custom item gets a new
			// number. A last number of 7 gives this item 8 and stores 8.
			var customKeyNo   = _mappingData.LastCustomKeyNo + 1;
			_mappingData.LastCustomKeyNo = customKeyNo;
			mappingItem.ValueInfo = MappingCustomValueInfo.Create(customItemInfo, customKeyNo);

			var viewNode = new MappingViewNode(mappingItem, UpdateAssign)
			               {
				               ParentNode = content
			               };

			InsertViewNode(viewNode, targetNodeList);
			AssignItem(viewNode);
			// The menu is refreshed so the grid shows the new item as assigned at the focused
			// cell.
			UpdateDesktopContextMenu();
		}

		/// <summary>
		/// Depth-first search for the layer item whose Content is this same node (reference
		/// equality). It returns null if either argument is null or nothing matches.
		/// </summary>
		private static LayerViewItem FindContent([CanBeNull] IList<LayerViewItem> layerItemList,
		                                         [CanBeNull] MappingViewNode      content)
		{
			if (layerItemList == null || content == null) return null;

			foreach (var item in layerItemList) {
				if (item.Content == content) return item;

				var foundItem = FindContent(item.Children, content);
				if (foundItem != null) return foundItem;
			}

			return null;
		}

		[NotNull]
		private static IList<LayerViewItem> GetLayerItemsWithRoot([NotNull] IList<MappingViewNode> viewNodeList,
		                                                          [NotNull] ITable                 table)
		{
			var list     = GetLayerItems(viewNodeList);
			var rootItem = LayerViewItem.CreateRootItem(table);
			// The table's root item is put first, so FirstOrDefault in OpenCustomItemSettingWindow
			// falls back to the root.
			list.Insert(0, rootItem);
			return list;
		}

		[NotNull]
		private static IList<LayerViewItem> GetLayerItems([NotNull] IList<MappingViewNode> viewNodeList)
		{
			var list = new List<LayerViewItem>();

			foreach (var viewNode in viewNodeList) {
				if (viewNode.MappingGroup is not { } group) continue;

				var children = GetLayerItems(viewNode.Children);
				list.Add(LayerViewItem.CreateItem(group, children, viewNode));
			}

			return list;
		}

		private void DuplicateButtonClick(object sender, RoutedEventArgs e)
		{
			if (DataTree.ActiveDataItem is not MappingViewNode viewNode) {
				UiGlobal.ShowMessage("複製する項目を選択して下さい。", DuplicateButton.Text);
				return;
			}

			var message = viewNode.Name + " を複製します。よろしいですか？";
			// Only an explicit OK continues. Cancel or closing the message box leaves the tree
			// unchanged.
			if (UiGlobal.ShowMessage(message, DuplicateButton.Text, button: MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;

			var newViewNode = DuplicateNode(viewNode);

			// The copy goes into the same sibling list as the original. A top-level node has no
			// parent and uses the root list.
			var targetNodeList = viewNode.ParentNode?.Children ?? _viewNodeList;
			newViewNode.ParentNode = viewNode.ParentNode;
			InsertViewNode(newViewNode, targetNodeList);

			SetTreeItemActive(newViewNode);
			// The duplicate starts out unassigned, so the menu of unassigned items is rebuilt to
			// include it.
			UpdateDesktopNormalMenu();
			UpdateDesktopContextMenu();
		}

		[NotNull]
		private MappingViewNode DuplicateNode([NotNull] MappingViewNode viewNode)
		{
			// The database access lock is held while new ids are created for the copy. The discard
			// variable keeps it until the method returns.
			using var __ = Db.BeginAccessLock();

			var idCreator = new IdCreator(Db);
			var (newViewNode, newLastCustomKeyNo) = viewNode.Duplicate(idCreator, Table, _mappingData.LastCustomKeyNo);

			// Duplicate returns the custom key counter after numbering any custom items in the
			// copy, and that value is stored back.
			_mappingData.LastCustomKeyNo = newLastCustomKeyNo;

			return newViewNode;
		}

		/// <summary>
		/// Inserts the node right after the last sibling with the same PartKey and gives it the
		/// next free branch number. If there is no such sibling, it goes after the last sibling of
		/// the same element type, or at the front. Example: with [A item, B item key q branch 0, C
		/// group] and a new q node of branch 0, B is matched, the branch becomes 1, and the node
		/// lands at index 2.
		/// </summary>
		private static void InsertViewNode([NotNull] MappingViewNode viewNode, [NotNull] IList<MappingViewNode> list)
		{
			var elementType = viewNode.Element.ElementType;
			var partKey     = viewNode.Element.PartKey;

			var branchNo      = viewNode.BranchNo;
			var insertedIndex = -1;

			var sameKeyNodeExists = false;

			for (var i = 0; i < list.Count; i++) {
				var target = list[i];
				if (partKey == target.Element.PartKey) {
					branchNo = Math.Max(branchNo, target.BranchNo + 1);
					insertedIndex = i;
					sameKeyNodeExists = true;
				} else if (!sameKeyNodeExists && elementType == target.Element.ElementType) {
					insertedIndex = i;
				}
			}

			viewNode.BranchNo = branchNo;
			list.Insert(insertedIndex + 1, viewNode);
		}

		private void RedrawElements()
		{
			// Passed to DescriptionPanel, which calls it after edits. Every node redraws, and the
			// data is then re-measured inside a Normal scope.
			TraverseViewNodeList(viewNode => viewNode.Redraw());

			using (_manipulator.Begin(DrawingElementType.Normal)) {
				_mappingData.Measure();
			}
		}

		/// <summary>
		/// Collects only the assigned elements in tree order. Each assigned group gets its Elements
		/// replaced by its assigned children, recursively. A null list yields an empty array.
		/// </summary>
		[NotNull]
		private static IMappingElement[] GetElements([CanBeNull] IList<MappingViewNode> viewNodeList)
		{
			if (viewNodeList == null) return new IMappingElement[0];

			var elements = new List<IMappingElement>();

			foreach (var viewNode in viewNodeList) {
				var assignedElement = viewNode.GetAssignedElement();
				if (assignedElement == null) continue;

				if (assignedElement is MappingGroup group) group.Elements = GetElements(viewNode.Children);
				elements.Add(assignedElement);
			}

			return elements.ToArray();
		}

		private void ShowAllAssignment(bool show)
		{
			using (_manipulator.Begin(DrawingElementType.Normal)) {
				SetNormalNodeDrawing(show);
			}
		}

		private void SetNormalNodeDrawing(bool show)
		{
			// The Normal layer is always emptied first. When show is false, it stays empty.
			_manipulator.ClearAllNormalElements();
			if (!show) return;

			TraverseViewNodeList(viewNode => {
				if (viewNode.Element is MappingItem item && viewNode.IsAssigned()) _manipulator.AddNormalItem(item);
			});
		}

		private void SetAssignedItemOnly(bool isAssignedItemOnly) => SetNodeVisible(_viewNodeList, !isAssignedItemOnly);

		/// <summary>
		/// Shows a node if showAll is set or the node is assigned. The same showAll goes down to
		/// the children, so each child is judged on its own, whatever its parent's visibility.
		/// </summary>
		private static void SetNodeVisible([CanBeNull] IList<MappingViewNode> viewNodeList, bool showAll)
		{
			if (viewNodeList == null) return;

			foreach (var viewNode in viewNodeList) {
				viewNode.SetVisible(showAll || viewNode.IsAssigned());
				SetNodeVisible(viewNode.Children, showAll);
			}
		}

		private void TraverseViewNodeList([NotNull] Action<MappingViewNode> action)
		{
			MappingViewNode.TraverseNode(_viewNodeList, action);
		}

		private void DataTreeActiveNodeChanged(object sender, ActiveNodeChangedEventArgs e)
		{
			// The new node's data is cast. A non-view node or a cleared activation passes null and
			// clears the selection display.
			SetActiveViewNode(e.NewActiveTreeNode?.Data as MappingViewNode);
		}

		/// <summary>
		/// Makes viewNode the active element on the grid and in the description panel. An
		/// unassigned or null node clears both and also clears the hover. Finally the grid focus
		/// moves to the element's cell.
		/// </summary>
		private void SetActiveViewNode([CanBeNull] MappingViewNode viewNode, bool shouldUpdateNormalNodes = false)
		{
			var element = viewNode?.GetAssignedElement();
			DescriptionPanel.SetNode(viewNode: element != null ? viewNode : null);

			// The Normal scope is chosen when the all-assignment layer is redrawn in the same
			// pass. Otherwise only the Active layer scope is opened.
			var typeBit = shouldUpdateNormalNodes ? DrawingElementType.Normal
				              : DrawingElementType.Active;

			using (_manipulator.Begin(typeBit)) {
				_manipulator.SetSpecialElement(element, DrawingElementType.Active);

				if (element == null) _manipulator.SetSpecialElement(null, DrawingElementType.Hover);

				if (shouldUpdateNormalNodes) SetNormalNodeDrawing(ShowAllAssignmentCheckBox.IsChecked.GetValueOrDefault());
			}

			SetActiveCell(element);
		}

		private void SetActiveCell([CanBeNull] IMappingElement element)
		{
			// A group focuses its body cell, and an item focuses its own cell. Null does nothing,
			// and any other element type throws.
			switch (element?.ElementType) {
				case MappingElementType.Group: {
					var group = (MappingGroup)element;
					var column = group.GetBodyColumn();
					var row = group.GetBodyRow();
					SetActiveCell(group.ElementRect.SheetIndex, column, row);
					break;
				}

				case MappingElementType.Item: {
					var item = (MappingItem)element;
					SetActiveCell(item.SheetIndex, item.Column, item.Row);
					break;
				}

				case null:
					break;

				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		/// <summary>
		/// A sheet index beyond the grid's sheet count leaves focus unchanged. Negative rows or
		/// columns are clamped to 0 before the focus is set.
		/// </summary>
		private void SetActiveCell(int sheetIndex, int column, int row)
		{
			if (sheetIndex != Desktop.ActiveSheetIndex) {
				if (sheetIndex < Desktop.Worksheets.Count) {
					Desktop.ActiveSheetIndex = sheetIndex;
				} else {
					return;
				}
			}

			Desktop.Worksheets[sheetIndex].SetFocusedCell(Math.Max(0, row), Math.Max(0, column));
		}

		private void DataTreeMouseMove(object sender, MouseEventArgs e)
		{
			// Hover follows the tree row under the pointer. Unassigned nodes clear the hover
			// layer.
			var viewNode = GetHoverViewNode(e.OriginalSource as DependencyObject);

			using (_manipulator.Begin(DrawingElementType.Hover)) {
				var assignedElement = viewNode?.GetAssignedElement();
				_manipulator.SetSpecialElement(assignedElement, DrawingElementType.Hover);
			}
		}

		private void ClearHoverElement()
		{
			using (_manipulator.Begin(DrawingElementType.Hover)) {
				_manipulator.SetSpecialElement(null, DrawingElementType.Hover);
			}
		}

		[CanBeNull]
		private static MappingViewNode GetHoverViewNode([CanBeNull] DependencyObject obj)
		{
			var parent = ControlUtility.GetAncestorFromType<XamDataTreeNodeControl>(obj);
			if (parent == null) return null;

			// The row counts as hovered only while its template's hoverBorder part is visible.
			var border = Infragistics.Windows.Utilities.GetDescendantFromName(parent, "hoverBorder");
			var isHidden = border == null || border.Visibility != Visibility.Visible;
			if (isHidden) return null;

			return parent.Node.Data as MappingViewNode;
		}

		/// <summary>
		/// Depth-first search by reference for the node that owns element. Null children end a
		/// branch.
		/// </summary>
		[CanBeNull]
		private static MappingViewNode FindViewNode(IMappingElement element, IEnumerable<MappingViewNode> viewNodes)
		{
			if (viewNodes == null) return null;

			foreach (var viewNode in viewNodes) {
				if (viewNode.Element == element) return viewNode;

				var node = FindViewNode(element, viewNode.Children);
				if (node != null) return node;
			}

			return null;
		}

		private void DataTreeMouseRightButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			var viewNode = ControlUtility.GetTreeNode(e.OriginalSource)?.Data as MappingViewNode;
			if (viewNode == null) return;

			var isAssigned = viewNode.IsAssigned();
			// The single entry is enabled only for assigned custom-value items. Its state is taken
			// when the menu opens.
			var isCustom = viewNode.MappingItem?.ValueInfo?.ValueType == MappingValueType.Custom;
			var menu = MenuMaker.ContextMenu(MenuMaker.Leaf("カスタム項目設定",
			                                                () => ActiveAndOpenCustomItemSetting(viewNode),
			                                                () => isAssigned && isCustom));
			menu.IsOpen = true;
		}

		/// <summary>
		/// Activates the node in the tree and on the grid before opening the custom item editor in
		/// the description panel, so the editor works on the element the user sees.
		/// </summary>
		private void ActiveAndOpenCustomItemSetting(MappingViewNode viewNode)
		{
			SetTreeItemActive(viewNode);
			SetActiveViewNode(viewNode);
			DescriptionPanel.OpenCustomItemSetting(viewNode.MappingItem, viewNode.ParentNode);
		}

		private void DesktopFocusedCellChanged(object sender, CellEventArgs e) => UpdateDesktopContextMenu();

		private void DesktopMouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			var sheet = Desktop.GetActiveWorksheet();

			var location = sheet.GetCellLocationByClientPoint(e.Location);
			// Clicks inside merged cells are mapped to a corrected location. No location means the
			// click hit no cell.
			var correctedLocation = GetMergeCorrectionLocation(location, sheet);
			if (correctedLocation == null) return;

			// A drag starts only on an item in the Active layer. Clicks elsewhere leave the
			// selection alone.
			if (!(_manipulator.FindMappingItemElement(sheet.Index, correctedLocation.Column, correctedLocation.Row,
			                                          DrawingElementType.Active) is MappingItem mappingItem)) return;

			var viewNode = FindViewNode(mappingItem, _viewNodeList);
			DescriptionPanel.SetNode(viewNode);
			SetTreeItemActive(viewNode);

			_movingMappingItem = mappingItem;
			using (_manipulator.Begin(DrawingElementType.Normal)) {
				_manipulator.SetSpecialElement(mappingItem, DrawingElementType.Active);
				_manipulator.SetSpecialElement(null, DrawingElementType.Hover);
				// The dragged item is left out of the Normal layer, so it is not drawn twice while
				// the Hover layer shows it moving.
				_manipulator.ExcludedNormalElement = mappingItem;
			}
		}

		private void SetTreeItemActive([NotNull] MappingViewNode viewNode)
		{
			// Finds the tree node for viewNode. It is activated under _activeBlock, so the tree's
			// change handler does not rerun SetActiveViewNode for it.
			var targetNode = DataTree.GetNodesFromItems(new[] { viewNode }, true)?.FirstOrDefault();
			if (targetNode == null) return;

			using (_activeBlock.Guard()) {
				targetNode.IsActive   = true;
				targetNode.IsSelected = true;
			}
		}

		private void DesktopMouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if (_movingMappingItem == null) return;

			var mappingItem = _movingMappingItem;
			_movingMappingItem = null;

			// Ends the drag. The whole data is re-measured for the item's final cell, the item is
			// shown as active and hovered, and it returns to the Normal layer.
			using (_manipulator.Begin(DrawingElementType.Normal)) {
				_mappingData.Measure();
				_manipulator.SetSpecialElement(mappingItem, DrawingElementType.Active);
				_manipulator.SetSpecialElement(mappingItem, DrawingElementType.Hover);
				_manipulator.ExcludedNormalElement = null;
			}
		}

		private void DesktopMouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			var sheet    = Desktop.GetActiveWorksheet();
			var location = sheet.GetCellLocationByClientPoint(e.Location);
			var cell     = GetMergeCorrectionLocation(location, sheet);
			if (cell == null) return;

			if (_movingMappingItem == null) {
				var element = _manipulator.FindMappingItemElement(sheet.Index, cell.Column, cell.Row,
				                                                  DrawingElementType.Active);
				using (_manipulator.Begin(DrawingElementType.Hover))
					_manipulator.SetSpecialElement(element, DrawingElementType.Hover);
			} else {
				// Moves within the same cell are ignored, so each cell change re-measures once.
				if (_movingMappingItem.Column == cell.Column && _movingMappingItem.Row == cell.Row) return;

				using (_manipulator.Begin(DrawingElementType.Hover)) {
					_movingMappingItem.Column = cell.Column;
					_movingMappingItem.Row    = cell.Row;
					// Only the dragged item is re-measured while moving. The full data is measured
					// on mouse up.
					_movingMappingItem.Measure();
					_manipulator.SetSpecialElement(_movingMappingItem, DrawingElementType.Hover);
					DescriptionPanel.UpdateControls();
				}
			}
		}

		[CanBeNull]
		private static CellLocation GetMergeCorrectionLocation([CanBeNull] CellLocation location,
		                                                       [NotNull]  Worksheet     sheet)
		{
			return AsposeCellsUtility.GetMergeCorrectionLocation(location, sheet);
		}

		private void NextButtonClick(object sender, RoutedEventArgs e)
		{
			try {
				// Validate throws InvalidOperationException on hard errors, which are shown and
				// stop the step. Its warning text only asks for confirmation before continuing.
				var message = Validate().GetWarning(Desktop);
				if (message != null && UiGlobal.ShowMessage(message + "\n次へ進みますか？", Title, MessageBoxButton.OKCancel) != MessageBoxResult.OK) {
					return;
				}
			} catch (InvalidOperationException ex) {
				UiGlobal.ShowMessage(ex.Message, Title);
				return;
			}

			_context.OpenOutputPreviewWindow(option: null);
		}

		/// <summary>
		/// Checks the label setting first for label mappings, then checks each assigned node in
		/// tree order. On the first failure it activates the failing node and rethrows, so the user
		/// sees where the problem is.
		/// </summary>
		[NotNull]
		private MappingValidator Validate()
		{
			var mappingType = _mappingData.MappingType;

			if (mappingType == MappingType.Label) {
				ValidateLabelSetting(_mappingData.LabelSetting);
			}

			var validator = new MappingValidator(mappingType, _mappingData.OutputSheetIndex, _mappingData.LabelSetting);

			TraverseViewNodeList(viewNode => {
				if (!viewNode.IsAssigned()) return;

				try {
					validator.Setup();

					if (viewNode.MappingItem is { } item) validator.ValidateItem(item);

					var group = viewNode.MappingGroup;
					if (group != null) validator.ValidateGroup(group);

					// For groups that repeat by inserting rows, the repeat direction is checked
					// against the parent node.
					if (group?.RepetitionMethod == RepetitionMethod.InsertRows) validator.ValidateSameOrientation(viewNode.ParentNode, group.RepeatOrientation);

					var isSecondOrLaterLoop = false;
					// Location checks start at the node and climb through its ancestors. At each
					// level, that level's group is checked against its siblings' elements. The
					// first pass is flagged as not a later loop.
					while (validator.ShouldValidateLocations && viewNode != null) {
						var childElements = GetChildElements(viewNode.ParentNode);
						validator.ValidateLocations(viewNode.MappingGroup, childElements, isSecondOrLaterLoop);
						isSecondOrLaterLoop = true;
						viewNode            = viewNode.ParentNode;
					}
				} catch (InvalidOperationException) {
					var targetNode = DataTree.GetNodesFromItems(new[] { viewNode }, true)?.FirstOrDefault();
					if (targetNode != null) {
						targetNode.IsActive   = true;
						targetNode.IsSelected = true;
					}
					throw;
				}
			});

			return validator;
		}

		[CanBeNull]
		private IMappingElement[] GetChildElements([CanBeNull] MappingViewNode viewNode)
		{
			// A null parent means the node is top level, so its siblings are the data's root
			// elements.
			if (viewNode == null) return _mappingData.Elements;
			return viewNode.MappingGroup?.Elements;
		}

		private static void ValidateLabelSetting([CanBeNull] LabelSettingData settingData)
		{
			if (settingData == null) throw new InvalidOperationException("ラベル設定を行って下さい。");

			try {
				settingData.Validate();
			} catch (InvalidOperationException ex) {
				// The setting's own message is kept but prefixed with a label-setting error text.
				throw new InvalidOperationException("ラベル設定エラーです。" + ex.Message);
			}
		}

		/// <summary>
		/// Marked Conditional("DEBUG"), so calls to it are removed from other builds. One key set
		/// is shared across all top-level nodes here.
		/// </summary>
		[Conditional("DEBUG")]
		private void ValidateViewNodeList()
		{
			var fullKeySet = new HashSet<string>();
			foreach (var viewNode in _viewNodeList) ValidateViewNode(viewNode, fullKeySet, _mappingData.LastCustomKeyNo);
		}

		[Conditional("DEBUG")]
		private static void ValidateViewNode([NotNull] MappingViewNode viewNode, [NotNull] HashSet<string> fullKeySet, long lastCustomKeyNo)
		{
			var fullKey = viewNode.GetFullKey();

			var children = viewNode.Children;
			if (children == null) return;

			foreach (var child in children) {
			}
		}
	}
}
