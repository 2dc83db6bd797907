/*
 * Filter panel that hosts the root condition pane and connects it to the rest of the UI.
 * Initialize must run first: it stores the global UI state and table, and sets up event
 * forwarding, popup key tracking and data-change refreshes. Changes to the condition tree are made
 * inside a condition-changing scope from the shared context. When the database lock is also taken,
 * it is entered before that scope. The panel saves and restores the filter as FilterContent and
 * builds the condition group used to apply the filter.
 */
namespace Main.Parts.Filter
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using DataStructure;
    using DataStructure.Filter;
    using UiSupporting;
    using UiSupporting.UiUtilities;
    using UiSupporting.UserControls;

    /// <summary>
    ///     FilterPane.xaml の相互作用ロジック
    /// </summary>
    public partial class FilterPane : IHoverPopupKeyStateListener
    {
        private UiGlobal _uiGlobal;
        private ITable _table;

        public FilterPane()
        {
            this.InitializeComponent();
        }

        private IDatabase Db => this._uiGlobal.Db;
        private SharedContext SharedContext => this.RootPane.Context;
        private HoverPopupKeyState PopupKeyState => this._uiGlobal.HoverPopupKeyState;

        public event EventHandler<FilterEventArgs>? ConditionChanged;

        public void Initialize(UiGlobal uiGlobal, ITable table)
        {
            this._uiGlobal = uiGlobal;
            this._table = table;
            this.RootPane.InitializeRoot(uiGlobal, table);

            // Forwards condition changes from the shared context with this panel as the sender.
            this.SharedContext.ConditionChanged += (_, args) => this.ConditionChanged?.Invoke(this, args);

            // Registers for hide-key state only while the panel is loaded, and removes that
            // registration when it is unloaded.
            this.Loaded += (_, _) => this.PopupKeyState.SetPopup(this);
            this.Unloaded += (_, _) => this.PopupKeyState.UnsetPopup(this);
            uiGlobal.RegisterDataChanged(this, this.UpdateUi);
        }

        private void UpdateUi(long lastAge)
        {
            using (this.Db.BeginAccessLock())
            {
                using (this.SharedContext.BeginConditionChanging())
                {
                    this.RootPane.UpdateUi(lastAge);
                }
            }
        }

        public IDisposable DisableContextMenu()
        {
            return this.SharedContext.DisableContextMenu();
        }

        /// <summary>
        /// Adds one menu item for each operator that FilterUtility gives for the field's actual
        /// data type. Clicking an item opens the panel, adds a condition with that operator and
        /// stores the operator as the field's default.
        /// </summary>
        public void MakeFilterMenu(IField field, IList<object?> menuList, Action openFilterPane)
        {
            FilterUtility.OperatorActionByDataType(field.GetActualDataType(), op =>
            {
                var item = ConditionPane.CreateConditionMenu(field, op);
                item.Click += (_, _) =>
                {
                    openFilterPane();
                    this.AddCondition(field, op);
                    this.SharedContext.SetDefaultOperator(field, op);
                };
                menuList.Add(item);
            });
        }

        /// <summary>
        /// When the hide key is on, open popups are closed. Otherwise the element under the mouse
        /// is hit-tested, and its nearest condition popup ancestor shows its popup for it.
        /// </summary>
        public void KeyStateChanged(bool isHideKeyOn)
        {
            if (isHideKeyOn)
            {
                this.SharedContext.ClosePopupForced();
                return;
            }

            var point = Mouse.GetPosition(this);
            var element = this.InputHitTest(point) as DependencyObject;
            if (element == null)
                return;

            element.GetAncestorFromType<IConditionPopupPane>()?.ShowPopup(element);
        }

        private void AddCondition(IField field, FilterOperator op)
        {
            using (this.Db.BeginAccessLock())
            {
                using (this.SharedContext.BeginConditionChanging())
                using (this.DisableContextMenu())
                {
                    this.RootPane.AddCondition(field, op);
                }
            }
        }

        /// <summary>
        /// Focus is queued at Loaded priority so it happens after the newly opened panel has laid
        /// out. With no condition panes yet, the add menu is shown instead.
        /// </summary>
        public void UserOpen()
        {
            if (this.RootPane.HasConditionPane())
            {
                this.Dispatcher.BeginInvoke(
                    new Action(() => { this.RootPane.FocusElement(); }),
                    System.Windows.Threading.DispatcherPriority.Loaded);
            }
            else
            {
                this.RootPane.RequestShowMenu();
            }
        }

        public void ClearEditingContents()
        {
            using (this.SharedContext.BeginConditionChanging())
            {
                this.SharedContext.ClosePopupForced();
                this.RootPane.ClearEditingContents();
            }
        }

        /// <summary>
        /// Returns null when filtering is off, so no conditions apply.
        /// </summary>
        public FilterConditionGroup? GetConditionGroup(bool isFilterOn)
        {
            if (!isFilterOn)
                return null;

            return this.RootPane.CreateFilterConditionGroup();
        }

        public FilterContent? GetContent()
        {
            return new FilterContent { Root = this.RootPane.GetContent() };
        }

        /// <summary>
        /// A null content changes nothing. A null root removes all conditions only when
        /// explicitInitialize is true. Any other content replaces the tree with the stored
        /// conditions.
        /// </summary>
        public void SetFilter(FilterContent? filterContent, bool explicitInitialize = false)
        {
            if (filterContent == null)
            {
                return;
            }

            var groupContent = filterContent.Root;
            if (groupContent == null)
            {
                if (explicitInitialize)
                {
                    using (this.Db.BeginAccessLock())
                    using (this.SharedContext.BeginConditionChanging())
                    {
                        this.RootPane.RemoveAllConditions();
                    }
                }

                return;
            }

            using (this.Db.BeginAccessLock())
            using (this.SharedContext.BeginConditionChanging())
            {
                var param = new FilterContentParam(this.Db, filterContent);
                this.RootPane.SetContent(groupContent, param);
            }
        }

        /// <summary>
        /// Returns the element that received keyboard focus, as reported by the root pane.
        /// </summary>
        public IInputElement SetKeyboardFocus()
        {
            return this.RootPane.SetKeyboardFocus();
        }
    }
}
