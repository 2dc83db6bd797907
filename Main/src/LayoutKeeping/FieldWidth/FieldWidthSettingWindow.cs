/*
 * Runs a dialog for editing data-grid field widths at one of four levels: system default, DB
 * shared, table common, or individual. Edits go to a copy of the layout keeper's width manager
 * and, in individual mode, to a clone of the caller's controller content; OK applies both back to
 * the originals. In common mode a tree lists one node per table, and activating a node rebuilds
 * the preview grid through TableChanged. Radio buttons, width buttons, column resizes and
 * selection changes all end in PropertyChanged or SelectionUpdated, which refresh the header
 * labels and the width controls from the current selection snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using DataStructure;
using DataStructure.Settings;
using Infragistics.Controls.Menus;
using Infragistics.Windows.Controls;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.DataPresenter.Events;
using Main.Data;
using UiSupporting;
using UiSupporting.DataGrid;
using UiSupporting.UiUtilities;
using UtilitiesLib.Basic;

namespace Main.LayoutKeeping.FieldWidth
{
	public partial class FieldWidthSettingWindow
	{
		
		/// <summary>
		/// Assigned to each newly created cell presenter so that cells of selected fields stand
		/// out.
		/// </summary>
		private static readonly Brush SelectedCellBackground = new SolidColorBrush(Color.FromRgb(255, 216, 100));
		private static readonly Brush SelectedCellBorder = Brushes.Gainsboro;
		private MainContainer Main => _uiGlobal.Container<MainContainer>();
		private IDatabase Db => _uiGlobal.Db;
		/// <summary>
		/// Individual mode is chosen only by whether the caller passed a controller; without one
		/// the dialog edits shared or table-wide defaults for any table.
		/// </summary>
		private bool IsIndividualMode => _fieldWidthControllerOrg != null;

		private readonly UiGlobal _uiGlobal;
		private readonly FieldWidthManager _fieldWidthManagerOrg;
		private readonly FieldWidthManager _fieldWidthManager;
		private readonly DataGridFieldWidthSetContent _dbSharedInitialContents;
		private readonly DataGridFieldWidthController _fieldWidthControllerOrg;
		private readonly DataGridFieldWidthContent _fieldWidthContent;
		private readonly bool _isLayoutEditing;
		private readonly FieldWidthChildBandInfo _individualChildBandInfo;
		private readonly DisplayRecords _displayRecords;
		private readonly DataGridZoomBox _zoomBox;
		/// <summary>
		/// Filled by GetFieldLabelData as the field manager builds headers, and cleared on each
		/// table switch, so PropertyChanged refreshes only the current grid's labels.
		/// </summary>
		private readonly List<FieldLabelData> _fieldLabelDataList=new List<FieldLabelData>();
		private readonly UiLocker _uiLocker;
		private DataGridFieldManager _fieldManager;
		private DataGridFieldWidthController _fieldWidthController;
		private ViewTable _viewTable;
		/// <summary>
		/// Last selection snapshot; SelectionUpdated compares against it to skip redundant control
		/// refreshes.
		/// </summary>
		private Selection _currentSelection;
		

		public FieldWidthSettingWindow(UiGlobal uiGlobal, string title, LayoutKeeper layoutKeeper, DataGridFieldWidthController fieldWidthController = null, FieldWidthChildBandInfo individualChildBandInfo = null, DisplayRecords displayRecords = null)
		{
			InitializeComponent();

			_uiGlobal = uiGlobal;
			_fieldWidthManagerOrg = layoutKeeper.GetFieldWidthManager();
			// Edits go to this copy so that Cancel discards them, and the original stays available
			// for change detection and for ApplyContent on OK.
			_fieldWidthManager = _fieldWidthManagerOrg.Copy();
			// Snapshot of the DB-shared widths before any edit, handed to ApplyContent together
			// with the edited copy.
			_dbSharedInitialContents = _fieldWidthManager.GetDbSharedContent();
			_fieldWidthControllerOrg = fieldWidthController;
			// Cloned so edits in the dialog do not reach the caller's controller until OK writes
			// the clone back with SetContent.
			_fieldWidthContent = fieldWidthController?.GetContent().SerializingClone();
			_isLayoutEditing = fieldWidthController?.IsLayoutEditing ?? false;
			_individualChildBandInfo = individualChildBandInfo;
			_displayRecords = displayRecords;
			_uiLocker = new UiSupporting.UiUtilities.UiLocker(BaseGrid);

			UsageHelpLink.SetAction(() => _uiGlobal.JumpWebPage("https://www.help-site.example/_field_width/#field_width"));
			if (IsIndividualMode)
			{
				TitleTextBlock.Text = title ?? "フィールドの表示幅を変更します。";
				LeftPaneBorder.Visibility = Visibility.Collapsed;
				SplitterEx.Visibility = Visibility.Collapsed;
				TypeGroupBox.Visibility = Visibility.Collapsed;
				IndividualTypeRadioButton.IsChecked = true;
				// Table-common values cannot be updated from here when the DB is shared and a
				// layout is being edited; the help link explaining this shows only in that case.
				bool b = !Db.IsShare() || !_isLayoutEditing;
				UpdateTableCommonCheckBox.IsEnabled = b;
				UpdateTableCommonWarningHelpLink.Visibility = b ? Visibility.Collapsed : Visibility.Visible;
				UpdateTableCommonWarningHelpLink.SetHelp("テーブル共通値は各パソコンで管理されます。\n共有DBでレイアウト編集時は参照されません。");
			}
			else
			{
				TitleTextBlock.Text = title ?? "各箇所で個別設定しなかった場合の共通のフィールド表示幅を変更します。";
				IndividualTypeRadioButton.Visibility = Visibility.Collapsed;
				TableCommonTypeRadioButton.IsChecked = true;
				UpdateTableCommonPanel.Visibility = Visibility.Collapsed;
				EditCommonButton.Visibility = Visibility.Collapsed;
			}
			SetLayout(DataTree.GlobalNodeLayouts);
			DataGrid.SetupDataGrid(DataGridSettingMode.View);
			DataGrid.FieldLayoutSettings.AddNewRecordLocation = AddNewRecordLocation.OnBottom;
			DataGrid.FieldLayoutSettings.AllowAddNew = true;
			DataGrid.FieldLayoutSettings.SelectionTypeField = SelectionType.Extended;
			DataGrid.FieldLayoutSettings.SelectionTypeRecord = SelectionType.None;
			DataGrid.FieldLayoutSettings.AllowFieldMoving = AllowFieldMoving.Yes;
			DataGrid.FieldSettings.LabelClickAction = LabelClickAction.SelectField;
			DataGrid.FieldSettings.LabelPresenterStyle = ((Style)DataGrid.Resources["LabelStyle"]);

			DataGrid.FieldSettings.DataValueChangedNotificationsActive = true;

			_zoomBox = new DataGridZoomBox();

			DataTree.ItemsSource = GetNodes(uiGlobal.Db);

			DbSharedTypeRadioButton.IsEnabled = Db.IsShare();

			InfoVisibleCheckBox.IsChecked = true;
			// Must be set before UpdateWidthTextBox, which reads _currentSelection.UiFields, and
			// before any SelectionUpdated call, which compares against it.
			_currentSelection = GetSelection();
			UpdateWidthTextBox();
			if (IsIndividualMode)
			{
				// In individual mode the grid is built once for the caller's table using the
				// cloned content; the tree is hidden and never drives table changes.
				TableChanged(fieldWidthController.Table, _fieldWidthContent);
				EditCommonButton.Click += EditCommonButtonClick;
			}
			else
			{
				DataTree.ActiveNodeChanged += DataTreeActiveNodeChanged;
			}
			// Handlers are attached only after the initial IsChecked assignments above, so setting
			// up the radio buttons and check box does not trigger a refresh.
			SystemTypeRadioButton.Checked += (a, b) => PropertyChanged();
			DbSharedTypeRadioButton.Checked += (a, b) => PropertyChanged();
			TableCommonTypeRadioButton.Checked += (a, b) => PropertyChanged();
			IndividualTypeRadioButton.Checked += (a, b) => PropertyChanged();
			InfoVisibleCheckBox.Checked += (a, b) => PropertyChanged();
			InfoVisibleCheckBox.Unchecked += (a, b) => PropertyChanged();
			WidthTextBox.GotKeyboardFocus += (a, b) => UpdateDefaultButton();
			WidthTextBox.LostKeyboardFocus += (a, b) => UpdateDefaultButton();
			WidthUpdateButton.Click += WidthUpdateButtonClick;
			WidthAutoButton.Click += WidthAutoButtonClick;
			WidthClearButton.Click += WidthClearButtonClick;
			SelectAllButton.Click += SelectAllButtonClick;
			UpdateTableCommonCheckBox.Checked += (a, b) => UpdateFieldWidthControllerSetting();
			UpdateTableCommonCheckBox.Unchecked += (a, b) => UpdateFieldWidthControllerSetting();
			DataGrid.Loaded += DataGridLoaded;
			DataGrid.InitializeCellValuePresenter += DataGridInitializeCellValuePresenter;
			DataGrid.SelectedItemsChanged += DataGridSelectedItemsChanged;
			OkButton.Click += OkButtonClick;
		}
		/// <summary>
		/// Runs once, because it unsubscribes itself. It sets up the zoom control box, collapses
		/// the tree pane in individual mode, and in common mode selects a starting table.
		/// </summary>
		private void DataGridLoaded(object sender, RoutedEventArgs e)
		{
			DataGrid.Loaded -= DataGridLoaded;
			UiSupporting.DataGrid.DataGridHelper.InitializeControlBox(DataGrid, null, _zoomBox);
			_zoomBox.DataGridLoaded(DataGrid);
			if (IsIndividualMode)
			{
				LeftPaneDefinition.Width = new GridLength(0);
			}
			UpdateDefaultButton();
			if (!IsIndividualMode)
			{
				ActivateNode();
			}
		}
		private void ActivateNode()
		{
			// Deferred to Loaded priority so the tree has built its nodes; activating a node
			// raises ActiveNodeChanged, which loads that table into the grid.
			Dispatcher.BeginInvoke(new Action(() =>
			{
				XamDataTreeNode node = GetInitialTargetNode();
				if (node == null)
				{
					return;
				}
				node.IsActive = true;
				node.IsSelected = true;
			}), System.Windows.Threading.DispatcherPriority.Loaded);
		}

		/// <summary>
		/// Prefers the node for the table of the passed display records, searching nested nodes
		/// too, and otherwise falls back to the first top-level node; returns null on an empty
		/// tree.
		/// </summary>
		private XamDataTreeNode GetInitialTargetNode()
		{
			ITable table = _displayRecords?.Table;
			if (table != null)
			{
				XamDataTreeNode node = DataTree.FindNode<FieldWidthViewNode>(n => n.Table == table, true);
				if (node != null)
				{
					return node;
				}
			}
			return DataTree.Nodes.FirstOrDefault();
		}


		/// <summary>
		/// Reads the table list under the DB access lock, in sorted order filtered by the current
		/// permissions.
		/// </summary>
		private FieldWidthViewNode[] GetNodes(IDatabase db)
		{
			using (db.BeginAccessLock())
			{
				List<FieldWidthViewNode> list = new List<FieldWidthViewNode>();
				foreach (ITable table in db.GetTablesBySort(Main.DbPermissions))
				{
					GetBandNodes(list, table.GetRootBand(), table.Name);
				}
				return list.ToArray();
			}
		}

		/// <summary>
		/// Adds one tree node for the given band, labelled with the table name.
		/// </summary>
		private static void GetBandNodes(List<FieldWidthViewNode> list, IBand band, string name)
		{
			List<FieldWidthViewNode> children = new List<FieldWidthViewNode>();
			FieldWidthViewNode node = new FieldWidthViewNode
										{
											Name = name,
											Band = band,
											Children = children.Count > 0 ? children.ToArray() : null
										};
			list.Add(node);
		}

		/// <summary>
		/// Registers a global tree layout keyed by the node type name so nodes show Name and bind
		/// expansion to IsExpanded.
		/// </summary>
		private static void SetLayout(GlobalNodeLayoutCollection layouts)
		{
			const string key = nameof(FieldWidthViewNode);
			NodeLayout layout = new NodeLayout
								{
									Key = key,
									DisplayMemberPath = nameof(FieldWidthViewNode.Name),
									TargetTypeName = key,
									IsExpandedMemberPath = nameof(FieldWidthViewNode.IsExpanded),
									IsDraggable = false,
									IsDropTarget = false,
								};
			layouts.Add(layout);
		}
		/// <summary>
		/// While the width text box has focus and Update is enabled, Enter triggers Update instead
		/// of OK.
		/// </summary>
		private void UpdateDefaultButton()
		{
			bool b = WidthUpdateButton.IsEnabled && WidthTextBox.IsKeyboardFocusWithin;
			WidthUpdateButton.IsDefault = b;
			OkButton.IsDefault = !b;
		}
		private void DataTreeActiveNodeChanged(object sender, ActiveNodeChangedEventArgs e)
		{
			FieldWidthViewNode node = e.NewActiveTreeNode?.Data as FieldWidthViewNode;
			TableChanged(node?.Table, null);
		}
		/// <summary>
		/// Resets grid, data source and label list before building anything. A null table leaves an
		/// empty grid, and SelectionUpdated then disables the width controls. Each call creates a
		/// new controller, so the check box setting is reapplied through
		/// UpdateFieldWidthControllerSetting.
		/// </summary>
		private void TableChanged(ITable table, DataGridFieldWidthContent fieldWidthContent)
		{
			DataGrid.FieldLayouts.Clear();
			DataGrid.DataSource = null;
			_fieldLabelDataList.Clear();

			if (table == null)
			{
				SelectionUpdated();
				return;
			}
			_fieldWidthController = new DataGridFieldWidthController(DataGrid, table, _fieldWidthManager, fieldWidthContent, _isLayoutEditing);
			_fieldWidthController.ExplicitWidthChanged += (obj, args) => ExplicitWidthChanged(args.UiField);
			UpdateFieldWidthControllerSetting();
			IGlobalSetting globalSetting = Main.GlobalSettingManager.GetAllFieldVisibleSetting();
			_fieldManager = new DataGridFieldManager(_uiGlobal.ValueListItemsManager, null, globalSetting, _fieldWidthController)
							{
								GetFieldLabelFunc = @field => GetFieldLabelData(field, _fieldWidthController),
								ShouldBindCellBackground = false,
							};
			using (Db.BeginAccessLock())
			{
				UpdateData(table);
			}
			SelectionUpdated();
		}
		private void UpdateFieldWidthControllerSetting()
		{
			if (_fieldWidthController == null)
			{
				return;
			}
			_fieldWidthController.ShouldUpdateFieldWidthManager = UpdateTableCommonCheckBox.IsChecked ?? false;
		}

		/// <summary>
		/// Each created label is also kept in the list so later width or target-type changes can be
		/// pushed to it.
		/// </summary>
		private FieldLabelData GetFieldLabelData(IField field, DataGridFieldWidthController fieldWidthController)
		{
			FieldLabelData fieldLabelData = new FieldLabelData(field, fieldWidthController, this);
			_fieldLabelDataList.Add(fieldLabelData);
			return fieldLabelData;
		}
		/// <summary>
		/// If either the table-common widths or the individual content differ from their originals,
		/// the user must confirm discarding them. The dialog then closes and reopens in common mode
		/// with no controller, keeping the display records so the same table is preselected.
		/// </summary>
		private void EditCommonButtonClick(object sender, RoutedEventArgs e)
		{
			if (!_fieldWidthManager.EqualsTableCommonContent(_fieldWidthManagerOrg) || !Equals(_fieldWidthContent, _fieldWidthControllerOrg?.GetContent()))
			{
				if (_uiGlobal.ShowMessage("幅が変更されています。変更内容は破棄されますがよろしいですか？", Title, MessageBoxButton.OKCancel) != MessageBoxResult.OK)
				{
					return;
				}
			}

			Close();
			new FieldWidthSettingWindow(_uiGlobal, null, Main.LayoutKeeper, null, null, _displayRecords)
						{
							WindowStartupLocation=WindowStartupLocation.CenterScreen
						}.ShowDialog();
		}
		/// <summary>
		/// Shows the access-rights message under the given caption when the target level may not be
		/// changed.
		/// </summary>
		private bool CheckFieldWidthPermission(DataGridFieldWidthType targetType, string caption)
		{
			if (CanChangeFieldWidth(targetType))
			{
				return true;
			}

			_uiGlobal.ShowMessage("「フィールド幅共有値変更」のアクセス権がありません。", caption);
			return false;
		}

		private void WidthUpdateButtonClick(object sender, RoutedEventArgs e)
		{
			DataGridFieldWidthType targetType = GetTargetType();
			if (!CheckFieldWidthPermission(targetType, "更新"))
			{
				return;
			}
			// A null parse result means the text is neither a number nor the star value, and
			// nothing is written.
			FieldLength? length = FieldLabelData.ParseFieldWidth(WidthTextBox.Text);
			if (length == null)
			{
				_uiGlobal.ShowMessage("数値か * を指定して下さい。", "更新");
				return;
			}
			// The same width is written to every selected field at the chosen level;
			// PropertyChanged then refreshes labels and controls once.
			foreach (Field uiField in _currentSelection.UiFields)
			{
				_fieldWidthController.WriteFieldLabelWidth(uiField, length.Value, targetType);
			}

			PropertyChanged();
		}
		private void WidthAutoButtonClick(object sender, RoutedEventArgs e)
		{
			DataGridFieldWidthType targetType = GetTargetType();
			if (!CheckFieldWidthPermission(targetType, "自動調整幅"))
			{
				return;
			}
			foreach (Field uiField in _currentSelection.UiFields)
			{
				_fieldWidthController.WriteFieldLabelWidth(uiField, DataGridFieldWidthController.AutoWidth, targetType);
			}

			PropertyChanged();
		}
		private void WidthClearButtonClick(object sender, RoutedEventArgs e)
		{
			DataGridFieldWidthType targetType = GetTargetType();
			if (!CheckFieldWidthPermission(targetType, "幅指定なし"))
			{
				return;
			}
			foreach (Field uiField in _currentSelection.UiFields)
			{
				_fieldWidthController.ClearFieldLabelWidth(uiField, targetType);
			}

			PropertyChanged();
		}

		/// <summary>
		/// Replaces the field selection with every visible normal field of the first layout.
		/// </summary>
		private void SelectAllButtonClick(object sender, RoutedEventArgs e)
		{
			DataGrid.SelectedItems.Fields.Clear();
			foreach (Field uiField in GetFirstLayoutNormalFields())
			{
				uiField.IsSelected = true;
			}
		}

		/// <summary>
		/// Drives SelectAllButton: it stays enabled only while at least one visible normal field is
		/// unselected.
		/// </summary>
		private bool HasNotSelectedField()
		{
			return GetFirstLayoutNormalFields().Any(f => !f.IsSelected);
		}

		/// <summary>
		/// Yields nothing when the grid has no field layout, as after TableChanged with a null
		/// table.
		/// </summary>
		private IEnumerable<Field> GetFirstLayoutNormalFields()
		{
			FieldCollection fields = DataGrid.FieldLayouts.FirstOrDefault()?.Fields;
			if (fields != null)
			{
				foreach (Field field in fields)
				{
					if (field.Visibility == Visibility.Visible && DataGridFieldManager.IsNormalField(field))
					{
						yield return field;
					}
				}
			}
		}
		private void DataGridInitializeCellValuePresenter(object sender, InitializeCellValuePresenterEventArgs e)
		{
			if (e.IsNew)
			{
				e.CellValuePresenter.BackgroundFieldSelected = SelectedCellBackground;
				e.CellValuePresenter.BorderFieldSelectedBrush = SelectedCellBorder;
			}
		}
		/// <summary>
		/// Only field selection matters here; record selection is turned off in the constructor.
		/// </summary>
		private void DataGridSelectedItemsChanged(object sender, SelectedItemsChangedEventArgs e)
		{
			if (e.Type == typeof(Field))
			{
				SelectionUpdated();
			}
		}
		/// <summary>
		/// Relies on the enum's numeric order: with the DB-shared permission, levels from DbShared
		/// upward are editable, otherwise only levels from TableCommon upward.
		/// </summary>
		private bool CanChangeFieldWidth(DataGridFieldWidthType targetType)
		{
			return Main.DbPermissions.CanChangeDbSharedFieldWidth() ? targetType>=DataGridFieldWidthType.DbShared : targetType>=DataGridFieldWidthType.TableCommon;
		}
		/// <summary>
		/// Column resizing follows the permission check. With no field selected every width control
		/// is disabled and the text cleared; with the system-default level selected, editing is
		/// disabled.
		/// </summary>
		private void UpdateWidthTextBox()
		{
			DataGridFieldWidthType targetType = GetTargetType();
			bool b = CanChangeFieldWidth(targetType);
			DataGrid.FieldSettings.AllowResize = b;
			SelectAllButton.IsEnabled = HasNotSelectedField();
			
			if (_currentSelection.UiFields.Length == 0)
			{
				WidthTextBox.IsEnabled = false;
				WidthUpdateButton.IsEnabled = false;
				WidthAutoButton.IsEnabled = false;
				WidthClearButton.IsEnabled = false;
				WidthTextBox.Text = "";
				return;
			}
			bool enabled = targetType != DataGridFieldWidthType.SystemDefault;
			WidthTextBox.IsEnabled = enabled;
			WidthUpdateButton.IsEnabled = enabled;
			// Auto is offered only when some selected normal field is not already auto width.
			WidthAutoButton.IsEnabled = enabled && HasNonAutoWidthField(_currentSelection.UiFields);
			// Clear is offered only when at least one selected field takes its width from the
			// chosen level itself.
			WidthClearButton.IsEnabled = enabled && IsMatchTargetType(_currentSelection.UiFields, targetType);
			// Shows a width only when all selected fields agree; otherwise the box is empty.
			WidthTextBox.Text = GetCommonWidthString(_currentSelection.UiFields);
		}

		/// <summary>
		/// Returns early when layout presence, active node, target level and selected fields all
		/// match the stored snapshot, so repeated events do not reset text the user is typing.
		/// </summary>
		private void SelectionUpdated()
		{
			Selection selection = GetSelection();
			if (selection.HasFieldLayout == _currentSelection.HasFieldLayout &&
				selection.ViewNode == _currentSelection.ViewNode &&
				selection.WidthType == _currentSelection.WidthType &&
				selection.UiFields.ArrayEquals(_currentSelection.UiFields)
				)
			{
				return;
			}
			_currentSelection = selection;
			UpdateWidthTextBox();
		}
		private Selection GetSelection()
		{
			return new Selection
					{
						HasFieldLayout = DataGrid.FieldLayouts.Any(),
						ViewNode = DataTree.ActiveNode?.Data as FieldWidthViewNode,
						WidthType = GetTargetType(),
						UiFields = DataGrid.SelectedItems.OfType<Field>().ToArray(),
			        };
		}

		private class Selection
		{
			public bool HasFieldLayout { get; set; }
			public FieldWidthViewNode ViewNode { get; set; }
			public DataGridFieldWidthType WidthType { get; set; }
			public Field[] UiFields { get; set; }
		}
		
		/// <summary>
		/// Only normal fields count, so special columns never enable the Auto button.
		/// </summary>
		private static bool HasNonAutoWidthField(Field[] uiFields)
		{
			return uiFields.Any(f => DataGridFieldManager.IsNormalField(f) && !DataGridFieldWidthController.IsAutoFieldWidth(f));
		}

		/// <summary>
		/// Asks the controller which level actually supplies each field's width at the target
		/// level; returns true on the first match. Fields with no DB field are skipped, and the
		/// result is false before any table is loaded.
		/// </summary>
		private bool IsMatchTargetType(Field[] uiFields, DataGridFieldWidthType targetType)
		{
			if (_fieldWidthController == null)
			{
				return false;
			}
			foreach (Field uiField in uiFields)
			{
				IField field = DataGridFieldManager.GetDbField(uiField);
				if (field == null)
				{
					continue;
				}
				_fieldWidthController.GetFieldWidth(field, targetType, out DataGridFieldWidthType usedType);
				if (usedType == targetType)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Requires at least one field, which UpdateWidthTextBox ensures. If two fields format to
		/// the same text, that text is returned; if any differs, the result is empty.
		/// </summary>
		private static string GetCommonWidthString(Field[] uiFields)
		{
			string str = GetWidthString(uiFields[0]);
			foreach (Field uiField in uiFields.Skip(1))
			{
				if (str != GetWidthString(uiField))
				{
					return "";
				}
			}
			return str;
		}
		

		private static string GetWidthString(Field uiField)
		{
			return FieldLabelData.GetWidthString(uiField.Width);
		}
		/// <summary>
		/// Raised when a column's width is set explicitly. A field outside the selection becomes
		/// the only selected field, so the text box then shows the width just set.
		/// </summary>
		private void ExplicitWidthChanged(Field uiField)
		{
			if (!GetSelection().UiFields.Contains(uiField))
			{
				DataGrid.SelectedItems.Fields.Clear();
				uiField.IsSelected = true;
				SelectionUpdated();
			}
			PropertyChanged();
		}
		/// <summary>
		/// Pushes the current level to the controller first so each label's UpdateWidth reads
		/// widths at that level, then notifies the labels and refreshes the width controls.
		/// </summary>
		private void PropertyChanged()
		{
			if (_fieldWidthController != null)
			{
				_fieldWidthController.FieldWidthTargetType = GetTargetType();
			}
			FieldLayoutCollection fieldLayouts = DataGrid.FieldLayouts;

			foreach (FieldLabelData fieldLabelData in _fieldLabelDataList)
			{
				fieldLabelData.UpdateWidth(fieldLayouts);
				fieldLabelData.Notify();
			}
			UpdateWidthTextBox();
		}
		/// <summary>
		/// Checks the radio buttons in a fixed order; when none is checked it falls back to
		/// Individual in individual mode and to TableCommon otherwise.
		/// </summary>
		internal DataGridFieldWidthType GetTargetType()
		{
			if (SystemTypeRadioButton.IsChecked==true)
			{
				return DataGridFieldWidthType.SystemDefault;
			}

			if (DbSharedTypeRadioButton.IsChecked == true)
			{
				return DataGridFieldWidthType.DbShared;
			}

			if (TableCommonTypeRadioButton.IsChecked == true)
			{
				return DataGridFieldWidthType.TableCommon;
			}

			if (IndividualTypeRadioButton.IsChecked == true)
			{
				return DataGridFieldWidthType.Individual;
			}

			return IsIndividualMode ? DataGridFieldWidthType.Individual : DataGridFieldWidthType.TableCommon;
		}
		
		private void UpdateData(ITable table)
		{
			SchemaSetting setting = new SchemaSetting(table.Schema, true);
			_viewTable = new ViewTable(_uiGlobal, table, setting, DataGrid, false, null, null, null);
			if (_fieldWidthController != null)
			{
				_fieldWidthController.FieldWidthTargetType = GetTargetType();
			}
			// With child band info in individual mode, the grid shows the child band's view table,
			// and the record loading below is skipped.
			if (IsIndividualMode && _individualChildBandInfo!=null)
			{
				_individualChildBandInfo.Setup(_viewTable);
				_fieldManager.SetColumns(DataGrid.FieldLayouts, _individualChildBandInfo.ChildViewBand);
				DataGrid.DataSource = _individualChildBandInfo.ChildViewTable;
				return;
			}
			_fieldManager.SetColumns(DataGrid.FieldLayouts, _viewTable);
			DataGrid.DataSource = _viewTable;
			RecordId[] recordIds = GetDisplayRecordIds(table, _displayRecords);
			_viewTable.UpdateRecords(recordIds, -1, DataGrid);
		}

		/// <summary>
		/// Uses the passed record ids only when they belong to this table and the list is not
		/// empty, taking the first 100. Otherwise the table's full id list is reversed and the
		/// first 100 taken, so ids 1..250 give 250 down to 151.
		/// </summary>
		private static RecordId[] GetDisplayRecordIds(ITable table, DisplayRecords displayRecords)
		{
			if (displayRecords != null && table == displayRecords.Table && (displayRecords.RecordIds?.Length ?? 0) > 0)
			{
				return displayRecords.RecordIds.Take(100).ToArray();
			}
			return table.GetAllRecordIdList().Reverse().Take(100).ToArray();
		}

		/// <summary>
		/// The UI stays locked while the edited copy is applied to the original manager. A non-null
		/// message is shown and the dialog closes without setting DialogResult, leaving the
		/// caller's controller untouched.
		/// </summary>
		private async void OkButtonClick(object sender, RoutedEventArgs e)
		{
			using (_uiLocker.Lock())
			{
				string message = await _fieldWidthManagerOrg.ApplyContent(_fieldWidthManager, _dbSharedInitialContents);
				if (message != null)
				{
					_uiGlobal.ShowMessage(message, Title);
					Close();
					return;
				}
				if (_fieldWidthControllerOrg != null)
				{
					// Writes the cloned individual content back and refreshes the caller's grid so
					// its labels show the new widths.
					_fieldWidthControllerOrg.SetContent(_fieldWidthContent);
					_fieldWidthControllerOrg.RefreshFieldLabelWidth();
				}
				DialogResult = true;
				Close();
			}
		}
	}
}
