//======================================================================
//
//        フィルター条件グループペインXAMLのソースファイル
//                                                  2015/10/12 初版
//
//======================================================================

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Main.Data;
using UiSupporting;
using UiSupporting.UiUtilities;
using UtilitiesLib.Basic;
using DataStructure;
using DataStructure.Filter;
using DataStructure.Util;
using System.Windows.Input;

namespace Main.Parts.Filter
{
    // ***********************************************************************************
    //                              フィルター条件グループペインクラス
    // ***********************************************************************************
    public partial class ConditionGroupPane : UserControl, IConditionPopupPane
    {
        /// <summary>
        /// Margin given to every icon that CreateIcon builds. Thickness is a struct, so each icon
        /// gets its own copy of this one-pixel uniform value.
        /// </summary>
        static readonly Thickness GroupIconMargin = new Thickness(1);

        /// <summary>
        /// One instance is shared by a whole tree of panes. InitializeRoot creates it, and each
        /// child made through AddChildBand, AddLinkField or AddLinkRefTable receives the parent's
        /// instance.
        /// </summary>
        SharedContext _sharedContext;
        /// <summary>
        /// Chosen by whichever initializer ran. It decides whether the root menu is shown, whether
        /// reverse-link entries appear in OpenAddMenu (Root only), and whether the filter mode
        /// button may hide (LinkField only).
        /// </summary>
        GroupType _groupType;
        UiGlobal _uiGlobal;
        /// <summary>
        /// For ChildBand this is the parent's table. For LinkField it is the linked table, and for
        /// RefTable it is the referencing table. Its band's fields are the ones offered in the add
        /// menu.
        /// </summary>
        ITable _table;
        IBand _band;
        /// <summary>
        /// Set only for LinkField panes: the table that owns the link field, and the field's id.
        /// UpdateFilterModeButton looks the field up again on every call, because the field may
        /// have changed since the pane was created.
        /// </summary>
        ITable _tableForLink;
        FieldId _fieldIdForLink;
        /// <summary>
        /// Set only for RefTable panes: the table being linked to, and the id of the referencing
        /// field. These values are passed on to FilterConditionGroup.
        /// </summary>
        ITable _linkedTable;
        FieldId _refFieldId;
        /// <summary>
        /// Null until the first UpdateMatchModeReal call that carries a mode; the MatchMode getter
        /// reports Any while it is null. The include-no-record icon and the tooltip are only
        /// produced once this has a value.
        /// </summary>
        FilterMatchMode? _matchMode;
        bool _includeNoRecord;
        /// <summary>
        /// Starts true, so a new pane derives its mode from its contents until the user picks an
        /// entry from the filter mode menu.
        /// </summary>
        bool _bIsAutoMatchMode = true;
        /// <summary>
        /// Set when RequestShowMenu is called while the pane is hidden. PaneIsVisibleChanged
        /// consumes it and clears it on the next visibility change.
        /// </summary>
        bool _requestShowMenu;
        /// <summary>
        /// Given the age last checked, returns false once the band, field or table this group
        /// targets no longer fits; UpdateUi then deletes the pane.
        /// </summary>
        Func<long, bool> _isExistFunc;
        /// <summary>
        /// Returns the new title, or null to keep the current text. When the function itself is
        /// null (root only), the pane has no title bar.
        /// </summary>
        Func<long, string> _getTitleFunc;

        // データベース
        IDatabase Db { get { return _uiGlobal.Db; } }

        // 連動するポップアップ要素
        FrameworkElement PopupElement { get { return TitleNameGrid; } }

        // 共有コンテキスト
        public SharedContext Context { get { return _sharedContext; } }

        // 結合条件
        public FilterMatchMode MatchMode
        { get { return _matchMode ?? FilterMatchMode.Any; } }

        // [空行はデータ無し扱い] フラグ
        public bool IncludeNoRecord
        { get { return _includeNoRecord; } }

        // *******************************************************
        //                    イベント
        // *******************************************************
        public event EventHandler MatchModeUpdated;
        /// <summary>
        /// Raised by Delete. The parent's handler, added in AddGroupPane, removes this pane from
        /// the parent's ChildGroupPanel.
        /// </summary>
        public event EventHandler Deleted;

        // =============================================
        //                 コンストラクタ
        // =============================================
        public ConditionGroupPane()
        {
            // Must come first, because the named elements used below are created by the XAML
            // loader.
            InitializeComponent();

            FilterModeButton.Click += FilterModeButtonClick;
            AddButton.Click += AddButtonClick;

            // マウス操作に連動してポップアップを開閉する
            var element = this.PopupElement;
            // Enter and Move both ask to open, so the popup reappears if it closed while the mouse
            // stayed over the title. The handlers read _sharedContext when the event fires, so
            // Initialize must have run before the mouse reaches the pane.
            element.MouseEnter += (a, b) => _sharedContext.OpenPopup(this, element);
            element.MouseMove += (a, b) => _sharedContext.OpenPopup(this, element);
            element.MouseLeave += (a, b) => _sharedContext.ClosePopup(this, element);

            // Lets a pending add-menu request from RequestShowMenu be served once the pane
            // actually appears.
            this.IsVisibleChanged += PaneIsVisibleChanged;
        }

        // =============================================
        //               ポップアップ表示
        // =============================================
        public void ShowPopup(DependencyObject mouseElement)
        {
            // Only this pane's title grid triggers the popup here; titles of nested panes are
            // handled by those panes themselves.
            var element = PopupElement;

            // Walks up the visual or logical parents from the element under the mouse. Reaching
            // this pane first means the mouse is elsewhere in the pane, for example inside a
            // nested group, so nothing opens.
            for (var parent = mouseElement; parent != null; parent = Infragistics.Windows.Utilities.GetParent(parent))
            {
                if (parent == this) break;

                if (parent == element)
                {
                    _sharedContext.OpenPopup(this, element);
                    return;
                }
            }
        }


        // =============================================
        //               初期化（自身が根）
        // =============================================
        public void InitializeRoot(UiGlobal uiGlobal, ITable table)
        {
            // A fresh SharedContext per root, so separate filter trees never share one.
            var sharedContext = new SharedContext(uiGlobal);
            // The root always exists, which is why its check is (_) => true. Its null title
            // function makes Initialize hide the title bar.
            Initialize(sharedContext, GroupType.Root, uiGlobal, table, table.GetRootBand(),
                (_) => true, null);
        }

        // =============================================
        //            初期化（自身が子レコード）
        // =============================================
        void InitializeChildBand(
            SharedContext sharedContext, UiGlobal uiGlobal, ITable table, IBand band)
        {
            // Called from UpdateUi with the age last processed. The closure reads _table, which
            // Initialize sets to this same table before any call can happen.
            Func<long, bool> isExistFunc = (lastAge) =>
            {
                // The schema has not advanced since the last check, so nothing can have been
                // removed.
                if (lastAge >= _table.GetSchemaAge()) return true;

                // テーブルにフィールドが（同じIDで）存在し、途中でリンクフィールドに変わっていない
                return band.IsBound() && table.Schema.GetBand(band.Id) == band;
            };
            // Always returns the band name and never null, so UpdateTitle rewrites the title on
            // every update.
            Func<long, string> getTitleFunc = (lastAge) => band.Name;

            Initialize(sharedContext, GroupType.ChildBand, uiGlobal, table, band, isExistFunc, getTitleFunc);
        }

        // =============================================
        //         初期化（自身がリンク先レコード）
        // =============================================
        void InitializeLinkField(
            SharedContext sharedContext, UiGlobal uiGlobal, ITable table, IField field)
        {
            // Unlike the child-band check, this one ignores lastAge and re-reads the field on
            // every update.
            Func<long, bool> isExistFunc = (lastAge) =>
            {
                var curField = table.GetField(field.Id);
                // If the field was deleted or is no longer a link, the group is removed.
                if (curField == null || !curField.IsLink(false)) return false;

                // テーブルにフィールドが（同じIDで）存在し、途中で別のリンクフィールドに変わっていない
                if (field.LinkInfo.LinkTableId != curField.LinkInfo.LinkTableId) return false;

                // The pane's own Db is used here; it is the same database as uiGlobal.Db after
                // Initialize.
                var linkTable = Db.GetTable(curField.LinkInfo.LinkTableId);
                return !linkTable.IsDeleted;    // リンク先テーブルが削除されていない
            };
            Func<long, string> getTitleFunc = (lastAge) =>
            {
                // Null keeps the current title while the owner table's schema is unchanged.
                // Initialize passes -1, so the title is computed the first time for any
                // non-negative schema age.
                if (lastAge >= table.GetSchemaAge()) return null;

                var curField = table.GetField(field.Id);
                // A vanished field yields an empty string rather than null, so the old name is
                // cleared instead of kept.
                return curField?.Name ?? "";
            };
            // This pane filters the linked table's root band. The table that owns the field is
            // remembered separately in _tableForLink.
            var linkTable = uiGlobal.Db.GetTable(field.LinkInfo.LinkTableId);

            // These must be set before Initialize, because Initialize calls
            // UpdateFilterModeButton, which reads them for LinkField panes.
            _tableForLink = table;
            _fieldIdForLink = field.Id;
            Initialize(sharedContext, GroupType.LinkField, uiGlobal, linkTable, linkTable.GetRootBand(), isExistFunc, getTitleFunc);
        }

        // =============================================
        //          初期化（自身が逆リンクレコード）
        // =============================================
        void InitializeLinkRefTable(SharedContext sharedContext, UiGlobal uiGlobal,
            ITable table, ITable refTable, IField refField)
        {
            // The group survives only while the referencing field still exists, is still a link to
            // the same table, and neither table has been deleted.
            Func<long, bool> isExistFunc = (lastAge) =>
            {
                var curField = refTable.GetField(refField.Id);
                if (curField == null || !curField.IsLink(false)) return false;

                // テーブルにフィールドが（同じIDで）存在し、途中で別のリンクフィールドに変わっていない
                if (refField.LinkInfo.LinkTableId != curField.LinkInfo.LinkTableId) return false;

                var addTable = Db.GetTable(curField.LinkInfo.LinkTableId);
                return !refTable.IsDeleted && !addTable.IsDeleted;
            };
            // Title is recomputed only when the referencing table's schema age or info age is past
            // lastAge; otherwise null keeps the text.
            Func<long, string> getTitleFunc = (lastAge) =>
            {
                // テーブル名とフィールド名の変更は再描画不要にしている
                if (lastAge >= refTable.GetSchemaAge() && lastAge >= refTable.InfoAge)
                    return null;

                var title = refTable.Name;
                var field = refTable.GetField(refField.Id);
                if (field != null)
                {
                    // The field name is appended only when the referencing table has more than one
                    // link field to the same target. For example, a table Orders with two link
                    // fields to Customers shows "Orders（Buyer）".
                    var fieldIds = refTable.GetLinkFieldIds(field.LinkInfo.LinkTableId);
                    if (fieldIds.Length > 1)
                        title += $"（{field.Name}）";
                }

                return title;
            };

            // table is the table being referenced, usually the root's table; it is stored for
            // FilterConditionGroup together with the field id.
            _linkedTable = table;
            _refFieldId = refField.Id;
            // The pane's own table becomes refTable, so the add menu offers the referencing
            // table's fields.
            Initialize(sharedContext, GroupType.RefTable, uiGlobal, refTable, refTable.GetRootBand(), isExistFunc, getTitleFunc);
        }

        // =============================================
        //           初期化（共通・内部処理）
        // =============================================
        void Initialize(
            SharedContext sharedContext, GroupType type, UiGlobal uiGlobal, ITable table, IBand band, Func<long, bool> isExistFunc, Func<long, string> getTitleFunc)
        {
            // State is stored before any UI update, because UpdateTitle and the mode updates read
            // these fields.
            _sharedContext = sharedContext;
            _groupType = type;
            _uiGlobal = uiGlobal;
            _table = table;
            _band = band;
            _isExistFunc = isExistFunc;
            _getTitleFunc = getTitleFunc;

            // Only InitializeRoot passes a null title function.
            if (getTitleFunc == null)
            {   // レコード自身がタイトルの場合
                TitleRectangle.Visibility = Visibility.Collapsed;
                TitlePanel.Visibility = Visibility.Collapsed;
                // Margin is a struct, so it is copied, modified and assigned back; changing
                // ChildGroupPanel.Margin.Left in place would not compile.
                var groupMargin = ChildGroupPanel.Margin;
                groupMargin.Left = 0;
                ChildGroupPanel.Margin = groupMargin;
            }

            if (type == GroupType.Root)
            {   // 条件グループが根の場合
                // Only the root shows a title menu; CreateRootMenu builds it each time it is
                // opened.
                MenuButton.SetMenuCreator(CreateRootMenu);
            }
            else
            {   // タイトル部のメニューを表示しない
                // Every non-root pane hides the title menu button.
                MenuButton.Visibility = Visibility.Collapsed;
            }

            // 表示状態をその時点の情報に合わせて更新する
            using (_sharedContext.SuppressConditionChanged())
            {
                // -1 forces the age-based title checks to compute a title.
                UpdateTitle(-1);
                // For LinkField panes this may collapse the mode button and reset auto mode before
                // UpdateMatchModeAuto below runs.
                UpdateFilterModeButton();
                // _matchMode goes from null to a value here, so UpdateMatchModeReal always builds
                // the button content on this first call. All of this runs inside the shared
                // context's suppression scope.
                UpdateMatchModeAuto();
            }
        }

        // =============================================
        //            根のメニュー作成
        // =============================================
        void CreateRootMenu(ContextMenu menu)
        {
            // A single entry that calls RemoveAllConditions, with HasConditionPane passed
            // alongside it to the menu helper.
            MenuData.AddItems(menu,
                MenuData.MenuLeaf("条件をすべて削除", RemoveAllConditions, HasConditionPane, null));
        }

        // =============================================
        //              条件グループ削除
        // =============================================
        public void Delete()
        {
            // The delegate is copied to a local so that a handler removed between the check and
            // the call cannot cause a null invocation.
            var eventHandler = this.Deleted;
            if (eventHandler != null)
                eventHandler(this, EventArgs.Empty);

            // Runs after the Deleted handlers, so the parent has already detached this pane.
            _sharedContext.NotifyConditionChanged(this);
        }

        // =============================================
        //               画面更新
        // =============================================
        internal void UpdateUi(long lastAge)
        {
            // テーブルの削除、選んだレコードが使われなくなっている場合は削除
            if (!_isExistFunc(lastAge))
            {
                // Deleting stops the update: the children of a removed group are not refreshed.
                Delete();
                return;
            }

            // The title and the mode button are refreshed before recursing into children.
            UpdateTitle(lastAge);
            UpdateFilterModeButton();

            // ToArray takes a snapshot, because a child's UpdateUi may delete it and change
            // Children while the loop runs.
            foreach (var conditionPane in ConditionPanel.Children.OfType<ConditionPane>().ToArray())
                conditionPane.UpdateUi(lastAge);

            // Same snapshot reason: a child group can call Delete, and its parent's handler then
            // removes it from ChildGroupPanel.
            foreach (var groupPane in ChildGroupPanel.Children.OfType<ConditionGroupPane>().ToArray())
                groupPane.UpdateUi(lastAge);
        }

        // =============================================
        //         タイトル表示名称の更新
        // =============================================
        void UpdateTitle(long lastAge)
        {
            // The root pane has no title.
            if (_getTitleFunc == null) return;

            // Null means "unchanged", so the text is left as it is.
            var title = _getTitleFunc(lastAge);
            if (title != null)
                TitleTextBlock.Text = title;
        }

        // =============================================
        //           ペインが表示状態になった
        // =============================================
        void PaneIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // A request made while hidden is honored once. The flag is cleared on every visibility
            // change, including a change to hidden.
            if (this.IsVisible && _requestShowMenu)
                OpenAddMenu(false);

            _requestShowMenu = false;
        }

        // =============================================
        //           追加メニューの表示依頼
        // =============================================
        internal void RequestShowMenu()
        {
            // While menus are disabled, the request is dropped and not deferred.
            if (_sharedContext.ContextMenuDisabled) return;

            // Opens next to the add button (mousePosition false), because the request does not
            // come from a click.
            if (this.IsVisible)
                OpenAddMenu(false);
            else
                _requestShowMenu = true;
        }

        // =============================================
        //         キーボードフォーカスをセット
        // =============================================
        internal bool FocusElement()
        {
            // Depth-first search: this pane's own conditions first, then child groups. Any stops
            // at the first pane that takes focus.
            if (ConditionPanel.Children.OfType<ConditionPane>().Any(
                        pane => pane.FocusElement())) return true;

            return ChildGroupPanel.Children.OfType<ConditionGroupPane>().Any(
                        pane => pane.FocusElement());
        }

        // =============================================
        //        値編集用コントロールの内容を保存せず
        // =============================================
        internal void ClearEditingContents()
        {
            // Snapshots both lists before recursing, as UpdateUi does.
            foreach (var conditionPane in ConditionPanel.Children.OfType<ConditionPane>().ToArray())
                conditionPane.ClearEditingContents();

            foreach (var groupPane in ChildGroupPanel.Children.OfType<ConditionGroupPane>().ToArray())
                groupPane.ClearEditingContents();
        }

        #region フィルター条件切り替え

        // =============================================
        //      フィルターモードボタンのクリック
        // =============================================
        void FilterModeButtonClick(object sender, EventArgs e)
        {
            // 選択メニュー表示
            var contextMenu = new ContextMenu();
            // The two match-mode entries pass only a mode, so includeNoRecord stays unchanged.
            AddMenu(contextMenu, "条件を満たす行が1行以上あること", FilterMatchMode.Any);
            AddMenu(contextMenu, "すべての行が条件を満たすこと", FilterMatchMode.All);
            contextMenu.Items.Add(new Separator());

            // The two no-record entries pass a null mode, so only the flag changes.
            AddMenu(contextMenu, "空行を含む（行がなくても条件一致）", null, true);
            AddMenu(contextMenu, "空行は含まない（行がなければ条件不一致）", null, false);
            contextMenu.Items.Add(new Separator());

            // The check mark mirrors the current auto state. Clicking toggles it through
            // ChangeAutoCheckMode.
            var autoMenu = new MenuItem()
            {
                Header = "自動選択",
                IsCheckable = true,
                IsChecked = _bIsAutoMatchMode,
            };
            autoMenu.Click += (a, b) => { using (_sharedContext.BeginConditionChanging(true)) ChangeAutoCheckMode(); };
            contextMenu.Items.Add(autoMenu);

            // No PlacementTarget is set, so the menu opens at the mouse position.
            contextMenu.IsOpen = true;
        }

        // =============================================
        //              メニュー項目追加
        // =============================================
        void AddMenu(ContextMenu contextMenu, string msg,
                        FilterMatchMode? matchMode, bool? includeNoRecord = null)
        {
            // The match-mode icon is used when a mode is given; otherwise includeNoRecord supplies
            // the icon. includeNoRecord.Value would throw if both were null, which none of the
            // four calls above do.
            var matchElement = matchMode != null ? GetFilterMatchModeIcon(matchMode)
                                                  : GetIncludeNoRecordIcon(includeNoRecord.Value);

            var menu = new MenuItem()
            {
                Icon = matchElement,
                Header = msg,
            };
            // Picking any of these entries turns auto mode off through UpdateMatchModeDirect.
            menu.Click += (a, b) =>
            {
                using (_sharedContext.BeginConditionChanging(true))
                    UpdateMatchModeDirect(matchMode, includeNoRecord);
            };
            contextMenu.Items.Add(menu);
        }

        // =============================================
        //             自動チェックモード切り替え
        // =============================================
        void ChangeAutoCheckMode()
        {
            // Turning auto on recomputes at once. Turning it off keeps the current mode, because
            // UpdateMatchModeAuto returns early.
            _bIsAutoMatchMode = !_bIsAutoMatchMode;
            UpdateMatchModeAuto();
        }

        // =============================================
        //            フィルタモードボタンの表示更新
        // =============================================
        void UpdateFilterModeButton()
        {
            // リンクフィールドで単一値の場合は非表示にする
            var visibility = Visibility.Visible;
            // Only LinkField panes can hide the button, and only when the link field exists and
            // holds a single value. A missing field leaves the button visible.
            if (_groupType == GroupType.LinkField)
            {
                var field = _tableForLink.GetField(_fieldIdForLink);
                if (field != null && !field.IsMultiValue)
                    visibility = Visibility.Collapsed;
            }

            // The early return means the reset below happens only on the transition to collapsed,
            // not on every refresh.
            if (FilterModeButton.Visibility == visibility) return;
            FilterModeButton.Visibility = visibility;

            // 非表示にしたときは、結合条件を自動選択に戻しておく
            if (visibility == Visibility.Collapsed)
            {
                // Once the button is hidden, the user cannot reach the menu, so the mode goes back
                // to automatic and is recomputed.
                _bIsAutoMatchMode = true;
                UpdateMatchModeAuto();
            }
        }

        // =============================================
        //           自動的に結合条件を更新
        // =============================================
        void UpdateMatchModeAuto()
        {
            // A manually chosen mode is never overwritten here.
            if (!_bIsAutoMatchMode) return;

            // 条件が無い場合
            //                   or 肯定条件または結合条件 Some の子グループがある場合 → 結合条件＝Some
            // それ以外の場合 → 結合条件＝Every
            var mode = FilterMatchMode.All;
            // The result is Any when there are no conditions, when any condition is positive, or
            // when any child group uses Any; otherwise it is All. For example, a single negative
            // condition gives All, and adding a child group whose mode is Any switches it to Any.
            if (!HasConditionPane() ||
                (ConditionPanel.Children.OfType<ConditionPane>()
                        .Any(pane => pane.IsPositiveCondition)
                 ||
                 ChildGroupPanel.Children.OfType<ConditionGroupPane>()
                        .Any(pane => pane.MatchMode == FilterMatchMode.Any)))
                mode = FilterMatchMode.Any;

            // Every の場合、子グループがすべて空行を含むなら空行を含む
            var checkIncludeNoRecord = false;
            // All() over no child groups is true. So under All with only conditions and no child
            // groups the flag becomes true; under Any it is always false.
            if (mode == FilterMatchMode.All &&
                 ChildGroupPanel.Children.OfType<ConditionGroupPane>()
                        .All(pane => pane.IncludeNoRecord))
                checkIncludeNoRecord = true;

            // Both arguments are non-null, so both the mode and the flag are set.
            UpdateMatchModeReal(mode, checkIncludeNoRecord);
        }

        // =============================================
        //             即時に結合条件を更新
        // =============================================
        void UpdateMatchModeDirect(FilterMatchMode? matchMode, bool? includeNoRecord)
        {
            // Any manual choice ends auto mode. A null argument leaves that part as it was.
            _bIsAutoMatchMode = false;
            UpdateMatchModeReal(matchMode, includeNoRecord);
        }

        // =============================================
        //             結合条件の内部処理
        //                  matchMode: Some/Every, null=無変更  
        //                  includeNoRecord: true/false, null=無変更  
        // =============================================
        void UpdateMatchModeReal(FilterMatchMode? matchMode, bool? includeNoRecord)
        {
            // The button is rebuilt and events are raised only when a value actually changes.
            // Passing the current values does nothing.
            bool isUpdate = false;
            if (matchMode != null)
            {
                if (_matchMode != matchMode)
                    isUpdate = true;

                _matchMode = matchMode;
            }
            if (includeNoRecord != null)
            {
                if (_includeNoRecord != includeNoRecord.Value)
                    isUpdate = true;

                _includeNoRecord = includeNoRecord.Value;
            }

            if (!isUpdate) return;

            var panel = new StackPanel() { Orientation = Orientation.Horizontal };

            // The icon may be null when the shared context gives no style; AddElement skips null.
            AddElement(panel, GetFilterMatchModeIcon(_matchMode));
            // The no-record icon appears only after a match mode exists.
            if (_matchMode != null)
                AddElement(panel, GetIncludeNoRecordIcon(_includeNoRecord));

            FilterModeButton.Child = panel;

            // For All with the flag set, the tooltip is "すべての行が条件を満たす\nまたは、行がない". While the mode
            // is null, the tooltip is null.
            var tooltip = GetFilterMatchModeWord(_matchMode);
            if (tooltip != null && _includeNoRecord)
                tooltip += "\nまたは、行がない";
            FilterModeButton.ToolTip = tooltip;

            // The parent subscribes to this in AddGroupPane and recomputes its own auto mode, so a
            // change ripples up to the root.
            var eventHandler = MatchModeUpdated;
            if (eventHandler != null)
                eventHandler(this, EventArgs.Empty);

            // Runs last, after the parent has reacted to MatchModeUpdated.
            _sharedContext.NotifyConditionChanged(this);
        }

        // =============================================
        //                要素追加
        // =============================================
        static void AddElement(Panel panel, FrameworkElement element)
        {
            // Tolerates a null icon.
            if (element == null) return;
            panel.Children.Add(element);
        }

        // =============================================
        //             フィルターモードを表す文字列
        //                  null: 例外なし（無視）
        // =============================================
        static string GetFilterMatchModeWord(FilterMatchMode? matchMode)
        {
            // Any value other than Any, All or null throws.
            if (matchMode == FilterMatchMode.Any)
                return "条件を満たす行が1行以上";
            else if (matchMode == FilterMatchMode.All)
                return "すべての行が条件を満たす";
            else if (matchMode == null)
                return null;
            else
                throw new ArgumentOutOfRangeException("matchMode");
        }

        FrameworkElement GetFilterMatchModeIcon(FilterMatchMode? matchMode)
        {
            // A null style from the shared context produces no icon.
            return CreateIcon(_sharedContext.GetFilterMatchModeIconStyle(matchMode));
        }
        FrameworkElement GetIncludeNoRecordIcon(bool includeNoRecord)
        {
            return CreateIcon(_sharedContext.GetIncludeNoRecordIconStyle(includeNoRecord));
        }
        static FrameworkElement CreateIcon(Style iconStyle)
        {
            // Returns null instead of creating an empty icon.
            if (iconStyle == null) return null;

            var icon = ControlUtility.CreateIcon(iconStyle);
            icon.Margin = GroupIconMargin;

            return icon;
        }
        #endregion
        #region 追加メニュー

        // =============================================
        //              追加ボタンのクリック
        // =============================================
        void AddButtonClick(object sender, EventArgs e)
        {
            // true: the menu opens at the mouse.
            OpenAddMenu(true);
        }

        // =============================================
        //              追加メニューを開く
        // =============================================
        void OpenAddMenu(bool mousePosition)
        {
            // While menus are disabled, nothing opens.
            if (_sharedContext.ContextMenuDisabled) return;

            var contextMenu = new ContextMenu();

            // The band, field and table reads that build the menu run under the database access
            // lock. The click handlers run later, outside this scope.
            using (Db.BeginAccessLock())
            {
                // One entry per field of this pane's band, in the order the band returns them.
                var fields = _band.GetFields();
                foreach (var field in fields)
                {
                    var headerMenu = new MenuItem()
                    {
                        Header = field.Name,
                    };

                    // A per-iteration local captured by the click closures.
                    var fieldForMenu = field;
                    // A link field gets two sub-entries: a plain condition on the field itself, or
                    // a LinkField child group that filters the linked table's records.
                    if (field.IsLink(false))
                    {
                        var addMenu = new MenuItem() { Header = "追加" };
                        addMenu.Click += (a, b) =>
                        {
                            using (_sharedContext.BeginConditionChanging(true)) AddCondition(ConditionPanel, fieldForMenu);
                        };
                        headerMenu.Items.Add(addMenu);

                        var linkTableMenu = new MenuItem() { Header = "リンク先指定" };
                        linkTableMenu.Click += (a, b) =>
                        {
                            using (_sharedContext.BeginConditionChanging(true)) AddLinkField(fieldForMenu);
                        };
                        headerMenu.Items.Add(linkTableMenu);
                    }
                    else
                    {
                        // A non-link field adds a condition directly from its header entry.
                        headerMenu.Click += (a, b) =>
                        {
                            using (_sharedContext.BeginConditionChanging(true)) AddCondition(ConditionPanel, fieldForMenu);
                        };
                    }

                    contextMenu.Items.Add(headerMenu);
                }

                // A separator is added only before the first child band, so none appears when
                // there are no child bands.
                var hasNeasted = false;
                var childBands = _band.GetChildren();
                foreach (var childBand in childBands)
                {
                    if (!hasNeasted)
                    {
                        contextMenu.Items.Add(new Separator());
                        hasNeasted = true;
                    }

                    var headerMenu = new MenuItem() { Header = childBand.Name };
                    var childBandForMenu = childBand;
                    headerMenu.Click += (a, b) =>
                    {
                        using (_sharedContext.BeginConditionChanging(true)) AddChildBand(childBandForMenu);
                    };
                    contextMenu.Items.Add(headerMenu);
                }

                // Reverse-link entries are offered only on the root pane: tables with link fields
                // that point at this table.
                if (_groupType == GroupType.Root)
                {
                    hasNeasted = false;
                    var linkRefDictionary = _table.GetLinkRefDictionary();
                    foreach (var keyValue in linkRefDictionary)
                    {
                        if (!hasNeasted)
                        {
                            contextMenu.Items.Add(new Separator());
                            hasNeasted = true;
                        }

                        // The key is the referencing table's id. The inner dictionary is keyed by
                        // field id, and only its keys are used.
                        var tableId = keyValue.Key;
                        var dic = keyValue.Value;

                        var refTable = Db.GetTable(tableId);
                        foreach (var fieldId in dic.Keys)
                        {
                            var title = refTable.Name;

                            var refField = refTable.GetField(fieldId);
                            // Field ids that no longer resolve are skipped.
                            if (refField == null) continue;
                            // The field name is appended only when that table has several link
                            // fields to this one, the same format as the RefTable title.
                            if (dic.Count > 1)
                            {
                                title += $"（{refField.Name}）";
                            }

                            var headerMenu = new MenuItem() { Header = title };
                            headerMenu.Click += (a, b) =>
                            {
                                // refTable and refField are declared inside the loops, so each
                                // entry captures its own pair.
                                using (_sharedContext.BeginConditionChanging(true)) AddLinkRefTable(_table, refTable, refField);
                            };
                            contextMenu.Items.Add(headerMenu);
                        }
                    }
                }
            }

            // When opened on request (false), the menu is placed relative to the add button; after
            // a click it opens at the mouse.
            if (!mousePosition)
            {
                contextMenu.PlacementTarget = AddButton;
                contextMenu.Placement = PlacementMode.Relative;
            }

            contextMenu.IsOpen = true;
        }
        #endregion
        #region 条件追加

        // =============================================
        //     テキストを含む条件追加、失敗は false
        // =============================================
        internal bool AddTextContainsCondition(IField field, string text)
        {
            // Only ShortText fields accept this; for any other type it returns false and adds
            // nothing.
            if (field.GetActualDataType() != DataType.ShortText) return false;

            var pane = AddCondition(ConditionPanel, field);
            // The operator is set before the text, and the pane is already inserted in
            // ConditionPanel.
            pane.UpdateCondition(FilterOperator.Contains, false);
            pane.SetTextBox(text);

            return true;
        }

        // =============================================
        //     空文字条件追加、失敗は false
        // =============================================
        internal bool AddTextEmptyCondition(IField field)
        {
            if (field.GetActualDataType() != DataType.ShortText) return false;

            // Equals plus the empty-text combo item expresses "text is empty".
            var pane = AddCondition(ConditionPanel, field);
            pane.UpdateCondition(FilterOperator.Equals, false);
            pane.SetEmptyTextComboItem();

            return true;
        }

        // =============================================
        //             条件追加（外部呼び出し用）
        // =============================================
        internal void AddCondition(IField field, FilterOperator op)
        {
            // layerBands[layer] is expected to be the band of the pane at that depth, starting at
            // 0 for this pane.
            var layerBands = field.GetLayerBands();
            AddConditionInternal(field, op, 0, layerBands);
        }

        // =============================================
        //               条件追加（内部用）
        // =============================================
        void AddConditionInternal(IField field, FilterOperator op, int layer, IBand[] layerBands)
        {
            // When the field belongs to this band, the condition goes here; otherwise the call
            // descends one layer. With layerBands [root, child, grandchild], a grandchild field
            // goes root → child pane → grandchild pane.
            if (field.Band == _band)
                AddCondition(ConditionPanel, field).UpdateCondition(op, false);
            else
            {
                ++layer;
                var childBand = layerBands[layer];
                // An existing group for that band is reused; otherwise one is created, which also
                // requests its add menu.
                var childPane = FindChildGroupPanel(childBand) ?? AddChildBand(childBand);
                childPane.AddConditionInternal(field, op, layer, layerBands);
            }
        }

        // =============================================
        //           子グループペインの検索
        // =============================================
        ConditionGroupPane FindChildGroupPanel(IBand childBand)
        {
            // Returns the first child whose band is the same object. LinkField and RefTable panes
            // compare by their table's root band too.
            foreach (var childPane in ChildGroupPanel.Children.OfType<ConditionGroupPane>())
            {
                if (childBand == childPane._band)
                    return childPane;
            }
            return null;
        }

        #endregion
        #region 条件編集

        // =============================================
        //             条件追加（内部処理）
        // =============================================
        ConditionPane AddCondition(WrapPanel panel, IField field)
        {
            // The new pane shares this tree's context.
            var pane = new ConditionPane(_sharedContext, field);
            {
                // 末尾の条件パネルより後に追加する
                var children = panel.Children;
                // Scans back to the last ConditionPane and inserts after it. With none, index ends
                // at -1 and the pane goes first.
                int index = children.Count - 1;
                while (index >= 0 && !(children[index] is ConditionPane))
                    --index;

                // 追加したペインが表示されたときにフォーカスをセットする
                pane.IsVisibleChanged += ConditionPaneIsVisibleChanged;
                panel.Children.Insert(index + 1, pane);

                // Recomputed after the insert, so the new pane already counts in HasConditionPane.
                UpdateMatchModeAuto();
            }

            // Later condition edits recompute the auto mode; a condition's Deleted removes it from
            // the panel.
            pane.ConditionUpdated += (a, b) => UpdateMatchModeAuto();
            pane.Deleted += (a, b) => panel.Children.Remove(pane);
            return pane;
        }

        // =============================================
        //           条件ペインが画面表示状態になった
        // =============================================
        static void ConditionPaneIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var pane = sender as ConditionPane;
            if (pane.IsVisible)
            {
                // One-shot: the handler removes itself the first time the pane becomes visible.
                pane.IsVisibleChanged -= ConditionPaneIsVisibleChanged;
                System.Action seFocus = () => { pane.FocusElement(); };

                // レイアウト完了後に実行
                pane.Dispatcher.BeginInvoke(seFocus, DispatcherPriority.Loaded);
            }
        }

        // =============================================
        //             子レコード追加（内部処理）
        // =============================================
        ConditionGroupPane AddChildBand(IBand childBand)
        {
            // The child is created and initialized while holding the database access lock.
            using (Db.BeginAccessLock())
            {
                var childPane = new ConditionGroupPane();
                // Initialization must come before AddGroupPane, because RequestShowMenu reads the
                // child's _sharedContext.
                childPane.InitializeChildBand(_sharedContext, _uiGlobal, _table, childBand);

                AddGroupPane(childPane);
                return childPane;
            }
        }

        // =============================================
        //              リンク先追加（内部処理）
        // =============================================
        ConditionGroupPane AddLinkField(IField field)
        {
            using (Db.BeginAccessLock())
            {
                var childPane = new ConditionGroupPane();
                // _table is the table that owns the link field; InitializeLinkField switches the
                // child to the linked table.
                childPane.InitializeLinkField(_sharedContext, _uiGlobal, _table, field);
                AddGroupPane(childPane);
                return childPane;
            }
        }

        // =============================================
        //            逆リンクレコード追加（内部処理）
        // =============================================
        ConditionGroupPane AddLinkRefTable(ITable table, ITable refTable, IField refField)
        {
            using (Db.BeginAccessLock())
            {
                var childPane = new ConditionGroupPane();
                // table is the table being referenced; the root passes its own _table.
                childPane.InitializeLinkRefTable(_sharedContext, _uiGlobal, table, refTable, refField);
                AddGroupPane(childPane);
                return childPane;
            }
        }

        // =============================================
        //               グループペイン登録
        // =============================================
        void AddGroupPane(ConditionGroupPane group)
        {
            // Added to the panel before subscribing. RequestShowMenu runs last, opening the add
            // menu now if the child is visible, or when it first appears.
            ChildGroupPanel.Children.Add(group);

            // A child's mode change makes this pane recompute its own auto mode.
            group.MatchModeUpdated += (a, b) => UpdateMatchModeAuto();
            group.Deleted += (a, b) => ChildGroupPanel.Children.Remove(group);

            group.RequestShowMenu();
        }

        // =============================================
        //             条件をすべて削除
        // =============================================
        internal void RemoveAllConditions()
        {
            using (_sharedContext.BeginConditionChanging(true))
            {
                // Both panels are cleared, and the change is reported inside one
                // condition-changing scope.
                ObjectUtility.RemoveItems<ConditionPane>(ConditionPanel.Children);
                ObjectUtility.RemoveItems<ConditionGroupPane>(ChildGroupPanel.Children);
                _sharedContext.NotifyConditionChanged(this);
            }
        }

        // =============================================
        //            フィルター条件が存在するか
        // =============================================
        public bool HasConditionPane()
        {
            // Any child group counts, even one without conditions. ConditionPanel is filtered to
            // ConditionPane because it can hold other elements.
            if (ChildGroupPanel.Children.Count > 0)
                return true;

            return ConditionPanel.Children.OfType<ConditionPane>().Any();
        }

        #endregion
        #region フィルタ条件データ作成

        // =============================================
        //           フィルター条件グループ作成
        // =============================================
        public FilterConditionGroup CreateFilterConditionGroup()
        {
            // Conditions that produce null are dropped.
            var conditions = ConditionPanel.Children
                                    .OfType<ConditionPane>()
                                    .Select(pane => pane.CreateFilterCondition())
                                    .Where(condition => condition != null)
                                    .ToArray();

            // Recursive; child groups with nothing to filter return null and are dropped.
            var groups = ChildGroupPanel.Children
                                    .OfType<ConditionGroupPane>()
                                    .Select(groupPane => groupPane.CreateFilterConditionGroup())
                                    .Where(group => group != null)
                                    .ToArray();

            // An empty group returns null, so its parent omits it and an empty root yields no
            // filter.
            if (conditions.Length == 0 && groups.Length == 0) return null;

            // MatchMode reports Any while _matchMode is still null.
            return new FilterConditionGroup(_groupType, _band, conditions, groups,
                                        _tableForLink, _fieldIdForLink, _linkedTable, _refFieldId,
                                        MatchMode, this.IncludeNoRecord);
        }

        // =============================================
        //               フィルタ条件を取得
        // =============================================
        internal ConditionGroupContent GetContent()
        {
            // Builds the stored form that SetContent reads back; null and empty entries are
            // dropped the same way as in CreateFilterConditionGroup.
            var conditions = ConditionPanel.Children
                                    .OfType<ConditionPane>()
                                    .Select(pane => pane.GetContent())
                                    .Where(content => content != null)
                                    .ToArray();

            var childlen = ChildGroupPanel.Children
                                    .OfType<ConditionGroupPane>()
                                    .Select(groupPane => groupPane.GetContent())
                                    .Where(content => content != null)
                                    .ToArray();

            // An empty group is not stored.
            if (conditions.Length == 0 && childlen.Length == 0) return null;

            // IsAutoMatchMode is stored so SetContent can either recompute the mode or restore the
            // exact manual choice. TargetTable is 0 when there is no table.
            return new ConditionGroupContent()
            {
                GroupType = _groupType,
                Band = _band.Id.Value,
                TargetTable = _table?.Id.Value ?? 0,
                FieldIdForLink = _fieldIdForLink.Value,
                RefField = _refFieldId.Value,
                IsAutoMatchMode = _bIsAutoMatchMode,
                MatchMode = _matchMode,
                IncludeNoRecord = _includeNoRecord,
                Conditions = conditions,
                Childlen = childlen,
            };
        }

        // =============================================
        //              フィルタ条件を読み込む
        // =============================================
        internal void SetContent(ConditionGroupContent content, FilterContentParam param)
        {
            // The current contents are removed before loading.
            RemoveAllConditions();

            var idCreator = param.IdCreator;
            var conditions = content.Conditions;
            if (conditions != null)
            {
                foreach (var conditionContent in conditions)
                {
                    // フィルタ対象のフィールドが無ければ何もしない
                    var field = conditionContent.GetField(idCreator);
                    // A condition whose field cannot be resolved is skipped silently.
                    if (field == null) continue;

                    // The pane is inserted first, then receives its stored content.
                    AddCondition(ConditionPanel, field).SetContent(conditionContent, param);
                }
            }

            var groups = content.Childlen;
            if (groups != null)
            {
                foreach (var groupContent in groups)
                {
                    // Stays null when the group cannot be rebuilt, so its stored content and all
                    // of its descendants are dropped.
                    ConditionGroupPane groupPane = null;

                    // 作成できたグループには内容を再帰的に読み込む
                    switch (groupContent.GroupType)
                    {
                        case GroupType.ChildBand:
                            // The band is resolved within this pane's table.
                            var band = groupContent.GetBand(_table, idCreator);
                            if (band != null)
                                groupPane = AddChildBand(band);
                            break;

                        case GroupType.LinkField:
                            // Rebuilt only if the field is still a link to the recorded target
                            // table and that table is not deleted.
                            var tableForLink = groupContent.GetTargetTable(idCreator);

                            var linkField = groupContent.GetFieldForLink(_table, idCreator);
                            if (linkField == null || !linkField.IsLink(false)) break;
                            if (linkField.LinkInfo.LinkTableId != tableForLink.Id) break;
                            if (tableForLink.IsDeleted) break;

                            groupPane = AddLinkField(linkField);
                            break;

                        case GroupType.RefTable:
                            // Rebuilt only if the referencing table still exists and its field
                            // still links to this pane's table.
                            var refTable = groupContent.GetTargetTable(idCreator);
                            if (refTable.IsDeleted) break;

                            var refField = groupContent.GetRefField(refTable, idCreator);
                            if (refField == null || !refField.IsLink(false)) break;
                            if (Db.GetTable(refField.LinkInfo.LinkTableId) != _table) break;

                            groupPane = AddLinkRefTable(_table, refTable, refField);
                            break;
                    }

                    // Recursive load into the new group; AddGroupPane has already requested its
                    // add menu.
                    groupPane?.SetContent(groupContent, param);
                }
            }

            // In auto mode the mode is recomputed from the loaded children, and the stored
            // MatchMode and IncludeNoRecord are ignored.
            if (content.IsAutoMatchMode)
            {
                _bIsAutoMatchMode = true;
                UpdateMatchModeAuto();
            }
            else
            {
                // In manual mode the stored values are restored exactly and auto mode stays off.
                UpdateMatchModeDirect(content.MatchMode, content.IncludeNoRecord);
            }
        }

        #endregion


        #region キーボードフォーカス

        // =============================================
        //         キーボードでフォーカスして入力を受け付ける先
        // ※受け付け先が無い場合は null
        // =============================================
        public IInputElement SetKeyboardFocus()
        {
            // まず、現ノードの条件を探す
            foreach (var conditionPane in ConditionPanel.Children.OfType<ConditionPane>())
            {
                // The first non-null element wins: this pane's conditions first, then child groups
                // depth-first. Null is returned when nothing accepts input.
                var inputElement = conditionPane.SetKeyboardFocus();
                if (inputElement != null) return inputElement;
            }

            // グループ配下を探す
            foreach (var groupPane in ChildGroupPanel.Children.OfType<ConditionGroupPane>())
            {
                var inputElement = groupPane.SetKeyboardFocus();
                if (inputElement != null) return inputElement;
            }

            return null;
        }
        #endregion
    }
}
