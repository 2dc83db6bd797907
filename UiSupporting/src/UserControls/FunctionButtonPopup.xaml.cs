using DataStructure;
using DataStructure.Calculation;
using DataStructure.Permissions;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using UiSupporting.DataGrid;
using UiSupporting.UiUtilities;
using UtilitiesLib.Basic;

namespace UiSupporting.UserControls
{
    /// <summary>
    /// FunctionButtonPopup.xaml の相互作用ロジック
    /// </summary>
    public partial class FunctionButtonPopup : UserControl
    {
        private readonly UiGlobal _uiGlobal;
        private readonly Infragistics.Windows.DataPresenter.XamDataGrid _dataGrid;
        private readonly Func<Infragistics.Windows.DataPresenter.Cell, EditingContext> _cellEditingFunc;
        private readonly PopupState _popupState;
        private readonly Managers.CardOpener _cardOpener;
        private Infragistics.Windows.DataPresenter.Cell _cell;
        private IViewRecord _viewRecord;
        private int _viewRecordFieldIndex;
        private IField _field;
        private FunctionButtonType _functionButton;
        private object _cellValue;

        public Infragistics.Windows.DataPresenter.CellValuePresenter TargetElement { get; private set; }

        private IDatabase Db => _uiGlobal.Db;

        private DbPermissionsHolder DbPermissions => _uiGlobal.DbPermissions;

        public FunctionButtonPopup(UiGlobal uiGlobal, Infragistics.Windows.DataPresenter.XamDataGrid dataGrid, Func<Infragistics.Windows.DataPresenter.Cell, EditingContext> cellEditingFunc, Func<Managers.ICardBinder> getCardBinderFunc)
        {
            InitializeComponent();

            _uiGlobal = uiGlobal;
            _dataGrid = dataGrid;
            _cellEditingFunc = cellEditingFunc;
            // The same PopupState is handed to the card opener, so both share the CanShow check
            // and the Hide callback.
            _popupState = new PopupState(MainPopup, Hide);
            _cardOpener = new Managers.CardOpener(uiGlobal, getCardBinderFunc) { PopupState = _popupState };

            MainPopup.MouseLeave += (a, b) => Hide();
            MapButton.Click += FunctionButtonClick;
            BrowserButton.Click += FunctionButtonClick;
            AppButton.Click += FunctionButtonClick;
            MailerButton.Click += FunctionButtonClick;
            EditCardButton.Click += EditCardButtonClick;
            OpenCardButton.Click += OpenCardButtonClick;
        }

        /// <summary>
        /// No strings means no action. One string runs at once, and several strings offer a menu.
        /// The button type is copied into a local so that menu items keep this target's type even
        /// if the popup is reshown before a click.
        /// </summary>
        private void FunctionButtonClick(object sender, RoutedEventArgs e)
        {
            var strings = GetStringParams(_cellValue);
            if (strings == null || strings.Length == 0)
            {
                return;
            }

            ActivateTargetRecord();

            FunctionButtonType buttonType = _functionButton;

            if (strings.Length == 1)
            {
                RunFunction(buttonType, strings[0], _uiGlobal);
                return;
            }

            var menu = new System.Windows.Controls.ContextMenu();

            foreach (string str in strings)
            {
                MenuItem menuItem = Menu.MenuMaker.Leaf(str, () => RunFunction(buttonType, str, _uiGlobal));
                menu.Items.Add(menuItem);
            }

            menu.IsOpen = true;
        }

        /// <summary>
        /// None and unrecognised types do nothing.
        /// </summary>
        public static void RunFunction(FunctionButtonType buttonType, string str, UiGlobal uiGlobal)
        {
            switch (buttonType)
            {
                case FunctionButtonType.None:
                    break;
                case FunctionButtonType.Map:
                    uiGlobal.OpenMap(str);
                    break;
                case FunctionButtonType.Browser:
                    uiGlobal.OpenBrowser(str);
                    break;
                case FunctionButtonType.App:
                    uiGlobal.OpenApp(str);
                    break;
                case FunctionButtonType.Mailer:
                    uiGlobal.OpenMailer(str);
                    break;
            }

        }

        /// <summary>
        /// Returns null for None and for any unrecognised type.
        /// </summary>
        public static string GetFunctionName(FunctionButtonType buttonType)
        {
            switch (buttonType)
            {
                case FunctionButtonType.None:
                    return null;
                case FunctionButtonType.Map:
                    return "地図を開く";
                case FunctionButtonType.Browser:
                    return "ブラウザで開く";
                case FunctionButtonType.App:
                    return "アプリで開く";
                case FunctionButtonType.Mailer:
                    return "メーラーを起動";
                default:
                    return null;
            }
        }

        private void EditCardButtonClick(object sender, RoutedEventArgs e)
        {
            ActivateTargetRecord();

            OpenCardForReferenceRecord(_uiGlobal, _field, _viewRecord, _cardOpener);
        }

        /// <summary>
        /// Opens the card of the record this field refers to. A field with no reference accessor
        /// does nothing. Zero referenced records shows a message, one record opens directly, and
        /// several records open a menu with one item per record.
        /// </summary>
        public static void OpenCardForReferenceRecord(UiGlobal uiGlobal, IField field, IViewRecord viewRecord, Managers.CardOpener cardOpener)
        {
            ReferenceRecordAccessor accessor = field.GetReferenceRecordAccessor();
            if (accessor == null)
            {
                return;
            }

            IDatabase db = uiGlobal.Db;
            ITable linkTable = null;
            var info = new ReferenceRecordInfo();

            // Only the table lookup and link info read run under the access lock. If GetTable
            // throws, linkTable stays null, so the error title starts with no table name.
            try
            {
                using (db.BeginAccessLock())
                {
                    linkTable = db.GetTable(accessor.TableId);
                    accessor.GetLinkRecordInfo(viewRecord.Record, info);
                }
            }
            catch (CalculationRuntimeException ex)
            {
                uiGlobal.ShowMessage("エラー：" + ex.UserMsg, linkTable?.Name + "レコードを開く", MessageBoxButton.OK, null);
                return;
            }

            ReferenceRecordInfoItem[] articles = info.GetItems();

            if (articles.Length == 0)
            {
                ShowMessageNoLinkRecord(uiGlobal, linkTable);
                return;
            }

            if (articles.Length == 1)
            {
                RecordId openRecordId = articles[0].RecordId;
                cardOpener.CardOpen(linkTable, openRecordId, null, accessor.FieldId);
            }
            else
            {
                Action<RecordId> openAction = recordId => cardOpener.CardOpen(linkTable, recordId, null, accessor.FieldId);
                cardOpener.CreateRecordMenu(info.GetRecordIds(), info.DisplayStrings(), openAction).IsOpen = true;
            }
        }

        public static void ShowMessageNoLinkRecord(UiGlobal uiGlobal, ITable linkTable)
        {
            uiGlobal.ShowMessage("参照先の" + linkTable.Name + "レコードはありません。", linkTable.Name + "レコードを開く", MessageBoxButton.OK, null);
        }

        /// <summary>
        /// Link fields open the linked records. A caption field opens the view root record itself,
        /// and other fields do nothing.
        /// </summary>
        private void OpenCardButtonClick(object sender, RoutedEventArgs e)
        {
            ActivateTargetRecord();

            if (_field.IsLink())
            {
                if (!CheckLinkTable(_uiGlobal, _field))
                {
                    return;
                }

                // This is never empty. A null value or an empty array becomes a single
                // RecordId.Empty, which sends the action down its new-record path.
                var newRecordIds = GetRecordIdParams(_cellValue);
                Action<RecordId> action = GetOpenCardAction(_field.DataType);

                if (newRecordIds.Length == 1)
                {
                    action(newRecordIds[0]);
                }
                else
                {
                    _cardOpener.CreateRecordMenu(newRecordIds, _field, action).IsOpen = true;
                }
            }
            else if (_field.IsCaptionField())
            {
                _cardOpener.CardOpen(_viewRecord.Table, _viewRecord.ViewRoot.RecordId, null, null);
            }
        }

        /// <summary>
        /// Returns false for non-link fields without a message. For a deleted link table, it warns
        /// the user and returns false.
        /// </summary>
        public static bool CheckLinkTable(UiGlobal uiGlobal, IField field)
        {
            if (!field.IsLink())
            {
                return false;
            }

            bool isLinkTableDeleted;
            using (uiGlobal.Db.BeginAccessLock())
            {
                isLinkTableDeleted = field.GetLinkTable().IsDeleted;
            }

            if (isLinkTableDeleted)
            {
                uiGlobal.ShowMessage("リンク先のテーブルは既に削除されています。", "エラー", MessageBoxButton.OK);
            }

            return !isLinkTableDeleted;
        }

        /// <summary>
        /// Any data type other than the three link types throws.
        /// </summary>
        private Action<RecordId> GetOpenCardAction(DataType dataType)
        {
            switch (dataType)
            {
                case DataType.TableLink:
                    return OpenCardTableLinkAction();
                case DataType.AutoLink:
                    return OpenCardAutoLinkAction();
                case DataType.Calculation:
                    return OpenCardCalculatedLinkAction();
                default:
                    throw new ArgumentOutOfRangeException(nameof(dataType), dataType, null);
            }
        }

        /// <summary>
        /// State is copied into locals so an action run later from a menu still targets this cell
        /// and record after the popup has moved on.
        /// </summary>
        private Action<RecordId> OpenCardTableLinkAction()
        {
            IViewRecord viewRecord = _viewRecord;
            int viewRecordFieldIndex = _viewRecordFieldIndex;
            IField field = _field;
            Infragistics.Windows.DataPresenter.Cell cell = _cell;

            return linkRecordId =>
            {
                // Cancelling, failing to enter edit mode, or an editing error ends the action
                // without opening a card.
                if (linkRecordId.IsEmpty)
                {
                    // 空白セルで「開く」をしたときは、編集をコミットしてから編集カードを開く（リンク先カード内で編集し直さなくてよいようにするため）

                    if (_uiGlobal.ShowMessage("リンクするレコードを新規追加して、空白セルに入力しますか？", "リンク先レコード追加", MessageBoxButton.OKCancel) != MessageBoxResult.OK)
                    {
                        return;
                    }

                    if (!DataGridHelper.SetEditMode(_dataGrid, cell))
                    {
                        return;
                    }

                    using (EditingContext editing = _cellEditingFunc(cell))
                    {
                        if (editing.IsError)
                        {
                            return;
                        }
                    }
                }

                // 編集結果がコミットされた後に、（別レコードが表示されたら）新規レコードが確定していないと分かるように OpenCard の前に登録する
                Action<Managers.ICard> handleRegisterNewRecordCommitted = openedCard => RegisterNewRecordCommitted(openedCard, viewRecord, viewRecordFieldIndex, cell);

                _cardOpener.OpenCardTableLink(viewRecord, field, linkRecordId, handleRegisterNewRecordCommitted);
            };
        }

        private Action<RecordId> OpenCardAutoLinkAction()
        {
            IViewRecord viewRecord = _viewRecord;
            IField field = _field;
            return linkRecordId =>
            {
                if (linkRecordId.IsEmpty)
                {
                    // 空白セルでボタンを押すと、登録済カードが開いてしまい、「開く」ボタンが押されたことが分かりにくいので、セルを編集モードにする
                    // 登録済カードが編集中で内容がよく見えないため、編集終了を試みて、登録済カードを隠す
                    DataGridHelper.SetActive(_dataGrid, _cell);
                }

                // リンクレコードの未登録判定のリンクフィールドへの反映はレコードコピーにより自動で行われる
                _cardOpener.OpenCardAutoLink(viewRecord, field, linkRecordId);
            };
        }

        /// <summary>
        /// For a non-empty id, the card opens while the access lock is still held. An empty id
        /// shows the no-record message after the lock is released.
        /// </summary>
        private Action<RecordId> OpenCardCalculatedLinkAction()
        {
            IField field = _field;

            return (RecordId linkRecordId) =>
            {
                ITable linkTable;
                using (Db.BeginAccessLock())
                {
                    linkTable = field.GetLinkTable();
                    if (!linkRecordId.IsEmpty)
                    {
                        _cardOpener.CardOpen(linkTable, linkRecordId, null, null);
                        return;
                    }
                }
                ShowMessageNoLinkRecord(_uiGlobal, linkTable);
            };
        }

        private static void RegisterNewRecordCommitted(Managers.ICard openedCard, IViewRecord viewRecord, int viewRecordFieldIndex, Infragistics.Windows.DataPresenter.Cell cell)
        {
            // With no card opened, nothing subscribes, so the new record's id is never written
            // back.
            if (openedCard == null)
            {
                return;
            }

            openedCard.NewRecordCommitted += (sender, args) => SetRecordId(args.RecordId, viewRecord, viewRecordFieldIndex, cell);
        }

        /// <summary>
        /// The new id is written only when it is non-empty, the root record is writable, and the
        /// field is still empty. Edit mode is then ended so the cell shows the value.
        /// </summary>
        private static void SetRecordId(RecordId recordId, IViewRecord viewRecord, int viewRecordFieldIndex, Infragistics.Windows.DataPresenter.Cell cell)
        {
            if (recordId.IsEmpty)
            {
                return;
            }

            if (!viewRecord.ViewRoot.CanWrite)
            {
                return;
            }

            if (viewRecord[viewRecordFieldIndex] != null)
            {
                // 登録した新規レコードは削除されたが、リンクフィールド値が書き換えられているため、フィールド値の登録はキャンセルする
                return;
            }

            viewRecord.SetValueAuto(viewRecordFieldIndex, recordId);

            if (cell.IsInEditMode)
            {
                cell.EndEditMode();
            }
        }

        /// <summary>
        /// Only a string or a string array yields values. Null and any other type give an empty
        /// array, and an empty string array passes through unchanged.
        /// </summary>
        private static string[] GetStringParams(object value)
        {
            if (value is string str)
            {
                return new[] { str };
            }

            if (value is string[] strArray)
            {
                return strArray;
            }

            return ConstData.EmptyStrings;
        }

        /// <summary>
        /// Never returns an empty array. Anything that is neither a RecordId nor a non-empty
        /// RecordId array becomes a single RecordId.Empty.
        /// </summary>
        private static RecordId[] GetRecordIdParams(object value)
        {
            if (value is RecordId)
            {
                return new[] { (RecordId)value };
            }

            if (value is RecordId[] array && array.Length > 0)
            {
                return array;
            }

            return new[] { RecordId.Empty };
        }

        /// <summary>
        /// Allowed only when the field has a reference accessor and the referenced table is visible
        /// as a card.
        /// </summary>
        public static bool CanUseCardEditButton(IField dbField, IViewRecord viewRecord, DbPermissionsHolder dbPermissions)
        {
            ReferenceRecordAccessor accessor = dbField.GetReferenceRecordAccessor();
            if (accessor != null && dbPermissions.IsTableVisible(accessor.TableId, RecordDisplayFormat.Card))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Allowed for a link field whose link info is valid and whose target table is visible as a
        /// card. Otherwise allowed for the caption field of an already saved record whose own table
        /// is visible as a card.
        /// </summary>
        public static bool CanUseCardOpenButton(IField dbField, IViewRecord viewRecord, DbPermissionsHolder dbPermissions)
        {
            // 編集権限があれば開けるので、DataGridHelper.CanWrite は考慮しない
            if (dbField.IsLink())
            {
                using (viewRecord.Db.BeginAccessLock())
                {
                    if (dbField.IsLinkInfoValid())
                    {
                        if (dbPermissions.IsTableVisible(dbField.LinkInfo.LinkTableId, RecordDisplayFormat.Card))
                        {
                            return true;
                        }
                    }
                }
            }

            if (!viewRecord.ViewRoot.IsNewRecord && dbField.IsCaptionField() && dbPermissions.IsTableVisible(dbField.GetTable().Id, RecordDisplayFormat.Card))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Makes the clicked row the only selected and active record. This does nothing when the
        /// target is not a DataItemPresenter, for example after Hide has cleared it.
        /// </summary>
        private void ActivateTargetRecord()
        {
            Infragistics.Windows.DataPresenter.DataRecord record = (TargetElement as Infragistics.Windows.DataPresenter.DataItemPresenter)?.Record;
            if (record == null)
            {
                return;
            }

            _dataGrid.SelectedItems.Records.Clear();
            record.IsSelected = true;
            record.IsActive = true;
        }

        public void Show(Infragistics.Windows.DataPresenter.CellValuePresenter targetElement, Infragistics.Windows.DataPresenter.Cell cell, IViewRecord viewRecord, int viewRecordFieldIndex, IField dbField)
        {
            // When showing is not allowed, every piece of target state stays untouched.
            if (!_popupState.CanShow())
            {
                return;
            }

            _cell = cell;
            _viewRecord = viewRecord;
            _viewRecordFieldIndex = viewRecordFieldIndex;
            _field = dbField;
            _functionButton = dbField.FunctionButton;
            _cellValue = viewRecord[viewRecordFieldIndex];

            // If the value's runtime type differs from the field's cell type, the popup stays as
            // it was. The fields above have already been overwritten by then.
            if (_cellValue != null && _cellValue.GetType() != dbField.GetRealCellType())
            {
                return;
            }

            bool canUseCardOpenButton = CanUseCardOpenButton(dbField, viewRecord, DbPermissions);
            bool canUseCardEditButton = CanUseCardEditButton(dbField, viewRecord, DbPermissions);
            bool isAdding = viewRecord.ViewRoot.IsNewRecord;

            SetButton(_functionButton, canUseCardOpenButton, canUseCardEditButton, _cellValue, dbField, isAdding);

            // Closing before reopening makes the popup re-place itself against the new target,
            // even when it is already open.
            MainPopup.PlacementTarget = targetElement;
            MainPopup.Placement = PlacementMode.Relative;
            MainPopup.IsOpen = false;

            TargetElement = targetElement;
            MainPopup.IsOpen = true;

            // _zoom is a percentage, so panel sizes are divided back to unscaled units. The panel
            // is right-aligned to the target and centred vertically. Example: zoom 150, target
            // 200x30, panel 90x24 gives a horizontal offset of 200 - 60 = 140 and a vertical
            // offset of (30 - 16) / 2 = 7.
            double zoomMultiplier = _zoom / 100d;
            MainPopup.HorizontalOffset = targetElement.ActualWidth - MainPanel.ActualWidth / zoomMultiplier;
            MainPopup.VerticalOffset = (targetElement.ActualHeight - MainPanel.ActualHeight / zoomMultiplier) / 2;
        }

        private int _zoom = 100;

        public void SetZoom(int zoom)
        {
            _zoom = zoom;
        }

        private void SetButton(FunctionButtonType functionButton, bool canUseCardOpenButton, bool canUseCardEditButton, object value, IField dbField, bool isAdding)
        {
            // Reset every button so nothing from the previous target carries over. Hidden, unlike
            // Collapsed, keeps layout space, so the panel width includes these buttons.
            MapButton.Visibility = Visibility.Hidden;
            BrowserButton.Visibility = Visibility.Hidden;
            AppButton.Visibility = Visibility.Hidden;
            MailerButton.Visibility = Visibility.Hidden;
            EditCardButton.Visibility = Visibility.Hidden;
            OpenCardButton.Visibility = Visibility.Hidden;

            // A function button type returns here, so card buttons only appear when the type is
            // None. With None, the function panel is disabled and the code falls through.
            switch (functionButton)
            {
                case FunctionButtonType.None:
                    FunctionPanel.IsEnabled = false;
                    break;
                case FunctionButtonType.Map:
                    MapButton.Visibility = Visibility.Visible;
                    FunctionPanel.IsEnabled = GetStringParams(value).Length != 0;
                    return;
                case FunctionButtonType.Browser:
                    BrowserButton.Visibility = Visibility.Visible;
                    FunctionPanel.IsEnabled = GetStringParams(value).Length != 0;
                    return;
                case FunctionButtonType.App:
                    AppButton.Visibility = Visibility.Visible;
                    FunctionPanel.IsEnabled = GetStringParams(value).Length != 0;
                    return;
                case FunctionButtonType.Mailer:
                    MailerButton.Visibility = Visibility.Visible;
                    FunctionPanel.IsEnabled = GetStringParams(value).Length != 0;
                    return;
            }

            // Open takes precedence over Edit, so at most one card button is visible.
            if (canUseCardOpenButton)
            {
                // カード参照ボタンを表示
                OpenCardButton.Visibility = Visibility.Visible;
                OpenCardButton.IsEnabled = true;

                if (dbField.DataType == DataType.TableLink)
                {
                    // 自動リンクは、リンク条件が自動入力されてからの表示にする（表示に時間がかかるため）

                    if (dbField.IsReadOnly(isAdding, DbPermissions))
                    {
                        // GetRecordIdParams never returns an empty array. A null value therefore
                        // yields RecordId.Empty here.
                        RecordId recordId = GetRecordIdParams(value).FirstOrDefault();
                        if (recordId.IsEmpty)
                        {
                            // リンク先レコードが空白ならカード参照ボタンを使用不可にする
                            OpenCardButton.IsEnabled = false;
                        }
                    }
                }
            }
            else if (canUseCardEditButton)
            {
                // カード編集ボタンを表示
                EditCardButton.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Clearing TargetElement makes later ActivateTargetRecord calls do nothing.
        /// </summary>
        public void Hide()
        {
            MainPopup.IsOpen = false;
            TargetElement = null;
        }
    }
}
