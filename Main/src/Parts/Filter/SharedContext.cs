/*
 * Shared state for one filter UI: a single hover popup attached to the condition or group pane
 * that opened it last, and batching of condition-change notifications. Panes record themselves as
 * sender through NotifyConditionChanged, and ConditionChanged is raised once, with that sender,
 * when the outermost BeginConditionChanging scope is disposed. The popup's clear and delete
 * buttons run inside such a scope on the stored target.
 */
using JetBrains.Annotations;
using System;
using System.Windows;
using System.Windows.Controls;
using DataStructure;
using DataStructure.Filter;
using Main.Data;
using UiSupporting;
using UiSupporting.DragMove;
using UiSupporting.UiUtilities;
using UiSupporting.UserControls;
using UiSupporting.ValueList;
using UtilitiesLib;
using UtilitiesLib.Basic;
using Infragistics.Windows.Ribbon;

namespace Main.Parts.Filter {
	public class SharedContext {
		private readonly UiGlobal _uiGlobal;
		private readonly DragMoveManager _conditionPaneDragMoveManager;
		private readonly MenuButton _menuButton;
		private readonly ButtonTool _clearButton;
		private readonly ButtonTool _deleteButton;
		private TargetInfo _target;
		/// <summary>
		/// Depth of nested BeginConditionChanging scopes; the event fires only when it drops back
		/// to zero.
		/// </summary>
		private int _beginConditionChangingCount;
		/// <summary>
		/// While above zero, NotifyConditionChanged ignores calls.
		/// </summary>
		private int _suppressConditionChangedCount;
		private object _conditionChangedSender;
		/// <summary>
		/// Shared by all nested scopes of one batch and dropped when the outermost ends.
		/// </summary>
		private FilterEventArgs _filterEventArgs;

		[NotNull]
		public UiGlobal UiGlobal { get { return _uiGlobal; } }
		[NotNull]
		public MainContainer Main { get { return _uiGlobal.Container<MainContainer>(); } }
		[NotNull]
		public DefaultSettingKeeper DefaultSettingKeeper { get { return Main.DefaultSettingKeeper; } }
		[NotNull]
		public DragMoveManager ConditionPaneDragMoveManager { get { return _conditionPaneDragMoveManager; } }
		public ValueListItemsManager ValueListItemsManager { get { return _uiGlobal.ValueListItemsManager; } }

		public bool ContextMenuDisabled { get; set; }

		public event EventHandler<FilterEventArgs> ConditionChanged;

		public SharedContext([NotNull] UiGlobal uiGlobal) {
			_uiGlobal = uiGlobal;
			_conditionPaneDragMoveManager = new DragMoveManager(typeof(ConditionPane));
			// The popup field's initializer has already run before this constructor body, so its
			// buttons can be added here.
			_menuButton = _hoverPopup.AddMenuButton(CreateContextMenu, "検索条件");
			_clearButton = _hoverPopup.AddButtonTool(uiGlobal.FindStyle("ClearIconStyle"), ClearButtonClick, "クリア");
			_deleteButton = _hoverPopup.AddButtonTool(uiGlobal.FindStyle("DeleteIconStyle"), DeleteButtonClick, "条件削除");
		}

		private UiSupporting.UserControls.HoverPopupKeyState PopupKeyState {
			get { return _uiGlobal.HoverPopupKeyState; }
		}

		private readonly HoverPopup _hoverPopup = new HoverPopup();

		[NotNull]
		public IDisposable DisableContextMenu() {
			ContextMenuDisabled = true;
			return new Disposer(() => { ContextMenuDisabled = false; });
		}

		/// <summary>
		/// Group targets show only the delete button; single conditions also get the menu and clear
		/// buttons, with the arrow on the other side.
		/// </summary>
		private void SetupPopup(bool isGroup) {
			if (isGroup) {
				_hoverPopup.SetArrow(PopupArrow.Left);
				_menuButton.Visibility = Visibility.Collapsed;
				_clearButton.Visibility = Visibility.Collapsed;
				_deleteButton.Visibility = Visibility.Visible;
			} else {
				_hoverPopup.SetArrow(PopupArrow.Right);
				_menuButton.Visibility = Visibility.Visible;
				_clearButton.Visibility = Visibility.Visible;
				_deleteButton.Visibility = Visibility.Visible;
			}
		}

		/// <summary>
		/// Reached only through the menu button, which SetupPopup shows for single-condition
		/// targets, whose TargetInfo holds a ConditionPane.
		/// </summary>
		private void CreateContextMenu([NotNull] ContextMenu menu) {
			_target.AddConditionMenus(menu);
		}

		private void ClearButtonClick(object sender, RoutedEventArgs e) {
			// Wrapping the clear in a scope makes any change it reports raise one event when the
			// scope ends.
			using (BeginConditionChanging()) {
				_target.ClearEditor();
			}
		}

		private void DeleteButtonClick(object sender, RoutedEventArgs e) {
			using (BeginConditionChanging()) {
				ClosePopupForced();
				_target.Delete();
			}
		}

		[NotNull]
		public Style GetFilterMatchModeIconStyle(FilterMatchMode? matchMode) {
			string styleName = GetFilterMatchModeIconStyleName(matchMode);
			return _uiGlobal.FindStyle(styleName);
		}

		[NotNull]
		private static string GetFilterMatchModeIconStyleName(FilterMatchMode? matchMode) {
			if (matchMode != null) {
				switch (matchMode.Value) {
				case FilterMatchMode.Any:
					return "OneIconStyle";
				case FilterMatchMode.All:
					return "AllIconStyle";
				default:
					throw new ArgumentOutOfRangeException(nameof(matchMode));
				}
			} else {
				return "EmptyIconStyle";
			}
		}

		[CanBeNull]
		public Style GetIncludeNoRecordIconStyle(bool includeNoRecord) {
			if (!includeNoRecord)
				return null;
			return _uiGlobal.FindStyle("SpaceIconStyle");
		}

		[CanBeNull]
		public Style GetSpaceIconStyle() {
			return _uiGlobal.FindStyle("SpaceIconStyle");
		}

		public void OpenPopup([NotNull] ConditionPane conditionPane, [NotNull] FrameworkElement editor) {
			// With the hide key on, nothing opens and the previous target is left as it was.
			if (PopupKeyState.IsHideKeyOn)
				return;
			_target = new TargetInfo(conditionPane, editor);
			SetupPopup(false);
			_hoverPopup.Open(editor);
		}
		public void OpenPopup([NotNull] ConditionGroupPane conditionGroupPane, [NotNull] FrameworkElement element) {
			if (PopupKeyState.IsHideKeyOn)
				return;
			_target = new TargetInfo(conditionGroupPane, element);
			SetupPopup(true);
			_hoverPopup.Open(element);
		}
		public void ClosePopup([NotNull] ConditionPane conditionPane, [NotNull] FrameworkElement editor) {
			// The arguments are not used: whatever the popup is showing is closed.
			if (!_hoverPopup.IsOpen)
				return;
			_hoverPopup.Close();
		}
		public void ClosePopup([NotNull] ConditionGroupPane conditionGroupPane, [NotNull] FrameworkElement element) {
			if (!_hoverPopup.IsOpen)
				return;
			_hoverPopup.Close();
		}
		public void ClosePopupForced() {
			_hoverPopup.Close(true);
		}

		public void NotifyConditionChanged([NotNull] object sender) {
			// The sender is only recorded here, the last one winning; the event is raised later by
			// the end of the outermost BeginConditionChanging scope.
			if (_suppressConditionChangedCount > 0)
				return;
			_conditionChangedSender = sender;
		}

		[NotNull]
		public IDisposable BeginConditionChanging(bool isAsyncFilter = true) {
			++_beginConditionChangingCount;
			if (_filterEventArgs == null) {
				_filterEventArgs = new FilterEventArgs();
			}
			_filterEventArgs.UpdateAsyncFilter(isAsyncFilter);
			return new Disposer(() => {
				--_beginConditionChangingCount;
				if (_beginConditionChangingCount == 0) {
					if (_conditionChangedSender != null) {
						ConditionChanged?.Invoke(_conditionChangedSender, _filterEventArgs);
						_conditionChangedSender = null;
					}
					_filterEventArgs = null;
				}
			});
		}
		[NotNull]
		public IDisposable SuppressConditionChanged() {
			++_suppressConditionChangedCount;
			return new Disposer(() => {
				--_suppressConditionChangedCount;
			});
		}

		public void SetDefaultOperator([NotNull] IField field, FilterOperator op) {
			DefaultSettingKeeper.SetFilterOperator(field, op);
		}

		[CanBeNull]
		public FilterOperator? GetDefaultOperator([NotNull] IField field) {
			return DefaultSettingKeeper.GetFilterOperator(field);
		}

		/// <summary>
		/// Holds exactly one of a condition pane or a group pane, set by the constructor used, plus
		/// the element the popup opened on.
		/// </summary>
		private class TargetInfo {
			[CanBeNull]
			private readonly ConditionGroupPane _conditionGroupPane;

			[CanBeNull]
			private readonly ConditionPane _conditionPane;

			[NotNull]
			private readonly FrameworkElement _element;

			public TargetInfo([NotNull] ConditionPane conditionPane, [NotNull] FrameworkElement element) {
				_conditionPane = conditionPane;
				_element = element;
			}

			public TargetInfo([NotNull] ConditionGroupPane conditionGroupPane, [NotNull] FrameworkElement element) {
				_conditionGroupPane = conditionGroupPane;
				_element = element;
			}

			public void AddConditionMenus([NotNull] ContextMenu contextMenu) {
				_conditionPane.AddConditionMenus(contextMenu);
			}

			public void ClearEditor() {
				ControlUtility.ClearEditor(_element);
				_element.Focus();
			}

			public void Delete() {
				if (_conditionPane != null) {
					_conditionPane.Delete();
				} else if (_conditionGroupPane != null) {
					_conditionGroupPane.Delete();
				}
			}

			[System.Diagnostics.Conditional("DEBUG")]
			public void Verify([NotNull] ConditionPane conditionPane, [NotNull] FrameworkElement editor) {
			}

			[System.Diagnostics.Conditional("DEBUG")]
			public void Verify([NotNull] ConditionGroupPane conditionGroupPane, [NotNull] FrameworkElement element) {
			}
		}
	}
}
